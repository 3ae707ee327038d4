/*
 * Represents one entry in a customer's debt history and turns its type code, signed amount and due
 * date into display text. RunningBalance is stored separately from the entry's own amount.
 */
using System;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    public sealed class CustomerDebtTransaction
    {
        public long Id { get; set; }
        public long CustomerId { get; set; }
        public string TransactionType { get; set; }
        public decimal Amount { get; set; }
        public long? SaleId { get; set; }
        public string SaleNumber { get; set; }
        public string PaymentType { get; set; }
        public DateTime? DueDate { get; set; }
        public string Comment { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }

        public decimal RunningBalance { get; set; }

        public string TypeDisplay
        {
            get
            {
                // Known type codes map to localized names; any other code, null included, is
                // returned unchanged.
                switch (TransactionType)
                {
                    case "CreditSale": return LocalizationService.T("Продаж у борг");
                    case "DebtPayment": return LocalizationService.T("Погашення");
                    case "DebtWriteOff": return LocalizationService.T("Списання боргу");
                    case "DebtCorrection": return LocalizationService.T("Коригування");
                    case "SaleReturn": return LocalizationService.T("Повернення товару");
                    default: return TransactionType;
                }
            }
        }

        /// <summary>
        /// Non-negative amounts get a plus sign and negative ones keep their own minus, so zero
        /// shows as +0.00 and -40 as -40.00, followed by the localized currency suffix.
        /// </summary>
        public string AmountDisplay =>
            (Amount >= 0 ? "+" : string.Empty) + Amount.ToString("N2") + LocalizationService.T(" грн");

        public string DueDateDisplay =>
            DueDate.HasValue ? DueDate.Value.ToString("dd.MM.yyyy") : string.Empty;
    }
}
