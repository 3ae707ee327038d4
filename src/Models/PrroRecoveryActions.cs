/*
 * Six recovery action strings, each equal to its name: None, PreparePayload, two Requeue actions
 * for fiscal and service pre-send, NormalizeLocalStates and AdvanceSaga.
 */
namespace OutPOSt.Models
{
    public static class PrroRecoveryActions
    {
        public const string None = "None";
        public const string PreparePayload = "PreparePayload";
        public const string RequeueFiscalPreSend = "RequeueFiscalPreSend";
        public const string RequeueServicePreSend = "RequeueServicePreSend";
        public const string NormalizeLocalStates = "NormalizeLocalStates";
        public const string AdvanceSaga = "AdvanceSaga";
    }
}
