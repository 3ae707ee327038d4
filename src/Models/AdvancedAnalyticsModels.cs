/*
 * Plain data models for product price and purchase history, sales reporting, product search, the
 * loyalty program, promotion statistics, and the PRRO card-acquiring and fiscal-routing workflow.
 * Each class is a set of settable properties with no constructor logic and no state shared between
 * instances. Expression-bodied getters derive totals, readiness flags and display text from the
 * stored fields on every read, so they always reflect the current values. Status and kind fields
 * are plain strings matched with ordinal, case-sensitive comparisons, so a value differing only in
 * case falls into the fallback branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    /// <summary>
    /// A single recorded pair of purchase and retail prices, together with the kind of event that
    /// produced it, the user and the time of the change.
    /// </summary>
    public sealed class ProductPriceHistoryEntry
    {
        public long Id { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal RetailPrice { get; set; }
        public string SourceType { get; set; }
        /// <summary>
        /// Maps the known SourceType codes to localized labels through an exact, case-sensitive
        /// switch. An unknown code is shown as it is, and null becomes an empty string. For
        /// example, "PurchaseSession" returns the translated label, while "Import" returns
        /// "Import".
        /// </summary>
        public string SourceDisplay
        {
            get
            {
                switch (SourceType)
                {
                    case "ProductCreated": return LocalizationService.T("Створення товару");
                    case "ProductEdited": return LocalizationService.T("Ручна зміна");
                    case "PurchaseSession": return LocalizationService.T("Сесія приходу");
                    case "Initial": return LocalizationService.T("Початковий стан");
                    case "DirectorRemote": return LocalizationService.T("Кабінет директора");
                    case "MiniT400Sync": return LocalizationService.T("Синхронізація MINI-T400ME");
                    default: return SourceType ?? string.Empty;
                }
            }
        }
        public long? ReferenceId { get; set; }
        public string UserName { get; set; }
        public DateTime ChangedAt { get; set; }
    }

    public sealed class ProductPurchaseHistoryEntry
    {
        public long PurchaseItemId { get; set; }
        public string PurchaseNumber { get; set; }
        public string SessionNumber { get; set; }
        public DateTime SessionDate { get; set; }
        public string SupplierName { get; set; }
        public decimal Quantity { get; set; }
        public string UnitName { get; set; }
        public decimal UnitCost { get; set; }
        public decimal MarkupPercent { get; set; }
        public decimal RetailPrice { get; set; }
    }

    public sealed class ProductSalesReportRow
    {
        public long ProductId { get; set; }
        public string Sku { get; set; }
        public string ProductName { get; set; }
        public decimal SoldQuantity { get; set; }
        public decimal ReturnedQuantity { get; set; }
        /// <summary>
        /// This can go negative when returns exceed sales in the period. For example, 3 sold and 5
        /// returned gives -2.
        /// </summary>
        public decimal NetQuantity => SoldQuantity - ReturnedQuantity;
        public decimal SalesAmount { get; set; }
        public decimal ReturnAmount { get; set; }
        public decimal NetRevenue => SalesAmount - ReturnAmount;
        public decimal NetCost { get; set; }
        /// <summary>
        /// Recomputed on each read from the two money pairs. For example, sales 500, returns 100
        /// and NetCost 250 give NetRevenue 400 and GrossProfit 150.
        /// </summary>
        public decimal GrossProfit => NetRevenue - NetCost;
    }

    public sealed class ProductSearchCriteria
    {
        public string AnyText { get; set; }
        public string InternalCode { get; set; }
        public string Name { get; set; }
        public string Sku { get; set; }
        public string Barcode { get; set; }
        public string Category { get; set; }
        public decimal? PriceFrom { get; set; }
        public decimal? PriceTo { get; set; }
        public decimal? StockFrom { get; set; }
        public decimal? StockTo { get; set; }
        /// <summary>
        /// A freshly constructed instance has the goods flag on and the services flag off. All text
        /// and range members start as null.
        /// </summary>
        public bool IncludeGoods { get; set; } = true;
        public bool IncludeServices { get; set; }
    }

    public sealed class LoyaltyProgramSettings
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// The defaults are a 3 percent earn rate and a 20 percent spend cap, and the program
        /// starts disabled.
        /// </summary>
        public decimal EarnPercent { get; set; } = 3;
        public decimal MaximumSpendPercent { get; set; } = 20;
        /// <summary>
        /// Joins the three settings with "|", formatting the numbers with the invariant culture so
        /// the decimal separator does not depend on the UI culture. The bool renders as "True" or
        /// "False". For example, enabled with 3 and 20 gives "True|3|20". Note that 3 and 3.0
        /// format differently, so equal amounts with different scale produce different strings.
        /// </summary>
        public string Revision => Enabled + "|" + EarnPercent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + MaximumSpendPercent.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class LoyaltyCartQuote
    {
        public LoyaltyProgramSettings Settings { get; set; }
        public decimal Balance { get; set; }
        public decimal MaximumSpend { get; set; }
        public decimal Spend { get; set; }
        /// <summary>
        /// One discount value per cart line. Nothing here ties the array length to a line count.
        /// </summary>
        public decimal[] LineDiscounts { get; set; }
    }

    public sealed class LoyaltyHistoryRow
    {
        public DateTime CreatedAt { get; set; }
        public string CustomerName { get; set; }
        public string SaleNumber { get; set; }
        public string Operation { get; set; }
        public decimal Amount { get; set; }
        public string Comment { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// A chain of exact string comparisons picks the label key before translation. Any
        /// operation not matched by the first five codes, including null, gets the manual write-off
        /// label.
        /// </summary>
        public string OperationDisplay => LocalizationService.T("SaleEarn" == Operation ? "Нараховано за покупку" : "SaleSpend" == Operation ? "Використано в чеку" : "ReturnEarn" == Operation ? "Скасовано нарахування" : "ReturnSpend" == Operation ? "Повернено використані бонуси" : "ManualAccrual" == Operation ? "Ручне нарахування" : "Ручне списання");
    }
    public sealed class PromotionStatisticsRow
    {
        public long PromotionId { get; set; }
        public string Name { get; set; }
        public int ReceiptCount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal NetRevenue { get; set; }
    }

    /// <summary>
    /// One queued card-acquiring operation for a sale or return leg. It carries its routing
    /// identifiers, its idempotency key and request fingerprint, its attempt counter, the
    /// provider's response fields and the lifecycle timestamps.
    /// </summary>
    public sealed class PrroAcquiringJobRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string OperationType { get; set; }
        public long? SourceJobId { get; set; }
        public long? SaleId { get; set; }
        public long? SaleLegId { get; set; }
        public long? ReturnId { get; set; }
        public long? ReturnLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public long MerchantProfileId { get; set; }
        public string MerchantProfileName { get; set; }
        public string ProviderKey { get; set; }
        public string MerchantLabel { get; set; }
        public string TerminalLabel { get; set; }
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string IdempotencyKey { get; set; }
        public string RequestFingerprint { get; set; }
        public string Status { get; set; }
        public int AttemptCount { get; set; }
        public string ProviderOperationId { get; set; }
        public string ApprovalCode { get; set; }
        public string ReceiptReference { get; set; }
        public string ProviderStatus { get; set; }
        public string LastError { get; set; }
        public string LastTransitionNote { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? PreparingAt { get; set; }
        public DateTime? SendStartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        /// <summary>
        /// A new record starts with the gate set to "Ready".
        /// </summary>
        public string ExecutionGate { get; set; } = "Ready";
        /// <summary>
        /// An exact "Refund" gives the localized refund label. "Reversal" is returned as a literal
        /// without translation. Any other value, including null, gives the localized payment label.
        /// </summary>
        public string OperationDisplay => string.Equals(OperationType, "Refund", StringComparison.Ordinal) ? LocalizationService.T("Повернення") : string.Equals(OperationType, "Reversal", StringComparison.Ordinal) ? "Reversal" : LocalizationService.T("Оплата");
        /// <summary>
        /// Formats with N2 in the current culture. The currency falls back to "UAH" only when it is
        /// null; an empty string stays empty.
        /// </summary>
        public string AmountDisplay => Amount.ToString("N2") + " " + (Currency ?? "UAH");
        /// <summary>
        /// True only for the exact status "NeedsReview". Other attention states such as "Error" do
        /// not set it.
        /// </summary>
        public bool RequiresReview => string.Equals(Status, "NeedsReview", StringComparison.Ordinal);
    }
    /// <summary>
    /// One delivery attempt of a job, linked to its job through JobId and numbered by
    /// AttemptNumber. It keeps the key and fingerprint used for that attempt.
    /// </summary>
    public sealed class PrroAcquiringAttemptRecord
    {
        public long Id { get; set; }
        public long JobId { get; set; }
        public int AttemptNumber { get; set; }
        public string IdempotencyKey { get; set; }
        public string RequestFingerprint { get; set; }
        public string DeliveryState { get; set; }
        public string ProviderOperationId { get; set; }
        public string ProviderStatus { get; set; }
        public string Error { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? ResponseAt { get; set; }
    }
    public sealed class PrroAcquiringProviderRequest
    {
        public long JobId { get; set; }
        public string OperationType { get; set; }
        public string IdempotencyKey { get; set; }
        public string RequestFingerprint { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public long MerchantProfileId { get; set; }
        public string ProviderKey { get; set; }
        public string MerchantLabel { get; set; }
        public string TerminalLabel { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string PaymentType { get; set; }
        public string SourceProviderOperationId { get; set; }
        public string SourceApprovalCode { get; set; }
        public string SourceReceiptReference { get; set; }
    }
    public sealed class PrroAcquiringProviderSendResult
    {
        public string ResultKind { get; set; }
        public string ProviderOperationId { get; set; }
        public string ApprovalCode { get; set; }
        public string ReceiptReference { get; set; }
        public string ProviderStatus { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Builds a result whose ResultKind is "NotConfigured" and whose Error holds the message.
        /// All provider fields stay null.
        /// </summary>
        public static PrroAcquiringProviderSendResult NotConfigured(string message)
        {
            return new PrroAcquiringProviderSendResult { ResultKind = "NotConfigured", Error = message };
        }
    }
    public sealed class PrroAcquiringProviderReconcileResult
    {
        public string ResultKind { get; set; }
        public string ProviderOperationId { get; set; }
        public string ApprovalCode { get; set; }
        public string ReceiptReference { get; set; }
        public string ProviderStatus { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// This mirrors the send-result factory: ResultKind is "NotConfigured", the message goes to
        /// Error, and every other field stays null.
        /// </summary>
        public static PrroAcquiringProviderReconcileResult NotConfigured(string message)
        {
            return new PrroAcquiringProviderReconcileResult { ResultKind = "NotConfigured", Error = message };
        }
    }
    public sealed class PrroAcquiringQueueSummary
    {
        public int Pending { get; set; }
        public int Preparing { get; set; }
        public int Sending { get; set; }
        public int Done { get; set; }
        public int Declined { get; set; }
        public int Error { get; set; }
        public int NeedsReview { get; set; }
        public int Cancelled { get; set; }
        /// <summary>
        /// Blocking counts every status except Done, Declined and Cancelled. Attention is the
        /// subset Sending, Error and NeedsReview. For example, 2 pending, 1 sending and 1 error
        /// give Blocking 4 and Attention 2.
        /// </summary>
        public int Blocking => Pending + Preparing + Sending + Error + NeedsReview;
        public int Attention => Sending + Error + NeedsReview;
        /// <summary>
        /// Only the first label is localized. Preparing, Declined and Cancelled are left out of
        /// this text.
        /// </summary>
        public string Display => LocalizationService.T("Очікує: ") + Pending + " · Sending: " + Sending + " · NeedsReview: " + NeedsReview + " · Error: " + Error + " · Done: " + Done;
    }
    public sealed class PrroAcquiringPreparationResult
    {
        public long StoreId { get; set; }
        public long? SaleId { get; set; }
        public long? ReturnId { get; set; }
        /// <summary>
        /// Both lists start empty, so Total and Summary work on a fresh instance. Total returns 0
        /// when there are no jobs, and it needs Jobs to be non-null.
        /// </summary>
        public List<PrroAcquiringJobRecord> Jobs { get; set; } = new List<PrroAcquiringJobRecord>();
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// For example, jobs of 150.00 and 49.50 sum to 199.50, which Summary shows with two jobs
        /// and the amount formatted as N2.
        /// </summary>
        public decimal Total => Jobs.Sum(x => x.Amount);
        public string Summary => "Acquiring jobs: " + Jobs.Count + LocalizationService.T(" · сума: ") + Total.ToString("N2") + LocalizationService.T(" грн");
    }
    public sealed class PrroAcquiringRecoveryResult
    {
        /// <summary>
        /// Counts from a recovery pass: jobs moved from Preparing back to Pending, and jobs moved
        /// from Sending to NeedsReview.
        /// </summary>
        public int PreparingReturnedToPending { get; set; }
        public int SendingMovedToNeedsReview { get; set; }
    }
    public sealed class PrroMerchantProfileRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string Name { get; set; }
        public string ProviderKey { get; set; }
        public string MerchantLabel { get; set; }
        public string TerminalLabel { get; set; }
        public bool IsEnabled { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Display replaces only a null name or entity with "—". DetailsDisplay uses
        /// IsNullOrWhiteSpace, so blank labels are replaced as well.
        /// </summary>
        public string Display => (Name ?? "—") + " · " + (LegalEntityName ?? "—");
        public string DetailsDisplay => (string.IsNullOrWhiteSpace(MerchantLabel) ? "merchant —" : MerchantLabel) + " · " + (string.IsNullOrWhiteSpace(TerminalLabel) ? "terminal —" : TerminalLabel);
    }
    public sealed class PrroPaymentRouteRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public long MerchantLegalEntityId { get; set; }
        public string PaymentType { get; set; }
        public long MerchantProfileId { get; set; }
        public string MerchantProfileName { get; set; }
        public string ProviderKey { get; set; }
        public bool MerchantEnabled { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// A route is shown as ready only when it is active and its merchant profile is enabled. If
        /// either flag is false, it gets the disabled label.
        /// </summary>
        public string StateDisplay
        {
            get
            {
                if (!IsActive || !MerchantEnabled)
                {
                    return LocalizationService.T("Вимкнений");
                }

                return LocalizationService.T("Готовий");
            }
        }
    }
    public sealed class PrroAcquiringAllocationPreview
    {
        public int LegOrdinal { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
        public long? MerchantProfileId { get; set; }
        public string MerchantProfileName { get; set; }
        public string ProviderKey { get; set; }
        public string Error { get; set; }
        public string Warning { get; set; }
        /// <summary>
        /// Resolution depends only on Error being null or whitespace. A non-empty Warning does not
        /// make an allocation unresolved.
        /// </summary>
        public bool IsResolved => string.IsNullOrWhiteSpace(Error);
        /// <summary>
        /// Falls back to "—" when the merchant profile name is null or blank, for example when no
        /// route matched.
        /// </summary>
        public string RouteDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(MerchantProfileName))
                {
                    return MerchantProfileName;
                }

                return "—";
            }
        }
    }
    public sealed class PrroAcquiringPreview
    {
        public long StoreId { get; set; }
        public long SaleId { get; set; }
        /// <summary>
        /// Readiness depends only on the Errors count. Warnings never block.
        /// </summary>
        public bool IsReady => Errors.Count == 0;
        public List<PrroAcquiringAllocationPreview> Allocations { get; set; } = new List<PrroAcquiringAllocationPreview>();
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// Sums allocations whose PaymentType equals "Card" ignoring case. A null payment type is
        /// excluded.
        /// </summary>
        public decimal CardTotal => Allocations.Where(x => string.Equals(x.PaymentType, "Card", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
        public string Summary
        {
            get
            {
                if (!IsReady)
                {
                    return LocalizationService.T("Еквайринг НЕ готовий · помилок: ") + Errors.Count;
                }

                // The route count includes only allocations that have a MerchantProfileId. For
                // example, three card allocations with two merchants assigned report 2 routes,
                // though such a preview has Errors only if the errors list was filled.
                return LocalizationService.T("Еквайринг готовий · карткою: ") + CardTotal.ToString("N2") + LocalizationService.T(" грн · маршрутів: ") + Allocations.Count(x => x.MerchantProfileId.HasValue);
            }
        }
    }
    public sealed class PrroInlineProfileChoice
    {
        public long? FiscalProfileId { get; set; }
        public string Name { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// A null FiscalProfileId marks the choice as inherited rather than as a specific profile.
        /// </summary>
        public bool IsInherited => !FiscalProfileId.HasValue;
    }
    public sealed class PrroInlineRouteState
    {
        public long? FiscalProfileId { get; set; }
        public bool ManagedByOtherProvider { get; set; }
        public string Description { get; set; }
    }

    public sealed class PrroCashierFiscalPreflightIssue
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public long? ProductId { get; set; }
        public string ProductName { get; set; }
        public long? FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public string RouteSource { get; set; }
        public bool CanEditProduct { get; set; }
        public bool CanCaptureMarks { get; set; }
        /// <summary>
        /// When ProductName is null or blank, only the message is shown. Otherwise the text is
        /// "name: message".
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(ProductName) ? Message : ProductName + ": " + Message;
    }

    public sealed class PrroCashierFiscalPreflightResult
    {
        public string OperationType { get; set; }
        public long StoreId { get; set; }
        /// <summary>
        /// The default state is "NotApplicable", so a fresh result is neither applicable nor
        /// allowed.
        /// </summary>
        public string State { get; set; } = "NotApplicable";
        public int NativeLines { get; set; }
        public int ForeignLines { get; set; }
        public List<PrroCashierFiscalPreflightIssue> Issues { get; set; } = new List<PrroCashierFiscalPreflightIssue>();
        public bool Applicable => !string.Equals(State, "NotApplicable", StringComparison.Ordinal);
        /// <summary>
        /// Both conditions are required: State must be exactly "Ready" and the issue list must be
        /// empty. A "Ready" state with one issue still counts as blocked.
        /// </summary>
        public bool Allowed => string.Equals(State, "Ready", StringComparison.Ordinal) && Issues.Count == 0;
        /// <summary>
        /// The checks run in order: not applicable first, then allowed, otherwise the blocked text
        /// with the issue count.
        /// </summary>
        public string Summary
        {
            get
            {
                if (!Applicable) return LocalizationService.T("Native ПРРО preflight не застосовується до цього документа.");
                if (Allowed) return LocalizationService.T("Native ПРРО preflight: готово.");
                return LocalizationService.T("Native ПРРО preflight заблокував документ: ") + Issues.Count + LocalizationService.T(" зауваж.");
            }
        }
        /// <summary>
        /// Each issue is rendered on its own line with a bullet prefix. An empty list shows "—".
        /// </summary>
        public string IssuesDisplay => Issues.Count == 0 ? "—" : string.Join(Environment.NewLine, Issues.Select(x => "• " + x.Display));
    }

    public sealed class PrroCashierRouteResolution
    {
        public long ProductId { get; set; }
        public long? CategoryId { get; set; }
        public long? FiscalProfileId { get; set; }
        public string RuleSource { get; set; }
    }

    public sealed class PrroCashierStatusRecord
    {
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public long? StoreId { get; set; }
        public long? SagaId { get; set; }
        public string ResultKind { get; set; }
        public string WorkflowStatus { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class PrroCashierStatusView
    {
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public long? StoreId { get; set; }
        public long? SagaId { get; set; }
        /// <summary>
        /// The default severity "Hidden" keeps a new view invisible. Any other severity string
        /// makes it visible.
        /// </summary>
        public string Severity { get; set; } = "Hidden";
        public string Title { get; set; }
        public string Details { get; set; }
        public string SagaStatus { get; set; }
        public bool RequiresAttention { get; set; }
        public bool Visible => !string.Equals(Severity, "Hidden", StringComparison.Ordinal);
        /// <summary>
        /// Recovery can be opened only for a visible view with a positive saga id and a positive
        /// store id. A null or zero value for either disables it.
        /// </summary>
        public bool CanOpenRecovery => Visible && SagaId.HasValue && SagaId.Value > 0 && StoreId.HasValue && StoreId.Value > 0;
        /// <summary>
        /// An exact "Return" gives the return label. Anything else, including null, is shown as a
        /// sale.
        /// </summary>
        public string OperationDisplay => string.Equals(OperationType, "Return", StringComparison.Ordinal) ? LocalizationService.T("Повернення") : LocalizationService.T("Продаж");
    }

    public sealed class PrroCashierWorkflowResult
    {
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public long? StoreId { get; set; }
        public long? SagaId { get; set; }
        /// <summary>
        /// The default kind is "NotApplicable". NativeManaged is true only for "Prepared", and
        /// RequiresAttention is true only for "Attention", so the two are never true together.
        /// </summary>
        public string ResultKind { get; set; } = "NotApplicable";
        public string SagaStatus { get; set; }
        public string Message { get; set; }
        public bool NativeManaged => string.Equals(ResultKind, "Prepared", StringComparison.Ordinal);
        public bool RequiresAttention => string.Equals(ResultKind, "Attention", StringComparison.Ordinal);
    }

    /// <summary>
    /// Per-category fiscal overrides. Each value has an Inherit flag that defaults to true, and the
    /// marking mode starts as "None". Exists stays false until set.
    /// </summary>
    public sealed class PrroCategoryFiscalSettings
    {
        public long StoreId { get; set; }
        public long CategoryId { get; set; }
        public long? TaxGroupId { get; set; }
        public bool InheritTaxGroup { get; set; } = true;
        public string Uktzed { get; set; }
        public bool InheritUktzed { get; set; } = true;
        public string MarkingMode { get; set; } = "None";
        public bool InheritMarkingMode { get; set; } = true;
        public bool Exists { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class PrroStoreFiscalDefaults
    {
        public long StoreId { get; set; }
        public long? TaxGroupId { get; set; }
        public string MarkingMode { get; set; } = "None";
        public DateTime UpdatedAt { get; set; }
    }
    /// <summary>
    /// Defaults mark the tax group and UKTZED sources as "Missing" and the marking source as
    /// "StoreDefault", with marking mode "None". These hold until the fields are filled in.
    /// </summary>
    public sealed class PrroResolvedProductFiscalSettings
    {
        public long StoreId { get; set; }
        public long ProductId { get; set; }
        public long? CategoryId { get; set; }
        public long? TaxGroupId { get; set; }
        public string TaxGroupCode { get; set; }
        public bool TaxGroupActive { get; set; }
        public bool ProtocolMappingVerified { get; set; }
        public string TaxGroupSource { get; set; } = "Missing";
        public string Uktzed { get; set; }
        public string UktzedSource { get; set; } = "Missing";
        public bool RequiresUktzed { get; set; }
        public string MarkingMode { get; set; } = "None";
        public string MarkingModeSource { get; set; } = "StoreDefault";
        public bool RequiresProductBarcode { get; set; }
        public bool RequiresExciseMark { get; set; }
        public PrroFiscalTaxGroup TaxGroup { get; set; }
        /// <summary>
        /// Each part is labelled through localization, while the source words come from
        /// DisplaySource untranslated.
        /// </summary>
        public string SourceDisplay => LocalizationService.T("податок: ") + DisplaySource(TaxGroupSource) + LocalizationService.T(" · УКТ ЗЕД: ") + DisplaySource(UktzedSource) + LocalizationService.T(" · маркування: ") + DisplaySource(MarkingModeSource);
        /// <summary>
        /// Maps "Product", "Category" and "StoreDefault" to fixed words with exact comparisons. Any
        /// other value, including "Missing" and null, falls to the last word.
        /// </summary>
        private static string DisplaySource(string source)
        {
            return source == "Product"
                ? "товар"
                : source == "Category"
                    ? "категорія"
                    : source == "StoreDefault"
                        ? "default"
                        : "не задано";
        }
    }
    public sealed class PrroFiscalTaxGroupChoice
    {
        public long? TaxGroupId { get; set; }
        public bool Inherit { get; set; }
        public string Display { get; set; }
    }
    public sealed class PrroFiscalMarkingChoice
    {
        public bool Inherit { get; set; }
        public string Mode { get; set; }
        public string Display { get; set; }
    }
    public sealed class PrroCatalogFiscalProductSource
    {
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public bool HasBarcode { get; set; }
    }
    public sealed class PrroCatalogFiscalReadinessRow
    {
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public string TaxGroupCode { get; set; }
        public string TaxGroupSource { get; set; }
        public string Uktzed { get; set; }
        public string UktzedSource { get; set; }
        public string MarkingMode { get; set; }
        public bool HasBarcode { get; set; }
        public List<string> Issues { get; set; } = new List<string>();
        /// <summary>
        /// A row is ready only when it has no issues. StateDisplay and IssuesDisplay follow from
        /// the same count.
        /// </summary>
        public bool IsReady => Issues.Count == 0;
        public string StateDisplay => IsReady ? LocalizationService.T("Готово") : LocalizationService.T("Потрібна увага");
        public string IssuesDisplay => Issues.Count == 0 ? "—" : string.Join("; ", Issues);
        /// <summary>
        /// A null code shows as "—", and the UKTZED part is added only when it is not blank. For
        /// example, code "A" with "1234" gives "A · 1234", and a null code with no UKTZED gives
        /// "—".
        /// </summary>
        public string FiscalDisplay => (TaxGroupCode ?? "—") + (string.IsNullOrWhiteSpace(Uktzed) ? string.Empty : " · " + Uktzed);
    }
}
