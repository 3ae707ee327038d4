/*
 * Five reconcile result strings, each equal to its name; PermanentError and NotConfigured share
 * their texts with PrroProviderResultKinds, so those two values compare equal across the sets.
 */
namespace OutPOSt.Models
{
    public static class PrroReconcileResultKinds
    {
        public const string FoundSuccess = "FoundSuccess";
        public const string ConfirmedAbsent = "ConfirmedAbsent";
        public const string StillUnknown = "StillUnknown";
        public const string PermanentError = "PermanentError";
        public const string NotConfigured = "NotConfigured";
    }
}
