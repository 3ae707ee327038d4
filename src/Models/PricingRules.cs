using System;

namespace OutPOSt.Models
{
    /// <summary>
    /// Money and retail-price rounding shared by sales, purchases and the catalog.
    /// Accounting amounts and sale lines are exact to the kopeck, and retail
    /// prices follow the shop's configured rounding mode.
    /// </summary>
    public static class PricingRules
    {
        private static RetailPriceRoundingMode _currentMode = RetailPriceRoundingMode.LegacyDownTenth;

        /// <summary>
        /// The shop-wide rounding mode for retail prices; LegacyDownTenth until another is chosen.
        /// </summary>
        public static RetailPriceRoundingMode CurrentRetailPriceRoundingMode
        {
            get { return _currentMode; }
            set { _currentMode = Enum.IsDefined(typeof(RetailPriceRoundingMode), value) ? value : RetailPriceRoundingMode.LegacyDownTenth; }
        }

        /// <summary>Kopecks, midpoint away from zero: 49.995 → 50.00.</summary>
        public static decimal ToAccountingMoney(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>A sale line is exact to the kopeck: 2.092 × 36.00 = 75.312 → 75.31.</summary>
        public static decimal ToSaleLineTotal(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>The legacy catalog rule: kopecks below ten are dropped, 5.69 → 5.60.</summary>
        public static decimal ToRetailTenth(decimal value)
        {
            return RoundRetailPrice(value, RetailPriceRoundingMode.LegacyDownTenth);
        }

        public static decimal ToConfiguredRetailPrice(decimal value)
        {
            return RoundRetailPrice(value, CurrentRetailPriceRoundingMode);
        }

        public static decimal RoundRetailPrice(decimal value, RetailPriceRoundingMode mode)
        {
            switch (mode)
            {
                case RetailPriceRoundingMode.NearestCent: return Step(value, 0.01m);
                case RetailPriceRoundingMode.NearestFiveCents: return Step(value, 0.05m);
                case RetailPriceRoundingMode.NearestTenth: return Step(value, 0.10m);
                case RetailPriceRoundingMode.NearestQuarter: return Step(value, 0.25m);
                case RetailPriceRoundingMode.NearestHalf: return Step(value, 0.50m);
                case RetailPriceRoundingMode.NearestWhole: return Step(value, 1m);
                default:
                    // Truncates toward zero to a whole ten kopecks; the kopeck value is fixed to
                    // two decimals first so 5.6999999 does not become 5.60 by floating noise.
                    decimal cents = Math.Round(value, 2, MidpointRounding.AwayFromZero);
                    return decimal.Truncate(cents * 10m) / 10m;
            }
        }

        /// <summary>Retail price from cost and markup percent, rounded by the configured mode.</summary>
        public static decimal FromMarkup(decimal cost, decimal markupPercent)
        {
            return ToConfiguredRetailPrice(cost * (1m + markupPercent / 100m));
        }

        /// <summary>Markup percent of price over cost, two decimals; zero for a cost of zero.</summary>
        public static decimal MarkupFromPrice(decimal cost, decimal price)
        {
            if (cost <= 0m) return 0m;
            return Math.Round((price - cost) / cost * 100m, 2, MidpointRounding.AwayFromZero);
        }

        private static decimal Step(decimal value, decimal step)
        {
            return Math.Round(value / step, 0, MidpointRounding.AwayFromZero) * step;
        }
    }
}
