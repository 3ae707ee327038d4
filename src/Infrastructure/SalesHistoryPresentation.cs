/*
 * Helpers for the sales-history view that move the shown day forward or back and build a one-line
 * localized totals summary. They only transform the values passed in and read no data.
 */
using System;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    internal static class SalesHistoryPresentation
    {
        /// <summary>
        /// Returns midnight of the day before or after, dropping the time of day. The result stays
        /// at least one day inside the DateTime range: stepping back from MinValue.Date plus one
        /// day returns that same day, so callers can add or subtract a day from it without
        /// overflow.
        /// </summary>
        internal static DateTime AdjacentDay(DateTime currentDay, int direction)
        {
            // Only -1 and 1 are valid steps.
            if (direction != -1 && direction != 1) throw new ArgumentOutOfRangeException(nameof(direction));
            var lowerBound = DateTime.MinValue.Date.AddDays(1);
            var upperBound = DateTime.MaxValue.Date.AddDays(-1);
            var day = currentDay.Date;
            if (day <= lowerBound && direction < 0) return lowerBound;
            if (day >= upperBound && direction > 0) return upperBound;
            return day.AddDays(direction);
        }

        internal static string Summary(SalesHistoryTotals totals, int shownCount)
        {
            var summary = LocalizationService.T("Продажів") + ": " + totals.SaleCount
                + " · " + LocalizationService.T("сума") + ": " + totals.TotalAmount.ToString("N2") + LocalizationService.T(" грн")
                + " · " + LocalizationService.T("Готівка") + ": " + totals.CashAmount.ToString("N2") + LocalizationService.T(" грн")
                + " · " + LocalizationService.T("Картка") + ": " + totals.CardAmount.ToString("N2") + LocalizationService.T(" грн");
            // Cash and card always appear; debt and other are added only when non-zero.
            if (totals.DebtAmount != 0m) summary += " · " + LocalizationService.T("В борг") + ": " + totals.DebtAmount.ToString("N2") + LocalizationService.T(" грн");
            if (totals.OtherAmount != 0m) summary += " · " + LocalizationService.T("Інші") + ": " + totals.OtherAmount.ToString("N2") + LocalizationService.T(" грн");
            // When the period has more sales than rows shown, for example 5001 against 5000,
            // appends the shown count and notes that the totals cover the whole period.
            if (totals.SaleCount > shownCount) summary += " · " + LocalizationService.T("Показано чеків") + ": " + shownCount + " (" + LocalizationService.T("підсумки за весь період") + ")";
            return summary;
        }
    }
}
