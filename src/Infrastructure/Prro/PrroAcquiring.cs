/*
 * Keeps card acquiring for the PRRO fiscal flow as durable SQLite records. Merchant profiles and
 * card routes tie a fiscal profile to a bank merchant of the same legal entity, and acquiring jobs
 * record each card payment, refund or reversal as a status machine. PrroAcquiringRoutingService
 * writes the profiles and routes. PrroAcquiringOrchestrationService reads jobs back after the saga
 * service prepares them, and does local-only retry, cancel and reversal.
 * PrroAcquiringExecutionService is the only part here that calls a provider, and only to reconcile
 * NeedsReview jobs; retry, cancel and reconcile change status with the expected old status in the
 * WHERE clause and then advance the linked saga after commit. PrroAcquiringStartupRecoveryService
 * moves Preparing and Sending jobs left by an interrupted run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Which local actions an acquiring job allows without asking the bank. A job whose money
    /// movement is unknown (Preparing, Sending, NeedsReview) or done (Done) allows neither.
    /// </summary>
    public static class PrroAcquiringExecutionPolicy
    {
        /// <summary>
        /// Error and Declined are known outcomes in which no money moved, so a new attempt is
        /// safe.
        /// </summary>
        public static bool CanManualRetry(string status)
        {
            // The comparison is ordinal and case-sensitive, so a null status or one stored in
            // another casing is neither retryable nor cancellable here.
            return string.Equals(status, PrroAcquiringJobStatuses.Error, StringComparison.Ordinal)
                || string.Equals(status, PrroAcquiringJobStatuses.Declined, StringComparison.Ordinal);
        }

        /// <summary>
        /// Pending jobs were never sent; Error and Declined ended without money moving.
        /// </summary>
        public static bool CanCancelWithoutProviderCall(string status)
        {
            // Pending is added on top of the retryable states. Preparing, Sending, NeedsReview,
            // Done and Cancelled all return false, so cancelling a job that is already Cancelled
            // is refused.
            return string.Equals(status, PrroAcquiringJobStatuses.Pending, StringComparison.Ordinal)
                || CanManualRetry(status);
        }
    }

    /// <summary>
    /// The registry used when no bank or terminal integration is installed: every provider key
    /// resolves to a provider that reports itself unconfigured and never sends anything.
    /// </summary>
    public sealed class UnconfiguredPrroAcquiringProviderRegistry : IPrroAcquiringProviderRegistry
    {
        /// <summary>
        /// A new provider is built on every call and keeps the requested key only so its messages
        /// can name it. Any key resolves, including null or empty.
        /// </summary>
        public IPrroAcquiringProvider Resolve(string providerKey) => new UnconfiguredProvider(providerKey);

        private sealed class UnconfiguredProvider : IPrroAcquiringProvider
        {
            private readonly string _key;
            public UnconfiguredProvider(string key) { _key = key; }
            /// <summary>
            /// This always returns false, so PrroAcquiringExecutionService takes its own
            /// not-configured branch and never reaches ReconcileAsync on this provider.
            /// </summary>
            public bool IsConfigured(PrroAcquiringProviderRequest request) => false;

            /// <summary>
            /// Both methods return already completed tasks holding a NotConfigured result, and
            /// neither reads the request or the token.
            /// </summary>
            public Task<PrroAcquiringProviderSendResult> SendAsync(PrroAcquiringProviderRequest request, CancellationToken cancellationToken)
                => Task.FromResult(PrroAcquiringProviderSendResult.NotConfigured("Acquiring provider «" + _key + "» не налаштовано."));

            public Task<PrroAcquiringProviderReconcileResult> ReconcileAsync(PrroAcquiringProviderRequest request, CancellationToken cancellationToken)
                => Task.FromResult(PrroAcquiringProviderReconcileResult.NotConfigured("Acquiring provider «" + _key + "» не налаштовано."));
        }
    }

    /// <summary>
    /// Merchant profiles (bank merchant/terminal of a legal entity) and the card route of each
    /// fiscal profile: card money of a receipt goes to a merchant of the same taxpayer.
    /// </summary>
    public sealed class PrroAcquiringRoutingService
    {
        /// <summary>
        /// Opens its own connection with no transaction. The static overload is the one used inside
        /// write transactions, so a lookup runs in the same transaction as the write that depends
        /// on it.
        /// </summary>
        public List<PrroMerchantProfileRecord> GetMerchantProfiles(long storeId)
        {
            using var db = PrroSchema.Open();
            return GetMerchantProfiles(db, null, storeId);
        }

        /// <summary>
        /// Enabled profiles come first, then they sort by name ignoring ASCII case, then by id,
        /// which keeps the order stable for equal names. The LEFT JOIN keeps a merchant whose legal
        /// entity row is missing, with an empty entity name.
        /// </summary>
        internal static List<PrroMerchantProfileRecord> GetMerchantProfiles(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var result = new List<PrroMerchantProfileRecord>();
            using var cmd = PrroDb.Command(db, tx, @"
SELECT m.id, m.store_id, m.legal_entity_id, COALESCE(e.name,''), m.name, m.provider_key, m.merchant_label, m.terminal_label, m.is_enabled, m.created_at, m.updated_at
FROM prro_merchant_profiles m LEFT JOIN legal_entities e ON e.id=m.legal_entity_id
WHERE m.store_id=@store ORDER BY m.is_enabled DESC, m.name COLLATE NOCASE, m.id;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new PrroMerchantProfileRecord
                {
                    Id = r.GetInt64(0),
                    StoreId = r.GetInt64(1),
                    LegalEntityId = r.GetInt64(2),
                    LegalEntityName = PrroDb.Str(r, 3),
                    Name = PrroDb.Str(r, 4),
                    ProviderKey = PrroDb.Str(r, 5),
                    MerchantLabel = PrroDb.Str(r, 6),
                    TerminalLabel = PrroDb.Str(r, 7),
                    IsEnabled = PrroDb.Bool(r, 8),
                    CreatedAt = PrroDb.DateOf(r, 9),
                    UpdatedAt = PrroDb.DateOf(r, 10)
                });
            return result;
        }

        /// <summary>
        /// Name and key are validated before the database is opened, so bad input never starts a
        /// transaction. New profiles are always enabled and get one timestamp for both created and
        /// updated. The method returns the new row id.
        /// </summary>
        public long CreateMerchantProfile(long storeId, long legalEntityId, string name, string providerKey, string merchantLabel, string terminalLabel)
        {
            var clean = Validate(name, providerKey);
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            // The entity check runs inside the write transaction and before the insert, so the
            // check and the insert commit together or not at all.
            FiscalRoutingRepository.RequireActiveEntity(db, tx, storeId, legalEntityId);
            var now = PrroDb.Now();
            var id = PrroDb.Insert(db, tx, @"
INSERT INTO prro_merchant_profiles(store_id, legal_entity_id, name, provider_key, merchant_label, terminal_label, is_enabled, created_at, updated_at)
VALUES(@store, @entity, @name, @key, @merchant, @terminal, 1, @now, @now);",
                ("@store", storeId), ("@entity", legalEntityId), ("@name", clean.Name), ("@key", clean.Key),
                ("@merchant", PrroDb.Text(merchantLabel)), ("@terminal", PrroDb.Text(terminalLabel)), ("@now", now));
            // Without this Commit, disposing the transaction discards the insert.
            tx.Commit();
            return id;
        }

        /// <summary>
        /// The profile is looked up within the store, so an id that belongs to another store is
        /// reported as not found. Name and labels can always change. Legal entity and provider key
        /// are guarded, because acquiring jobs store their own copies of both.
        /// </summary>
        public void UpdateMerchantProfile(long storeId, long merchantProfileId, long legalEntityId, string name, string providerKey, string merchantLabel, string terminalLabel)
        {
            var clean = Validate(name, providerKey);
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var current = GetMerchantProfiles(db, tx, storeId).FirstOrDefault(x => x.Id == merchantProfileId)
                ?? throw new InvalidOperationException("Merchant-профіль #" + merchantProfileId + " не знайдено.");
            // The provider key is compared ordinally after trimming, so changing only its case
            // counts as an identity change. Example: changing 'bankA' to 'BankA' while the profile
            // has a Pending job is refused.
            var identityChanges = current.LegalEntityId != legalEntityId || !string.Equals(current.ProviderKey, clean.Key, StringComparison.Ordinal);
            if (identityChanges)
            {
                // A change that touches only the key skips the entity check and the route
                // deactivation, because the entity stays as it was.
                if (current.LegalEntityId != legalEntityId) FiscalRoutingRepository.RequireActiveEntity(db, tx, storeId, legalEntityId);
                // Error counts as unfinished here, while Done, Declined and Cancelled do not.
                // SetMerchantEnabled uses a narrower list that leaves Error out.
                var open = PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_acquiring_jobs WHERE merchant_profile_id=@id AND status IN ('Pending','Preparing','Sending','Error','NeedsReview');",
                    ("@id", merchantProfileId));
                if (open > 0) throw new InvalidOperationException("Merchant-профіль має незавершені acquiring jobs (" + open + "); суб'єкт і provider key змінювати не можна.");
                if (current.LegalEntityId != legalEntityId)
                {
                    // Routes bind merchant and fiscal profile of the same taxpayer; moving the
                    // merchant to another taxpayer switches its routes off.
                    PrroDb.Execute(db, tx, "UPDATE prro_payment_routes SET is_active=0, updated_at=@now WHERE merchant_profile_id=@id AND is_active=1;",
                        ("@now", PrroDb.Now()), ("@id", merchantProfileId));
                }
            }
            // The store_id condition repeats the scoping of the lookup above. The row count is not
            // checked, because that lookup already found the row inside this transaction.
            PrroDb.Execute(db, tx, @"
UPDATE prro_merchant_profiles SET legal_entity_id=@entity, name=@name, provider_key=@key, merchant_label=@merchant, terminal_label=@terminal, updated_at=@now
WHERE id=@id AND store_id=@store;",
                ("@entity", legalEntityId), ("@name", clean.Name), ("@key", clean.Key), ("@merchant", PrroDb.Text(merchantLabel)),
                ("@terminal", PrroDb.Text(terminalLabel)), ("@now", PrroDb.Now()), ("@id", merchantProfileId), ("@store", storeId));
            tx.Commit();
        }

        /// <summary>
        /// Enabling needs no check. Disabling is refused while the profile has Pending, Preparing,
        /// Sending or NeedsReview jobs; Error jobs do not block it. A wrong store or id is caught
        /// only by the zero row count of the update.
        /// </summary>
        public void SetMerchantEnabled(long storeId, long merchantProfileId, bool isEnabled)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            if (!isEnabled)
            {
                var open = PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_acquiring_jobs WHERE merchant_profile_id=@id AND status IN ('Pending','Preparing','Sending','NeedsReview');",
                    ("@id", merchantProfileId));
                if (open > 0) throw new InvalidOperationException("Merchant-профіль має незавершені acquiring jobs (" + open + ").");
            }
            var changed = PrroDb.Execute(db, tx, "UPDATE prro_merchant_profiles SET is_enabled=@enabled, updated_at=@now WHERE id=@id AND store_id=@store;",
                ("@enabled", isEnabled), ("@now", PrroDb.Now()), ("@id", merchantProfileId), ("@store", storeId));
            // Throwing before Commit leaves the transaction uncommitted, so nothing from this call
            // is written.
            if (changed == 0) throw new InvalidOperationException("Merchant-профіль #" + merchantProfileId + " не знайдено.");
            tx.Commit();
        }

        public List<PrroPaymentRouteRecord> GetPaymentRoutes(long storeId)
        {
            using var db = PrroSchema.Open();
            return GetPaymentRoutes(db, null, storeId);
        }

        /// <summary>
        /// The inner JOINs drop routes whose fiscal or merchant profile row no longer exists, while
        /// legal entities are LEFT JOINed. MerchantLegalEntityId is read next to the profile's
        /// entity so callers can compare the two. Active routes sort first, then by profile name,
        /// then by id.
        /// </summary>
        internal static List<PrroPaymentRouteRecord> GetPaymentRoutes(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var result = new List<PrroPaymentRouteRecord>();
            using var cmd = PrroDb.Command(db, tx, @"
SELECT r.id, r.store_id, r.fiscal_profile_id, COALESCE(p.name,''), p.legal_entity_id, COALESCE(e.name,''), m.legal_entity_id,
       r.payment_type, r.merchant_profile_id, COALESCE(m.name,''), COALESCE(m.provider_key,''), COALESCE(m.is_enabled,0), r.is_active
FROM prro_payment_routes r
JOIN fiscal_profiles p ON p.id=r.fiscal_profile_id
LEFT JOIN legal_entities e ON e.id=p.legal_entity_id
JOIN prro_merchant_profiles m ON m.id=r.merchant_profile_id
WHERE r.store_id=@store ORDER BY r.is_active DESC, p.name COLLATE NOCASE, r.id;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new PrroPaymentRouteRecord
                {
                    Id = r.GetInt64(0),
                    StoreId = r.GetInt64(1),
                    FiscalProfileId = r.GetInt64(2),
                    FiscalProfileName = PrroDb.Str(r, 3),
                    LegalEntityId = r.GetInt64(4),
                    LegalEntityName = PrroDb.Str(r, 5),
                    MerchantLegalEntityId = r.GetInt64(6),
                    PaymentType = PrroDb.Str(r, 7),
                    MerchantProfileId = r.GetInt64(8),
                    MerchantProfileName = PrroDb.Str(r, 9),
                    ProviderKey = PrroDb.Str(r, 10),
                    MerchantEnabled = PrroDb.Bool(r, 11),
                    IsActive = PrroDb.Bool(r, 12)
                });
            return result;
        }

        /// <summary>
        /// Card payments of the profile's receipts go to this merchant. The merchant must belong
        /// to the same legal entity, so a taxpayer never receives another taxpayer's card money.
        /// </summary>
        public long AssignCardRoute(long storeId, long fiscalProfileId, long merchantProfileId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            // The checks run in this order: the profile is operational, the merchant exists in
            // this store and is enabled, and the merchant and profile belong to the same legal
            // entity.
            var profile = FiscalRoutingRepository.RequireProfile(db, tx, storeId, fiscalProfileId);
            if (!profile.IsOperational) throw new InvalidOperationException("ПРРО «" + profile.Name + "» вимкнено або його суб'єкт неактивний.");
            var merchant = GetMerchantProfiles(db, tx, storeId).FirstOrDefault(x => x.Id == merchantProfileId)
                ?? throw new InvalidOperationException("Merchant-профіль #" + merchantProfileId + " не знайдено.");
            if (!merchant.IsEnabled) throw new InvalidOperationException("Merchant-профіль «" + merchant.Name + "» вимкнено.");
            if (merchant.LegalEntityId != profile.LegalEntityId)
                throw new InvalidOperationException("Merchant «" + merchant.Name + "» належить іншому суб'єкту, ніж ПРРО «" + profile.Name + "».");
            // In one transaction, the profile's active card route is switched off and a new row is
            // inserted. This method therefore leaves exactly one active card route for the
            // profile, even when the same merchant is assigned again. Earlier routes stay as
            // inactive rows.
            var now = PrroDb.Now();
            PrroDb.Execute(db, tx, @"
UPDATE prro_payment_routes SET is_active=0, updated_at=@now
WHERE store_id=@store AND fiscal_profile_id=@profile AND payment_type=@type AND is_active=1;",
                ("@now", now), ("@store", storeId), ("@profile", fiscalProfileId), ("@type", PrroPaymentRouteTypes.Card));
            var id = PrroDb.Insert(db, tx, @"
INSERT INTO prro_payment_routes(store_id, fiscal_profile_id, payment_type, merchant_profile_id, is_active, created_at, updated_at)
VALUES(@store, @profile, @type, @merchant, 1, @now, @now);",
                ("@store", storeId), ("@profile", fiscalProfileId), ("@type", PrroPaymentRouteTypes.Card), ("@merchant", merchantProfileId), ("@now", now));
            tx.Commit();
            return id;
        }

        /// <summary>
        /// Only deactivates the route; the row is kept. Scoping by store means a route id from
        /// another store is reported as not found.
        /// </summary>
        public void DisablePaymentRoute(long storeId, long routeId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var changed = PrroDb.Execute(db, tx, "UPDATE prro_payment_routes SET is_active=0, updated_at=@now WHERE id=@id AND store_id=@store;",
                ("@now", PrroDb.Now()), ("@id", routeId), ("@store", storeId));
            if (changed == 0) throw new InvalidOperationException("Маршрут оплати #" + routeId + " не знайдено.");
            tx.Commit();
        }

        /// <summary>
        /// The active card route of a fiscal profile whose merchant is enabled and of the same
        /// taxpayer, or null when card money of this profile is taken outside OutPOSt.
        /// </summary>
        internal static PrroPaymentRouteRecord ResolveCardRoute(SqliteConnection db, SqliteTransaction tx, long storeId, long fiscalProfileId)
        {
            // Filters only on IsActive, the fiscal profile and a case-insensitive Card payment
            // type. The first match in the active-first order of GetPaymentRoutes is returned, and
            // null means no route matched.
            return GetPaymentRoutes(db, tx, storeId).FirstOrDefault(x => x.IsActive && x.FiscalProfileId == fiscalProfileId
                && string.Equals(x.PaymentType, PrroPaymentRouteTypes.Card, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both values are trimmed first, so surrounding spaces are dropped but whitespace inside
        /// the key is refused. Example: ' bank-1 ' becomes 'bank-1', and 'bank 1' throws. The 120
        /// limit counts the characters of the trimmed key; the name has no length limit here.
        /// </summary>
        private static (string Name, string Key) Validate(string name, string providerKey)
        {
            var cleanName = (name ?? string.Empty).Trim();
            var key = (providerKey ?? string.Empty).Trim();
            if (cleanName.Length == 0) throw new InvalidOperationException("Вкажіть назву merchant-профілю.");
            if (key.Length == 0) throw new InvalidOperationException("Provider key не може бути порожнім.");
            if (key.Length > 120 || key.Any(char.IsWhiteSpace)) throw new InvalidOperationException("Provider key не може містити пробілів (до 120 символів).");
            return (cleanName, key);
        }
    }

    /// <summary>
    /// Durable acquiring jobs (card payment, refund, reversal) and the safe local actions on
    /// them. Nothing here calls a bank: jobs are prepared, retried, cancelled and reversed only
    /// as durable records.
    /// </summary>
    public sealed class PrroAcquiringOrchestrationService
    {
        /// <summary>
        /// The column order is the index contract of ReadJob, so adding or moving a column here
        /// needs the same change there. The LEFT JOINs keep a job whose profile, entity or merchant
        /// row is gone and give it empty names. Callers append their own WHERE clause.
        /// </summary>
        internal const string SelectJob = @"
SELECT a.id, a.store_id, a.operation_type, a.source_job_id, a.sale_id, a.sale_leg_id, a.return_id, a.return_leg_id, a.fiscal_profile_id,
       COALESCE(p.name,''), a.legal_entity_id, COALESCE(e.name,''), a.merchant_profile_id, COALESCE(m.name,''), a.provider_key,
       a.merchant_label, a.terminal_label, a.payment_type, a.amount, a.currency, a.idempotency_key, a.request_fingerprint, a.status,
       a.attempt_count, a.provider_operation_id, a.approval_code, a.receipt_reference, a.provider_status, a.last_error,
       a.last_transition_note, a.created_at, a.updated_at, a.preparing_at, a.send_started_at, a.completed_at, a.execution_gate
FROM prro_acquiring_jobs a
LEFT JOIN fiscal_profiles p ON p.id=a.fiscal_profile_id
LEFT JOIN legal_entities e ON e.id=a.legal_entity_id
LEFT JOIN prro_merchant_profiles m ON m.id=a.merchant_profile_id";

        /// <summary>
        /// The source, sale and return links and the three stage timestamps are read as nullable,
        /// because CreateJob fills only one side and leaves the timestamps unset. The fiscal
        /// profile, entity and merchant ids are read as non-null.
        /// </summary>
        internal static PrroAcquiringJobRecord ReadJob(SqliteDataReader r)
        {
            return new PrroAcquiringJobRecord
            {
                Id = r.GetInt64(0),
                StoreId = r.GetInt64(1),
                OperationType = PrroDb.Str(r, 2),
                SourceJobId = PrroDb.NLong(r, 3),
                SaleId = PrroDb.NLong(r, 4),
                SaleLegId = PrroDb.NLong(r, 5),
                ReturnId = PrroDb.NLong(r, 6),
                ReturnLegId = PrroDb.NLong(r, 7),
                FiscalProfileId = r.GetInt64(8),
                FiscalProfileName = PrroDb.Str(r, 9),
                LegalEntityId = r.GetInt64(10),
                LegalEntityName = PrroDb.Str(r, 11),
                MerchantProfileId = r.GetInt64(12),
                MerchantProfileName = PrroDb.Str(r, 13),
                ProviderKey = PrroDb.Str(r, 14),
                MerchantLabel = PrroDb.Str(r, 15),
                TerminalLabel = PrroDb.Str(r, 16),
                PaymentType = PrroDb.Str(r, 17),
                Amount = PrroDb.Dec(r, 18),
                Currency = PrroDb.Str(r, 19),
                IdempotencyKey = PrroDb.Str(r, 20),
                RequestFingerprint = PrroDb.Str(r, 21),
                Status = PrroDb.Str(r, 22),
                AttemptCount = PrroDb.Int(r, 23),
                ProviderOperationId = PrroDb.Str(r, 24),
                ApprovalCode = PrroDb.Str(r, 25),
                ReceiptReference = PrroDb.Str(r, 26),
                ProviderStatus = PrroDb.Str(r, 27),
                LastError = PrroDb.Str(r, 28),
                LastTransitionNote = PrroDb.Str(r, 29),
                CreatedAt = PrroDb.DateOf(r, 30),
                UpdatedAt = PrroDb.DateOf(r, 31),
                PreparingAt = PrroDb.NDate(r, 32),
                SendStartedAt = PrroDb.NDate(r, 33),
                CompletedAt = PrroDb.NDate(r, 34),
                ExecutionGate = PrroDb.Str(r, 35)
            };
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing, and most callers here turn that into
        /// their own not-found error.
        /// </summary>
        internal static PrroAcquiringJobRecord GetJob(SqliteConnection db, SqliteTransaction tx, long jobId)
        {
            using var cmd = PrroDb.Command(db, tx, SelectJob + " WHERE a.id=@id;", ("@id", jobId));
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadJob(r) : null;
        }

        /// <summary>
        /// The where text goes into the SQL verbatim and may carry ORDER BY and LIMIT. Only values
        /// pass through parameters, so callers pass fixed clauses, as every caller in this file
        /// does.
        /// </summary>
        internal static List<PrroAcquiringJobRecord> GetJobsWhere(SqliteConnection db, SqliteTransaction tx, string where, params (string, object)[] parameters)
        {
            var result = new List<PrroAcquiringJobRecord>();
            using var cmd = PrroDb.Command(db, tx, SelectJob + " WHERE " + where + ";", parameters);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(ReadJob(r));
            return result;
        }

        /// <summary>
        /// Jobs that need attention come first: NeedsReview, then Sending, Error and Pending, then
        /// all others including Preparing. Within each group the newest come first. The limit is
        /// clamped to 1..5000, so 0 becomes 1 and 10000 becomes 5000.
        /// </summary>
        public List<PrroAcquiringJobRecord> GetJobs(long storeId, int limit)
        {
            using var db = PrroSchema.Open();
            return GetJobsWhere(db, null, "a.store_id=@store ORDER BY CASE a.status WHEN 'NeedsReview' THEN 0 WHEN 'Sending' THEN 1 WHEN 'Error' THEN 2 WHEN 'Pending' THEN 3 ELSE 4 END, a.id DESC LIMIT @limit",
                ("@store", storeId), ("@limit", Math.Max(1, Math.Min(5000, limit))));
        }

        public PrroAcquiringQueueSummary GetQueueSummary(long storeId)
        {
            using var db = PrroSchema.Open();
            return GetQueueSummary(db, null, storeId);
        }

        /// <summary>
        /// Statuses missing from the switch are ignored. A status with no rows leaves its counter
        /// as the new summary had it. Matching is by exact string.
        /// </summary>
        internal static PrroAcquiringQueueSummary GetQueueSummary(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var summary = new PrroAcquiringQueueSummary();
            using var cmd = PrroDb.Command(db, tx, "SELECT status, COUNT(*) FROM prro_acquiring_jobs WHERE store_id=@store GROUP BY status;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var count = r.GetInt32(1);
                switch (PrroDb.Str(r, 0))
                {
                    case PrroAcquiringJobStatuses.Pending: summary.Pending = count; break;
                    case PrroAcquiringJobStatuses.Preparing: summary.Preparing = count; break;
                    case PrroAcquiringJobStatuses.Sending: summary.Sending = count; break;
                    case PrroAcquiringJobStatuses.Done: summary.Done = count; break;
                    case PrroAcquiringJobStatuses.Declined: summary.Declined = count; break;
                    case PrroAcquiringJobStatuses.Error: summary.Error = count; break;
                    case PrroAcquiringJobStatuses.NeedsReview: summary.NeedsReview = count; break;
                    case PrroAcquiringJobStatuses.Cancelled: summary.Cancelled = count; break;
                }
            }
            return summary;
        }

        /// <summary>
        /// Prepares the payment/fiscal saga of a posted sale; its card parts become acquiring
        /// jobs on the merchant routes of their fiscal profiles.
        /// </summary>
        public PrroAcquiringPreparationResult PrepareSale(long storeId, long saleId)
        {
            // The saga call runs before this method opens its connection. This method inserts
            // nothing itself: it reads back whatever Sale jobs the sale has afterwards, in
            // creation order, and adds notes.
            var snapshot = new PrroPaymentFiscalSagaService().PrepareSale(storeId, saleId);
            using var db = PrroSchema.Open();
            var result = new PrroAcquiringPreparationResult
            {
                StoreId = storeId,
                SaleId = saleId,
                Jobs = GetJobsWhere(db, null, "a.sale_id=@sale AND a.operation_type='Sale' ORDER BY a.id", ("@sale", saleId))
            };
            // Having no jobs is not an error: the result carries a warning instead. The saga
            // status is appended in either case.
            if (result.Jobs.Count == 0)
                result.Warnings.Add("Карткових оплат із merchant-маршрутом у продажі немає; acquiring jobs не потрібні.");
            result.Warnings.Add("Saga: " + snapshot.Saga.StatusDisplay + ".");
            return result;
        }

        /// <summary>
        /// Prepares the saga of a posted return; card refunds wait for the return receipt
        /// (gate AwaitFiscal) before they may go to the bank.
        /// </summary>
        public PrroAcquiringPreparationResult PrepareRefund(long storeId, long returnId)
        {
            // Same shape as PrepareSale, but keyed by the return id and by operation 'Refund'.
            var snapshot = new PrroPaymentFiscalSagaService().PrepareReturn(storeId, returnId);
            using var db = PrroSchema.Open();
            var result = new PrroAcquiringPreparationResult
            {
                StoreId = storeId,
                ReturnId = returnId,
                Jobs = GetJobsWhere(db, null, "a.return_id=@return AND a.operation_type='Refund' ORDER BY a.id", ("@return", returnId))
            };
            if (result.Jobs.Count == 0)
                result.Warnings.Add("Карткових повернень через merchant-маршрут немає; refund jobs не потрібні.");
            result.Warnings.Add("Saga: " + snapshot.Saga.StatusDisplay + ".");
            return result;
        }

        /// <summary>
        /// Creates one reversal job for the full amount of a completed card payment. A payment
        /// that already has a live or completed reversal is refused.
        /// </summary>
        public PrroAcquiringJobRecord PrepareFullReversal(long acquiringJobId)
        {
            // The new job is read after Commit on the same connection with no transaction, so the
            // returned record shows the stored row together with its joined names.
            long id;
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                id = CreateReversal(db, tx, acquiringJobId);
                tx.Commit();
                return GetJob(db, null, id);
            }
        }

        internal static long CreateReversal(SqliteConnection db, SqliteTransaction tx, long acquiringJobId)
        {
            // The checks run in this order: the job exists, it is a Sale, and it is Done. A
            // reversal of a refund, or of a payment that has not finished, is refused.
            var original = GetJob(db, tx, acquiringJobId) ?? throw new InvalidOperationException("Acquiring job #" + acquiringJobId + " не знайдено.");
            if (!string.Equals(original.OperationType, PrroAcquiringOperations.Sale, StringComparison.Ordinal))
                throw new InvalidOperationException("Reversal можливий лише для оплати (Sale).");
            if (!string.Equals(original.Status, PrroAcquiringJobStatuses.Done, StringComparison.Ordinal))
                throw new InvalidOperationException("Reversal можливий лише для підтвердженої оплати (Done).");
            // Any Reversal or Refund that points at this payment blocks a new reversal unless it
            // ended Cancelled or Declined. Example: a Declined reversal allows another one, but an
            // Error reversal blocks until it is cancelled.
            var existing = PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_acquiring_jobs WHERE source_job_id=@id AND operation_type IN ('Reversal','Refund') AND status NOT IN ('Cancelled','Declined');",
                ("@id", acquiringJobId));
            if (existing > 0) throw new InvalidOperationException("Для оплати #" + acquiringJobId + " уже є reversal/refund.");
            // The reversal copies the payment's routing, labels, payment type and full amount,
            // keeps the sale links, has no return links, and starts with the Ready gate.
            return CreateJob(db, tx, original.StoreId, PrroAcquiringOperations.Reversal, original.Id, original.SaleId, original.SaleLegId, null, null,
                original.FiscalProfileId, original.LegalEntityId, original.MerchantProfileId, original.ProviderKey, original.MerchantLabel,
                original.TerminalLabel, original.PaymentType, original.Amount, PrroAcquiringExecutionGates.Ready);
        }

        internal static long CreateJob(SqliteConnection db, SqliteTransaction tx, long storeId, string operation, long? sourceJobId,
            long? saleId, long? saleLegId, long? returnId, long? returnLegId, long fiscalProfileId, long legalEntityId, long merchantProfileId,
            string providerKey, string merchantLabel, string terminalLabel, string paymentType, decimal amount, string gate)
        {
            // The amount is normalised by PrroDb.Money first, and the zero check applies to the
            // normalised value.
            amount = PrroDb.Money(amount);
            if (amount <= 0m) throw new InvalidOperationException("Сума acquiring job має бути більшою за нуль.");
            // The source text names the sale leg when a sale id is present, and the return leg
            // otherwise. A missing leg id prints as empty, so sale 12 with no leg gives
            // 'sale-12-leg-'.
            var source = saleId.HasValue ? "sale-" + saleId.Value + "-leg-" + saleLegId : "return-" + returnId + "-leg-" + returnLegId;
            // The key ends in a fresh GUID, so every call makes a distinct key even for the same
            // leg. Example: a reversal of sale 12 leg 3 gives 'acq-reversal-sale-12-leg-3-'
            // followed by 32 hex digits.
            var key = "acq-" + operation.ToLowerInvariant() + "-" + source + "-" + Guid.NewGuid().ToString("N");
            // The fingerprint hashes, with PrroDb.Sha256Hex, the fields that define the money
            // request, joined with '|' in invariant culture. The amount is formatted with two
            // decimals, so 5 and 5.00 hash alike, and a null source job contributes 0. It has no
            // random part, so equal requests give equal fingerprints.
            var fingerprint = PrroDb.Sha256Hex(string.Join("|", operation, storeId.ToString(CultureInfo.InvariantCulture),
                fiscalProfileId.ToString(CultureInfo.InvariantCulture), legalEntityId.ToString(CultureInfo.InvariantCulture),
                merchantProfileId.ToString(CultureInfo.InvariantCulture), providerKey, paymentType, amount.ToString("0.00", CultureInfo.InvariantCulture),
                "UAH", source, (sourceJobId ?? 0L).ToString(CultureInfo.InvariantCulture)));
            var now = PrroDb.Now();
            // Every job starts Pending with zero attempts and the currency UAH, which is fixed
            // both in the row and in the fingerprint.
            return PrroDb.Insert(db, tx, @"
INSERT INTO prro_acquiring_jobs(store_id, operation_type, source_job_id, sale_id, sale_leg_id, return_id, return_leg_id, fiscal_profile_id,
       legal_entity_id, merchant_profile_id, provider_key, merchant_label, terminal_label, payment_type, amount, currency, idempotency_key,
       request_fingerprint, status, execution_gate, attempt_count, last_transition_note, created_at, updated_at)
VALUES(@store, @op, @source, @sale, @saleLeg, @return, @returnLeg, @profile, @entity, @merchant, @key, @merchantLabel, @terminal, @type,
       @amount, 'UAH', @idem, @fingerprint, 'Pending', @gate, 0, 'Prepared locally', @now, @now);",
                ("@store", storeId), ("@op", operation), ("@source", sourceJobId), ("@sale", saleId), ("@saleLeg", saleLegId), ("@return", returnId),
                ("@returnLeg", returnLegId), ("@profile", fiscalProfileId), ("@entity", legalEntityId), ("@merchant", merchantProfileId),
                ("@key", providerKey), ("@merchantLabel", merchantLabel), ("@terminal", terminalLabel), ("@type", paymentType), ("@amount", amount),
                ("@idem", key), ("@fingerprint", fingerprint), ("@gate", gate), ("@now", now));
        }

        /// <summary>
        /// Puts an Error or Declined job back to Pending. The next attempt is made by whatever
        /// executes the queue; this screen never sends.
        /// </summary>
        public void RetrySafe(long acquiringJobId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var job = GetJob(db, tx, acquiringJobId) ?? throw new InvalidOperationException("Acquiring job #" + acquiringJobId + " не знайдено.");
            if (!PrroAcquiringExecutionPolicy.CanManualRetry(job.Status))
                throw new InvalidOperationException("Повтор дозволено лише для Error/Declined; job #" + job.Id + " у стані " + job.Status + ".");
            // Transition updates the job only if its status still equals the one just read. Null
            // is passed as the error, so the previous last_error is cleared.
            Transition(db, tx, job.Id, job.Status, PrroAcquiringJobStatuses.Pending, "Manual retry: returned to Pending", null);
            tx.Commit();
            // The saga is advanced after Commit and outside the transaction, so it reads the new
            // status.
            PrroPaymentFiscalSagaService.AdvanceLinkedSafe(PrroPaymentFiscalSagaJobKinds.Acquiring, job.Id);
        }

        public void CancelSafe(long acquiringJobId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var job = GetJob(db, tx, acquiringJobId) ?? throw new InvalidOperationException("Acquiring job #" + acquiringJobId + " не знайдено.");
            if (!PrroAcquiringExecutionPolicy.CanCancelWithoutProviderCall(job.Status))
                throw new InvalidOperationException("Локальне скасування заборонене для стану " + job.Status + ": результат у банку невідомий або гроші вже рухались.");
            // Cancelled is one of the final states in Transition, so completed_at is stamped here,
            // and last_error is cleared.
            Transition(db, tx, job.Id, job.Status, PrroAcquiringJobStatuses.Cancelled, "Cancelled locally without provider call", null);
            tx.Commit();
            PrroPaymentFiscalSagaService.AdvanceLinkedSafe(PrroPaymentFiscalSagaJobKinds.Acquiring, job.Id);
        }

        /// <summary>
        /// Returns true only when a row matched both the id and the expected from status. Of two
        /// competing transitions on one job, the second updates nothing and returns false. Moving
        /// to Pending clears preparing_at, moving to Done, Cancelled or Declined stamps
        /// completed_at, and last_error is always overwritten.
        /// </summary>
        internal static bool Transition(SqliteConnection db, SqliteTransaction tx, long jobId, string from, string to, string note, string error)
        {
            var now = PrroDb.Now();
            return PrroDb.Execute(db, tx, @"
UPDATE prro_acquiring_jobs SET status=@to, last_transition_note=@note, last_error=@error, updated_at=@now,
       preparing_at=CASE WHEN @to='Pending' THEN NULL ELSE preparing_at END,
       completed_at=CASE WHEN @to IN ('Done','Cancelled','Declined') THEN @now ELSE completed_at END
WHERE id=@id AND status=@from;",
                ("@to", to), ("@note", note), ("@error", error), ("@now", now), ("@id", jobId), ("@from", from)) > 0;
        }

        /// <summary>
        /// After an interrupted run: Preparing never reached the bank and goes back to Pending;
        /// Sending may have reached it and goes to NeedsReview.
        /// </summary>
        internal static PrroAcquiringRecoveryResult RecoverInterrupted(SqliteConnection db, SqliteTransaction tx)
        {
            // Both updates share one timestamp and the caller's transaction. Preparing jobs get
            // preparing_at cleared, as Transition does for Pending. Sending jobs keep
            // send_started_at, and their outcome is left to reconciliation.
            var now = PrroDb.Now();
            return new PrroAcquiringRecoveryResult
            {
                PreparingReturnedToPending = PrroDb.Execute(db, tx, @"
UPDATE prro_acquiring_jobs SET status='Pending', preparing_at=NULL, last_transition_note='Startup recovery: Preparing returned to Pending', updated_at=@now
WHERE status='Preparing';", ("@now", now)),
                SendingMovedToNeedsReview = PrroDb.Execute(db, tx, @"
UPDATE prro_acquiring_jobs SET status='NeedsReview', last_transition_note='Startup recovery: interrupted Sending needs reconciliation', updated_at=@now
WHERE status='Sending';", ("@now", now))
            };
        }
    }

    /// <summary>
    /// Calls to the acquiring provider for jobs whose outcome must be reconciled. A provider that
    /// is not configured leaves the job untouched in NeedsReview.
    /// </summary>
    public sealed class PrroAcquiringExecutionService
    {
        /// <summary>
        /// Providers are resolved by the provider key stored on each job, not by the merchant
        /// profile's current key.
        /// </summary>
        private readonly IPrroAcquiringProviderRegistry _providers;

        public PrroAcquiringExecutionService(IPrroAcquiringProviderRegistry providers)
        {
            _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        }

        /// <summary>
        /// The job is read and the connection closed before the provider call, so no connection or
        /// transaction is held while the provider is awaited. At read time the job must be in
        /// NeedsReview.
        /// </summary>
        public async Task<PrroAcquiringProviderReconcileResult> ReconcileNeedsReviewAsync(long acquiringJobId, CancellationToken cancellationToken = default)
        {
            PrroAcquiringJobRecord job;
            using (var db = PrroSchema.Open())
                job = PrroAcquiringOrchestrationService.GetJob(db, null, acquiringJobId);
            if (job == null) throw new InvalidOperationException("Acquiring job #" + acquiringJobId + " не знайдено.");
            if (!string.Equals(job.Status, PrroAcquiringJobStatuses.NeedsReview, StringComparison.Ordinal))
                throw new InvalidOperationException("Звірка можлива лише для NeedsReview; job #" + job.Id + " у стані " + job.Status + ".");

            // For refunds and reversals, BuildRequest opens a separate connection to read the
            // source job.
            var request = BuildRequest(job);
            var provider = _providers.Resolve(job.ProviderKey);
            PrroAcquiringProviderReconcileResult result;
            // A null provider, or one that reports itself unconfigured, gives a not-configured
            // result without any call. A provider that returns null is treated as StillUnknown.
            // Neither result matches the success or absent cases below, so the job stays in
            // NeedsReview.
            if (provider == null || !provider.IsConfigured(request))
                result = PrroAcquiringProviderReconcileResult.NotConfigured("Acquiring provider «" + job.ProviderKey + "» не налаштовано; job залишено в NeedsReview.");
            else
                result = await provider.ReconcileAsync(request, cancellationToken).ConfigureAwait(false)
                    ?? new PrroAcquiringProviderReconcileResult { ResultKind = PrroAcquiringReconcileResultKinds.StillUnknown, Error = "Provider returned no result." };

            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                // Attempt numbers continue from the highest stored for this job, starting at 1.
                // Example: with attempts 1 and 2 stored, this writes 3. Every reconcile writes a
                // 'Reconciled' attempt row, even a not-configured one, and ResultKind stands in
                // when the provider status is null.
                var attempt = PrroDb.ScalarLong(db, tx, "SELECT COALESCE(MAX(attempt_number),0)+1 FROM prro_acquiring_attempts WHERE job_id=@id;", ("@id", job.Id));
                var now = PrroDb.Now();
                PrroDb.Execute(db, tx, @"
INSERT INTO prro_acquiring_attempts(job_id, attempt_number, idempotency_key, request_fingerprint, delivery_state, provider_operation_id, provider_status, error, created_at, updated_at, response_at)
VALUES(@job, @attempt, @key, @fingerprint, 'Reconciled', @operation, @status, @error, @now, @now, @now);",
                    ("@job", job.Id), ("@attempt", attempt), ("@key", job.IdempotencyKey), ("@fingerprint", job.RequestFingerprint),
                    ("@operation", result.ProviderOperationId), ("@status", result.ProviderStatus ?? result.ResultKind), ("@error", result.Error), ("@now", now));
                switch (result.ResultKind)
                {
                    case PrroAcquiringReconcileResultKinds.FoundSuccess:
                        // The status='NeedsReview' guard means nothing changes if the job moved
                        // during the provider call. COALESCE keeps the earlier operation id,
                        // approval code and receipt reference when the provider returns null ones.
                        PrroDb.Execute(db, tx, @"
UPDATE prro_acquiring_jobs SET status='Done', provider_operation_id=COALESCE(@operation, provider_operation_id), approval_code=COALESCE(@approval, approval_code),
       receipt_reference=COALESCE(@receipt, receipt_reference), provider_status=@status, last_error=NULL,
       last_transition_note='Reconciled: found successful at provider', updated_at=@now, completed_at=@now
WHERE id=@id AND status='NeedsReview';",
                            ("@operation", result.ProviderOperationId), ("@approval", result.ApprovalCode), ("@receipt", result.ReceiptReference),
                            ("@status", result.ProviderStatus), ("@now", now), ("@id", job.Id));
                        break;
                    // A null provider error is replaced with a default message, because Transition
                    // writes last_error exactly as given.
                    case PrroAcquiringReconcileResultKinds.ConfirmedAbsent:
                        // The provider proves the operation never happened: a retry is safe.
                        PrroAcquiringOrchestrationService.Transition(db, tx, job.Id, PrroAcquiringJobStatuses.NeedsReview, PrroAcquiringJobStatuses.Error,
                            "Reconciled: confirmed absent at provider", result.Error ?? "Операцію в банку не знайдено.");
                        break;
                    default:
                        // Every other kind, including not-configured and StillUnknown, only
                        // records the error and a note. The status stays as it was, and this
                        // update has no status guard.
                        PrroDb.Execute(db, tx, "UPDATE prro_acquiring_jobs SET last_error=@error, last_transition_note=@note, updated_at=@now WHERE id=@id;",
                            ("@error", result.Error), ("@note", "Reconcile: " + result.ResultKind + "; job stays NeedsReview"), ("@now", now), ("@id", job.Id));
                        break;
                }
                tx.Commit();
            }
            // Runs after the transaction is closed, whichever branch was taken.
            PrroPaymentFiscalSagaService.AdvanceLinkedSafe(PrroPaymentFiscalSagaJobKinds.Acquiring, job.Id);
            return result;
        }

        /// <summary>
        /// For jobs with a source job, that job is loaded so the provider gets the original
        /// operation id, approval code and receipt reference. When there is no source link or the
        /// source row is missing, these fields are null.
        /// </summary>
        internal static PrroAcquiringProviderRequest BuildRequest(PrroAcquiringJobRecord job)
        {
            PrroAcquiringJobRecord source = null;
            if (job.SourceJobId.HasValue)
            {
                using var db = PrroSchema.Open();
                source = PrroAcquiringOrchestrationService.GetJob(db, null, job.SourceJobId.Value);
            }
            return new PrroAcquiringProviderRequest
            {
                JobId = job.Id,
                OperationType = job.OperationType,
                IdempotencyKey = job.IdempotencyKey,
                RequestFingerprint = job.RequestFingerprint,
                StoreId = job.StoreId,
                FiscalProfileId = job.FiscalProfileId,
                LegalEntityId = job.LegalEntityId,
                MerchantProfileId = job.MerchantProfileId,
                ProviderKey = job.ProviderKey,
                MerchantLabel = job.MerchantLabel,
                TerminalLabel = job.TerminalLabel,
                Amount = job.Amount,
                Currency = job.Currency,
                PaymentType = job.PaymentType,
                SourceProviderOperationId = source?.ProviderOperationId,
                SourceApprovalCode = source?.ApprovalCode,
                SourceReceiptReference = source?.ReceiptReference
            };
        }
    }

    /// <summary>
    /// Startup step: interrupted acquiring work is made safe before anything can send again, and
    /// the sagas that own it are recomputed.
    /// </summary>
    public sealed class PrroAcquiringStartupRecoveryService
    {
        /// <summary>
        /// Recovery commits before anything else runs. The saga refresh runs only if at least one
        /// job moved: 0 Preparing and 2 Sending jobs trigger it, while 0 and 0 do not.
        /// </summary>
        public PrroAcquiringRecoveryResult Recover()
        {
            PrroAcquiringRecoveryResult result;
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                result = PrroAcquiringOrchestrationService.RecoverInterrupted(db, tx);
                tx.Commit();
            }
            if (result.PreparingReturnedToPending + result.SendingMovedToNeedsReview > 0)
                new PrroPaymentFiscalSagaService().RefreshOpenSagas();
            return result;
        }
    }
}
