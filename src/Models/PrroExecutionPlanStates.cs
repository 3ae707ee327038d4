/*
 * Four plan state strings, each equal to its name and matching the texts in
 * PrroExecutionEvidenceStates.
 */
namespace OutPOSt.Models
{
    public static class PrroExecutionPlanStates
    {
        public const string Blocked = "Blocked";
        public const string DryRunReady = "DryRunReady";
        public const string ExecutionReady = "ExecutionReady";
        public const string NeedsReview = "NeedsReview";
    }
}
