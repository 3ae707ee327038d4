/*
 * Three routing health severity strings, Error, Warning and Info, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroRoutingHealthSeverities
    {
        public const string Error = "Error";
        public const string Warning = "Warning";
        public const string Info = "Info";
    }
}
