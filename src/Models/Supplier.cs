/*
 * Defines the supplier directory record and the supplier debt report row; each computes debt as
 * purchases minus payments on every read.
 */
using System;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    public sealed class Supplier
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string TaxId { get; set; }
        public bool IsActive { get; set; } = true;
        public string Comment { get; set; }
        /// <summary>
        /// Evaluated when the object is constructed, so each instance keeps the code that
        /// AccountingCurrency reported at that moment.
        /// </summary>
        public string CurrencyCode { get; set; } = AccountingCurrency.CurrentCode;
        public string CurrencyDisplay { get { return PurchaseCurrency.Label(CurrencyCode); } }
        public string StatusDisplay { get { return LocalizationService.T(IsActive ? "Активний" : "Прихований"); } }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public decimal TotalPurchases { get; set; }
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// A positive value means money is owed; an overpayment gives a negative value, for example
        /// purchases of 1000 and 1200 paid give -200.
        /// </summary>
        public decimal Debt { get { return TotalPurchases - PaidAmount; } }
        public DateTime? LastPurchaseAt { get; set; }
        /// <summary>
        /// Returns an empty string for a null name instead of passing null to callers.
        /// </summary>
        public override string ToString() { return Name ?? string.Empty; }
    }

    public sealed class SupplierDebtReportRow
    {
        public long SupplierId { get; set; }
        public string SupplierName { get; set; }
        public decimal Purchases { get; set; }
        public decimal Paid { get; set; }
        public decimal Debt { get { return Purchases - Paid; } }
    }
}
