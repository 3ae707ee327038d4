/*
 * Three transport classification strings, Accepted, RejectedNoSave and NeedsReview, each equal to
 * its name.
 */
namespace OutPOSt.Models
{
    public static class PrroTestTransportClassifications
    {
        public const string Accepted = "Accepted";
        public const string RejectedNoSave = "RejectedNoSave";
        public const string NeedsReview = "NeedsReview";
    }
}
