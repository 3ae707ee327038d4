/*
 * Runs four self-tests of the trial entitlement rules, each failing with its message through Check
 * or Throws when a rule is broken. The first signs trial replies with a throwaway RSA key and
 * drives TrialRuntimeEngine through a settable clock and an in-memory store. The second and third
 * hold a QA entitlement decision in place through DesktopEntitlement.UseQaDecision and confirm
 * that writes are refused at the SQLite level and in the repositories, while reads and backups
 * still work. The fourth calls EntitlementSqlGuard.Authorize directly with the fiscal receipt
 * completion policy. Both database tests first require an isolated database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using SQLitePCL;
using static OutPOSt.Infrastructure.SelfTestChecks;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// The trial contract without the activation server: only a token signed by the trusted key
    /// for this PC and exactly 7×24 h long is accepted, the week ends at its signed expiry, a clock
    /// moved back stops writes, and a perpetual licence always wins.
    /// </summary>
    internal static class TrialEntitlementSelfTest
    {
        /// <summary>
        /// Fixed computer ID the engines are bound to; replies are signed for it, or for a
        /// different ID when rejection is under test.
        /// </summary>
        private const string Computer = "OPC1-QAQA-QAQA-QAQA-QAQA-QAQA-QAQA";

        internal static void Run()
        {
            // A fresh key pair acts as the trusted issuer, so replies can be signed without any
            // real signing key.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // With persistence off, the key is not kept in the key container after the
                // provider is disposed.
                rsa.PersistKeyInCsp = false;
                string publicKey = rsa.ToXmlString(false);
                // Trust anchor: only the web key ID resolves, to the test public key, and every
                // other ID gets null.
                Func<string, string> anchor = id => id == LicenseTokenCodec.WebKeyId ? publicKey : null;
                var start = new DateTimeOffset(2026, 10, 9, 12, 0, 0, TimeSpan.Zero);
                long issued = start.ToUnixTimeSeconds();
                // Builds a server reply for a given computer and lifetime: the canonical trial
                // text is UTF-8 encoded and signed with RSA over SHA-256, then joined as prefix,
                // base64url payload and base64url signature. Server time and issue time both equal
                // start, and expiry is start plus the given seconds.
                Func<string, long, TrialActivationReply> reply = (computer, seconds) =>
                {
                    byte[] payload = Encoding.UTF8.GetBytes(TrialTokenCodec.Canonical("qa-job", computer, issued, issued + seconds));
                    return new TrialActivationReply
                    {
                        Token = TrialTokenCodec.Prefix + "." + LicenseTokenCodec.Base64UrlEncode(payload) + "." +
                                LicenseTokenCodec.Base64UrlEncode(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))),
                        ServerNow = issued, IssuedAt = issued, ExpiresAt = issued + seconds
                    };
                };

                // Wall time and elapsed milliseconds are set separately, so the test can move the
                // wall clock without moving the elapsed count.
                var clock = new Clock { WallUtc = start };
                var engine = new TrialRuntimeEngine(Computer, anchor, new MemoryStore(), clock);
                Check(engine.GetDecision(false).State == TrialAccessState.ActivationRequired, "A trial started without a signed server reply.");
                // The three rejected replies come before the valid one, so each is tried on an
                // engine that has not yet accepted a trial.
                Throws<InvalidOperationException>(() => engine.AcceptServerResponse(reply("OPC1-OTHER-PC", TrialTokenCodec.DurationSeconds)), "A trial signed for another PC was accepted.");
                // One extra hour on the lifetime is enough to be refused, and with a different
                // exception type than a wrong computer.
                Throws<InvalidDataException>(() => engine.AcceptServerResponse(reply(Computer, TrialTokenCodec.DurationSeconds + 3600)), "A trial longer than 7×24 h was accepted.");
                // An anchor that resolves no key ID stands for an unknown issuer.
                Throws<InvalidOperationException>(() => new TrialRuntimeEngine(Computer, id => null, new MemoryStore(), clock).AcceptServerResponse(reply(Computer, TrialTokenCodec.DurationSeconds)), "A trial from an untrusted issuer was accepted.");
                var decision = engine.AcceptServerResponse(reply(Computer, TrialTokenCodec.DurationSeconds));
                // The wall clock still equals the issue time, so Remaining is the whole signed
                // lifetime, and the check requires it to be exactly 7 days.
                Check(decision.State == TrialAccessState.TrialActive && decision.Remaining == TimeSpan.FromDays(7), "The signed week did not start with 7×24 h.");

                // Wall time and elapsed time both move forward by one hour, so they agree and the
                // trial stays writable.
                clock.WallUtc = start.AddHours(1);
                clock.ElapsedMilliseconds = 3600 * 1000;
                Check(engine.GetDecision(false).CanWrite, "The trial stopped inside its week.");
                // Wall time moves to 30 minutes before the start while elapsed time still says one
                // hour has passed. The engine must treat this as a clock moved back.
                clock.WallUtc = start.AddMinutes(-30);
                Check(engine.GetDecision(false).State == TrialAccessState.ClockReview, "A clock moved back did not stop the trial.");

                // A second engine writes the accepted trial into a shared store, so the next
                // engine has to rely on the stored state alone.
                var store = new MemoryStore();
                new TrialRuntimeEngine(Computer, anchor, store, new Clock { WallUtc = start }).AcceptServerResponse(reply(Computer, TrialTokenCodec.DurationSeconds));
                // Exactly 7 days later on both clocks: the reopened engine must already report
                // expiry at that instant.
                var later = new Clock { WallUtc = start.AddDays(7), ElapsedMilliseconds = 7L * 24 * 3600 * 1000 };
                var reopened = new TrialRuntimeEngine(Computer, anchor, store, later);
                Check(reopened.GetDecision(false).State == TrialAccessState.TrialExpired, "The trial outlived its signed expiry.");
                // The same expired trial must give way to Licensed once the caller reports a
                // perpetual licence.
                Check(reopened.GetDecision(true).State == TrialAccessState.Licensed, "A perpetual licence did not override the trial.");
                Check(DesktopEntitlement.FromStatus(new OutpostLicenseStatus { State = OutpostLicenseState.Activated }).CanWrite, "An activated licence does not allow writes.");
            }
        }

        /// <summary>
        /// Settable ITrialClock, so each test step can set wall time and elapsed time by hand.
        /// </summary>
        private sealed class Clock : ITrialClock
        {
            public DateTimeOffset WallUtc { get; set; }
            public long ElapsedMilliseconds { get; set; }
        }

        /// <summary>Keeps the trial state in memory; a null new state means nothing to store.</summary>
        private sealed class MemoryStore : ITrialStateStore
        {
            private TrialClientState _state;

            /// <summary>
            /// Hands the action a copy of the stored state, or null when nothing is stored yet. It
            /// keeps a copy of any non-null state the action returns and passes back the action's
            /// result. Because of the copies, changes the action makes to the state it was given
            /// are not stored unless it returns that state.
            /// </summary>
            public T Access<T>(Func<TrialClientState, Tuple<TrialClientState, T>> action, bool verifiedOnlineRecovery = false)
            {
                var result = action(_state == null ? null : _state.Copy());
                if (result.Item1 != null) _state = result.Item1.Copy();
                return result.Item2;
            }
        }
    }

    /// <summary>
    /// The SQLite authorizer refuses every business table once the entitlement ends, also on a
    /// connection opened while it was allowed and inside a transaction begun before the end,
    /// which then leaves nothing behind.
    /// </summary>
    internal static class EntitlementSqlGuardSelfTest
    {
        internal static void Run()
        {
            // The test writes a marker row into app_meta and tries a write on every table, so it
            // may run only on an isolated database.
            RequireIsolatedDatabase("Entitlement SQL guard");
            // The decision lambda captures this variable, so changing it ends or restores the
            // entitlement even for connections that are already open.
            bool allowed = true;
            using (DesktopEntitlement.UseQaDecision(() => new TrialAccessDecision { State = allowed ? TrialAccessState.TrialActive : TrialAccessState.TrialExpired }))
            {
                var tables = new List<string>();
                using (var connection = Database.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    // Lists every user table and skips SQLite's internal sqlite_ tables.
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) tables.Add(reader.GetString(0));
                }
                // Makes sure the list holds the real schema before the loop below relies on it.
                Check(tables.Count > 20, "The schema lists too few tables.");

                using (var connection = Database.OpenConnection())
                {
                    using (var command = connection.CreateCommand())
                    {
                        // Written while the entitlement holds, so 'allowed' is the value that must
                        // survive the refused writes.
                        command.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES('qa_entitlement_guard','allowed');";
                        command.ExecuteNonQuery();
                    }

                    // The transaction begins while writes are allowed, and the entitlement ends
                    // before the UPDATE. The refusal must therefore come when the statement is
                    // prepared, not when the connection opens or the transaction begins.
                    var tx = connection.BeginTransaction();
                    allowed = false;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "UPDATE app_meta SET value='expired' WHERE key='qa_entitlement_guard';";
                        Throws<SqliteException>(() => command.ExecuteNonQuery(), "A write inside a transaction begun before expiry passed.");
                    }
                    tx.Rollback();

                    foreach (string table in tables)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            // WHERE 0 matches no rows, so a refusal here can only come from the
                            // authorizer. Double quotes in the name are doubled so it stays one
                            // quoted identifier.
                            command.CommandText = "DELETE FROM \"" + table.Replace("\"", "\"\"") + "\" WHERE 0;";
                            Throws<SqliteException>(() => command.ExecuteNonQuery(), "Table " + table + " accepted a write after expiry.");
                        }
                    }
                }

                // The read must still work after expiry, and the rolled-back UPDATE must have left
                // 'allowed' in place.
                Check(Scalar("SELECT value FROM app_meta WHERE key='qa_entitlement_guard';") == "allowed", "A refused write changed the database.");
                // The entitlement is restored first, or the cleanup DELETE would be refused too.
                allowed = true;
                Execute("DELETE FROM app_meta WHERE key='qa_entitlement_guard';");
            }
        }
    }

    /// <summary>
    /// After the trial ends, real catalog and customer writes are refused, while history stays
    /// readable and a verified backup can still be taken.
    /// </summary>
    internal static class TrialBusinessIntegrationSelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Trial business integration");
            // Row count taken before expiry, to prove afterwards that a refused save added
            // nothing.
            long before = ScalarLong("SELECT COUNT(*) FROM products;");
            using (DesktopEntitlement.UseQaDecision(() => new TrialAccessDecision { State = TrialAccessState.TrialExpired }))
            {
                // Any exception type counts, because the test only needs the save to fail.
                Throws<Exception>(() => new ProductRepository().Save(new Product { InternalCode = "99881", Name = "QA trial expired", UnitName = "шт", RetailPrice = 1m, IsActive = true }, 1, "QA"), "A product was saved after the trial ended.");
                Throws<Exception>(() => new CustomerRepository().Save(new Customer { Name = "QA trial expired" }, 1), "A customer was saved after the trial ended.");
                Check(ScalarLong("SELECT COUNT(*) FROM products;") == before, "A refused write left a product behind.");
                // A search after expiry must not throw: history stays readable.
                new ProductRepository().Search(string.Empty, 10);
                // A unique temp path keeps runs apart, and the file is deleted in the finally
                // block.
                string backup = Path.Combine(Path.GetTempPath(), "OutPOSt-TrialQA-" + Guid.NewGuid().ToString("N") + ".db");
                try
                {
                    var info = new BackupService().CreateBackupAt(backup);
                    Check(File.Exists(info.FilePath), "No backup could be taken after the trial ended.");
                }
                finally
                {
                    // Pooled connections can keep the backup file open, and clearing the pools
                    // lets the delete go ahead.
                    SqliteConnection.ClearAllPools();
                    File.Delete(backup);
                }
            }
        }
    }

    /// <summary>
    /// The CheckBox completion policy after expiry: an existing receipt or shift may finish its
    /// state (for a lost acknowledgement too), but its request UUID and the link to the sale or
    /// return stay fixed, no new fiscal job can be created and no accounting row is written
    /// outside the sync triggers.
    /// </summary>
    internal static class TrialCheckboxCompletionSelfTest
    {
        internal static void Run()
        {
            var policy = EntitlementCompletionPolicy.CheckboxFiscalReceipt;
            // The entitlement callback always returns false, so every call below is judged as
            // after expiry, with the schema fixed to main.
            Func<int, string, string, string, int> authorize = (action, table, column, trigger) =>
                EntitlementSqlGuard.Authorize(action, table, column, "main", trigger, () => false, null, policy);
            // Under the policy, an UPDATE of the receipt status or response is allowed, while the
            // request ID and the sale or return links are denied.
            Check(authorize(raw.SQLITE_UPDATE, "fiscal_receipts", "status", null) == EntitlementSqlGuard.SqliteOk, "An existing receipt cannot finish after expiry.");
            Check(authorize(raw.SQLITE_UPDATE, "fiscal_receipts", "response_json", null) == EntitlementSqlGuard.SqliteOk, "A lost acknowledgement cannot be recorded after expiry.");
            Check(authorize(raw.SQLITE_UPDATE, "fiscal_receipts", "request_id", null) == EntitlementSqlGuard.SqliteDeny, "The receipt UUID could change after expiry.");
            Check(authorize(raw.SQLITE_UPDATE, "fiscal_receipts", "sale_id", null) == EntitlementSqlGuard.SqliteDeny
                  && authorize(raw.SQLITE_UPDATE, "fiscal_receipts", "return_id", null) == EntitlementSqlGuard.SqliteDeny, "A receipt could move to another sale or return.");
            Check(authorize(raw.SQLITE_INSERT, "fiscal_receipts", null, null) == EntitlementSqlGuard.SqliteDeny, "A fresh fiscal job was allowed after expiry.");
            Check(authorize(raw.SQLITE_UPDATE, "sales", "total_amount", null) == EntitlementSqlGuard.SqliteDeny, "A sale could change after expiry.");
            // A direct INSERT into sync_outbox is denied. The same INSERT is allowed when it comes
            // from the trigger named below.
            Check(authorize(raw.SQLITE_INSERT, "sync_outbox", null, null) == EntitlementSqlGuard.SqliteDeny, "An accounting event was written outside the sync triggers.");
            Check(authorize(raw.SQLITE_INSERT, "sync_outbox", null, "trg_sync_outbox_fiscal_receipts_update") == EntitlementSqlGuard.SqliteOk, "The sync trigger of an allowed completion was refused.");
            // Without the policy, the same status update is denied, so completion after expiry
            // needs the policy.
            Check(EntitlementSqlGuard.Authorize(raw.SQLITE_UPDATE, "fiscal_receipts", "status", "main", null, () => false, null, null) == EntitlementSqlGuard.SqliteDeny, "An ordinary connection completed a receipt after expiry.");
        }
    }
}
