/*
 * Holds shared model values: diagnostic severities, excise signing parties, fiscal provider type
 * strings, routing scopes, legal entity types, module keys and license states.
 */
namespace OutPOSt.Models
{
    /// <summary>
    /// It has the same names and numbers as ReleaseGateSeverity but is a separate type, so
    /// converting between them takes a cast, which maps by number.
    /// </summary>
    public enum DiagnosticSeverity
    {
        Pass = 0,
        Warning = 1,
        Failure = 2
    }

    public enum EExciseAedSigningParty
    {
        Sender = 0,
        Recipient = 1,
        Custodian = 2
    }

    public static class FiscalProviderTypes
    {
        /// <summary>
        /// Values differ from member names in spelling and case, for example CheckBox is "Checkbox"
        /// and MiniT400 is "MiniT400ME", and matching uses the string values.
        /// </summary>
        public const string CheckBox = "Checkbox";
        public const string OutPostPrro = "OutPOStPRRO";
        public const string MiniT400 = "MiniT400ME";
    }

    public static class FiscalRoutingScopes
    {
        public const string Product = "Product";
        public const string Category = "Category";
        public const string Default = "Default";
    }

    public static class LegalEntityTypes
    {
        public const string Fop = "FOP";
        public const string LegalEntity = "LegalEntity";
    }

    public static class ModuleKeys
    {
        public const string PurchaseOrders = "purchase-orders";
        public const string AutoReplenishment = "auto-replenishment";
        public const string MultiLocationTransfers = "multi-location-transfers";
        public const string PromotionsLoyalty = "promotions-loyalty";
        public const string LabelsPrinting = "labels-printing";
        public const string BatchExpiry = "batch-expiry";
        public const string AdvancedAnalytics = "advanced-analytics";
        public const string DirectorNetwork = "director-network";
        public const string EExcise = "e-excise";
        public const string NativePrro = "native-prro";
        /// <summary>
        /// The legacy key is a distinct string, so it does not match NativePrro.
        /// </summary>
        public const string LegacyNativePrro = "native-prro-preview";
    }

    public enum OutpostLicenseState
    {
        Demo = 0,
        Activated = 1,
        Invalid = 2,
        WrongComputer = 3,
        TrialActivationRequired = 4,
        TrialActive = 5,
        TrialExpired = 6,
        TrialClockReview = 7
    }
}
