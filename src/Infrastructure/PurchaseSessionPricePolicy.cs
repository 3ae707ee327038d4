using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Starting retail price and markup of a purchase line for an existing product. With the
    /// "keep current retail price" setting on, the product's price stays and the markup follows
    /// from it (cost 100, price 173.49 gives 73.49 percent); with it off, the price is rebuilt
    /// from the standard 30 percent markup and rounded by the shop rule.
    /// </summary>
    public static class PurchaseSessionPricePolicy
    {
        public const decimal DefaultMarkupPercent = 30m;

        public static decimal InitialRetailPrice(bool keepCurrentRetailPrice, decimal unitCost, decimal currentRetailPrice)
        {
            return keepCurrentRetailPrice
                ? currentRetailPrice
                : PricingRules.FromMarkup(unitCost, DefaultMarkupPercent);
        }

        public static decimal InitialMarkupPercent(bool keepCurrentRetailPrice, decimal unitCost, decimal currentRetailPrice)
        {
            return keepCurrentRetailPrice
                ? PricingRules.MarkupFromPrice(unitCost, currentRetailPrice)
                : DefaultMarkupPercent;
        }
    }
}
