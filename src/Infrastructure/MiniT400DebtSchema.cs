/*
 * Creates the MINI T400 debt tables, indexes and triggers and records a schema marker in app_meta,
 * after first making a checked backup of the database file. BackupBeforeMigration reads that
 * marker from a read-only connection and copies the file only when the marker is not yet "1".
 * EnsureSchema applies the DDL, writes the marker and calls the repository in one transaction.
 * Once EnsureSchema commits, later backup calls skip the copy.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
namespace OutPOSt.Infrastructure
{
    internal static class MiniT400DebtSchema
    {
        /// <summary>
        /// The same key appears as a literal in the marker query and in the schema SQL, so all
        /// three must change together.
        /// </summary>
        internal const string Marker = "mini_t400_debt_schema_version";
        internal static void BackupBeforeMigration(string path)
        {
            // A missing file means there is nothing to back up.
            if (!File.Exists(path)) return;
            // Pooling is off so the file handle is released when the connection is disposed.
            var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using (var c = new SqliteConnection(b.ToString()))
            {
                c.Open();
                using (var cm = c.CreateCommand())
                {
                    cm.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta';";
                    // The marker query is run only when app_meta exists, because an older database
                    // may not have that table.
                    if (Convert.ToInt64(cm.ExecuteScalar()) > 0)
                    {
                        cm.CommandText = "SELECT value FROM app_meta WHERE key='mini_t400_debt_schema_version';";
                        // If the row is missing, Convert.ToString of a null scalar gives an empty
                        // string, which is not "1", so the backup still runs.
                        if (Convert.ToString(cm.ExecuteScalar()) == "1") return;
                    }
                }
                // When either the database path or the data directory is overridden, backups go
                // into a MigrationBackups folder next to the database file.
                var dir = Database.IsDatabasePathOverridden || AppPaths.IsQaDataDirectoryOverridden ? Path.Combine(Path.GetDirectoryName(path), "MigrationBackups") : AppPaths.BackupDirectory;
                Directory.CreateDirectory(dir);
                // The name has a UTC timestamp to the second plus a 32-hex-digit GUID, so two
                // backups made in the same second get different names.
                var backup = Path.Combine(dir, "OutPOSt_before-mini-debt_" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N") + ".db");
                var rw = new SqliteConnectionStringBuilder { DataSource = backup, Pooling = false };
                using (var rc = new SqliteConnection(rw.ToString()))
                {
                    rc.Open();
                    // Copies the whole source database into the new file.
                    c.BackupDatabase(rc);
                    // Checks the copy, not the source. integrity_check must return "ok", and any
                    // row from foreign_key_check is a violation. Either failure throws, which
                    // stops the migration, and the bad copy stays on disk.
                    using (var cm = rc.CreateCommand()) { cm.CommandText = "PRAGMA integrity_check;"; if (Convert.ToString(cm.ExecuteScalar()) != "ok") throw new InvalidDataException("Резервна копія перед міграцією боргів MINI пошкоджена. Міграцію зупинено."); cm.CommandText = "PRAGMA foreign_key_check;"; using(var r=cm.ExecuteReader()){ if(r.Read()) throw new InvalidDataException("Резервна копія має порушені зв'язки. Міграцію боргів MINI зупинено."); } }
                }
            }
        }
        internal static void EnsureSchema(SqliteConnection c)
        {
            // Everything runs in one transaction, so a failure in the DDL, the marker write or the
            // repository call rolls all of it back.
            using (var tx = c.BeginTransaction())
            using (var cm = c.CreateCommand())
            {
                cm.Transaction = tx;
                // IF NOT EXISTS makes a rerun harmless but never alters objects that already
                // exist. Allocations cannot be updated or deleted. Once payment_snapshot_hash is
                // set, the amount and snapshot columns are locked while status can still change.
                // Done or Dismissed on a receipt is copied to the deferred sale that has the same
                // sale_id.
                cm.CommandText = @"
CREATE TABLE IF NOT EXISTS debt_payment_allocations (
 id INTEGER PRIMARY KEY,
 debt_payment_transaction_id INTEGER NOT NULL REFERENCES customer_debt_transactions(id),
 credit_debt_transaction_id INTEGER NOT NULL REFERENCES customer_debt_transactions(id),
 source_sale_id INTEGER REFERENCES sales(id),
 amount_kopecks INTEGER NOT NULL CHECK(amount_kopecks>0),
 payment_type TEXT NOT NULL CHECK(payment_type IN ('Cash','Card','Other')),
 allocation_kind TEXT NOT NULL CHECK(allocation_kind IN ('CreditSale','LegacyOpeningDebt','ManualUnmapped')),
 created_at TEXT NOT NULL,
 UNIQUE(debt_payment_transaction_id,credit_debt_transaction_id)
);
CREATE INDEX IF NOT EXISTS ix_debt_alloc_credit ON debt_payment_allocations(credit_debt_transaction_id);
CREATE INDEX IF NOT EXISTS ix_debt_alloc_sale ON debt_payment_allocations(source_sale_id);
CREATE TRIGGER IF NOT EXISTS debt_alloc_no_update BEFORE UPDATE ON debt_payment_allocations BEGIN SELECT RAISE(ABORT,'Debt allocations are immutable'); END;
CREATE TRIGGER IF NOT EXISTS debt_alloc_no_delete BEFORE DELETE ON debt_payment_allocations BEGIN SELECT RAISE(ABORT,'Debt allocations are immutable'); END;
CREATE TABLE IF NOT EXISTS mini_t400_deferred_debt_sales (
 sale_id INTEGER PRIMARY KEY REFERENCES sales(id),
 original_debt_kopecks INTEGER NOT NULL CHECK(original_debt_kopecks>0),
 total_kopecks INTEGER NOT NULL CHECK(total_kopecks>0),
 original_fingerprint TEXT NOT NULL,
 status TEXT NOT NULL CHECK(status IN ('Deferred','Ready','Queued','Done','NeedsManualFiscalization','Dismissed')),
 cash_kopecks INTEGER, card_kopecks INTEGER, payment_snapshot_hash TEXT,
 created_at TEXT NOT NULL, settled_at TEXT, last_error TEXT
);
CREATE TRIGGER IF NOT EXISTS mini_debt_snapshot_immutable BEFORE UPDATE ON mini_t400_deferred_debt_sales
WHEN OLD.payment_snapshot_hash IS NOT NULL AND
 (NEW.cash_kopecks IS NOT OLD.cash_kopecks OR NEW.card_kopecks IS NOT OLD.card_kopecks OR
 NEW.payment_snapshot_hash IS NOT OLD.payment_snapshot_hash OR NEW.original_fingerprint IS NOT OLD.original_fingerprint OR
 NEW.total_kopecks IS NOT OLD.total_kopecks OR NEW.original_debt_kopecks IS NOT OLD.original_debt_kopecks)
BEGIN SELECT RAISE(ABORT,'Deferred MINI snapshot is immutable'); END;
CREATE TRIGGER IF NOT EXISTS mini_debt_receipt_state AFTER UPDATE OF status ON mini_t400_receipts
WHEN NEW.status IN ('Done','Dismissed')
BEGIN UPDATE mini_t400_deferred_debt_sales SET status=NEW.status WHERE sale_id=NEW.sale_id; END;
INSERT OR REPLACE INTO app_meta(key,value) VALUES('mini_t400_debt_schema_version','1');";
                cm.ExecuteNonQuery();
                // Takes the same transaction, so its changes commit or roll back together with the
                // schema.
                MiniT400DebtRepository.DismissUnstartedLegacy(c, tx, DateTime.UtcNow.ToString("o"));
                tx.Commit();
            }
        }
    }
}
