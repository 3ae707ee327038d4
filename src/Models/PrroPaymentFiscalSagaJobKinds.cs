/*
 * Two saga job kind strings, Acquiring and Fiscal, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroPaymentFiscalSagaJobKinds
    {
        public const string Acquiring = "Acquiring";
        public const string Fiscal = "Fiscal";
    }
}
