/*
 * Five provider result kind strings, each equal to its name, from Success through
 * ConfirmedNotAccepted, PermanentError and Uncertain to NotConfigured.
 */
namespace OutPOSt.Models
{
    public static class PrroProviderResultKinds
    {
        public const string Success = "Success";
        public const string ConfirmedNotAccepted = "ConfirmedNotAccepted";
        public const string PermanentError = "PermanentError";
        public const string Uncertain = "Uncertain";
        public const string NotConfigured = "NotConfigured";
    }
}
