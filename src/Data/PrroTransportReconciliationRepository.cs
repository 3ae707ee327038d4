/*
 * Opens reconciliation cases for fiscal transport results that were left in review, and reads
 * those cases and their event trail back for one store. EnsureSchema first runs the transport
 * execution repository's schema setup and then creates the case and event tables and their
 * indexes. Every public method calls EnsureSchema before it touches data. EnsureOpenCases selects
 * results whose result, handoff and fiscal job are all in NeedsReview and that have no case yet,
 * then inserts one Open case and one 'Opened' event for each, all in one write transaction.
 * GetCases and GetEvents are read-only, store-scoped lists with a capped length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    public sealed class PrroTransportReconciliationRepository
    {
        public void EnsureSchema()
        {
            // Runs on every call, ahead of this repository's own tables, so both schema steps must
            // stay repeatable; the IF NOT EXISTS clauses below keep them so.
            new PrroTestTransportExecutionRepository().EnsureSchema();
            using (var db = Database.OpenConnection())
            using (var cmd = db.CreateCommand())
            {
                // UNIQUE on source_result_id and on handoff_id means a transport result or a
                // handoff can back at most one case. The CHECKs reject any hash whose length is
                // not 64 and any local number outside 1..2147483646. Events point at cases by
                // case_id with no foreign key.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS prro_native_reconciliation_cases(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 source_result_id INTEGER NOT NULL UNIQUE,
 handoff_id INTEGER NOT NULL UNIQUE,
 store_id INTEGER NOT NULL,
 fiscal_job_id INTEGER NOT NULL,
 fiscal_profile_id INTEGER NOT NULL,
 state TEXT NOT NULL DEFAULT 'Open',
 source_dps_status_code INTEGER NULL,
 source_request_sha256 TEXT NOT NULL,
 expected_local_number INTEGER NOT NULL,
 source_message TEXT NULL,
 opened_at TEXT NOT NULL,
 resolved_at TEXT NULL,
 resolved_by_user_id INTEGER NULL,
 resolution_kind TEXT NULL,
 resolution_message TEXT NULL,
 resolution_evidence_sha256 TEXT NULL,
 CHECK(state IN ('Open','ResolvedAccepted','ResolvedNotSaved')),
 CHECK(length(source_request_sha256)=64),
 CHECK(expected_local_number>0 AND expected_local_number<2147483647),
 CHECK(resolution_evidence_sha256 IS NULL OR length(resolution_evidence_sha256)=64)
);
CREATE INDEX IF NOT EXISTS ix_prro_native_reconciliation_store
 ON prro_native_reconciliation_cases(store_id,state,fiscal_profile_id,fiscal_job_id,id);
CREATE TABLE IF NOT EXISTS prro_native_reconciliation_events(
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 case_id INTEGER NOT NULL,
 event_type TEXT NOT NULL,
 actor_user_id INTEGER NULL,
 proof_kind TEXT NULL,
 evidence_sha256 TEXT NULL,
 details TEXT NULL,
 created_at TEXT NOT NULL,
 CHECK(evidence_sha256 IS NULL OR length(evidence_sha256)=64)
);
CREATE INDEX IF NOT EXISTS ix_prro_native_reconciliation_events_case
 ON prro_native_reconciliation_events(case_id,id);
";
                cmd.ExecuteNonQuery();
            }
        }
        public int EnsureOpenCases(long storeId, DateTime utcNow)
        {
            // Zero and negative store ids are rejected before the schema step or any query runs.
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            EnsureSchema();
            // Round-trip "o" text that ReadDate parses back with its kind kept; all rows created
            // in one call share this single timestamp.
            string now = utcNow.ToString("o");
            int created = 0;
            using (var db = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                var candidates = new List<Candidate>();
                using (var cmd = db.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // All three rows must be in NeedsReview, and NOT EXISTS skips results that
                    // already have a case, so a repeated call opens nothing new for the same
                    // result. ORDER BY r.id gives new cases ids in result order. COALESCE turns a
                    // null message into '', which Db later stores as NULL.
                    cmd.CommandText = @"SELECT r.id,r.handoff_id,r.store_id,r.fiscal_job_id,r.fiscal_profile_id,r.dps_status_code,r.request_sha256,
       h.check_local_number,COALESCE(r.message,'')
FROM prro_native_transport_results r
JOIN prro_native_transport_handoffs h ON h.id=r.handoff_id
JOIN prro_fiscal_jobs j ON j.id=r.fiscal_job_id
WHERE r.store_id=@store AND r.classification='NeedsReview' AND h.state='NeedsReview' AND j.status='NeedsReview'
  AND NOT EXISTS(SELECT 1 FROM prro_native_reconciliation_cases c WHERE c.source_result_id=r.id)
ORDER BY r.id;";
                    cmd.Parameters.AddWithValue("@store", storeId);
                    // Every candidate is buffered and the reader closed before any insert is
                    // issued on the same connection.
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) candidates.Add(new Candidate {
                            ResultId=r.GetInt64(0), HandoffId=r.GetInt64(1), StoreId=r.GetInt64(2), JobId=r.GetInt64(3),
                            ProfileId=r.GetInt64(4), Status=r.IsDBNull(5)?(int?)null:Convert.ToInt32(r.GetInt64(5),CultureInfo.InvariantCulture), RequestSha=r.GetString(6), LocalNumber=r.GetInt32(7),
                            Message=r.GetString(8) });
                }
                foreach (var c in candidates)
                {
                    long id;
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // The insert and last_insert_rowid run in one command, so ExecuteScalar
                        // returns the new case id. If the handoff already backs another case, the
                        // UNIQUE constraint makes this throw and nothing commits.
                        cmd.CommandText = @"INSERT INTO prro_native_reconciliation_cases(source_result_id,handoff_id,store_id,fiscal_job_id,fiscal_profile_id,state,source_dps_status_code,source_request_sha256,expected_local_number,source_message,opened_at)
VALUES(@result,@handoff,@store,@job,@profile,'Open',@status,@sha,@local,@message,@now);
SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@result", c.ResultId);
                        cmd.Parameters.AddWithValue("@handoff", c.HandoffId);
                        cmd.Parameters.AddWithValue("@store", c.StoreId);
                        cmd.Parameters.AddWithValue("@job", c.JobId);
                        cmd.Parameters.AddWithValue("@profile", c.ProfileId);
                        cmd.Parameters.AddWithValue("@status", c.Status.HasValue ? (object)c.Status.Value : DBNull.Value);
                        // The hash is stored lowercased; the table CHECK tests only its length.
                        cmd.Parameters.AddWithValue("@sha", c.RequestSha.ToLowerInvariant());
                        cmd.Parameters.AddWithValue("@local", c.LocalNumber);
                        // A blank source message is stored as NULL and any other message is
                        // trimmed.
                        cmd.Parameters.AddWithValue("@message", Db(c.Message));
                        cmd.Parameters.AddWithValue("@now", now);
                        id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // The opening event carries no actor, proof kind or evidence hash.
                        cmd.CommandText = "INSERT INTO prro_native_reconciliation_events(case_id,event_type,details,created_at) VALUES(@case,'Opened',@details,@now);";
                        cmd.Parameters.AddWithValue("@case", id);
                        cmd.Parameters.AddWithValue("@details", "Created from immutable v0.26 NeedsReview transport result. No retry or resolution performed.");
                        cmd.Parameters.AddWithValue("@now", now);
                        cmd.ExecuteNonQuery();
                    }
                    // Counts only the cases inserted by this call; the method returns 0 when
                    // nothing qualified.
                    created++;
                }
                tx.Commit();
            }
            return created;
        }
        public List<PrroReconciliationCaseRow> GetCases(long storeId, int limit = 300)
        {
            EnsureSchema(); var result = new List<PrroReconciliationCaseRow>();
            using (var db = Database.OpenConnection()) using (var cmd = db.CreateCommand())
            {
                // Open cases come first, and each state group is listed newest id first.
                cmd.CommandText = @"SELECT id,source_result_id,handoff_id,store_id,fiscal_job_id,fiscal_profile_id,state,source_dps_status_code,source_request_sha256,expected_local_number,COALESCE(source_message,''),opened_at,resolved_at,COALESCE(resolution_kind,''),COALESCE(resolution_message,'')
FROM prro_native_reconciliation_cases WHERE store_id=@store ORDER BY CASE state WHEN 'Open' THEN 0 ELSE 1 END,id DESC LIMIT @limit;";
                // The limit is clamped to 1..1000: 0 gives 1 and 5000 gives 1000. storeId is not
                // range-checked here.
                cmd.Parameters.AddWithValue("@store", storeId); cmd.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(1000, limit)));
                // Timestamps that fail to parse come back as DateTime.MinValue instead of
                // throwing.
                using (var r = cmd.ExecuteReader()) while(r.Read()) result.Add(new PrroReconciliationCaseRow { Id=r.GetInt64(0),SourceResultId=r.GetInt64(1),HandoffId=r.GetInt64(2),StoreId=r.GetInt64(3),FiscalJobId=r.GetInt64(4),FiscalProfileId=r.GetInt64(5),State=r.GetString(6),SourceDpsStatusCode=r.IsDBNull(7)?(int?)null:Convert.ToInt32(r.GetInt64(7),CultureInfo.InvariantCulture),SourceRequestSha256=r.GetString(8),ExpectedLocalNumber=r.GetInt32(9),SourceMessage=r.GetString(10),OpenedAt=ReadDate(r.GetString(11)),ResolvedAt=r.IsDBNull(12)?(DateTime?)null:ReadDate(r.GetString(12)),ResolutionKind=r.GetString(13),ResolutionMessage=r.GetString(14) });
            }
            return result;
        }
        public List<PrroReconciliationEventRow> GetEvents(long storeId, int limit = 500)
        {
            EnsureSchema(); var result = new List<PrroReconciliationEventRow>();
            using (var db = Database.OpenConnection()) using (var cmd = db.CreateCommand())
            {
                // Events are filtered by store through their case, newest first across all cases;
                // a null proof kind, hash or details value reads as ''.
                cmd.CommandText = @"SELECT e.id,e.case_id,e.event_type,e.actor_user_id,COALESCE(e.proof_kind,''),COALESCE(e.evidence_sha256,''),COALESCE(e.details,''),e.created_at
FROM prro_native_reconciliation_events e JOIN prro_native_reconciliation_cases c ON c.id=e.case_id WHERE c.store_id=@store ORDER BY e.id DESC LIMIT @limit;";
                // The limit is clamped to 1..2000.
                cmd.Parameters.AddWithValue("@store", storeId); cmd.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(2000, limit)));
                using (var r = cmd.ExecuteReader()) while(r.Read()) result.Add(new PrroReconciliationEventRow { Id=r.GetInt64(0),CaseId=r.GetInt64(1),EventType=r.GetString(2),ActorUserId=r.IsDBNull(3)?(long?)null:r.GetInt64(3),ProofKind=r.GetString(4),EvidenceSha256=r.GetString(5),Details=r.GetString(6),CreatedAt=ReadDate(r.GetString(7)) });
            }
            return result;
        }
        /// <summary>
        /// One buffered row of the candidate query, holding the values that are copied into the
        /// case insert.
        /// </summary>
        private sealed class Candidate { public long ResultId,HandoffId,StoreId,JobId,ProfileId; public int? Status; public string RequestSha,Message; public int LocalNumber; }
        /// <summary>
        /// Maps null, empty or whitespace-only text to DBNull and trims any other text.
        /// </summary>
        private static object Db(string value) { return string.IsNullOrWhiteSpace(value)?DBNull.Value:value.Trim(); }
        /// <summary>
        /// RoundtripKind keeps the UTC kind of "o" strings; unparseable text yields
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime ReadDate(string value) { DateTime parsed; return DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out parsed)?parsed:DateTime.MinValue; }
    }
}
