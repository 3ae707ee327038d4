/*
 * Three tax mode strings, None, IncludedInPrice and External, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalTaxModes
    {
        public const string None = "None";
        public const string IncludedInPrice = "IncludedInPrice";
        public const string External = "External";
    }
}
