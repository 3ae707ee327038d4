/*
 * Two job operation strings, Sale and Return, with the same texts as PrroFiscalPayloadOperations.
 */
namespace OutPOSt.Models
{
    public static class PrroJobOperations
    {
        public const string Sale = "Sale";
        public const string Return = "Return";
    }
}
