/*
 * Works on one plan row in place: Calculate validates the rule, derives daily demand, available
 * stock, cover days and safety stock, picks the method's need, and rounds it to packs. It then
 * sets warnings, orderability, the explanation text, the default order quantity, the selection
 * flag and a hash of its inputs. ValidateSelection re-checks the rows a user picked before an
 * order is made and returns their total. ValidateRule guards rule values, and Calculate calls it
 * before any figure is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Turns a product's stock, sales and rule into a suggested order. Demand is the net sold
    /// quantity (sales less returns) per day over the sales window, shortened for products created
    /// inside it. Available stock is stock plus ordered quantities (plus drafts when asked).
    /// Safety stock is the daily demand over the safety days. Methods:
    /// MinMax — at or below minimum + safety, order up to maximum + safety;
    /// ReorderPoint — at or below the point + safety, order the fixed quantity (more if that
    /// still leaves the stock at the point);
    /// DaysCover — order what covers target days plus lead days of demand, plus safety.
    /// A need is always rounded up to whole packs.
    /// </summary>
    public static class ReplenishmentCalculator
    {
        /// <summary>
        /// Mutates row and never returns a value. A row without a rule gets a fresh rule for its
        /// product, which is stored back on the row and then validated like any other.
        /// </summary>
        public static void Calculate(ReplenishmentPlanRow row, ReplenishmentOptions options, DateTime now)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            if (options == null) throw new ArgumentNullException(nameof(options));
            var rule = row.Rule ?? new ReplenishmentRule { ProductId = row.ProductId };
            row.Rule = rule;
            row.MethodDisplay = MethodCaption(rule.Method);
            // Throws on an invalid rule after Rule and MethodDisplay are already set, leaving the
            // computed fields untouched.
            ValidateRule(rule);

            var windowStart = now.AddDays(-options.SalesDays);
            var observedFrom = row.CreatedLocal;
            // An earlier first sale than the creation date moves the start back. Example with a
            // 30-day window: created 10 days ago, first sale 12 days ago, so the start is 12 days
            // ago.
            if (row.FirstSaleLocal.HasValue && row.FirstSaleLocal.Value < observedFrom) observedFrom = row.FirstSaleLocal.Value;
            if (observedFrom < windowStart) observedFrom = windowStart;
            // Days are clamped to 1..SalesDays. Created 40 days ago gives 30; created two hours
            // ago gives ceiling(0.083) = 1, which also keeps the division below away from zero.
            var days = (decimal)Math.Min(options.SalesDays, Math.Max(1d, Math.Ceiling((now - observedFrom).TotalDays)));
            // Returns beyond sales are floored at zero, so demand is never negative.
            var netSold = Math.Max(0m, row.Sold - row.Returned);
            // Example: 25 sold over 12 days gives 2.083 per day.
            row.DailySales = Math.Round(netSold / days, 3, MidpointRounding.AwayFromZero);
            row.EffectiveStock = row.Stock + row.Incoming + (options.IncludeDrafts ? row.Drafts : 0m);
            // Negative stock counts as 0 here. Example: 50 available at 2.083 per day gives 24.0
            // days; with no sales the cover is null.
            row.DaysCover = row.DailySales > 0 ? Math.Round(Math.Max(0m, row.EffectiveStock) / row.DailySales, 1, MidpointRounding.AwayFromZero) : (decimal?)null;
            // Example: 2.083 per day with 3 safety days gives 6.249.
            var safety = Math.Round(row.DailySales * options.SafetyDays, 3, MidpointRounding.AwayFromZero);

            decimal need = 0m;
            string reason;
            // The "0.###" formats here and below use the current culture's decimal separator.
            var available = row.EffectiveStock.ToString("0.###");
            switch (rule.Method)
            {
                case "ReorderPoint":
                    var point = rule.ReorderPoint + safety;
                    if (row.EffectiveStock <= point)
                    {
                        // Example: point 10 plus safety 6.249 is 16.249. With 5 available, need =
                        // max(batch 24, 11.249) = 24.
                        need = Math.Max(rule.ReorderQuantity, point - row.EffectiveStock);
                        reason = "Точка замовлення: доступно " + available + " ≤ " + point.ToString("0.###") + " → партія " + need.ToString("0.###");
                    }
                    else reason = "Точка замовлення: доступно " + available + " > " + point.ToString("0.###") + ", замовлення не потрібне";
                    break;
                case "DaysCover":
                    // Example: 2.083 per day times 14 target plus 3 lead days is 35.411, plus
                    // safety 6.249 is 41.66. With 20 available the need is 21.66.
                    var target = Math.Round(row.DailySales * (rule.TargetDays + rule.LeadDays), 3, MidpointRounding.AwayFromZero) + safety;
                    need = Math.Max(0m, target - row.EffectiveStock);
                    reason = "Запас на " + rule.TargetDays + " + " + rule.LeadDays + " дн. при " + row.DailySales.ToString("0.###") + "/дн. = " +
                             target.ToString("0.###") + "; доступно " + available;
                    break;
                default:
                    // Every method other than the two above, MinMax included, lands here;
                    // ValidateRule has already rejected unknown names.
                    var minimum = rule.MinimumQuantity + safety;
                    if (row.EffectiveStock <= minimum)
                    {
                        // Example: minimum 5, maximum 20, no safety, 4 available gives a need of
                        // 16; with 6 available nothing is ordered.
                        need = Math.Max(0m, rule.MaximumQuantity + safety - row.EffectiveStock);
                        reason = "Мін/Макс: доступно " + available + " ≤ мінімум " + minimum.ToString("0.###") + " → до максимуму " + (rule.MaximumQuantity + safety).ToString("0.###");
                    }
                    else reason = "Мін/Макс: доступно " + available + " > мінімум " + minimum.ToString("0.###") + ", замовлення не потрібне";
                    break;
            }
            // A disabled rule suggests 0, though the reason text still describes the computed
            // need. Example: 21.66 in packs of 6 becomes 24, and the rounding note is added
            // because 24 differs from 21.66.
            row.SuggestedQuantity = rule.IsEnabled ? RoundToPacks(need, rule.PackSize) : 0m;
            if (row.SuggestedQuantity > 0 && row.SuggestedQuantity != need)
                reason += "; округлено до упаковок по " + rule.PackSize.ToString("0.###") + ": " + row.SuggestedQuantity.ToString("0.###");
            // The safety note is added even when no order is needed.
            if (safety > 0) reason += "; страховий запас " + safety.ToString("0.###");

            var warnings = new List<string>();
            if (!rule.IsEnabled) warnings.Add("Правило поповнення вимкнено");
            if (!rule.SupplierId.HasValue) warnings.Add("Не вказано постачальника");
            else if (!row.SupplierActive) warnings.Add("Постачальник неактивний");
            if (row.UnitCost <= 0) warnings.Add("Немає закупівельної ціни");
            if (row.Stock < 0) warnings.Add("Від’ємний залишок — перевірте склад");
            row.Warning = warnings.Count == 0 ? null : string.Join("; ", warnings);
            // Zero unit cost warns but does not block ordering, since only a negative cost fails
            // here; a negative stock also only warns.
            row.CanOrder = rule.IsEnabled && rule.SupplierId.HasValue && row.SupplierActive && row.UnitCost >= 0;
            row.Explanation = reason + ".";
            row.OrderQuantity = row.SuggestedQuantity;
            // A row is preselected only when it is orderable and has a positive suggestion.
            row.IsSelected = row.CanOrder && row.SuggestedQuantity > 0;
            // Computed last, because the suggested quantity is part of the hashed inputs.
            row.SnapshotKey = SnapshotKey(row, options);
        }

        /// <summary>
        /// Rounds a need up to whole packs: 17 with packs of 6 gives 18, 0.4 kg with packs of 0.25
        /// gives 0.5; nothing needed gives 0.
        /// </summary>
        public static decimal RoundToPacks(decimal need, decimal packSize)
        {
            if (need <= 0) return 0m;
            // A pack size of zero or less is treated as 1; a need of zero or less returns 0 before
            // that.
            if (packSize <= 0) packSize = 1m;
            return Math.Ceiling(need / packSize) * packSize;
        }

        public static void ValidateRule(ReplenishmentRule rule)
        {
            if (rule == null) throw new InvalidOperationException("Не вибрано товар.");
            // Method names are matched case-sensitively.
            if (rule.Method != "MinMax" && rule.Method != "ReorderPoint" && rule.Method != "DaysCover")
                throw new InvalidOperationException("Невідомий метод поповнення.");
            // At most three decimals: 0.25 passes, 0.0001 does not.
            if (rule.PackSize <= 0 || rule.PackSize > 1000000m || decimal.Round(rule.PackSize, 3) != rule.PackSize)
                throw new InvalidOperationException("Упаковка: більше 0, до 1 000 000, максимум три знаки після коми.");
            if (rule.LeadDays < 0 || rule.LeadDays > 365) throw new InvalidOperationException("Термін поставки: від 0 до 365 днів.");
            if (rule.TargetDays < 1 || rule.TargetDays > 365) throw new InvalidOperationException("Цільовий запас: від 1 до 365 днів.");
            if (rule.MinimumQuantity < 0 || rule.MaximumQuantity < 0 || rule.ReorderPoint < 0 || rule.ReorderQuantity < 0)
                throw new InvalidOperationException("Кількості правила не можуть бути від’ємними.");
            // Only MinMax checks maximum against minimum; only ReorderPoint needs a positive batch
            // quantity.
            if (rule.Method == "MinMax" && rule.MaximumQuantity < rule.MinimumQuantity)
                throw new InvalidOperationException("Максимум не може бути меншим за мінімум.");
            if (rule.Method == "ReorderPoint" && rule.ReorderQuantity <= 0)
                throw new InvalidOperationException("Для точки замовлення вкажіть кількість партії.");
        }

        /// <summary>
        /// Checks rows to be ordered and returns their total: each must be orderable, with a
        /// positive quantity in whole packs and at most three decimals, no product twice, and the
        /// total within the budget (0 = no budget).
        /// </summary>
        public static decimal ValidateSelection(IEnumerable<ReplenishmentPlanRow> rows, decimal budget)
        {
            // Checks run in order: empty list, null rows, duplicate products, then each row, where
            // the first failing row stops everything. The budget is checked only after all rows
            // pass.
            var list = (rows ?? Enumerable.Empty<ReplenishmentPlanRow>()).ToList();
            if (list.Count == 0) throw new InvalidOperationException("Оберіть товари для замовлення.");
            if (list.Any(x => x == null)) throw new InvalidOperationException("План містить порожній рядок.");
            if (list.GroupBy(x => x.ProductId).Any(g => g.Count() > 1)) throw new InvalidOperationException("Товар повторюється у плані.");
            foreach (var row in list)
            {
                if (!row.CanOrder) throw new InvalidOperationException(row.ProductName + ": " + (row.Warning ?? "замовлення неможливе") + ".");
                if (row.OrderQuantity <= 0 || row.OrderQuantity > 1000000m || decimal.Round(row.OrderQuantity, 3) != row.OrderQuantity)
                    throw new InvalidOperationException(row.ProductName + ": кількість має бути більшою за 0, до 1 000 000, максимум три знаки після коми.");
                // A missing rule or non-positive pack means packs of 1, so the quantity must be a
                // whole number. With packs of 6, 18 passes and 17 fails; with packs of 0.25, 0.75
                // passes.
                var pack = row.Rule == null || row.Rule.PackSize <= 0 ? 1m : row.Rule.PackSize;
                if (decimal.Remainder(row.OrderQuantity, pack) != 0)
                    throw new InvalidOperationException(row.ProductName + ": кількість має бути кратною упаковці " + pack.ToString("0.###") + ".");
            }
            // Sums each row's Total as already set on the row; a budget of 0 or less means no
            // limit.
            var total = list.Sum(x => x.Total);
            if (budget > 0 && total > budget)
                throw new InvalidOperationException("Сума замовлення " + total.ToString("N2") + " перевищує бюджет " + budget.ToString("N2") + ".");
            return total;
        }

        /// <summary>
        /// Any method other than the two named falls back to the MinMax caption, matching the
        /// default branch in Calculate.
        /// </summary>
        private static string MethodCaption(string method)
        {
            switch (method)
            {
                case "ReorderPoint": return LocalizationService.T("Точка замовлення");
                case "DaysCover": return LocalizationService.T("Запас на дні");
                default: return LocalizationService.T("Мін/Макс");
            }
        }

        /// <summary>
        /// Joins every input of the calculation and its suggested quantity with '|' in invariant
        /// culture, with nulls as empty text. Any change to these gives a different key. Calculate
        /// guarantees Rule is set before this runs.
        /// </summary>
        private static string SnapshotKey(ReplenishmentPlanRow row, ReplenishmentOptions options)
        {
            var r = row.Rule;
            var text = string.Join("|", new object[]
            {
                row.ProductId, options.WarehouseId, options.SalesDays, options.SafetyDays, options.IncludeDrafts, row.Stock, row.Incoming, row.Drafts,
                row.Sold, row.Returned, row.UnitCost, r.SupplierId, r.SupplierCode, r.PackSize, r.LeadDays, r.Method, r.MinimumQuantity,
                r.MaximumQuantity, r.ReorderPoint, r.ReorderQuantity, r.TargetDays, r.IsEnabled, row.SupplierActive, row.SuggestedQuantity
            }.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
            // Hashes the joined text with SHA-256 and keeps the first 32 upper-case hex digits,
            // that is 128 bits.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty).Substring(0, 32);
        }
    }
}
