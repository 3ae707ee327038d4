/*
 * Five envelope state strings, from Draft to NeedsReview, each valued as the text of its own name.
 */
namespace OutPOSt.Models
{
    public static class PrroEnvelopeStates
    {
        public const string Draft = "Draft";
        public const string Blocked = "Blocked";
        public const string Ready = "Ready";
        public const string Consumed = "Consumed";
        public const string NeedsReview = "NeedsReview";
    }
}
