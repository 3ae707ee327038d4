/*
 * Six string constants for test execution states, each holding text spelled exactly as its own
 * constant name.
 */
namespace OutPOSt.Models
{
    public static class PrroDpsTestExecutionStates
    {
        public const string Ready = "Ready";
        public const string Done = "Done";
        public const string Error = "Error";
        public const string NeedsReview = "NeedsReview";
        public const string Unsupported = "Unsupported";
        public const string Unconfigured = "Unconfigured";
    }
}
