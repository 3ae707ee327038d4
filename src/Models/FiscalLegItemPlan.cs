namespace OutPOSt.Models
{
    /// <summary>
    /// One sale line routed to a fiscal leg (table fiscal_sale_leg_items). RouteSource is
    /// "Product", "Category" or "Default"; RouteRuleId is the rule that chose the profile.
    /// </summary>
    public sealed class FiscalLegItemPlan
    {
        public long SaleItemId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
        public string RouteSource { get; set; }
        public long? RouteRuleId { get; set; }
    }
}
