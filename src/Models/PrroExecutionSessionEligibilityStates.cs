/*
 * Three eligibility strings for an execution session, Blocked, Armable and NeedsReview, each equal
 * to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroExecutionSessionEligibilityStates
    {
        public const string Blocked = "Blocked";
        public const string Armable = "Armable";
        public const string NeedsReview = "NeedsReview";
    }
}
