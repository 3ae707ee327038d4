/*
 * Seven service job status strings whose texts are identical to those in PrroJobStatuses, Pending
 * through Cancelled, so a status string matches a constant in either set.
 */
namespace OutPOSt.Models
{
    public static class PrroNativeServiceJobStatuses
    {
        public const string Pending = "Pending";
        public const string Preparing = "Preparing";
        public const string Sending = "Sending";
        public const string Done = "Done";
        public const string Error = "Error";
        public const string NeedsReview = "NeedsReview";
        public const string Cancelled = "Cancelled";
    }
}
