/*
 * Six recovery item kind strings, each holding text identical to its constant name, covering
 * fiscal jobs, payload preparation, service and acquiring jobs, sagas and shifts.
 */
namespace OutPOSt.Models
{
    public static class PrroRecoveryItemKinds
    {
        public const string FiscalJob = "FiscalJob";
        public const string PayloadPreparation = "PayloadPreparation";
        public const string ServiceJob = "ServiceJob";
        public const string AcquiringJob = "AcquiringJob";
        public const string Saga = "Saga";
        public const string Shift = "Shift";
    }
}
