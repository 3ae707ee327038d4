/*
 * Five run status strings, from WaitingForFiscalJobs through Preparing and Prepared to Blocked and
 * NeedsReview; each value is the exact text of its constant name.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalPreparationRunStatuses
    {
        public const string WaitingForFiscalJobs = "WaitingForFiscalJobs";
        public const string Preparing = "Preparing";
        public const string Prepared = "Prepared";
        public const string Blocked = "Blocked";
        public const string NeedsReview = "NeedsReview";
    }
}
