/*
 * Three marking mode strings, None, Optional and RequiredPerUnit, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalMarkingModes
    {
        public const string None = "None";
        public const string Optional = "Optional";
        public const string RequiredPerUnit = "RequiredPerUnit";
    }
}
