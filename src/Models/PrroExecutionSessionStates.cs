/*
 * Six execution session state strings, Armed through NeedsReview, each holding text identical to
 * its constant name, so they compare by plain string content.
 */
namespace OutPOSt.Models
{
    public static class PrroExecutionSessionStates
    {
        public const string Armed = "Armed";
        public const string Consumed = "Consumed";
        public const string Expired = "Expired";
        public const string Invalidated = "Invalidated";
        public const string Cancelled = "Cancelled";
        public const string NeedsReview = "NeedsReview";
    }
}
