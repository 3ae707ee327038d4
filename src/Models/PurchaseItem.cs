using System;
using System.Collections.Generic;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    /// <summary>
    /// One line of a purchase session (tables purchase_items and purchase_session_draft_items).
    /// UnitCost is always in the base currency; ForeignUnitCost is the supplier price in the
    /// session currency, null for base-currency sessions.
    /// </summary>
    public sealed class PurchaseItem
    {
        public long Id { get; set; }
        public long PurchaseId { get; set; }
        public long? SessionId { get; set; }
        public string SessionNumber { get; set; }
        /// <summary>
        /// 0 for a line whose product is created on posting.
        /// </summary>
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string Sku { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public List<string> Barcodes { get; set; } = new List<string>();
        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string UnitName { get; set; } = "шт";
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal? ForeignUnitCost { get; set; }
        public decimal MarkupPercent { get; set; }
        public decimal RetailPrice { get; set; }
        /// <summary>
        /// The product's retail price when the line was entered.
        /// </summary>
        public decimal CurrentRetailPrice { get; set; }
        public int MiniT400TaxNumber { get; set; } = MiniT400TaxGroups.DefaultTaxNumber;
        /// <summary>
        /// Stock snapshot in the books when the line was entered, and the counted stock, if the
        /// user counted it; their difference corrects stock on posting.
        /// </summary>
        public decimal? BookStockQuantity { get; set; }
        public decimal? ActualStockQuantity { get; set; }

        /// <summary>
        /// Cost of the line, not rounded (callers round to accounting money).
        /// </summary>
        public decimal LineTotal => Quantity * UnitCost;
        public decimal RetailLineTotal => Quantity * RetailPrice;

        /// <summary>
        /// Actual minus book stock, with floating-point noise removed; 0 without both snapshots.
        /// </summary>
        public decimal StockReconciliationDifference =>
            BookStockQuantity.HasValue && ActualStockQuantity.HasValue
                ? StockQuantityMath.Difference(BookStockQuantity.Value, ActualStockQuantity.Value)
                : 0m;

        /// <summary>
        /// Lays a saved draft's retail price and markup over the line as they were stored.
        /// </summary>
        public void RestoreDraftPricing(decimal retailPrice, decimal markupPercent)
        {
            RetailPrice = retailPrice;
            MarkupPercent = markupPercent;
        }

        /// <summary>
        /// Takes a recorded retail price as it is and brings the markup in line with it and the
        /// current unit cost.
        /// </summary>
        public void RestoreRecordedRetailPrice(decimal retailPrice)
        {
            RetailPrice = retailPrice;
            MarkupPercent = PricingRules.MarkupFromPrice(UnitCost, retailPrice);
        }
    }
}
