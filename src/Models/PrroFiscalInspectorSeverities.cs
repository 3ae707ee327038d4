/*
 * Four severity strings for the fiscal inspector, with Success alongside Info, Warning and Error;
 * each equals its name.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalInspectorSeverities
    {
        public const string Info = "Info";
        public const string Warning = "Warning";
        public const string Error = "Error";
        public const string Success = "Success";
    }
}
