/*
 * Three recovery severity strings, Warning, Attention and Uncertain, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroRecoverySeverities
    {
        public const string Warning = "Warning";
        public const string Attention = "Attention";
        public const string Uncertain = "Uncertain";
    }
}
