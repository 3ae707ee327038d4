/*
 * Eight dispatch kind strings, each spelled exactly as its constant name, ranging from Idle and
 * Busy through ServiceReady, FiscalReady and the two shift kinds to NeedsReview and
 * QueueAttention.
 */
namespace OutPOSt.Models
{
    public static class PrroNativeDispatchKinds
    {
        public const string Idle = "Idle";
        public const string Busy = "Busy";
        public const string ServiceReady = "ServiceReady";
        public const string FiscalReady = "FiscalReady";
        public const string ShiftClosed = "ShiftClosed";
        public const string ShiftTransition = "ShiftTransition";
        public const string NeedsReview = "NeedsReview";
        public const string QueueAttention = "QueueAttention";
    }
}
