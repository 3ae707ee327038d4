/*
 * Two saga operation strings, Sale and Return, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroPaymentFiscalSagaOperations
    {
        public const string Sale = "Sale";
        public const string Return = "Return";
    }
}
