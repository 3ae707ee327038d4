/*
 * Tracks debt sales whose receipt waits in mini_t400_deferred_debt_sales until their credit lot is
 * covered. Defer stores a Deferred row with kopeck amounts and a SHA-256 fingerprint of the sale's
 * rows. When repayment covers a lot, SettleFundedSales calls SettleDeferred, which adds the sale's
 * own cash and card payments to the allocations made against its credit lot. If these equal the
 * total and the fingerprint still matches, the row is marked Queued and a receipt is queued;
 * otherwise it becomes NeedsManualFiscalization. Outstanding computes per-lot remainders for
 * AutoAllocate and RemainingForSale, and ResolvedPayments reads back the settled cash and card
 * split.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Data
{
    /// <summary>
    /// Debt sales and the MINI-T400ME. A sale with a debt part gets no hardware receipt when it
    /// is posted: it is deferred. Repayments and write-offs are allocated to the customer's credit
    /// lots by the customer repository; when a deferred sale's lot is fully repaid in cash and/or
    /// by card, its receipt is queued once with the original goods and the resolved tender mix
    /// (original cash and card parts plus the tenders that repaid the debt). A lot closed by a
    /// write-off, another tender or a return is left for manual fiscalization.
    /// </summary>
    public sealed class MiniT400DebtRepository
    {
        /// <summary>
        /// Stored as last_error on rows sent to manual fiscalization, and shown by GetManualNotes
        /// when a row has no text.
        /// </summary>
        private const string ManualReason = "Борг закрито не лише готівкою чи карткою (списання, інший спосіб або повернення). Чек MINI-T400ME автоматично не формується — потрібна ручна фіскалізація.";

        /// <summary>Records a posted debt sale as waiting for full repayment (inside the sale transaction).</summary>
        public static void Defer(SqliteConnection connection, SqliteTransaction tx, long saleId, decimal debtAmount, decimal totalAmount, long userId, string now)
        {
            // Amounts are compared in whole kopecks. The debt must be positive and no larger than
            // the total.
            long debt = Kopecks(debtAmount);
            long total = Kopecks(totalAmount);
            if (debt <= 0 || total <= 0 || debt > total)
                throw new InvalidOperationException("Некоректна сума боргу для відкладеного чека MINI-T400ME.");
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO mini_t400_deferred_debt_sales(sale_id,original_debt_kopecks,total_kopecks,original_fingerprint,status,created_at)
VALUES(@sale,@debt,@total,@fingerprint,'Deferred',@now);";
                command.Parameters.AddWithValue("@sale", saleId);
                command.Parameters.AddWithValue("@debt", debt);
                command.Parameters.AddWithValue("@total", total);
                // The fingerprint is read from the database, so Defer must run after the sale's
                // items and payments are written. Otherwise SettleDeferred later sees a different
                // fingerprint and flags the sale as changed.
                command.Parameters.AddWithValue("@fingerprint", SaleFingerprint(connection, tx, saleId));
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Called in the repayment transaction for the sales whose credit lots the repayment has
        /// just fully covered: each deferred sale repaid entirely in cash and/or by card gets its
        /// MINI receipt queued once; anything else is left for manual fiscalization. Returns the
        /// sales whose receipts were queued.
        /// </summary>
        public static List<long> SettleFundedSales(SqliteConnection connection, SqliteTransaction tx, IEnumerable<long> saleIds, string now)
        {
            var queued = new List<long>();
            // Duplicate ids are handled once and a null sequence yields an empty list. A sale is
            // listed only when SettleDeferred actually queued its receipt.
            foreach (long saleId in (saleIds ?? Enumerable.Empty<long>()).Distinct())
                if (SettleDeferred(connection, tx, saleId, now))
                    queued.Add(saleId);
            return queued;
        }

        /// <summary>A write-off is not a tender: deferred sales it closed need a manual fiscal receipt.</summary>
        public static void MarkWrittenOff(SqliteConnection connection, SqliteTransaction tx, IEnumerable<long> saleIds, string now)
        {
            foreach (long saleId in (saleIds ?? Enumerable.Empty<long>()).Distinct())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Only rows still Deferred are moved; rows that are already Queued or Ready
                    // keep their status.
                    command.CommandText = "UPDATE mini_t400_deferred_debt_sales SET status='NeedsManualFiscalization',settled_at=@now,last_error=@reason WHERE sale_id=@sale AND status='Deferred';";
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@reason", "Борг списано. " + ManualReason);
                    command.Parameters.AddWithValue("@sale", saleId);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>FIFO split of amount over the lots (oldest first); refuses more than is owed.</summary>
        public static void AutoAllocate(List<DebtPaymentAllocation> lots, decimal amount)
        {
            // Allocation follows list order, and Outstanding returns lots oldest first. A null
            // list is ignored.
            if (lots == null) return;
            if (amount < 0) throw new InvalidOperationException("Сума погашення не може бути від'ємною.");
            // decimal.Round uses banker's rounding here, unlike Kopecks, which rounds half away
            // from zero.
            decimal left = decimal.Round(amount, 2);
            decimal owed = lots.Sum(x => x.Remaining);
            if (left > owed)
                throw new InvalidOperationException("Сума погашення перевищує залишок боргу за операціями (" + owed.ToString("N2") + ").");
            // Every lot's Amount is overwritten, so lots after the money runs out get 0. Example:
            // lots owing 30 and 50 with amount 40 get 30 and 10.
            foreach (DebtPaymentAllocation lot in lots)
            {
                decimal part = Math.Min(left, lot.Remaining);
                lot.Amount = part;
                left -= part;
            }
        }

        public List<DebtPaymentAllocation> GetOutstanding(long customerId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
                return Outstanding(connection, null, customerId);
        }

        /// <summary>What is still owed for the sale's own credit lot (after repayments and returns).</summary>
        public static decimal RemainingForSale(SqliteConnection connection, SqliteTransaction tx, long customerId, long saleId)
        {
            // Only the sale's own CreditSale lot counts. Because Outstanding drops fully covered
            // lots, a paid-off sale returns 0.
            return Outstanding(connection, tx, customerId)
                .Where(x => x.Kind == "CreditSale" && x.SourceSaleId == saleId)
                .Sum(x => x.Remaining);
        }

        /// <summary>A posted return changes the goods of a deferred sale, so it can no longer be printed as sold.</summary>
        public static void InvalidateReturn(SqliteConnection connection, SqliteTransaction tx, long saleId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Ready rows are also sent to manual fiscalization, while Queued rows are left as
                // they are. settled_at is not touched.
                command.CommandText = "UPDATE mini_t400_deferred_debt_sales SET status='NeedsManualFiscalization',last_error=@reason WHERE sale_id=@sale AND status IN ('Deferred','Ready');";
                command.Parameters.AddWithValue("@reason", "Після продажу в борг проведено повернення. " + ManualReason);
                command.Parameters.AddWithValue("@sale", saleId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Resolved tenders of a settled deferred sale: cash first, then card (both always listed).</summary>
        public List<Payment> GetResolvedPayments(long saleId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
                return ResolvedPayments(connection, null, saleId);
        }

        public static List<Payment> ResolvedPayments(SqliteConnection connection, SqliteTransaction tx, long saleId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT status,cash_kopecks,card_kopecks,total_kopecks FROM mini_t400_deferred_debt_sales WHERE sale_id=@sale;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Three refusals: no deferral row, a row not yet settled because its cash and
                    // card columns are NULL, and a split that does not add up to the total.
                    if (!reader.Read())
                        throw new InvalidOperationException("Для продажу в борг немає запису погашення MINI-T400ME. Автоматичний чек заблоковано.");
                    if (reader.IsDBNull(1) || reader.IsDBNull(2))
                        throw new InvalidOperationException("Борг за цим продажем ще не погашено повністю готівкою або карткою. Чек MINI-T400ME буде сформовано після погашення.");
                    long cash = reader.GetInt64(1), card = reader.GetInt64(2), total = reader.GetInt64(3);
                    if (cash + card != total)
                        throw new InvalidOperationException("Склад погашення не збігається із сумою продажу. Потрібна ручна фіскалізація.");
                    // Both tenders are always returned, even when one of them is 0.00.
                    return new List<Payment>
                    {
                        new Payment { SaleId = saleId, PaymentType = "Cash", Amount = cash / 100m },
                        new Payment { SaleId = saleId, PaymentType = "Card", Amount = card / 100m }
                    };
                }
            }
        }

        /// <summary>A debt sale may go back to Pending only when its repayment snapshot is complete.</summary>
        public static void DemandCanResetToPending(long saleId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            {
                string status;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=@sale;";
                    command.Parameters.AddWithValue("@sale", saleId);
                    status = command.ExecuteScalar() as string;
                }
                // A sale with no deferral row may be reset unless it has a positive Debt payment,
                // since a debt sale must always go through deferral.
                if (status == null)
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM payments WHERE sale_id=@sale AND payment_type='Debt' AND CAST(amount AS REAL)>0;";
                        command.Parameters.AddWithValue("@sale", saleId);
                        if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                            throw new InvalidOperationException("Продаж у борг без запису погашення не можна повернути в чергу MINI-T400ME.");
                    }
                    return;
                }
                // Only rows whose settlement was queued or is ready may return to the queue;
                // Deferred and NeedsManualFiscalization rows are refused.
                if (status != "Queued" && status != "Ready")
                    throw new InvalidOperationException("Борг за продажем не погашено готівкою чи карткою повністю. Повернути чек у чергу MINI-T400ME не можна.");
            }
        }

        /// <summary>
        /// Queue rows of debt sales created before deferral existed were never started: they are
        /// dismissed, never sent. Started ones are left for review.
        /// </summary>
        public static void DismissUnstartedLegacy(SqliteConnection connection, SqliteTransaction tx, string now)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Targets pending queue rows of sales with a positive Debt payment but no deferral
                // row. The reason is appended to any existing error text rather than replacing it.
                command.CommandText = @"
UPDATE mini_t400_receipts
SET status='Dismissed',last_error=COALESCE(last_error,'') || @reason,updated_at=@now
WHERE status='Pending'
  AND sale_id IN (SELECT sale_id FROM payments WHERE payment_type='Debt' AND CAST(amount AS REAL)>0)
  AND sale_id NOT IN (SELECT sale_id FROM mini_t400_deferred_debt_sales);";
                command.Parameters.AddWithValue("@reason", " | Старий запис продажу в борг виключено з черги: чек формується лише після погашення.");
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Deferred sales of the customer that now need a manual fiscal receipt.</summary>
        public List<string> GetManualNotes(long customerId)
        {
            var notes = new List<string>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT s.number,COALESCE(d.last_error,'') FROM mini_t400_deferred_debt_sales d JOIN sales s ON s.id=d.sale_id
WHERE s.customer_id=@customer AND d.status='NeedsManualFiscalization' ORDER BY d.sale_id;";
                command.Parameters.AddWithValue("@customer", customerId);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        notes.Add("Продаж " + reader.GetString(0) + ": " + (string.IsNullOrWhiteSpace(reader.GetString(1)) ? ManualReason : reader.GetString(1)));
            }
            return notes;
        }

        // ---- internals -------------------------------------------------------------------

        /// <summary>
        /// Credit lots (credit sales, opening debts) with what is still owed on each: the original
        /// amount less its allocated reductions and less returns of the sale credited to the debt.
        /// </summary>
        internal static List<DebtPaymentAllocation> Outstanding(SqliteConnection connection, SqliteTransaction tx, long customerId)
        {
            var lots = new List<DebtPaymentAllocation>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Per lot the query returns the amount as REAL, the kopecks already allocated to
                // it, and, for credit sales only, the summed SaleReturn amounts of the same sale.
                // Only positive rows are lots, ordered oldest first.
                command.CommandText = @"
SELECT d.id,d.sale_id,COALESCE(s.number,''),d.created_at,d.due_date,CAST(d.amount AS REAL),d.transaction_type,
       (SELECT COALESCE(SUM(a.amount_kopecks),0) FROM debt_payment_allocations a WHERE a.credit_debt_transaction_id=d.id),
       CASE WHEN d.transaction_type='CreditSale' AND d.sale_id IS NOT NULL
            THEN (SELECT COALESCE(SUM(CAST(r.amount AS REAL)),0) FROM customer_debt_transactions r
                  WHERE r.customer_id=d.customer_id AND r.transaction_type='SaleReturn' AND r.sale_id=d.sale_id)
            ELSE 0 END
FROM customer_debt_transactions d LEFT JOIN sales s ON s.id=d.sale_id
WHERE d.customer_id=@customer AND CAST(d.amount AS REAL)>0
ORDER BY d.created_at,d.id;";
                command.Parameters.AddWithValue("@customer", customerId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // REAL values are turned into kopecks with rounding, which absorbs
                        // floating-point error such as 19.999999.
                        long original = Kopecks(Convert.ToDecimal(reader.GetDouble(5)));
                        long allocated = reader.GetInt64(7);
                        long returned = Kopecks(Convert.ToDecimal(reader.GetDouble(8)));
                        // Return amounts are added as stored, so their sign decides the effect.
                        // Example: original 100.00, allocated 30.00 and a return stored as −20.00
                        // give 10000 − 3000 − 2000 = 5000, or 50.00.
                        long remaining = original - allocated + returned;
                        // A CreditSale row without a sale id is labelled as an opening debt.
                        bool creditSale = reader.GetString(6) == "CreditSale" && !reader.IsDBNull(1);
                        lots.Add(new DebtPaymentAllocation
                        {
                            CreditTransactionId = reader.GetInt64(0),
                            SourceSaleId = creditSale ? reader.GetInt64(1) : (long?)null,
                            Document = creditSale ? "Продаж " + reader.GetString(2) : "Початковий борг",
                            CreatedAt = ParseDate(reader.GetString(3)),
                            DueDate = reader.IsDBNull(4) ? (DateTime?)null : ParseDate(reader.GetString(4)),
                            OriginalAmount = original / 100m,
                            Remaining = Math.Max(0, remaining) / 100m,
                            Kind = creditSale ? "CreditSale" : "LegacyOpeningDebt",
                            HasUnmappedReduction = returned != 0
                        });
                    }
                }
            }
            // Fully covered lots, including those clamped from a negative remainder to 0, are left
            // out.
            return lots.Where(x => x.Remaining > 0m).ToList();
        }

        /// <summary>
        /// Closes a fully repaid deferred sale: cash and card repayments make the receipt ready and
        /// queue it once; anything else leaves it for manual fiscalization.
        /// </summary>
        private static bool SettleDeferred(SqliteConnection connection, SqliteTransaction tx, long saleId, string now)
        {
            string status, fingerprint;
            long total;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT status,original_fingerprint,total_kopecks FROM mini_t400_deferred_debt_sales WHERE sale_id=@sale;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // A missing row or a status other than Deferred returns false, so a sale is
                    // settled at most once.
                    if (!reader.Read()) return false;
                    status = reader.GetString(0);
                    fingerprint = reader.GetString(1);
                    total = reader.GetInt64(2);
                }
            }
            if (status != "Deferred") return false;

            // The sale's own payments are counted first. Debt is skipped because its repayment
            // arrives through the allocations below, and any other type counts as other.
            long cash = 0, card = 0, other = 0;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT payment_type,CAST(amount AS REAL) FROM payments WHERE sale_id=@sale;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long value = Kopecks(Convert.ToDecimal(reader.GetDouble(1)));
                        string type = reader.GetString(0);
                        if (type == "Cash") cash += value;
                        else if (type == "Card") card += value;
                        else if (type != "Debt") other += value;
                    }
                }
            }
            // Repayments allocated to this sale's CreditSale lot are grouped by tender, and any
            // tender except Cash or Card, such as a write-off, counts as other.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT a.payment_type,SUM(a.amount_kopecks) FROM debt_payment_allocations a
JOIN customer_debt_transactions d ON d.id=a.credit_debt_transaction_id
WHERE d.sale_id=@sale AND d.transaction_type='CreditSale' GROUP BY a.payment_type;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string type = reader.GetString(0);
                        long value = reader.GetInt64(1);
                        if (type == "Cash") cash += value;
                        else if (type == "Card") card += value;
                        else other += value;
                    }
                }
            }

            // Example: total 100000 kopecks, paid 40000 cash at sale and 60000 debt repaid as
            // 50000 cash and 10000 card, giving cash 90000 and card 10000, which equals the total.
            // Any other tender or a mismatch goes to manual fiscalization.
            string problem = null;
            if (other > 0 || cash + card != total) problem = ManualReason;
            else if (SaleFingerprint(connection, tx, saleId) != fingerprint)
                problem = "Продаж змінено після відкладення чека. " + ManualReason;
            if (problem != null)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "UPDATE mini_t400_deferred_debt_sales SET status='NeedsManualFiscalization',settled_at=@now,last_error=@reason WHERE sale_id=@sale;";
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@reason", problem);
                    command.Parameters.AddWithValue("@sale", saleId);
                    command.ExecuteNonQuery();
                }
                return false;
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The status guard repeats the check made above, so the row is moved from Deferred
                // only once. The snapshot hash ties the cash and card split to the fingerprint.
                command.CommandText = @"
UPDATE mini_t400_deferred_debt_sales
SET status='Queued',cash_kopecks=@cash,card_kopecks=@card,payment_snapshot_hash=@hash,settled_at=@now,last_error=NULL
WHERE sale_id=@sale AND status='Deferred';";
                command.Parameters.AddWithValue("@cash", cash);
                command.Parameters.AddWithValue("@card", card);
                command.Parameters.AddWithValue("@hash", Sha256(fingerprint + "|cash=" + cash + "|card=" + card));
                command.Parameters.AddWithValue("@now", now);
                command.Parameters.AddWithValue("@sale", saleId);
                command.ExecuteNonQuery();
            }
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COUNT(*) FROM mini_t400_receipts WHERE sale_id=@sale;";
                command.Parameters.AddWithValue("@sale", saleId);
                // If a receipt row already exists for the sale, none is enqueued and false is
                // returned, although the deferral row stays Queued.
                if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) return false;
            }
            MiniT400Repository.EnqueueSale(connection, tx, saleId, now);
            return true;
        }

        private static string SaleFingerprint(SqliteConnection connection, SqliteTransaction tx, long saleId)
        {
            var text = new StringBuilder();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // One text row per sale total, item (product, quantity, line total) and payment
                // (type, amount), with items and payments by id. Because values are compared as
                // CAST text, a change in how a value is stored also changes the fingerprint.
                command.CommandText = @"
SELECT 'S',CAST(total_amount AS TEXT),'' ,'' FROM sales WHERE id=@sale
UNION ALL SELECT 'I',CAST(product_id AS TEXT),CAST(quantity AS TEXT),CAST(line_total AS TEXT) FROM (SELECT * FROM sale_items WHERE sale_id=@sale ORDER BY id)
UNION ALL SELECT 'P',payment_type,CAST(amount AS TEXT),'' FROM (SELECT * FROM payments WHERE sale_id=@sale ORDER BY id);";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        text.Append(reader.GetValue(0)).Append('|').Append(reader.GetValue(1)).Append('|')
                            .Append(reader.GetValue(2)).Append('|').Append(reader.GetValue(3)).Append('\n');
            }
            return Sha256(text.ToString());
        }

        private static long Kopecks(decimal value)
        {
            // Half away from zero: 0.005 becomes 1 and −0.005 becomes −1; 1234.565 becomes 123457.
            return (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
        }

        private static string Sha256(string text)
        {
            // Base64 of the SHA-256 of the UTF-8 bytes, always 44 characters.
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }
}
