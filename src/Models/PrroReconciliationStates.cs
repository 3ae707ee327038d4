/*
 * Three reconciliation state strings, Open and two Resolved values, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroReconciliationStates
    {
        public const string Open = "Open";
        public const string ResolvedAccepted = "ResolvedAccepted";
        public const string ResolvedNotSaved = "ResolvedNotSaved";
    }
}
