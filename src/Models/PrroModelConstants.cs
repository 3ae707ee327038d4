/*
 * Defines string and integer constants for PRRO acquiring jobs and provider results, cashier
 * fiscal preflight, cashier status and workflow results, chain anchoring and trust, day operation
 * states, and DPS check types, environments, local numbers and service document types. String
 * values are compared by exact text, so changing one changes what it matches. Because these are
 * public const fields, assemblies built against them keep the old value until they are rebuilt.
 */
namespace OutPOSt.Models
{
    public static class PrroAcquiringExecutionGates
    {
        public const string Ready = "Ready";
        public const string AwaitFiscal = "AwaitFiscal";
        public const string Blocked = "Blocked";
    }

    public static class PrroAcquiringJobStatuses
    {
        public const string Pending = "Pending";
        public const string Preparing = "Preparing";
        public const string Sending = "Sending";
        public const string Done = "Done";
        public const string Declined = "Declined";
        public const string Error = "Error";
        public const string NeedsReview = "NeedsReview";
        public const string Cancelled = "Cancelled";
    }

    public static class PrroAcquiringOperations
    {
        public const string Sale = "Sale";
        public const string Refund = "Refund";
        public const string Reversal = "Reversal";
    }

    /// <summary>
    /// Send-side kinds say Uncertain where reconcile-side kinds say StillUnknown; the two sets
    /// share only PermanentError and NotConfigured.
    /// </summary>
    public static class PrroAcquiringProviderResultKinds
    {
        public const string Success = "Success";
        public const string ConfirmedNotAccepted = "ConfirmedNotAccepted";
        public const string PermanentError = "PermanentError";
        public const string Uncertain = "Uncertain";
        public const string NotConfigured = "NotConfigured";
    }

    public static class PrroAcquiringReconcileResultKinds
    {
        public const string FoundSuccess = "FoundSuccess";
        public const string ConfirmedAbsent = "ConfirmedAbsent";
        public const string StillUnknown = "StillUnknown";
        public const string PermanentError = "PermanentError";
        public const string NotConfigured = "NotConfigured";
    }

    public static class PrroCashierFiscalPreflightIssueCodes
    {
        /// <summary>
        /// Issue codes are upper snake case, unlike the PascalCase states around them.
        /// </summary>
        public const string RouteMissing = "ROUTE_MISSING";
        public const string RouteUnavailable = "ROUTE_UNAVAILABLE";
        public const string MixedProvider = "MIXED_PROVIDER";
        public const string TaxGroupMissing = "TAX_GROUP_MISSING";
        public const string TaxGroupInactive = "TAX_GROUP_INACTIVE";
        public const string TaxMappingUnverified = "TAX_MAPPING_UNVERIFIED";
        public const string UktzedMissing = "UKTZED_MISSING";
        public const string BarcodeMissing = "BARCODE_MISSING";
        public const string PaymentMappingMissing = "PAYMENT_MAPPING_MISSING";
        public const string ExciseMarksMissing = "EXCISE_MARKS_MISSING";
        public const string ExciseMarksCount = "EXCISE_MARKS_COUNT";
        public const string ExciseMarksDuplicate = "EXCISE_MARKS_DUPLICATE";
        public const string ExciseFractionalQuantity = "EXCISE_FRACTIONAL_QUANTITY";
        public const string OriginalSnapshotMissing = "ORIGINAL_SNAPSHOT_MISSING";
        public const string ReturnMarkNotOriginal = "RETURN_MARK_NOT_ORIGINAL";
        public const string ReturnMarkAlreadyReturned = "RETURN_MARK_ALREADY_RETURNED";
    }

    /// <summary>
    /// Ready and Blocked have the same text as in PrroAcquiringExecutionGates, so the constant
    /// class, not the string, tells them apart.
    /// </summary>
    public static class PrroCashierFiscalPreflightStates
    {
        public const string NotApplicable = "NotApplicable";
        public const string Ready = "Ready";
        public const string Blocked = "Blocked";
    }

    public static class PrroCashierStatusSeverities
    {
        public const string Hidden = "Hidden";
        public const string Info = "Info";
        public const string Warning = "Warning";
        public const string Error = "Error";
        public const string Success = "Success";
    }

    public static class PrroCashierWorkflowResultKinds
    {
        /// <summary>
        /// NotApplicable here is the text "NotApplicable", not the "N/A" used for native acceptance
        /// items.
        /// </summary>
        public const string NotApplicable = "NotApplicable";
        public const string Prepared = "Prepared";
        public const string Attention = "Attention";
        public const string LegacyFiscalChannel = "LegacyFiscalChannel";
    }

    public static class PrroChainAnchorSources
    {
        /// <summary>
        /// None is a non-null string value, so comparing against it finds an explicit None rather
        /// than a missing value.
        /// </summary>
        public const string None = "None";
        public const string LastChkValidated = "LastChkValidated";
        public const string AcceptedResponse = "AcceptedResponse";
    }

    public static class PrroChainTrustStates
    {
        public const string Unknown = "Unknown";
        public const string Trusted = "Trusted";
        public const string NeedsReview = "NeedsReview";
    }

    /// <summary>
    /// Six day states, stored as PascalCase strings that match their member names.
    /// </summary>
    public static class PrroDayOperationStates
    {
        public const string ClosedIdle = "ClosedIdle";
        public const string ClosedWithWork = "ClosedWithWork";
        public const string OpenWorking = "OpenWorking";
        public const string ReadyForZ = "ReadyForZ";
        public const string Transition = "Transition";
        public const string Attention = "Attention";
    }

    public static class PrroDpsCheckTypes
    {
        /// <summary>
        /// These are plain ints numbered 1 to 3, not strings like the sets above.
        /// </summary>
        public const int Check = 1;
        public const int ZReport = 2;
        public const int ServiceCheck = 3;
    }

    public static class PrroDpsEnvironments
    {
        /// <summary>
        /// The upper-case values "TEST" and "PRODUCTION" must match exactly.
        /// </summary>
        public const string Test = "TEST";
        public const string Production = "PRODUCTION";
    }

    public static class PrroDpsLocalNumbers
    {
        public const int OpenShift = 0;
        /// <summary>
        /// int.MaxValue is 2,147,483,647, the top of the int range, at the far end from OpenShift's
        /// 0; adding 1 overflows, wrapping to -2,147,483,648 in an unchecked context.
        /// </summary>
        public const int ConnectivityCheck = int.MaxValue;
    }

    public static class PrroDpsServiceDocumentTypes
    {
        /// <summary>
        /// Five consecutive numbers, 108 to 112, separate from PrroDpsCheckTypes.
        /// </summary>
        public const int OpenShift = 108;
        public const int EnterOffline = 109;
        public const int EnterOnline = 110;
        public const int ConnectivityCheck = 111;
        public const int OfflineNumberRange = 112;
    }
}
