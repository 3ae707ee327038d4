/*
 * Three service operation strings, OpenShift, XReport and ZReport, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroNativeServiceOperations
    {
        public const string OpenShift = "OpenShift";
        public const string XReport = "XReport";
        public const string ZReport = "ZReport";
    }
}
