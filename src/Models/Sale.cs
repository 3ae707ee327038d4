using System;
using System.Collections.Generic;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    /// <summary>
    /// A sale receipt (table sales) with its lines and payments, plus the read-only status columns
    /// that history queries join in (returns, Checkbox and MINI T400 fiscal state).
    /// </summary>
    public sealed class Sale
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long WarehouseId { get; set; }
        public long CashRegisterId { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Status { get; set; } = "Posted";
        public decimal Subtotal { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Due date of the unpaid (debt) part, when the sale is partly on credit.
        /// </summary>
        public DateTime? DebtDueDate { get; set; }

        public string PromotionCode { get; set; }
        public bool PromotionQuoteRequired { get; set; }
        public decimal LoyaltySpendRequested { get; set; }
        public string LoyaltySettingsRevision { get; set; }

        public string PaymentSummary { get; set; }
        public decimal ReturnedAmount { get; set; }
        public string ReturnStatus { get; set; }

        public string FiscalStatus { get; set; }
        public string FiscalCode { get; set; }
        public string FiscalRequestId { get; set; }
        public int FiscalAttemptCount { get; set; }
        public string FiscalLastError { get; set; }
        public string MiniT400Status { get; set; }
        public long? MiniT400ReceiptNumber { get; set; }
        public string MiniT400LastError { get; set; }

        /// <summary>
        /// Same captions as SaleReturn: a known code is translated, blank shows a dash, and an
        /// unknown code is shown as it is.
        /// </summary>
        public string FiscalStatusDisplay
        {
            get
            {
                switch ((FiscalStatus ?? string.Empty).Trim())
                {
                    case "Pending": return LocalizationService.T("Очікує");
                    case "Sending": return LocalizationService.T("Відправлення");
                    case "Created": return LocalizationService.T("Обробляється");
                    case "Retry": return LocalizationService.T("У черзі");
                    case "Done": return LocalizationService.T("Фіскалізовано");
                    case "Error": return LocalizationService.T("Помилка");
                    case "NeedsReview": return LocalizationService.T("Потрібна увага");
                    default: return string.IsNullOrWhiteSpace(FiscalStatus) ? "—" : FiscalStatus;
                }
            }
        }

        public string MiniT400StatusDisplay
        {
            get
            {
                switch ((MiniT400Status ?? string.Empty).Trim())
                {
                    case "Pending": return LocalizationService.T("Очікує");
                    case "Sending": return LocalizationService.T("Передача");
                    case "Done": return MiniT400ReceiptNumber.HasValue
                            ? LocalizationService.T("Чек №") + MiniT400ReceiptNumber.Value
                            : LocalizationService.T("Фіскалізовано");
                    case "NeedsReview": return LocalizationService.T("Потрібна увага");
                    default: return string.IsNullOrWhiteSpace(MiniT400Status) ? "—" : MiniT400Status;
                }
            }
        }

        /// <summary>
        /// Filled by posting when goods went below zero stock; null or empty otherwise.
        /// </summary>
        public List<string> NegativeStockWarnings { get; set; }

        public List<SaleItem> Items { get; set; } = new List<SaleItem>();
        public List<Payment> Payments { get; set; } = new List<Payment>();
    }
}
