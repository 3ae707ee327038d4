/*
 * Five activation state strings, each equal to its name: Blocked, three Ready values from
 * DiagnosticsReady through ActivationReady to ExecutionReady, and NeedsReview.
 */
namespace OutPOSt.Models
{
    public static class PrroProtocolActivationStates
    {
        public const string Blocked = "Blocked";
        public const string DiagnosticsReady = "DiagnosticsReady";
        public const string ActivationReady = "ActivationReady";
        public const string ExecutionReady = "ExecutionReady";
        public const string NeedsReview = "NeedsReview";
    }
}
