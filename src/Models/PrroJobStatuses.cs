/*
 * Seven job status strings, Pending through Cancelled, each equal to its name;
 * PrroNativeServiceJobStatuses carries the same seven texts, so values from either set compare
 * equal.
 */
namespace OutPOSt.Models
{
    public static class PrroJobStatuses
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
