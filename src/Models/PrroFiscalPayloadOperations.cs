/*
 * Two payload operation strings, Sale and Return, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalPayloadOperations
    {
        public const string Sale = "Sale";
        public const string Return = "Return";
    }
}
