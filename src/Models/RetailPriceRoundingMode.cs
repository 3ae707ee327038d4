/*
 * Seven rounding modes numbered 0 to 6: LegacyDownTenth is 0, then the Nearest modes run from cent
 * up to whole.
 */
namespace OutPOSt.Models
{
    public enum RetailPriceRoundingMode
    {
        LegacyDownTenth = 0,
        NearestCent = 1,
        NearestFiveCents = 2,
        NearestTenth = 3,
        NearestQuarter = 4,
        NearestHalf = 5,
        NearestWhole = 6
    }
}
