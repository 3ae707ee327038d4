/*
 * Creates the MINI product job table and its index, and marks the schema version in app_meta.
 * Before that, it backs up the database file unless the marker already shows this migration was
 * applied. The backup is an online SQLite copy that must pass an integrity check; otherwise it
 * throws. Running EnsureSchema sets the marker, so later calls to BackupBeforeMigration return
 * without copying.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Infrastructure
{
    internal static class MiniT400ProductQueueSchema
    {
        internal const string Marker = "mini_t400_product_queue_schema_version";
        internal static void BackupBeforeMigration(string path)
        {
            // Without an existing file there is nothing to back up.
            if (!File.Exists(path)) return;
            var source = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using (var db = new SqliteConnection(source.ToString()))
            {
                db.Open();
                using (var c = db.CreateCommand())
                {
                    c.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta'";
                    // When app_meta is missing, or the marker is not "1", a backup is made.
                    if (Convert.ToInt64(c.ExecuteScalar()) > 0)
                    {
                        c.CommandText = "SELECT value FROM app_meta WHERE key='" + Marker + "'";
                        if (Convert.ToString(c.ExecuteScalar()) == "1") return;
                    }
                }
                // With overridden data paths, backups go into a MigrationBackups folder next to
                // the database rather than into the app's backup directory.
                string folder = Database.IsDatabasePathOverridden || AppPaths.IsQaDataDirectoryOverridden
                    ? Path.Combine(Path.GetDirectoryName(path), "MigrationBackups") : AppPaths.BackupDirectory;
                Directory.CreateDirectory(folder);
                // The UTC timestamp and a GUID keep repeated backups from overwriting each other.
                string backup = Path.Combine(folder, "OutPOSt_before-mini-product-queue_" +
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N") + ".db");
                var target = new SqliteConnectionStringBuilder { DataSource = backup, Pooling = false };
                using (var dest = new SqliteConnection(target.ToString()))
                {
                    dest.Open();
                    db.BackupDatabase(dest);
                    using (var c = dest.CreateCommand())
                    {
                        c.CommandText = "PRAGMA integrity_check";
                        // An unreadable copy stops the migration by throwing before any schema
                        // change is made.
                        if (Convert.ToString(c.ExecuteScalar()) != "ok")
                            throw new InvalidDataException("Резервну копію перед оновленням черги MINI не підтверджено.");
                    }
                }
            }
        }

        internal static void EnsureSchema(SqliteConnection c)
        {
            using (var command = c.CreateCommand())
            {
                // IF NOT EXISTS makes this safe to repeat. UNIQUE(session_id, product_id) allows
                // one job per session and product, and the CHECK constraints limit status to four
                // values and keep attempts non-negative. The final INSERT needs app_meta to exist
                // already.
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS mini_t400_product_jobs (
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 session_id INTEGER NOT NULL REFERENCES purchase_sessions(id),
 product_id INTEGER NOT NULL REFERENCES products(id),
 generation TEXT NOT NULL,
 source_posted_at TEXT NOT NULL,
 run_day TEXT NOT NULL,
 device_key TEXT NOT NULL,
 created_by INTEGER NULL REFERENCES users(id),
 status TEXT NOT NULL CHECK(status IN ('Pending','Confirmed','Attention','Cancelled')),
 attempts INTEGER NOT NULL DEFAULT 0 CHECK(attempts>=0),
 next_attempt_at TEXT NOT NULL,
 last_error TEXT NOT NULL DEFAULT '',
 verified_at TEXT,
 UNIQUE(session_id,product_id)
);
CREATE INDEX IF NOT EXISTS ix_mini_product_jobs_due ON mini_t400_product_jobs(status,run_day,next_attempt_at);
INSERT OR REPLACE INTO app_meta(key,value) VALUES('" + Marker + "','1');";
                command.ExecuteNonQuery();
            }
        }
    }
}
