/*
 * Runs an end-to-end check of the payroll exchange channel against a throwaway SQLite database.
 * Run creates a uniquely named folder under the temp directory and builds the fixture there. Its
 * finally block clears connection pools and deletes the folder whether or not a check failed.
 * CreateFixture seeds a product, runs DirectorPayrollSelfTest, then drives the channel through a
 * fixed sequence: default off, historical preparation and its repeat, cancellation, injected
 * rollback, retried save, cancellation while disabled, re-enable with a stale count, and a revoked
 * super-admin flag. Later steps compare against baselines and snapshot counts taken by earlier
 * ones, so the order cannot be rearranged freely.
 */
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Infrastructure.Accounting;
using OutPOSt.Models;
using System;
using System.IO;
using System.Linq;
namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Offline, fully isolated proof for the accepted salary supplement: STATE snapshots + history, preserved external
    /// identity, idempotent/stale commands, old-channel safety (no cash events), direct rollback, historical preparation.
    /// </summary>
    internal static class AccountingPayrollExchangeSelfTest
    {
        /// <summary>
        /// Number of assertions made by the latest CreateFixture call; it is reset at its start and
        /// incremented by Check even for the failing assertion.
        /// </summary>
        internal static int Checks { get; private set; }
        internal static void Run()
        {
            string tempRoot = Path.GetFullPath(Path.GetTempPath());
            // safeRoot ends in exactly one separator, so the prefix test below cannot accept a
            // sibling folder whose name merely starts with the temp folder's name.
            string safeRoot = tempRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string root = Path.GetFullPath(Path.Combine(tempRoot, "OutpostPayrollExchange-" + Guid.NewGuid().ToString("N")));
            if (!root.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("QA path escaped temporary directory.");
            Directory.CreateDirectory(root);
            // ClearAllPools releases pooled SQLite handles first; a pooled connection can keep the
            // database file open and make the recursive delete fail.
            try { CreateFixture(Path.Combine(root, "outpost.db")); }
            finally { SqliteConnection.ClearAllPools(); Directory.Delete(root, true); }
        }

        /// <summary>
        /// Returns the path it was given, so a caller can keep the populated database; the WAL
        /// checkpoint before returning folds the log into the main file.
        /// </summary>
        internal static string CreateFixture(string databasePath)
        {
            Checks = 0;
            using (Database.InitializeAutomatedTestDatabaseForCurrentContext(databasePath))
            {
                string now = DateTime.UtcNow.ToString("o");
                Execute("INSERT INTO products(internal_code,name,created_at,updated_at) VALUES('98991','Payroll exchange QA','" + now + "','" + now + "');");
                // The First call below needs at least one document in Saved status after this run;
                // if there is none, First throws and the whole run fails.
                DirectorPayrollSelfTest.Run();
                // User 1 acts as the administrator throughout; its is_super_admin flag is toggled
                // later to test authorization.
                User administrator = new UserRepository().GetById(1);
                PayrollRepository repository = new PayrollRepository();

                Check(!AccountingPayrollBridge.IsEnabled(), "Payroll channel is OFF by default.");
                Check(Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='PAYROLL_DOCUMENT_SNAPSHOT'") == 0,
                    "Old Accounting receives no unsupported salary events.");
                // Baselines for cash movements and CASH_MOVEMENT_POSTED events; every later cash
                // check compares against these values.
                long cashBase = Count("SELECT COUNT(*) FROM cash_movements"), financialBase = Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='CASH_MOVEMENT_POSTED'");

                // The previewed count is passed back as a confirmation: a matching count prepares
                // that many snapshots, and a repeat call returns 0 because those states are
                // already captured.
                int snapshotCount = AccountingPayrollBridge.PreviewCount(administrator);
                Check(AccountingPayrollBridge.EnableAndPrepare(administrator, snapshotCount) == snapshotCount,
                    "Explicit historical preparation captures current states.");
                Check(AccountingPayrollBridge.EnableAndPrepare(administrator, snapshotCount) == 0, "Historical preparation is idempotent.");
                Check(Count("SELECT COUNT(*) FROM cash_movements") == cashBase && Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='CASH_MOVEMENT_POSTED'") == financialBase, "No duplicate cash or financial events.");

                PayrollDocument existing = repository.Documents(administrator).First(x => x.Status == "Saved");
                repository.Cancel(administrator, existing.Id, "QA скасування після імпорту");
                // Exactly two snapshots are expected for this document: one from historical
                // preparation and one from the cancellation, because the channel is on.
                Check(Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='PAYROLL_DOCUMENT_SNAPSHOT' AND source_entity_id='" + existing.Id + "'") == 2, "Saved/cancelled history is preserved.");
                // Manual time for one day over a range from two days ago to yesterday, exclusive.
                PayrollInput input = new PayrollInput { EmployeeId = existing.EmployeeId, ManualTime = true, Days = 1,
                    Reason = "QA тест обміну", Range = new AnalyticsQuery {
                        Period = "Custom", FromLocal = DateTime.Today.AddDays(-2), ToLocalExclusive = DateTime.Today.AddDays(-1), AsOfLocal = DateTime.Now } };
                PayrollPreview preview = repository.Preview(administrator, input);
                long eventBase = Count("SELECT COUNT(*) FROM sync_outbox");
                try
                {
                    // TestBeforeCommit is a static hook that throws just before commit; the
                    // finally block resets it to null so the later saves commit normally.
                    PayrollRepository.TestBeforeCommit = () => { throw new InvalidOperationException("QA injected rollback"); };
                    Reject(() => repository.SavePreview(administrator, preview, Guid.NewGuid()), "Injected rollback.");
                }
                finally { PayrollRepository.TestBeforeCommit = null; }
                // An unchanged total outbox count shows that the snapshot row was rolled back
                // together with the document.
                Check(Count("SELECT COUNT(*) FROM sync_outbox") == eventBase, "Salary outbox rolls back with business transaction.");

                // Reusing the same request Guid makes the second SavePreview return the same ID
                // without writing a second snapshot.
                Guid saveRequest = Guid.NewGuid();
                long savedId = repository.SavePreview(administrator, preview, saveRequest);
                Check(repository.SavePreview(administrator, preview, saveRequest) == savedId, "Save retry preserves document ID.");
                Check(Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='PAYROLL_DOCUMENT_SNAPSHOT' AND source_entity_id='" + savedId + "'") == 1, "Save retry does not duplicate event.");

                // With the channel disabled, the cancellation leaves this document at one
                // snapshot; re-enabling then returns exactly 1, the missed cancelled state.
                AccountingPayrollBridge.Disable(administrator);
                repository.Cancel(administrator, savedId, "QA скасування при вимкненому каналі");
                Check(Count("SELECT COUNT(*) FROM sync_outbox WHERE event_type='PAYROLL_DOCUMENT_SNAPSHOT' AND source_entity_id='" + savedId + "'") == 1, "Disabled channel emits no new snapshots.");
                snapshotCount = AccountingPayrollBridge.PreviewCount(administrator);
                Check(AccountingPayrollBridge.EnableAndPrepare(administrator, snapshotCount) == 1, "Re-enable captures missed cancellation.");
                // A count one higher than the preview must be refused.
                Reject(() => AccountingPayrollBridge.EnableAndPrepare(administrator, snapshotCount + 1), "Stale preview count rejected.");

                // The flag is cleared in the database while the in-memory administrator object is
                // unchanged, so Disable must re-read the role to reject the call; the finally
                // block restores the flag.
                Execute("UPDATE users SET is_super_admin=0 WHERE id=1");
                try { Reject(() => AccountingPayrollBridge.Disable(administrator), "Fresh DB authorization, not cached role."); }
                finally { Execute("UPDATE users SET is_super_admin=1 WHERE id=1"); }
                Check(Count("SELECT COUNT(*) FROM cash_movements") == cashBase, "All supplemental events leave cash unchanged.");
                using (SqliteConnection connection = Database.OpenConnection())
                using (SqliteCommand command = connection.CreateCommand()) { command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);"; command.ExecuteNonQuery(); }
                return databasePath;
            }
        }
        /// <summary>
        /// Opens a fresh connection for each query and converts the first column of the first row
        /// to long.
        /// </summary>
        private static long Count(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteCommand command = connection.CreateCommand())
            { command.CommandText = sql; return Convert.ToInt64(command.ExecuteScalar()); }
        }
        private static void Execute(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteCommand command = connection.CreateCommand())
            { command.CommandText = sql; command.ExecuteNonQuery(); }
        }
        /// <summary>
        /// Throws on the first false condition, so a run stops at the first failed check.
        /// </summary>
        private static void Check(bool yes, string text) { Checks++; if (!yes) throw new InvalidOperationException("Payroll exchange QA: " + text); }
        /// <summary>
        /// Only InvalidOperationException and UnauthorizedAccessException count as a rejection; any
        /// other exception propagates and aborts the run.
        /// </summary>
        private static void Reject(Action action, string text)
        {
            bool rejected = false;
            try { action(); } catch (InvalidOperationException) { rejected = true; } catch (UnauthorizedAccessException) { rejected = true; }
            Check(rejected, text);
        }
    }
}
