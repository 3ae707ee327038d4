using System;
using System.Collections.Generic;

namespace OutPOSt.Models
{
    /// <summary>
    /// One delivery session of a purchase (table purchase_sessions): its lines, totals and the
    /// purchase currency with the rate to the base (accounting) currency.
    /// </summary>
    public sealed class PurchaseSession
    {
        public long Id { get; set; }
        public long PurchaseId { get; set; }
        public string Number { get; set; }
        public string PurchaseNumber { get; set; }
        public string SupplierName { get; set; }
        public string WarehouseName { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime SessionDate { get; set; }
        public string Status { get; set; } = "Draft";
        public decimal TotalCost { get; set; }
        public decimal TotalRetail { get; set; }
        public decimal DefaultMarkupPercent { get; set; } = 30;
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// Calculated on each read; negative when more was paid than the session cost.
        /// </summary>
        public decimal DebtAmount => TotalCost - PaidAmount;
        public string CurrencyCode { get; set; } = "UAH";
        public string BaseCurrencyCode { get; set; } = "UAH";
        /// <summary>
        /// Base-currency units per one unit of CurrencyCode (see PurchaseCurrency).
        /// </summary>
        public decimal ExchangeRate { get; set; } = 1m;
        public string Comment { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? PostedAt { get; set; }
        public string CreatedAtDisplay => CreatedAt == DateTime.MinValue ? string.Empty : CreatedAt.ToString("dd.MM.yyyy HH:mm");
        public List<PurchaseItem> Items { get; set; } = new List<PurchaseItem>();
    }
}
