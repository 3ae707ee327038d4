/*
 * Names integer status codes: Unknown is 0, Ok is 1, and every error constant is negative, running
 * from -1 to -16 with no gaps or repeats, so the sign alone separates success, unknown and
 * failure.
 */
namespace OutPOSt.Models
{
    public static class PrroDpsStatusCodes
    {
        public const int Unknown = 0;
        public const int Ok = 1;
        /// <summary>
        /// Error values count down by one from here, so a new error code would take -17 to stay
        /// distinct.
        /// </summary>
        public const int ErrorVerify = -1;
        public const int ErrorCheck = -2;
        public const int ErrorSave = -3;
        public const int ErrorUnknown = -4;
        public const int ErrorType = -5;
        public const int ErrorNotPreviousZReport = -6;
        public const int ErrorXml = -7;
        public const int ErrorXmlDate = -8;
        public const int ErrorXmlCheck = -9;
        public const int ErrorXmlZReport = -10;
        public const int ErrorOffline168 = -11;
        public const int ErrorBadPreviousHash = -12;
        public const int ErrorNotRegisteredRro = -13;
        public const int ErrorNotRegisteredSigner = -14;
        public const int ErrorNotOpenShift = -15;
        public const int ErrorOfflineId = -16;
    }
}
