/*
 * Three decision strings, ConfirmedAccepted, ConfirmedNotSaved and NeedsReview, each equal to its
 * name.
 */
namespace OutPOSt.Models
{
    public static class PrroReconciliationDecisions
    {
        public const string ConfirmedAccepted = "ConfirmedAccepted";
        public const string ConfirmedNotSaved = "ConfirmedNotSaved";
        public const string NeedsReview = "NeedsReview";
    }
}
