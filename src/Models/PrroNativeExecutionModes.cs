/*
 * Two execution mode strings, Observe and Block, each equal to its name.
 */
namespace OutPOSt.Models
{
    public static class PrroNativeExecutionModes
    {
        public const string Observe = "Observe";
        public const string Block = "Block";
    }
}
