/*
 * Five shift status strings, Closed, Opening, Open, Closing and NeedsReview, each holding text
 * identical to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroNativeShiftStatuses
    {
        public const string Closed = "Closed";
        public const string Opening = "Opening";
        public const string Open = "Open";
        public const string Closing = "Closing";
        public const string NeedsReview = "NeedsReview";
    }
}
