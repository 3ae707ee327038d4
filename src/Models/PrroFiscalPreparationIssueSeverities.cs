/*
 * Three issue severity strings, each equal to its name, listed from Error down to Info.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalPreparationIssueSeverities
    {
        public const string Error = "Error";
        public const string Warning = "Warning";
        public const string Info = "Info";
    }
}
