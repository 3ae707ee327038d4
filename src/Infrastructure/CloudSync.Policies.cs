using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// SHA-256 of the history part of a day snapshot: the store, the business date, the day
    /// totals and the hourly, product and category breakdowns. Current operational state
    /// (stock value, debts, open shifts, alerts) is left out, so the hash changes only when the
    /// day's history changes. Amounts are written with two decimals and quantities with three,
    /// rounded away from zero, in invariant culture; lists are sorted by their keys.
    /// </summary>
    internal static class CloudHistoryHash
    {
        public static string Compute(CloudSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            CloudDailyMetric daily = snapshot.Daily ?? new CloudDailyMetric();
            var text = new StringBuilder();
            text.Append("outpost-history-v1\n");
            text.Append("store=").Append(snapshot.Identity == null ? string.Empty : snapshot.Identity.StoreGlobalId ?? string.Empty).Append('\n');
            text.Append("date=").Append(daily.Date ?? string.Empty).Append('\n');
            text.Append("daily=")
                .Append(Money(daily.SalesTotal)).Append('|').Append(Money(daily.GrossProfit)).Append('|')
                .Append(Money(daily.CashTotal)).Append('|').Append(Money(daily.CardTotal)).Append('|')
                .Append(Money(daily.DebtTotal)).Append('|').Append(Money(daily.ReturnTotal)).Append('|')
                .Append(daily.ReceiptCount.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(Money(daily.PurchaseTotal)).Append('|').Append(Money(daily.DebtCreatedTotal)).Append('|')
                .Append(Money(daily.DebtPaidTotal)).Append('\n');

            CloudSnapshotDetails details = snapshot.Details;
            if (details != null)
            {
                foreach (CloudHourlyMetric hour in (details.Hourly ?? new List<CloudHourlyMetric>()).OrderBy(x => x.Hour))
                    text.Append("hour=").Append(hour.Hour.ToString(CultureInfo.InvariantCulture)).Append('|')
                        .Append(Money(hour.SalesTotal)).Append('|').Append(Money(hour.GrossProfit)).Append('|')
                        .Append(Money(hour.ReturnTotal)).Append('|').Append(hour.ReceiptCount.ToString(CultureInfo.InvariantCulture)).Append('\n');
                foreach (CloudProductMetric product in (details.TopProducts ?? new List<CloudProductMetric>()).OrderBy(x => x.ProductId ?? string.Empty, StringComparer.Ordinal))
                    text.Append("product=").Append(product.ProductId ?? string.Empty).Append('|')
                        .Append(Quantity(product.Quantity)).Append('|').Append(Money(product.SalesTotal)).Append('|')
                        .Append(Money(product.GrossProfit)).Append('|').Append(Quantity(product.ReturnQuantity)).Append('\n');
                foreach (CloudCategoryMetric category in (details.Categories ?? new List<CloudCategoryMetric>()).OrderBy(x => x.CategoryId ?? string.Empty, StringComparer.Ordinal))
                    text.Append("category=").Append(category.CategoryId ?? string.Empty).Append('|')
                        .Append(Quantity(category.Quantity)).Append('|').Append(Money(category.SalesTotal)).Append('|')
                        .Append(Money(category.GrossProfit)).Append('\n');
            }

            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())).Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
        }

        private static string Money(decimal value) =>
            Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

        private static string Quantity(decimal value) =>
            Math.Round(value, 3, MidpointRounding.AwayFromZero).ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// How a server acknowledgement of a day snapshot is treated. An exact acknowledgement
    /// repeats the business date and the SHA-256 that were sent. A legacy server that accepts
    /// without echoing either is trusted only where the caller allows it; an acknowledgement that
    /// echoes other values, only one of them, or is not an acceptance is invalid.
    /// </summary>
    internal static class CloudSnapshotAckPolicy
    {
        public static CloudSnapshotAckKind Evaluate(bool accepted, string ackBusinessDate, string ackPayloadSha256,
            string expectedBusinessDate, string expectedPayloadSha256, bool allowLegacyAck)
        {
            if (!accepted) return CloudSnapshotAckKind.Invalid;
            bool hasDate = !string.IsNullOrWhiteSpace(ackBusinessDate);
            bool hasHash = !string.IsNullOrWhiteSpace(ackPayloadSha256);
            if (!hasDate && !hasHash)
                return allowLegacyAck ? CloudSnapshotAckKind.LegacyAccepted : CloudSnapshotAckKind.NotApplied;
            if (!hasDate || !hasHash) return CloudSnapshotAckKind.Invalid;
            bool sameDate = string.Equals(ackBusinessDate.Trim(), (expectedBusinessDate ?? string.Empty).Trim(), StringComparison.Ordinal);
            bool sameHash = string.Equals(ackPayloadSha256.Trim(), (expectedPayloadSha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            return sameDate && sameHash ? CloudSnapshotAckKind.Exact : CloudSnapshotAckKind.Invalid;
        }
    }
}
