/*
 * Keeps the prro_fiscal_jobs queue in SQLite, always working through the connection and
 * transaction the caller passes in. The two Ensure methods return the job already linked to a sale
 * or return leg, or create one from the leg's snapshot values, falling back to the profile's
 * current values, and move a Planned leg to Pending. Transition is a compare-and-set on the job
 * status, and on success copies the new status onto the linked leg. Get and the list methods share
 * one SELECT text and one reader that takes columns by position, so the two must change together.
 * CountForStore groups a store's jobs by status for a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// A fiscal job with the context the PRRO screens need: store, source document, names and
    /// the amount of its leg.
    /// </summary>
    internal sealed class PrroFiscalJobRow
    {
        public PrroFiscalJobRecord Job { get; set; }
        public long StoreId { get; set; }
        public long SourceDocumentId { get; set; }
        /// <summary>
        /// Sale leg id wins, then return leg id, then 0; a job with SaleLegId 5 and no ReturnLegId
        /// gives 5, and one with only ReturnLegId 9 gives 9.
        /// </summary>
        public long LegId => Job.SaleLegId ?? Job.ReturnLegId ?? 0L;
        public string FiscalProfileName { get; set; }
        public string LegalEntityName { get; set; }
        public decimal Amount { get; set; }
        public bool ProfileEnabled { get; set; }
        public bool LegalEntityActive { get; set; }
    }

    /// <summary>
    /// The durable queue of Native PRRO fiscal jobs (prro_fiscal_jobs): one job per sale or
    /// return leg, with guarded status transitions that keep the leg status in step.
    /// </summary>
    internal static class PrroFiscalJobStore
    {
        /// <summary>
        /// The list queries filter on literal status strings rather than on this array, so a status
        /// added here must also be added to those SQL texts.
        /// </summary>
        public static readonly string[] UnfinishedStatuses =
        {
            PrroJobStatuses.Pending, PrroJobStatuses.Preparing, PrroJobStatuses.Sending, PrroJobStatuses.Error, PrroJobStatuses.NeedsReview
        };

        /// <summary>
        /// The inner join on fiscal_profiles drops any job whose profile row is missing, while the
        /// left joins let jobs without an entity or leg row through with defaults: empty names,
        /// source document 0, amount 0 and both flags false. Columns 0 to 21 are the job itself and
        /// 22 to 28 the joined context, in the exact order Read expects.
        /// </summary>
        private const string Select = @"
SELECT j.id, j.operation_type, j.fiscal_profile_id, j.legal_entity_id, j.provider_type, j.provider_config_key, j.fiscal_number,
       j.sale_leg_id, j.return_leg_id, j.idempotency_key, j.status, j.attempt_count, j.external_request_id, j.fiscal_code,
       j.fiscal_receipt_number, j.last_error, j.last_transition_note, j.created_at, j.updated_at, j.preparing_at, j.send_started_at,
       j.completed_at,
       p.store_id, COALESCE(sl.sale_id, rl.return_id, 0), COALESCE(p.name,''), COALESCE(e.name,''), COALESCE(sl.amount, rl.amount, 0),
       COALESCE(p.is_enabled,0), COALESCE(e.is_active,0)
FROM prro_fiscal_jobs j
JOIN fiscal_profiles p ON p.id=j.fiscal_profile_id
LEFT JOIN legal_entities e ON e.id=j.legal_entity_id
LEFT JOIN fiscal_sale_legs sl ON sl.id=j.sale_leg_id
LEFT JOIN fiscal_return_legs rl ON rl.id=j.return_leg_id";

        /// <summary>
        /// Maps a row of the shared SELECT by ordinal, so a new column must be appended to the
        /// SELECT and read here at the same index.
        /// </summary>
        private static PrroFiscalJobRow Read(SqliteDataReader r)
        {
            return new PrroFiscalJobRow
            {
                Job = new PrroFiscalJobRecord
                {
                    Id = r.GetInt64(0),
                    OperationType = PrroDb.Str(r, 1),
                    FiscalProfileId = r.GetInt64(2),
                    LegalEntityId = r.GetInt64(3),
                    ProviderType = PrroDb.Str(r, 4),
                    ProviderConfigKey = PrroDb.Str(r, 5),
                    FiscalNumber = PrroDb.Str(r, 6),
                    SaleLegId = PrroDb.NLong(r, 7),
                    ReturnLegId = PrroDb.NLong(r, 8),
                    IdempotencyKey = PrroDb.Str(r, 9),
                    Status = PrroDb.Str(r, 10),
                    AttemptCount = PrroDb.Int(r, 11),
                    ExternalRequestId = PrroDb.Str(r, 12),
                    FiscalCode = PrroDb.Str(r, 13),
                    FiscalReceiptNumber = PrroDb.Str(r, 14),
                    LastError = PrroDb.Str(r, 15),
                    LastTransitionNote = PrroDb.Str(r, 16),
                    CreatedAt = PrroDb.DateOf(r, 17),
                    UpdatedAt = PrroDb.DateOf(r, 18),
                    PreparingAt = PrroDb.NDate(r, 19),
                    SendStartedAt = PrroDb.NDate(r, 20),
                    CompletedAt = PrroDb.NDate(r, 21)
                },
                StoreId = PrroDb.Long(r, 22),
                SourceDocumentId = PrroDb.Long(r, 23),
                FiscalProfileName = PrroDb.Str(r, 24),
                LegalEntityName = PrroDb.Str(r, 25),
                Amount = PrroDb.Dec(r, 26),
                ProfileEnabled = PrroDb.Bool(r, 27),
                LegalEntityActive = PrroDb.Bool(r, 28)
            };
        }

        public static PrroFiscalJobRow Get(SqliteConnection db, SqliteTransaction tx, long jobId)
        {
            // Returns null when no job with that id passes the profile join.
            using var cmd = PrroDb.Command(db, tx, Select + " WHERE j.id=@id;", ("@id", jobId));
            using var r = cmd.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }

        public static List<PrroFiscalJobRow> ListForStore(SqliteConnection db, SqliteTransaction tx, long storeId, bool unfinishedOnly, int limit = 1000)
        {
            var result = new List<PrroFiscalJobRow>();
            // Newest jobs first. With unfinishedOnly false, the @unfinished=0 branch passes every
            // status. The limit is raised to at least 1, so a limit of 0 or -5 still returns up to
            // one row.
            using var cmd = PrroDb.Command(db, tx, Select + @"
WHERE p.store_id=@store AND (@unfinished=0 OR j.status IN ('Pending','Preparing','Sending','Error','NeedsReview'))
ORDER BY j.id DESC LIMIT @limit;", ("@store", storeId), ("@unfinished", unfinishedOnly), ("@limit", Math.Max(1, limit)));
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(Read(r));
            return result;
        }

        public static List<PrroFiscalJobRow> ListForProfile(SqliteConnection db, SqliteTransaction tx, long profileId, bool unfinishedOnly)
        {
            var result = new List<PrroFiscalJobRow>();
            // Unlike ListForStore, this query has no row limit and returns jobs oldest first.
            using var cmd = PrroDb.Command(db, tx, Select + @"
WHERE j.fiscal_profile_id=@profile AND (@unfinished=0 OR j.status IN ('Pending','Preparing','Sending','Error','NeedsReview'))
ORDER BY j.id;", ("@profile", profileId), ("@unfinished", unfinishedOnly));
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(Read(r));
            return result;
        }

        public static List<PrroFiscalJobRow> ListForIds(SqliteConnection db, SqliteTransaction tx, IEnumerable<long> ids)
        {
            // A null sequence counts as empty and duplicate ids are dropped. Each remaining id
            // costs one query, ids with no row are skipped, and results follow the first
            // occurrence of each id.
            var list = (ids ?? Enumerable.Empty<long>()).Distinct().ToList();
            var result = new List<PrroFiscalJobRow>();
            foreach (var id in list)
            {
                var row = Get(db, tx, id);
                if (row != null) result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Creates the one job of a sale leg (or returns the existing one) from the leg's profile
        /// snapshot.
        /// </summary>
        public static long EnsureForSaleLeg(SqliteConnection db, SqliteTransaction tx, long legId)
        {
            // Looking up the existing job first means repeated calls for one leg return the same
            // job id instead of inserting again.
            var existing = PrroDb.Scalar(db, tx, "SELECT id FROM prro_fiscal_jobs WHERE sale_leg_id=@leg;", ("@leg", legId));
            if (existing != null) return Convert.ToInt64(existing);
            // Per-leg snapshot columns take priority; each one falls back through COALESCE to the
            // profile's current value when the snapshot is NULL.
            using var cmd = PrroDb.Command(db, tx, @"
SELECT l.fiscal_profile_id, COALESCE(l.legal_entity_id_snapshot, p.legal_entity_id), COALESCE(l.provider_type_snapshot, p.provider_type),
       COALESCE(l.provider_config_key_snapshot, p.provider_config_key), COALESCE(l.fiscal_number_snapshot, p.fiscal_number), l.sale_id
FROM fiscal_sale_legs l JOIN fiscal_profiles p ON p.id=l.fiscal_profile_id WHERE l.id=@leg;", ("@leg", legId));
            (long Profile, long Entity, string Provider, string Config, string Number, long Source) leg;
            using (var r = cmd.ExecuteReader())
            {
                // Thrown when the leg does not exist or its profile row is missing, since the join
                // then yields no row.
                if (!r.Read()) throw new InvalidOperationException("Фіскальну частину продажу #" + legId + " не знайдено.");
                leg = (r.GetInt64(0), PrroDb.Long(r, 1), PrroDb.Str(r, 2), PrroDb.Str(r, 3), PrroDb.Str(r, 4), r.GetInt64(5));
            }
            // The key joins the sale id, the leg id and a new GUID in "N" format (32 hex digits,
            // no hyphens). Sale 42, leg 7 gives "prro-sale-42-leg-7-" followed by those 32 digits,
            // so each created job gets a distinct key.
            var id = Insert(db, tx, PrroJobOperations.Sale, leg.Profile, leg.Entity, leg.Provider, leg.Config, leg.Number, legId, null,
                "prro-sale-" + leg.Source + "-leg-" + legId + "-" + Guid.NewGuid().ToString("N"));
            // Only a Planned leg moves to Pending; a leg already in any other status keeps it.
            PrroDb.Execute(db, tx, "UPDATE fiscal_sale_legs SET status='Pending', updated_at=@now WHERE id=@id AND status='Planned';", ("@now", PrroDb.Now()), ("@id", legId));
            return id;
        }

        /// <summary>
        /// Same steps as EnsureForSaleLeg, applied to fiscal_return_legs and keyed by the return
        /// id.
        /// </summary>
        public static long EnsureForReturnLeg(SqliteConnection db, SqliteTransaction tx, long legId)
        {
            var existing = PrroDb.Scalar(db, tx, "SELECT id FROM prro_fiscal_jobs WHERE return_leg_id=@leg;", ("@leg", legId));
            if (existing != null) return Convert.ToInt64(existing);
            // Snapshot values win over the profile's current values, as for sale legs.
            using var cmd = PrroDb.Command(db, tx, @"
SELECT l.fiscal_profile_id, COALESCE(l.legal_entity_id_snapshot, p.legal_entity_id), COALESCE(l.provider_type_snapshot, p.provider_type),
       COALESCE(l.provider_config_key_snapshot, p.provider_config_key), COALESCE(l.fiscal_number_snapshot, p.fiscal_number), l.return_id
FROM fiscal_return_legs l JOIN fiscal_profiles p ON p.id=l.fiscal_profile_id WHERE l.id=@leg;", ("@leg", legId));
            (long Profile, long Entity, string Provider, string Config, string Number, long Source) leg;
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) throw new InvalidOperationException("Фіскальну частину повернення #" + legId + " не знайдено.");
                leg = (r.GetInt64(0), PrroDb.Long(r, 1), PrroDb.Str(r, 2), PrroDb.Str(r, 3), PrroDb.Str(r, 4), r.GetInt64(5));
            }
            var id = Insert(db, tx, PrroJobOperations.Return, leg.Profile, leg.Entity, leg.Provider, leg.Config, leg.Number, null, legId,
                "prro-return-" + leg.Source + "-leg-" + legId + "-" + Guid.NewGuid().ToString("N"));
            PrroDb.Execute(db, tx, "UPDATE fiscal_return_legs SET status='Pending', updated_at=@now WHERE id=@id AND status='Planned';", ("@now", PrroDb.Now()), ("@id", legId));
            return id;
        }

        /// <summary>
        /// Every new job starts Pending with attempt_count 0, note 'Created', and equal created and
        /// updated timestamps. The Ensure callers set exactly one of the two leg ids.
        /// </summary>
        private static long Insert(SqliteConnection db, SqliteTransaction tx, string operation, long profileId, long entityId, string provider,
            string config, string number, long? saleLegId, long? returnLegId, string idempotencyKey)
        {
            var now = PrroDb.Now();
            return PrroDb.Insert(db, tx, @"
INSERT INTO prro_fiscal_jobs(operation_type, fiscal_profile_id, legal_entity_id, provider_type, provider_config_key, fiscal_number,
                             sale_leg_id, return_leg_id, idempotency_key, status, attempt_count, last_transition_note, created_at, updated_at)
VALUES(@op, @profile, @entity, @provider, @config, @number, @saleLeg, @returnLeg, @key, 'Pending', 0, 'Created', @now, @now);",
                ("@op", operation), ("@profile", profileId), ("@entity", entityId), ("@provider", provider), ("@config", config), ("@number", number),
                ("@saleLeg", saleLegId), ("@returnLeg", returnLegId), ("@key", idempotencyKey), ("@now", now));
        }

        /// <summary>
        /// Moves a job from one of the allowed statuses to a new one and mirrors the status on its
        /// leg. Returns false when the job was not in an allowed status, so concurrent changes are
        /// never overwritten.
        /// </summary>
        public static bool Transition(SqliteConnection db, SqliteTransaction tx, long jobId, IEnumerable<string> from, string to, string note, string error = null)
        {
            // A null or empty set of allowed statuses returns false without touching the database.
            var allowed = (from ?? Enumerable.Empty<string>()).ToList();
            if (allowed.Count == 0) return false;
            var now = PrroDb.Now();
            // One placeholder per allowed status, so from {Pending, Error} becomes "@from0,@from1"
            // in the IN list, with the values bound as parameters.
            var names = allowed.Select((x, i) => "@from" + i).ToList();
            var parameters = new List<(string, object)>
            {
                ("@to", to), ("@note", note), ("@error", error), ("@now", now), ("@id", jobId)
            };
            parameters.AddRange(allowed.Select((x, i) => ("@from" + i, (object)x)));
            // A supplied error is stored as is. Without one, last_error is cleared when moving to
            // Pending or Done and kept otherwise. preparing_at is stamped on Preparing and cleared
            // on Pending, completed_at is stamped on Done or Cancelled, and attempt_count is left
            // unchanged.
            var changed = PrroDb.Execute(db, tx, @"
UPDATE prro_fiscal_jobs SET status=@to, last_transition_note=@note, last_error=COALESCE(@error, CASE WHEN @to IN ('Pending','Done') THEN NULL ELSE last_error END),
       updated_at=@now,
       preparing_at=CASE WHEN @to='Preparing' THEN @now WHEN @to='Pending' THEN NULL ELSE preparing_at END,
       completed_at=CASE WHEN @to IN ('Done','Cancelled') THEN @now ELSE completed_at END
WHERE id=@id AND status IN (" + string.Join(",", names) + ");", parameters.ToArray());
            // Zero rows means the job is missing or its current status was not in the allowed
            // list, and the leg is then left untouched.
            if (changed == 0) return false;
            // Legs have no Preparing state of their own here, so a job entering Preparing leaves
            // its leg at Pending.
            var legStatus = to == PrroJobStatuses.Preparing ? PrroJobStatuses.Pending : to;
            // Both statements run every time. For the leg type the job does not use, the subquery
            // yields NULL, and id=NULL matches no row, so only the linked leg changes.
            PrroDb.Execute(db, tx, @"
UPDATE fiscal_sale_legs SET status=@status, updated_at=@now WHERE id=(SELECT sale_leg_id FROM prro_fiscal_jobs WHERE id=@id);
UPDATE fiscal_return_legs SET status=@status, updated_at=@now WHERE id=(SELECT return_leg_id FROM prro_fiscal_jobs WHERE id=@id);",
                ("@status", legStatus), ("@now", now), ("@id", jobId));
            return true;
        }

        /// <summary>
        /// Any status without a case in the switch is ignored, and any status with no jobs keeps
        /// the summary's default count.
        /// </summary>
        public static PrroRoutingQueueSummary CountForStore(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var summary = new PrroRoutingQueueSummary();
            // Jobs belong to a store through their fiscal profile, so jobs whose profile row is
            // missing are not counted.
            using var cmd = PrroDb.Command(db, tx, @"
SELECT j.status, COUNT(*) FROM prro_fiscal_jobs j JOIN fiscal_profiles p ON p.id=j.fiscal_profile_id
WHERE p.store_id=@store GROUP BY j.status;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var count = r.GetInt32(1);
                switch (PrroDb.Str(r, 0))
                {
                    case PrroJobStatuses.Pending: summary.Pending = count; break;
                    case PrroJobStatuses.Preparing: summary.Preparing = count; break;
                    case PrroJobStatuses.Sending: summary.Sending = count; break;
                    case PrroJobStatuses.Done: summary.Done = count; break;
                    case PrroJobStatuses.Error: summary.Error = count; break;
                    case PrroJobStatuses.NeedsReview: summary.NeedsReview = count; break;
                    case PrroJobStatuses.Cancelled: summary.Cancelled = count; break;
                }
            }
            return summary;
        }
    }
}
