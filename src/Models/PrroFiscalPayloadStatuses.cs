/*
 * Three payload status strings, Blocked, Prepared and Frozen, each holding its own name as text.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalPayloadStatuses
    {
        public const string Blocked = "Blocked";
        public const string Prepared = "Prepared";
        public const string Frozen = "Frozen";
    }
}
