/*
 * Three preparation job status strings, Frozen, Blocked and NeedsReview, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalPreparationJobStatuses
    {
        public const string Frozen = "Frozen";
        public const string Blocked = "Blocked";
        public const string NeedsReview = "NeedsReview";
    }
}
