/*
 * Models for fiscal receipts: a queued receipt record with its local and provider ids and retry
 * state, queue counters, per-sale results, a provider receipt status, a startup recovery summary,
 * and the profiles, routing rules and per-item route decisions used to pick a profile. Display
 * properties turn raw status and type strings into localized labels and fall back to the raw value
 * or a dash for unknown input.
 */
using OutPOSt.Infrastructure;
using System;

namespace OutPOSt.Models
{
    /// <summary>
    /// One fiscal request per sale or return, holding the request and response JSON, attempt count,
    /// last error and next attempt time.
    /// </summary>
    public sealed class FiscalReceiptRecord
    {
        public long Id { get; set; }
        public string Provider { get; set; }
        public string DocumentType { get; set; }
        public long? SaleId { get; set; }
        public long? ReturnId { get; set; }
        public long? LocalCashShiftId { get; set; }
        public string ProviderShiftId { get; set; }
        public string ProviderReceiptId { get; set; }
        public string FiscalCode { get; set; }
        public DateTime? FiscalDate { get; set; }
        public string RequestId { get; set; }
        public string Status { get; set; }
        public string RequestJson { get; set; }
        public string ResponseJson { get; set; }
        public int AttemptCount { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? NextAttemptAt { get; set; }
        public DateTime? FiscalizedAt { get; set; }

        public string DocumentTypeDisplay
        {
            get
            {
                // Only "RETURN", matched case-insensitively, gives the return label; null and any
                // other value give the sale label.
                string type = string.Equals(DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase)
                    ? "Повернення"
                    : "Продаж";
                return LocalizationService.T(type);
            }
        }

        public string LocalNumberDisplay
        {
            get
            {
                // ReturnId takes precedence: a record with SaleId 5 and ReturnId 9 shows "RET #9";
                // with neither id set it shows a dash.
                if (ReturnId.HasValue) return "RET #" + ReturnId.Value;
                return SaleId.HasValue ? "SALE #" + SaleId.Value : "—";
            }
        }

        public string StatusDisplay
        {
            get
            {
                // Status is trimmed before a case-sensitive match, so " Done " maps to the done
                // label while "done" falls to default.
                switch ((Status ?? string.Empty).Trim())
                {
                    case "Pending": return LocalizationService.T("Очікує");
                    case "Sending": return LocalizationService.T("Відправлення");
                    case "Created": return LocalizationService.T("Обробляється");
                    case "Retry": return LocalizationService.T("У черзі");
                    case "Done": return LocalizationService.T("Фіскалізовано");
                    case "Error": return LocalizationService.T("Помилка");
                    case "NeedsReview": return LocalizationService.T("Потрібна увага");
                    // The default returns Status as stored, untrimmed; null or whitespace shows a
                    // dash.
                    default: return string.IsNullOrWhiteSpace(Status) ? "—" : Status;
                }
            }
        }
    }

    public sealed class FiscalQueueStats
    {
        public int Pending { get; set; }
        public int Done { get; set; }
        public int Errors { get; set; }
        public int NeedsReview { get; set; }
    }

    public sealed class FiscalizationResult
    {
        public long SaleId { get; set; }
        public long ReturnId { get; set; }
        public string DocumentType { get; set; }
        public string RequestId { get; set; }
        public string Status { get; set; }
        public string FiscalCode { get; set; }
        public bool IsFiscalized { get; set; }
        public bool IsPending { get; set; }
        public bool NeedsReview { get; set; }
        public string Message { get; set; }
    }

    public sealed class CheckBoxReceiptStatus
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public string FiscalCode { get; set; }
        public DateTime? FiscalDate { get; set; }
        public string ShiftId { get; set; }
        public string TransactionStatus { get; set; }
        public string ErrorMessage { get; set; }
        public string ResponseJson { get; set; }
    }

    public sealed class FiscalStartupRecoverySummary
    {
        public int InterruptedSendingReset { get; set; }
        public int CreatedWakeups { get; set; }
        public int OrphansMarkedForReview { get; set; }
        public int InvalidRequestIdsMarkedForReview { get; set; }
        public int ShiftMismatchesDetected { get; set; }
        /// <summary>
        /// Sums four of the five counters; ShiftMismatchesDetected appears in Display but is not
        /// added here.
        /// </summary>
        public int TotalChanges => InterruptedSendingReset + CreatedWakeups + OrphansMarkedForReview + InvalidRequestIdsMarkedForReview;
        public string Display =>
            LocalizationService.T("перервані=") + InterruptedSendingReset +
            LocalizationService.T(", очікування=") + CreatedWakeups +
            LocalizationService.T(", сироти=") + OrphansMarkedForReview +
            ", UUID=" + InvalidRequestIdsMarkedForReview +
            LocalizationService.T(", зміни=") + ShiftMismatchesDetected;
    }

    /// <summary>
    /// Defaults make a new profile enabled, backed by an active legal entity and of provider type
    /// "OutPOStPRRO".
    /// </summary>
    public sealed class FiscalProfile
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string Name { get; set; }
        public string ProviderType { get; set; } = "OutPOStPRRO";
        public string ProviderConfigKey { get; set; }
        public string FiscalNumber { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool LegalEntityIsActive { get; set; } = true;
        public bool IsDefault { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// A profile is usable only while both it and its legal entity are active; either flag
        /// false excludes it.
        /// </summary>
        public bool IsOperational => IsEnabled && LegalEntityIsActive;
    }

    public sealed class FiscalRoutingRule
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string ScopeType { get; set; }
        public long? ProductId { get; set; }
        public long? CategoryId { get; set; }
        public long FiscalProfileId { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class FiscalRouteDecision
    {
        public long SaleItemId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public long? CategoryId { get; set; }
        public long? FiscalProfileId { get; set; }
        public string RuleSource { get; set; }
        public long? RuleId { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Resolved only with a profile id and a blank Error: profile 3 with Error "x" is
        /// unresolved, as is a blank Error with no profile.
        /// </summary>
        public bool IsResolved => FiscalProfileId.HasValue && string.IsNullOrWhiteSpace(Error);
    }

    public sealed class FiscalPaymentAllocation
    {
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
    }
}
