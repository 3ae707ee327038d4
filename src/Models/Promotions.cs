using System;

namespace OutPOSt.Models
{
    /// <summary>
    /// An automatic discount rule (table promotions). ScopeType is All, Category or Product;
    /// DiscountType is Percent, Amount (per unit) or FixedPrice (per unit).
    /// </summary>
    public sealed class Promotion
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public string ScopeType { get; set; } = "All";
        public long? ScopeId { get; set; }
        public string DiscountType { get; set; } = "Percent";
        public decimal DiscountValue { get; set; }
        public decimal MinimumQuantity { get; set; } = 1m;
        public long? CustomerGroupId { get; set; }
        public string PromoCode { get; set; }
        public DateTime StartsAt { get; set; } = DateTime.Today;
        public DateTime? EndsAt { get; set; }
    }

    /// <summary>The best promotion found for one line.</summary>
    public sealed class PromotionResult
    {
        public long PromotionId { get; set; }
        public string PromotionName { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal FinalUnitPrice { get; set; }
    }

    /// <summary>A group of customers that promotions can be limited to (table customer_groups).</summary>
    public sealed class CustomerGroup
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>One sold line of a posted sale with what has been returned of it.</summary>
    public sealed class SaleProductHistoryRow
    {
        public long SaleItemId { get; set; }
        public long SaleId { get; set; }
        public string SaleNumber { get; set; }
        public DateTime SoldAt { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string Barcode { get; set; }
        public string ProductName { get; set; }
        public string Sku { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
        public decimal ReturnedQuantity { get; set; }
        public decimal ReturnedAmount { get; set; }
        public string SellerName { get; set; }
        public string CustomerName { get; set; }
        public decimal NetQuantity => Quantity - ReturnedQuantity;
    }
}
