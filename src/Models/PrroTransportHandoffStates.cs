/*
 * Four handoff state strings, Prepared, TransportStarted, Cancelled and NeedsReview, each equal to
 * its constant name.
 */
namespace OutPOSt.Models
{
    public static class PrroTransportHandoffStates
    {
        public const string Prepared = "Prepared";
        public const string TransportStarted = "TransportStarted";
        public const string Cancelled = "Cancelled";
        public const string NeedsReview = "NeedsReview";
    }
}
