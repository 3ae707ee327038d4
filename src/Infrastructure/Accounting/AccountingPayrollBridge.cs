using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>
    /// Opt-in channel of payroll document snapshots to the accounting program. Off by default,
    /// so an accounting program that does not know these events never receives them. Enabling
    /// captures the current state of every document that has no snapshot of that state yet; the
    /// director confirms the count shown before. Disabling stops new snapshots and keeps those
    /// already prepared. Snapshots never create cash events.
    /// </summary>
    internal static class AccountingPayrollBridge
    {
        private const string CaptureKey = "accounting_payroll_snapshot_capture";
        private const string LastPreparedKey = "accounting_payroll_snapshot_last_prepared";

        public static bool IsEnabled()
        {
            using (var connection = Database.OpenConnection())
                return Meta(connection, null, CaptureKey) == "1";
        }

        /// <summary>How many document states enabling would capture now.</summary>
        public static int PreviewCount(User actor)
        {
            using (var connection = Database.OpenConnection())
            {
                DirectorAccess.Demand(connection, null, actor);
                return Missing(connection, null).Count;
            }
        }

        /// <summary>
        /// Enables the channel and captures the missing states in one transaction. The count must
        /// match the preview; repeating the last preparation with its count captures nothing.
        /// Returns how many snapshots were created.
        /// </summary>
        public static int EnableAndPrepare(User actor, int confirmedCount)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                DirectorAccess.Demand(connection, tx, actor);
                var missing = Missing(connection, tx);
                var enabled = Meta(connection, tx, CaptureKey) == "1";
                if (missing.Count == 0 && enabled && Meta(connection, tx, LastPreparedKey) == confirmedCount.ToString(CultureInfo.InvariantCulture))
                {
                    tx.Commit();
                    return 0;
                }
                if (missing.Count != confirmedCount)
                    throw new InvalidOperationException("Кількість зарплатних документів змінилася. Перегляньте підготовку ще раз.");
                SetMeta(connection, tx, CaptureKey, "1");
                var created = 0;
                foreach (var id in missing)
                    if (AccountingOutboxWriter.EnqueuePayrollSnapshot(connection, tx, id)) created++;
                SetMeta(connection, tx, LastPreparedKey, confirmedCount.ToString(CultureInfo.InvariantCulture));
                tx.Commit();
                return created;
            }
        }

        public static void Disable(User actor)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                DirectorAccess.Demand(connection, tx, actor);
                SetMeta(connection, tx, CaptureKey, "0");
                tx.Commit();
            }
        }

        /// <summary>Documents whose current status (Saved 1, Paid 2, otherwise 3) has no snapshot yet.</summary>
        private static List<long> Missing(SqliteConnection connection, SqliteTransaction tx)
        {
            var result = new List<long>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT d.id FROM director_payroll_documents d
WHERE NOT EXISTS (SELECT 1 FROM sync_outbox o WHERE o.event_type=@event AND o.source_entity_type='PayrollDocument'
  AND o.source_entity_id=CAST(d.id AS TEXT)
  AND o.source_entity_version=CASE d.status WHEN 'Saved' THEN 1 WHEN 'Paid' THEN 2 ELSE 3 END)
ORDER BY d.id;";
                command.Parameters.AddWithValue("@event", AccountingOutboxWriter.PayrollSnapshotEvent);
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(reader.GetInt64(0));
            }
            return result;
        }

        internal static string Meta(SqliteConnection connection, SqliteTransaction tx, string key)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT value FROM app_meta WHERE key=@key;";
                command.Parameters.AddWithValue("@key", key);
                return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        private static void SetMeta(SqliteConnection connection, SqliteTransaction tx, string key, string value)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "INSERT INTO app_meta(key,value) VALUES(@key,@value) ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@value", value);
                command.ExecuteNonQuery();
            }
        }
    }
}
