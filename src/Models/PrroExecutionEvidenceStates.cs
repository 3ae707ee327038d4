/*
 * Four evidence state strings whose values equal their names; the same four texts appear in
 * PrroExecutionPlanStates.
 */
namespace OutPOSt.Models
{
    public static class PrroExecutionEvidenceStates
    {
        public const string Blocked = "Blocked";
        public const string DryRunReady = "DryRunReady";
        public const string ExecutionReady = "ExecutionReady";
        public const string NeedsReview = "NeedsReview";
    }
}
