using System;

namespace OutPOSt.Models
{
    /// <summary>
    /// Headline figures of the advanced analytics module.
    /// </summary>
    public sealed class AdvancedAnalyticsSummary
    {
        public int ActiveProducts { get; set; }
        public int OutOfStockProducts { get; set; }
        public int LowStockProducts { get; set; }
        public int NoSales60Days { get; set; }
        /// <summary>
        /// Positive stock valued at purchase and at retail prices.
        /// </summary>
        public decimal InventoryCost { get; set; }
        public decimal InventoryRetail { get; set; }
        public decimal Sales30Days { get; set; }
        public decimal GrossProfit30Days { get; set; }
        public decimal CustomerDebt { get; set; }
        public decimal SupplierDebt { get; set; }
    }

    /// <summary>
    /// One product of the analytics digest (30-day sales, stock and state).
    /// </summary>
    public sealed class ProductInsightRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public decimal Stock { get; set; }
        public decimal InventoryCost { get; set; }
        public decimal Sold30Days { get; set; }
        public decimal Revenue30Days { get; set; }
        public decimal GrossProfit30Days { get; set; }
        public int? DaysSinceLastSale { get; set; }
        public decimal? DaysCover { get; set; }
        public string AbcClass { get; set; }
        public string State { get; set; }
    }

    /// <summary>
    /// A batch with a known expiry date as the compatibility interface lists it.
    /// </summary>
    public sealed class InventoryBatch
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string BatchNumber { get; set; }
        public DateTime ExpiryDate { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string Comment { get; set; }
        public int DaysLeft => (ExpiryDate.Date - DateTime.Today).Days;
    }
}
