/*
 * Names the states, kinds and outcomes used by native PRRO code: a shift status decision, receipt
 * kinds, XML document shapes, acceptance item states, chain reservation kinds, workflow stages,
 * preparation and recovery states, startup recovery statuses and transport classifications. The
 * enums use explicit numbers and the string classes use const fields, so values match by number or
 * by exact, case-sensitive text.
 */
namespace OutPOSt.Infrastructure.Prro
{
    /// <summary>
    /// Blocked is 0, so a default or unassigned decision reads as Blocked.
    /// </summary>
    internal enum PrroDpsShiftStatusDecision
    {
        Blocked = 0,
        ConfirmedClosed = 1,
        AlreadyOpenBySameSigner = 2
    }

    public static class PrroFiscalReceiptKinds
    {
        public const string Sale = "Sale";
        public const string Return = "Return";
    }

    public enum PrroFiscalXmlDocumentShape
    {
        Unknown = 0,
        HeadOnlyDevelopment = 1,
        CompleteCheck = 2
    }

    public static class PrroNativeAcceptanceItemStates
    {
        public const string Pass = "PASS";
        public const string Blocked = "BLOCKED";
        public const string NeedsReview = "NEEDS_REVIEW";
        public const string ExpectedBlock = "EXPECTED_BLOCK";
        /// <summary>
        /// NotApplicable is stored as "N/A", not under its member name, and the other values are
        /// upper case, so text comparisons must use these exact strings.
        /// </summary>
        public const string NotApplicable = "N/A";
    }

    public static class PrroNativeChainReservationKinds
    {
        public const string OpenShift = "OpenShift";
        public const string Receipt = "Receipt";
        public const string Return = "Return";
        public const string ZReport = "ZReport";
        public const string Service = "Service";
    }

    public static class PrroNativeLocalWorkflowStages
    {
        public const string NotPrepared = "NotPrepared";
        public const string PreparedNeedsKep = "PreparedNeedsKep";
        public const string SignedNeedsReadiness = "SignedNeedsReadiness";
        public const string RecoveryRequired = "RecoveryRequired";
        public const string NeedsReview = "NeedsReview";
        public const string Accepted = "Accepted";
        public const string Rejected = "Rejected";
    }

    public static class PrroNativePreparationStatuses
    {
        public const string Prepared = "Prepared";
        public const string Blocked = "Blocked";
        public const string NeedsReview = "NeedsReview";
    }

    public static class PrroNativeRecoveryRunStates
    {
        public const string Started = "Started";
        public const string Completed = "Completed";
        public const string Failed = "Failed";
        public const string Interrupted = "Interrupted";
    }

    public static class PrroNativeSchemaFamilies
    {
        public const string FiscalCheck = "FiscalCheck";
    }

    public static class PrroNativeStartupRecoveryStatuses
    {
        /// <summary>
        /// Unlike most sets in this file, these values are upper snake case.
        /// </summary>
        public const string Ready = "READY";
        public const string ReadyWithPending = "READY_WITH_PENDING";
        public const string NeedsReview = "NEEDS_REVIEW";
        public const string Blocked = "BLOCKED";
    }

    /// <summary>
    /// Accepted, Rejected and NeedsReview have the same text here as in
    /// PrroNativeLocalWorkflowStages, so a bare string cannot show which set it came from.
    /// </summary>
    public static class PrroNativeTransportClassifications
    {
        public const string Accepted = "Accepted";
        public const string Rejected = "Rejected";
        public const string TransportUnknown = "TransportUnknown";
        public const string NeedsReview = "NeedsReview";
    }
}
