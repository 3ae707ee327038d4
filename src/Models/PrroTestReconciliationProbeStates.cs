/*
 * Four probe state strings, NotConfigured, PreviewReady, NeedsReview and Failed, each holding text
 * identical to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroTestReconciliationProbeStates
    {
        public const string NotConfigured = "NotConfigured";
        public const string PreviewReady = "PreviewReady";
        public const string NeedsReview = "NeedsReview";
        public const string Failed = "Failed";
    }
}
