/*
 * Two schema status strings, Unverified and Verified, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalXmlSchemaStatuses
    {
        public const string Unverified = "Unverified";
        public const string Verified = "Verified";
    }
}
