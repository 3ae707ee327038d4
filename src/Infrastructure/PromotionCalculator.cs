/*
 * Computes per-line sale discounts and splits a bonus total across lines in whole cents. Apply
 * takes the larger of the item's manual percent discount and the best matching active promotion.
 * Both are capped so the line total cannot drop below the rounded-up minimum line price. It then
 * writes the chosen promotion, the discount and the line total back onto the item. Allocate
 * divides a total in proportion to per-line capacities: it floors each share to the cent, then
 * hands out the leftover cents in index order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public static class PromotionCalculator
    {
        public static decimal Money(decimal value)
        { return Math.Round(value, 2, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Rounds toward negative infinity to the cent: 1.239 gives 1.23, and -1.231 gives -1.24.
        /// </summary>
        public static decimal FloorMoney(decimal value)
        {
            return Math.Floor(value * 100m) / 100m;
        }

        /// <summary>
        /// A negative minimum price counts as zero, and the product is rounded up to the cent: a
        /// minimum of 0.333 times 3 is 0.999, which becomes 1.00.
        /// </summary>
        public static decimal MinimumLine(SaleItem item)
        {
            return Math.Ceiling(Math.Max(0, item.MinimumPrice) * item.Quantity * 100m) / 100m;
        }

        public static void Apply(SaleItem item, IEnumerable<Promotion> rules,
            long? groupId, string code, DateTime date)
        {
            decimal eligible = Money(item.Quantity * item.UnitPrice);
            // The largest discount allowed on this line: eligible 100.00 with a minimum line of
            // 80.00 allows 20.00.
            decimal maximum = Math.Max(0, eligible - MinimumLine(item));
            decimal manual = Math.Min(maximum, Math.Max(0, Money(eligible * item.DiscountPercent / 100m)));
            Promotion best = null; decimal bestAmount = 0;
            // Ordering by Id, together with the strict greater-than below, makes ties go to the
            // lowest Id.
            foreach (Promotion rule in rules.OrderBy(x => x.Id).Where(x => x.IsActive))
            {
                if (rule.StartsAt.Date > date.Date || (rule.EndsAt.HasValue && rule.EndsAt.Value.Date < date.Date)) continue;
                if (item.Quantity < rule.MinimumQuantity) continue;
                if (rule.CustomerGroupId.HasValue && rule.CustomerGroupId != groupId) continue;
                if (rule.ScopeType == "Product" && rule.ScopeId != item.ProductId) continue;
                if (rule.ScopeType == "Category" && rule.ScopeId != item.CategoryId) continue;
                // Scope types other than these three never match.
                if (!(rule.ScopeType == "All" || rule.ScopeType == "Product" || rule.ScopeType == "Category")) continue;
                if (!string.IsNullOrWhiteSpace(rule.PromoCode) && !string.Equals(rule.PromoCode.Trim(), (code ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                // Percent takes a share of the unit price and Amount is a fixed discount per unit.
                // Any other type treats the value as a target unit price and discounts the
                // difference.
                decimal units = rule.DiscountType == "Percent" ? item.UnitPrice * rule.DiscountValue / 100m : rule.DiscountType == "Amount" ? rule.DiscountValue : item.UnitPrice - rule.DiscountValue;
                decimal amount = Math.Min(maximum, Math.Max(0, Money(units * item.Quantity)));
                if (amount > bestAmount) { best = rule; bestAmount = amount; }
            }
            // On a tie with the manual discount, the promotion is still recorded.
            if (best == null || bestAmount < manual || bestAmount <= 0) { item.PromotionId = null; item.PromotionName = ""; item.PromotionDiscountAmount = 0; }
            else { item.PromotionId = best.Id; item.PromotionName = best.Name; item.PromotionDiscountAmount = bestAmount; }
            // Clears any earlier loyalty discount, so each call recomputes the line from its base
            // discounts.
            item.LoyaltyDiscountAmount = 0;
            item.DiscountAmount = Math.Max(manual, bestAmount);
            item.LineTotal = Money(eligible - item.DiscountAmount);
        }

        public static decimal[] Allocate(decimal total, IList<decimal> capacities)
        {
            // The total and every capacity must be non-negative whole-cent amounts.
            if (total < 0 || Money(total) != total || capacities.Any(x => x < 0 || Money(x) != x)) throw new InvalidOperationException("Неприпустима сума розподілу бонусів.");
            decimal[] result = new decimal[capacities.Count];
            decimal sum = capacities.Sum();
            if (total > sum) throw new InvalidOperationException("Бонуси перевищують допустиму знижку.");
            if (total == 0) return result;
            // Total 1.00 over capacities 1, 1 and 1 floors to 0.33 each, leaving 0.01 for the loop
            // below.
            for (int i = 0; i < result.Length; i++) result[i] = FloorMoney(total * capacities[i] / sum);
            decimal allocated = Money(total - result.Sum());
            // One pass, at most one cent per line, skipping lines already at capacity; any cent
            // still unplaced makes the check below throw.
            for (int i = 0; allocated > 0 && i < result.Length; i++)
            {
                if (result[i] + 0.01m <= capacities[i]) { result[i] += 0.01m; allocated -= 0.01m; }
            }
            if (Money(result.Sum()) != total) throw new InvalidOperationException("Не вдалося точно розподілити бонуси.");
            return result;
        }
    }
}
