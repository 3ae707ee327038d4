/*
 * Creates or upgrades, inside one transaction, the SQLite tables for the e-Excise read
 * integration, then seeds and reconciles the single settings row. EnsureSchema runs the idempotent
 * CREATE batch through Execute, reads the existing settings columns with Columns, and adds only
 * the missing ones through AddColumn, so it can run on every start. A final batch inserts the
 * settings row if it is absent and resets acceptance when the stored contract hash differs from
 * EExciseContract.ContractSha256. The same batch fills salt and protection scope only where they
 * are null and writes the schema version to app_meta.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Tables of the read-only e-Excise (XTrace Sandbox) integration: one settings row, the cache
    /// of read reference data, the journal of foundation syncs, explicit local bindings and a write
    /// outbox that stays empty while remote writes are locked. Marks and UGI are always read live
    /// and have no table. Upgrading from 0.1 adds the acceptance columns; a new API contract clears
    /// any read acceptance proved against the previous one.
    /// </summary>
    public static class EExciseSchema
    {
        /// <summary>
        /// Written to app_meta under eexcise_schema_version at the end of each EnsureSchema call,
        /// replacing any earlier value.
        /// </summary>
        public const string Version = "0.2-read-sandbox-acceptance";
        /// <summary>
        /// Used as the default for read_sandbox_status and again whenever the contract hash
        /// changes, so a new or reset row starts in this status.
        /// </summary>
        public const string BlockedStatus = "BLOCKED_BY_FRESH_SANDBOX_TOKEN";

        /// <summary>
        /// Every statement is guarded by IF NOT EXISTS, a column check, INSERT OR IGNORE or a
        /// conditional UPDATE, so repeated calls leave an up-to-date database unchanged apart from
        /// updated_at on a contract change.
        /// </summary>
        public static void EnsureSchema(SqliteConnection connection)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            // All DDL and seeding share this transaction; if any statement throws, disposing the
            // uncommitted transaction rolls it back, so no half-upgraded schema remains.
            using (SqliteTransaction tx = connection.BeginTransaction())
            {
                // The CHECK constraints pin singleton_id to 1, environment to 'Sandbox' and
                // remote_writes_enabled to 0, so settings hold at most one row. The trigger aborts
                // every insert into the outbox.
                Execute(connection, tx, @"
CREATE TABLE IF NOT EXISTS app_meta(key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS eexcise_settings(
 singleton_id INTEGER PRIMARY KEY CHECK(singleton_id=1),
 environment TEXT NOT NULL DEFAULT 'Sandbox' CHECK(environment='Sandbox'),
 selected_economic_operator_xtrace_id TEXT NULL,
 selected_object_xtrace_id TEXT NULL,
 contract_sha256 TEXT NOT NULL,
 last_api_version TEXT NULL,
 last_successful_read_at TEXT NULL,
 last_error_code TEXT NULL,
 remote_writes_enabled INTEGER NOT NULL DEFAULT 0 CHECK(remote_writes_enabled=0),
 updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS eexcise_remote_entities(
 family TEXT NOT NULL,
 parent_remote_id TEXT NOT NULL DEFAULT '',
 remote_key TEXT NOT NULL,
 remote_id TEXT NOT NULL,
 code TEXT NULL,
 name TEXT NULL,
 payload_json TEXT NOT NULL,
 source_sha256 TEXT NOT NULL,
 last_seen_at TEXT NOT NULL,
 PRIMARY KEY(family,parent_remote_id,remote_key));
CREATE TABLE IF NOT EXISTS eexcise_sync_runs(
 id TEXT PRIMARY KEY,
 economic_operator_xtrace_id TEXT NULL,
 state TEXT NOT NULL CHECK(state IN ('Running','Completed','Failed')),
 started_at TEXT NOT NULL,
 finished_at TEXT NULL,
 error_code TEXT NULL);
CREATE TABLE IF NOT EXISTS eexcise_bindings(
 binding_type TEXT NOT NULL,
 local_id INTEGER NOT NULL,
 local_display_name TEXT NULL,
 remote_entity_type TEXT NOT NULL,
 xtrace_id TEXT NOT NULL,
 remote_display_name TEXT NULL,
 updated_by INTEGER NULL,
 updated_at TEXT NOT NULL,
 PRIMARY KEY(binding_type,local_id));
CREATE TABLE IF NOT EXISTS eexcise_outbox(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 operation TEXT NOT NULL,
 payload_json TEXT NOT NULL,
 status TEXT NOT NULL CHECK(status IN ('Pending','NeedsReview')),
 created_at TEXT NOT NULL);
CREATE TRIGGER IF NOT EXISTS eexcise_outbox_locked BEFORE INSERT ON eexcise_outbox
BEGIN SELECT RAISE(ABORT,'eExcise remote writes are locked'); END;");

                // The column set is read once and then kept current by AddColumn, so a database
                // from the older layout gains each acceptance column once and a current one gains
                // none.
                HashSet<string> columns = Columns(connection, tx, "eexcise_settings");
                // When an existing row is present, SQLite gives the new NOT NULL column its
                // default, so previously stored settings come out in the blocked status.
                AddColumn(connection, tx, columns, "read_sandbox_status", "TEXT NOT NULL DEFAULT '" + BlockedStatus + "'");
                AddColumn(connection, tx, columns, "accepted_token_fingerprint", "TEXT NULL");
                AddColumn(connection, tx, columns, "protected_token", "TEXT NULL");
                AddColumn(connection, tx, columns, "protected_token_scope", "TEXT NULL");
                AddColumn(connection, tx, columns, "protection_scope", "TEXT NULL");
                AddColumn(connection, tx, columns, "fingerprint_salt", "TEXT NULL");

                // Round-trip ISO 8601 text in UTC, shared by every timestamp written in this
                // batch.
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The order matters: the insert runs first so the updates find row 1. The
                    // contract update fires only when the hash differs, and it clears the accepted
                    // fingerprint so that an earlier acceptance no longer matches.
                    command.CommandText = @"
INSERT OR IGNORE INTO eexcise_settings(singleton_id,environment,contract_sha256,remote_writes_enabled,read_sandbox_status,updated_at)
VALUES(1,'Sandbox',@contract,0,@blocked,@now);
UPDATE eexcise_settings
SET contract_sha256=@contract,read_sandbox_status=@blocked,accepted_token_fingerprint=NULL,updated_at=@now
WHERE singleton_id=1 AND contract_sha256<>@contract;
UPDATE eexcise_settings SET fingerprint_salt=@salt WHERE singleton_id=1 AND fingerprint_salt IS NULL;
UPDATE eexcise_settings SET protection_scope='CurrentUser' WHERE singleton_id=1 AND protection_scope IS NULL;
INSERT OR REPLACE INTO app_meta(key,value) VALUES('eexcise_schema_version',@version);";
                    command.Parameters.AddWithValue("@contract", EExciseContract.ContractSha256);
                    command.Parameters.AddWithValue("@blocked", BlockedStatus);
                    command.Parameters.AddWithValue("@now", now);
                    // A new 32-byte salt is drawn on every call, but the UPDATE stores it only
                    // while fingerprint_salt is NULL, so the first salt written stays.
                    byte[] salt = new byte[32];
                    using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(salt);
                    command.Parameters.AddWithValue("@salt", Convert.ToBase64String(salt));
                    command.Parameters.AddWithValue("@version", Version);
                    command.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        private static void Execute(SqliteConnection connection, SqliteTransaction tx, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static HashSet<string> Columns(SqliteConnection connection, SqliteTransaction tx, string table)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "PRAGMA table_info(" + table + ");";
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) columns.Add(reader.GetString(1));
            }
            return columns;
        }

        /// <summary>
        /// Skips names already present, and records each added name so that a repeat within the
        /// same run is also skipped.
        /// </summary>
        private static void AddColumn(SqliteConnection connection, SqliteTransaction tx, HashSet<string> columns, string name, string definition)
        {
            if (columns.Contains(name)) return;
            Execute(connection, tx, "ALTER TABLE eexcise_settings ADD COLUMN " + name + " " + definition + ";");
            columns.Add(name);
        }
    }
}
