/*
 * Self-check for the sales history that throws on the first failed check and counts passed checks
 * in AssertionCount. It first tests AdjacentDay on ordinary days, a year boundary, a leap day,
 * time-of-day stripping and both range clamps. It then seeds a database file in a fresh temp
 * folder with posted sales and payment rows, and checks SaleRepository period totals. Those checks
 * cover split payments, local-midnight boundaries, returns leaving gross totals unchanged,
 * rejection of an inverted period, and totals that are not cut by the 5000-row grid limit.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    internal static class SalesHistorySelfTest
    {
        /// <summary>
        /// Reset at the start of each Run; after a successful run it equals the number of Check
        /// calls.
        /// </summary>
        internal static int AssertionCount { get; private set; }

        internal static void Run()
        {
            AssertionCount = 0;
            var day = new DateTime(2026, 10, 14);
            Check(SalesHistoryPresentation.AdjacentDay(day, -1) == day.AddDays(-1), "Previous day");
            Check(SalesHistoryPresentation.AdjacentDay(day, 1) == day.AddDays(1), "Next day");
            Check(SalesHistoryPresentation.AdjacentDay(new DateTime(2026, 1, 1), -1) == new DateTime(2025, 12, 31), "Year boundary");
            Check(SalesHistoryPresentation.AdjacentDay(new DateTime(2024, 3, 1), -1) == new DateTime(2024, 2, 29), "Leap day");
            // A 17:00 input must come back as midnight of the previous day.
            var localDay = SalesHistoryPresentation.AdjacentDay(day.AddHours(17), -1);
            Check(localDay.TimeOfDay == TimeSpan.Zero, "One whole local day");
            // Stepping back from the lowest allowed day must return that same day unchanged.
            var lowerAdjacent = SalesHistoryPresentation.AdjacentDay(DateTime.MinValue.Date.AddDays(1), -1);
            Check(lowerAdjacent == DateTime.MinValue.Date.AddDays(1), "Lower query boundary");
            var upperAdjacent = SalesHistoryPresentation.AdjacentDay(DateTime.MaxValue.Date.AddDays(-1), 1);
            Check(upperAdjacent == DateTime.MaxValue.Date.AddDays(-1), "Upper exclusive boundary");

            // A new GUID in the folder name gives each run its own database file.
            string directory = Path.Combine(Path.GetTempPath(), "OutPOSt-SalesHistory-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Both scopes are held for the whole block and disposed when it ends, after which the
            // temporary database and QA licensing are no longer in effect.
            using (Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(directory, "test.db")))
            using (DesktopEntitlement.UseQaLicensed())
            {
                Database.Initialize();
                var repository = new SaleRepository();
                Check(repository.GetHistoryTotalsByPeriod(day, day).SaleCount == 0, "Empty day");
                // A sale of 101.37 split into 40.11 cash and 61.26 card; its id is kept for the
                // return inserted later.
                long mixedSale = Sale(day.AddHours(12), 101.37m, new[] { "Cash", "Card" }, new[] { 40.11m, 61.26m });
                Sale(day.AddHours(14), 10.10m, new[] { "Cash" }, new[] { 10.10m });
                Sale(day.AddHours(16), 20.20m, new[] { "Card" }, new[] { 20.20m });
                Sale(day.AddHours(17), 30.30m, new[] { "Debt" }, new[] { 30.30m });
                Sale(day.AddHours(18), 5.05m, new[] { "Other" }, new[] { 5.05m });
                // Sales at 23:59 the day before and at midnight of the next day fall outside the
                // day and are used for the boundary checks.
                Sale(day.AddDays(-1).AddHours(23).AddMinutes(59), 1m, new[] { "Cash" }, new[] { 1m });
                Sale(day.AddDays(1), 2m, new[] { "Card" }, new[] { 2m });
                var totals = repository.GetHistoryTotalsByPeriod(day, day);
                // 101.37 + 10.10 + 20.20 + 30.30 + 5.05 = 167.02 over five sales; the two-payment
                // sale must be counted once.
                Check(totals.SaleCount == 5 && totals.TotalAmount == 167.02m, "Mixed payments do not duplicate sale total");
                // Cash is 40.11 + 10.10 = 50.21 and card is 61.26 + 20.20 = 81.46, taken from the
                // payment rows, not the sale totals.
                Check(totals.CashAmount == 50.21m && totals.CardAmount == 81.46m, "Mixed cash/card are allocated by payment amount");
                Check(totals.DebtAmount == 30.30m && totals.OtherAmount == 5.05m, "Debt/other remain separate");
                Check(totals.TotalAmount == totals.CashAmount + totals.CardAmount + totals.DebtAmount + totals.OtherAmount, "Payment totals agree");
                // Three inclusive days add the 1 and 2 boundary sales: 167.02 + 3 = 170.02.
                Check(repository.GetHistoryTotalsByPeriod(day.AddDays(-1), day.AddDays(1)).TotalAmount == 170.02m, "Inclusive local date range");
                Check(repository.GetHistoryTotalsByPeriod(day.AddDays(-1), day.AddDays(-1)).CashAmount == 1m && repository.GetHistoryTotalsByPeriod(day.AddDays(1), day.AddDays(1)).CardAmount == 2m, "Midnight period boundaries");
                using (var connection = Database.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    // A posted return of 10 against the mixed sale at 19:00; the check after it
                    // requires the day's totals and cash to stay unchanged.
                    command.CommandText = @"INSERT INTO sale_returns(number,sale_id,warehouse_id,cash_register_id,status,total_amount,created_by,created_at,posted_at)
VALUES('HISTORY-RETURN',@sale,1,1,'Posted',10,1,@now,@now)";
                    command.Parameters.AddWithValue("@sale", mixedSale);
                    // Stored as a round-trip UTC string, the same form the seeded sales use.
                    command.Parameters.AddWithValue("@now", day.AddHours(19).ToUniversalTime().ToString("o"));
                    command.ExecuteNonQuery();
                }
                totals = repository.GetHistoryTotalsByPeriod(day, day);
                Check(totals.TotalAmount == 167.02m && totals.CashAmount == 50.21m, "Gross sale payments are not return/refund cash flows");
                string summary = SalesHistoryPresentation.Summary(totals, 5);
                Check(summary.Contains(totals.CashAmount.ToString("N2")) && summary.Contains(totals.CardAmount.ToString("N2")), "Cash/card amounts displayed");
                bool rejected = false;
                // An end day earlier than the start must throw ArgumentException or a subclass of
                // it.
                try { repository.GetHistoryTotalsByPeriod(day.AddDays(1), day); }
                catch (ArgumentException) { rejected = true; }
                Check(rejected, "Inverted period rejected");
                using (var connection = Database.OpenConnection())
                using (var transaction = Database.BeginWriteTransaction(connection))
                {
                    // 5001 sales of 0.01 cash are inserted in one transaction through the overload
                    // that takes the caller's connection.
                    for (int i = 0; i < 5001; i++)
                        Sale(connection, transaction, day.AddDays(2).AddHours(12), 0.01m, new[] { "Cash" }, new[] { 0.01m });
                    transaction.Commit();
                }
                // The grid query is capped at 5000 rows, while the totals query must still count
                // all 5001 sales: 5001 × 0.01 = 50.01.
                var visible = repository.GetSalesByPeriod(day.AddDays(2), day.AddDays(2), 5000);
                totals = repository.GetHistoryTotalsByPeriod(day.AddDays(2), day.AddDays(2));
                Check(visible.Count == 5000 && totals.SaleCount == 5001, "Totals are not truncated by the grid row limit");
                Check(totals.TotalAmount == 50.01m && totals.CashAmount == 50.01m, "Exact kopeck aggregation across 5001 receipts");
                // With 5000 shown out of 5001, Summary adds the shown-count segment, which
                // contains "5000".
                Check(SalesHistoryPresentation.Summary(totals, visible.Count).Contains("5000"), "Truncation made explicit while totals cover full period");
                // The 5001 sales on the day after next must not change the first day's 50.21 cash.
                Check(repository.GetHistoryTotalsByPeriod(day, day).CashAmount == 50.21m, "Other days never pollute totals");
            }
        }

        /// <summary>
        /// Inserts one sale in its own committed transaction and returns the new sale id.
        /// </summary>
        private static long Sale(DateTime local, decimal amount, string[] types, decimal[] payments)
        {
            using (var connection = Database.OpenConnection())
            using (var transaction = Database.BeginWriteTransaction(connection))
            {
                long id = Sale(connection, transaction, local, amount, types, payments);
                transaction.Commit();
                return id;
            }
        }

        /// <summary>
        /// Inserts a posted sale whose subtotal and total both equal the amount, then one payment
        /// row for each type. The payments array must have at least as many entries as types,
        /// because it is indexed by the types position.
        /// </summary>
        private static long Sale(SqliteConnection c, SqliteTransaction tx, DateTime local, decimal amount, string[] types, decimal[] payments)
        {
            using (var command = c.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO sales(number,warehouse_id,cash_register_id,status,subtotal,total_amount,created_by,created_at,posted_at)
VALUES(@number,1,1,'Posted',@amount,@amount,1,@now,@now);SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@number", "HISTORY-" + Guid.NewGuid().ToString("N"));
                // Decimals are sent as invariant-culture strings, so the decimal separator is a
                // dot under any current culture.
                command.Parameters.AddWithValue("@amount", amount.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@now", local.ToUniversalTime().ToString("o"));
                // ExecuteScalar returns the result of the batch's trailing last_insert_rowid
                // query, which is the new sale's id.
                long id = Convert.ToInt64(command.ExecuteScalar());
                // The command is reused, so @now from the sale insert stays attached and gives
                // each payment the sale's timestamp.
                command.CommandText = "INSERT INTO payments(sale_id,payment_type,amount,created_at) VALUES(@sale,@type,@payment,@now)";
                command.Parameters.AddWithValue("@sale", id);
                var type = command.Parameters.AddWithValue("@type", string.Empty);
                var payment = command.Parameters.AddWithValue("@payment", string.Empty);
                for (int i = 0; i < types.Length; i++)
                {
                    type.Value = types[i];
                    payment.Value = payments[i].ToString(CultureInfo.InvariantCulture);
                    command.ExecuteNonQuery();
                }
                return id;
            }
        }

        private static void Check(bool passed, string reason)
        {
            // Stops the run with the failing reason; AssertionCount counts only passed checks.
            if (!passed) throw new InvalidOperationException("Sales history: " + reason);
            AssertionCount++;
        }
    }
}
