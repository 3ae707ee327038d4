/*
 * Keeps the local side of a read-only e-Excise link in SQLite: one settings row with singleton_id
 * 1, a cache of remote entities keyed by family and parent operator, a sync journal, and bindings
 * of local records to cached entities. A sync calls BeginSyncRun, then finishes with either
 * FailSyncRun or CommitFoundationSync under the same id, and each of these acts only on a row
 * still marked Running. SaveSelection and SaveBinding accept only ids already in the cache, so a
 * sync must come first. Remote writes stay off: UpdateSettings refuses to turn them on, and
 * AssertRemoteWritesLocked also requires an empty outbox.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Data
{
    /// <summary>
    /// Local state of the read-only e-Excise integration: the settings row (selection, encrypted
    /// token, read acceptance), the cache of read reference data, the sync journal and the
    /// explicit bindings of local companies and stores to XTrace operators and objects. A
    /// foundation sync replaces the cache in one transaction or not at all.
    /// </summary>
    public sealed class EExciseRepository
    {
        /// <summary>
        /// CommitFoundationSync stores this value in read_sandbox_status after a successful read.
        /// GetDiagnostics compares it verbatim.
        /// </summary>
        public const string PassStatus = "EEXCISE_READ_SANDBOX_PASS";
        /// <summary>
        /// Recognised prefixes of directory item ids. An item without one of these prefixes is
        /// filed under EoDictionary.
        /// </summary>
        private static readonly string[] DirectoryFamilies = { "EoDictionary", "AedType", "AedStatus", "ObjectType" };
        /// <summary>
        /// Families cleared per operator before a commit rewrites them. EconomicOperator is absent
        /// because it is replaced globally under an empty parent.
        /// </summary>
        private static readonly string[] OperatorFamilies = { "Object", "Permission", "Counterparty", "OperatorDetails", "EoDictionary", "AedType", "AedStatus", "ObjectType" };
        /// <summary>
        /// Lifts the serializer's default length limit so large payloads can be read and written.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // ---- settings --------------------------------------------------------------------

        public EExciseSettings GetSettings()
        {
            // No transaction: a plain read of the singleton row, with defaults if the row is
            // missing.
            using (SqliteConnection connection = Database.OpenConnection())
                return ReadSettings(connection, null);
        }

        /// <summary>Applies a change to the selection and token fields of the settings row.</summary>
        public void UpdateSettings(Action<EExciseSettings> change)
        {
            // A null callback is rejected before any connection opens.
            if (change == null) throw new ArgumentNullException(nameof(change));
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                // The read, change and write all happen inside one write transaction, so no other
                // writer can slip in between.
                EExciseSettings settings = ReadSettings(connection, tx);
                // The callback may change any field, but only the five selection and token columns
                // below are written. RemoteWritesEnabled is only checked.
                change(settings);
                // If the flag is on after the callback, the method throws before writing. The
                // uncommitted transaction is then disposed, so nothing is stored.
                if (settings.RemoteWritesEnabled)
                    throw new InvalidOperationException("Віддалені записи еАкциз заблоковані.");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
UPDATE eexcise_settings SET selected_economic_operator_xtrace_id=@eo,selected_object_xtrace_id=@object,
 protected_token=@token,protected_token_scope=@tokenScope,protection_scope=@scope,updated_at=@now WHERE singleton_id=1;";
                    command.Parameters.AddWithValue("@eo", NullIfBlank(settings.SelectedEconomicOperatorId));
                    command.Parameters.AddWithValue("@object", NullIfBlank(settings.SelectedObjectId));
                    command.Parameters.AddWithValue("@token", NullIfBlank(settings.ProtectedToken));
                    command.Parameters.AddWithValue("@tokenScope", NullIfBlank(settings.ProtectedTokenScope));
                    command.Parameters.AddWithValue("@scope", NullIfBlank(settings.ProtectionScope));
                    command.Parameters.AddWithValue("@now", Now());
                    // Any count other than 1 means the singleton row does not exist yet.
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Налаштування еАкциз не ініціалізовано.");
                }
                tx.Commit();
            }
        }

        /// <summary>Per-installation salt for token fingerprints.</summary>
        public byte[] GetFingerprintSalt()
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT fingerprint_salt FROM eexcise_settings WHERE singleton_id=1;";
                // The salt is stored as Base64 text. A missing row or a blank value throws, and
                // malformed Base64 makes Convert throw a FormatException.
                string salt = command.ExecuteScalar() as string;
                if (string.IsNullOrWhiteSpace(salt))
                    throw new InvalidOperationException("Налаштування еАкциз не ініціалізовано.");
                return Convert.FromBase64String(salt);
            }
        }

        public void ResetReadAcceptance()
        {
            // After this runs, GetDiagnostics reports Blocked whatever token the caller passes,
            // until the next successful commit.
            Execute("UPDATE eexcise_settings SET read_sandbox_status=@blocked,accepted_token_fingerprint=NULL,updated_at=@now WHERE singleton_id=1;",
                ("@blocked", EExciseSchema.BlockedStatus), ("@now", Now()));
        }

        public void SaveSelection(string economicOperatorId, string objectId)
        {
            // An object without an operator is rejected. An operator without an object is allowed
            // and clears the object.
            if (economicOperatorId == null && objectId != null)
                throw new InvalidOperationException("Спочатку виберіть економічного оператора XTrace.");
            // The operator must be in the cache, matched case-insensitively. Each check opens its
            // own connection outside the later update.
            if (economicOperatorId != null && !GetCachedEconomicOperators().Any(x => string.Equals(x.Id, economicOperatorId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Вибраний ЕО відсутній у локальному кеші. Виконайте синхронізацію.");
            // GetCachedObjects returns only objects whose parent is this operator, so an object of
            // another operator fails here.
            if (objectId != null && !GetCachedObjects(economicOperatorId).Any(x => string.Equals(x.Id, objectId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Вибраний об'єкт не належить вибраному ЕО.");
            Execute("UPDATE eexcise_settings SET selected_economic_operator_xtrace_id=@eo,selected_object_xtrace_id=@object,updated_at=@now WHERE singleton_id=1;",
                ("@eo", NullIfBlank(economicOperatorId)), ("@object", NullIfBlank(objectId)), ("@now", Now()));
        }

        public EExciseDiagnosticsSnapshot GetDiagnostics(bool tokenConfigured, string tokenFingerprint)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            {
                EExciseSettings settings = ReadSettings(connection, null);
                // Acceptance needs four things: the stored pass status, a configured token, a
                // non-blank fingerprint, and an ordinal match with the stored fingerprint. After a
                // token change the fingerprints differ, so Blocked is shown even though the row
                // still says pass.
                bool accepted = settings.ReadSandboxStatus == PassStatus && tokenConfigured
                                && !string.IsNullOrWhiteSpace(tokenFingerprint)
                                && string.Equals(settings.AcceptedTokenFingerprint, tokenFingerprint, StringComparison.Ordinal);
                // The counts are separate queries on the same connection with no shared
                // transaction, so they may reflect slightly different moments.
                return new EExciseDiagnosticsSnapshot
                {
                    Environment = settings.Environment,
                    ContractSha256 = settings.ContractSha256,
                    TokenConfigured = tokenConfigured,
                    TokenFingerprint = tokenFingerprint,
                    LastApiVersion = settings.LastApiVersion,
                    LastSuccessfulReadUtc = settings.LastSuccessfulReadUtc,
                    LastErrorCode = settings.LastErrorCode,
                    ReadSandboxStatus = accepted ? PassStatus : EExciseSchema.BlockedStatus,
                    SelectedEconomicOperatorId = settings.SelectedEconomicOperatorId,
                    SelectedObjectId = settings.SelectedObjectId,
                    CachedOperators = ScalarLong(connection, "SELECT COUNT(*) FROM eexcise_remote_entities WHERE family='EconomicOperator';"),
                    CachedObjects = ScalarLong(connection, "SELECT COUNT(*) FROM eexcise_remote_entities WHERE family='Object';"),
                    CachedDirectories = ScalarLong(connection, "SELECT COUNT(*) FROM eexcise_remote_entities WHERE family IN ('EoDictionary','AedType','AedStatus','ObjectType');"),
                    CachedCounterparties = ScalarLong(connection, "SELECT COUNT(*) FROM eexcise_remote_entities WHERE family='Counterparty';"),
                    PendingWrites = ScalarLong(connection, "SELECT COUNT(*) FROM eexcise_outbox WHERE status='Pending';"),
                    NeedsReviewWrites = ScalarLong(connection, "SELECT COUNT(*) FROM eexcise_outbox WHERE status='NeedsReview';"),
                    RemoteWritesEnabled = settings.RemoteWritesEnabled
                };
            }
        }

        public void AssertRemoteWritesLocked()
        {
            // EExciseContract is checked first. The database is then checked for the stored flag
            // and for any outbox row, whatever its status.
            EExciseContract.DemandRemoteWritesLocked();
            using (SqliteConnection connection = Database.OpenConnection())
            {
                if (ReadSettings(connection, null).RemoteWritesEnabled
                    || ScalarLong(connection, "SELECT COUNT(*) FROM eexcise_outbox;") != 0)
                    throw new InvalidOperationException("XTRACE_REMOTE_WRITES_MUST_STAY_LOCKED");
            }
        }

        // ---- cache -----------------------------------------------------------------------

        public List<EExciseEconomicOperator> GetCachedEconomicOperators()
        {
            // Operators are stored under an empty parent, so the empty string selects all of them.
            return Cached<EExciseEconomicOperator>("EconomicOperator", string.Empty);
        }

        public List<EExciseObject> GetCachedObjects(string economicOperatorId)
        {
            // A blank operator id returns an empty list without touching the database.
            if (string.IsNullOrWhiteSpace(economicOperatorId)) return new List<EExciseObject>();
            return Cached<EExciseObject>("Object", economicOperatorId);
        }

        /// <summary>Filter choices of the AED type or status directory of one operator, "all" first.</summary>
        public List<EExciseDocumentFilterChoice> GetDocumentFilterChoices(string dictionaryName, string economicOperatorId)
        {
            // Only these two directory families can be used for filtering.
            if (dictionaryName != "AedType" && dictionaryName != "AedStatus")
                throw new ArgumentException("Невідомий довідник фільтра АЕД.", nameof(dictionaryName));
            // The first choice has a null Code, meaning no filter. It stays first whatever
            // follows.
            var choices = new List<EExciseDocumentFilterChoice>
            {
                new EExciseDocumentFilterChoice { Code = null, Name = dictionaryName == "AedType" ? "Усі типи" : "Усі статуси" }
            };
            // With no operator there is nothing to list beyond the "all" choice.
            if (string.IsNullOrWhiteSpace(economicOperatorId)) return choices;
            var rows = new List<EExciseDocumentFilterChoice>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT remote_key,name FROM eexcise_remote_entities WHERE family=@family AND parent_remote_id=@eo;";
                command.Parameters.AddWithValue("@family", dictionaryName);
                command.Parameters.AddWithValue("@eo", economicOperatorId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int code;
                        // A key that is not an integer is skipped, because a filter choice needs a
                        // numeric code.
                        if (!int.TryParse(reader.GetString(0), NumberStyles.Integer, CultureInfo.InvariantCulture, out code)) continue;
                        string name = reader.IsDBNull(1) ? null : reader.GetString(1);
                        // A key of 3 named X gives "X (3)". A blank name falls back to the literal
                        // prefix, giving "Код (3)".
                        rows.Add(new EExciseDocumentFilterChoice { Code = code, Name = (string.IsNullOrWhiteSpace(name) ? "Код" : name) + " (" + code + ")" });
                    }
                }
            }
            // Only the cached rows are sorted by code, so the "all" entry keeps position zero.
            choices.AddRange(rows.OrderBy(x => x.Code));
            return choices;
        }

        // ---- foundation sync journal -----------------------------------------------------

        internal string BeginSyncRun(string economicOperatorId)
        {
            // The new id is returned for the later FailSyncRun or CommitFoundationSync call.
            string id = Guid.NewGuid().ToString("D");
            Execute("INSERT INTO eexcise_sync_runs(id,economic_operator_xtrace_id,state,started_at) VALUES(@id,@eo,'Running',@now);",
                ("@id", id), ("@eo", NullIfBlank(economicOperatorId)), ("@now", Now()));
            return id;
        }

        /// <summary>A failed read closes its journal row and withdraws any earlier read acceptance.</summary>
        internal void FailSyncRun(string runId, string errorCode)
        {
            // Both updates commit together, so the journal and the acceptance cannot disagree.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                // Only a Running row is closed, so an already finished run keeps its state. The
                // settings update below still runs and blocks acceptance.
                Execute(connection, tx, "UPDATE eexcise_sync_runs SET state='Failed',finished_at=@now,error_code=@code WHERE id=@id AND state='Running';",
                    ("@now", Now()), ("@code", NullIfBlank(errorCode)), ("@id", runId));
                Execute(connection, tx, "UPDATE eexcise_settings SET read_sandbox_status=@blocked,accepted_token_fingerprint=NULL,last_error_code=@code,updated_at=@now WHERE singleton_id=1;",
                    ("@blocked", EExciseSchema.BlockedStatus), ("@code", NullIfBlank(errorCode)), ("@now", Now()));
                tx.Commit();
            }
        }

        internal void RecordApiVersion(string version)
        {
            Execute("UPDATE eexcise_settings SET last_api_version=@version,updated_at=@now WHERE singleton_id=1;", ("@version", NullIfBlank(version)), ("@now", Now()));
        }

        /// <summary>
        /// Replaces the cached families of a completed read, the selection and the read acceptance
        /// in one transaction; an unknown or finished journal id rolls everything back.
        /// </summary>
        public void CommitFoundationSync(string runId, EExciseSyncSnapshot snapshot, string selectedObjectId, string tokenFingerprint)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // One timestamp serves the whole commit, so finished_at, last_seen_at and the last
            // read time are equal.
            string now = Now();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                // The journal is checked first. Throwing here rolls back the whole transaction,
                // which blocks a second commit or a commit after a failure.
                if (Execute(connection, tx, "UPDATE eexcise_sync_runs SET state='Completed',finished_at=@now WHERE id=@id AND state='Running';", ("@now", now), ("@id", runId)) != 1)
                    throw new InvalidOperationException("XTRACE_SYNC_JOURNAL_INVALID");
                string eo = snapshot.SelectedEconomicOperatorId;
                // The operator list is replaced in full, even when no operator is selected.
                Execute(connection, tx, "DELETE FROM eexcise_remote_entities WHERE family='EconomicOperator';");
                foreach (EExciseEconomicOperator item in snapshot.EconomicOperators)
                    Put(connection, tx, "EconomicOperator", string.Empty, item.Id, item.Id, item.Code, item.Name, item, now);
                // Set when the previously chosen object is among the freshly read objects of the
                // operator.
                bool hasObject = false;
                // With a blank operator only the operator list is refreshed. The per-operator
                // families and the stored selection are left as they were.
                if (!string.IsNullOrWhiteSpace(eo))
                {
                    // Clears every per-operator family first, so entities missing from this
                    // snapshot disappear from the cache.
                    foreach (string family in OperatorFamilies)
                        Execute(connection, tx, "DELETE FROM eexcise_remote_entities WHERE family=@family AND parent_remote_id=@eo;", ("@family", family), ("@eo", eo));
                    foreach (EExciseObject item in snapshot.Objects)
                    {
                        Put(connection, tx, "Object", eo, item.Id, item.Id, item.ObjectCode, item.Address, item, now);
                        hasObject |= string.Equals(item.Id, selectedObjectId, StringComparison.OrdinalIgnoreCase);
                    }
                    // Each distinct permission string serves as key, id, code, name and payload at
                    // once.
                    foreach (string permission in snapshot.Permissions.Distinct(StringComparer.Ordinal))
                        Put(connection, tx, "Permission", eo, permission, permission, permission, permission, permission, now);
                    foreach (EExciseCounterparty item in snapshot.Counterparties)
                        Put(connection, tx, "Counterparty", eo, item.Id, item.Id, null, item.Name, item, now);
                    // Operator details are keyed by the operator id itself. Their remote id falls
                    // back to that id when the details carry none.
                    if (snapshot.OperatorDetails != null)
                        Put(connection, tx, "OperatorDetails", eo, eo, snapshot.OperatorDetails.Id ?? eo, snapshot.OperatorDetails.Code, snapshot.OperatorDetails.Name, snapshot.OperatorDetails, now);
                    foreach (EExciseDirectoryItem item in snapshot.DirectoryItems)
                    {
                        // For "AedType:5" the family is AedType and the key is 5. For "Foo:7" the
                        // family is EoDictionary and the key is 7. For "12" the family is
                        // EoDictionary and the key is 12. ":3" has its colon at position 0, so its
                        // whole id is the key. A null id leaves an empty key, and Put then throws,
                        // rolling back the whole sync.
                        string id = item.Id ?? string.Empty;
                        int colon = id.IndexOf(':');
                        string family = colon > 0 && DirectoryFamilies.Contains(id.Substring(0, colon)) ? id.Substring(0, colon) : "EoDictionary";
                        string key = colon > 0 ? id.Substring(colon + 1) : id;
                        Put(connection, tx, family, eo, key, id, item.Code, item.Name, item, now);
                    }
                }
                // Acceptance is stored only when both an operator and a token fingerprint are
                // present; otherwise the status becomes Blocked.
                bool accepted = !string.IsNullOrWhiteSpace(eo) && !string.IsNullOrWhiteSpace(tokenFingerprint);
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // A blank version keeps the stored one. With no operator both selections stay
                    // unchanged. Otherwise the object is kept only if it was found among the new
                    // objects, and becomes NULL if not.
                    command.CommandText = @"
UPDATE eexcise_settings SET last_api_version=COALESCE(@version,last_api_version),last_successful_read_at=@now,last_error_code=NULL,
 selected_economic_operator_xtrace_id=COALESCE(@eo,selected_economic_operator_xtrace_id),
 selected_object_xtrace_id=CASE WHEN @eo IS NULL THEN selected_object_xtrace_id ELSE @object END,
 read_sandbox_status=@status,accepted_token_fingerprint=@fingerprint,updated_at=@now WHERE singleton_id=1;";
                    command.Parameters.AddWithValue("@version", NullIfBlank(snapshot.ApiVersion));
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@eo", NullIfBlank(eo));
                    command.Parameters.AddWithValue("@object", hasObject ? (object)selectedObjectId : DBNull.Value);
                    command.Parameters.AddWithValue("@status", accepted ? PassStatus : EExciseSchema.BlockedStatus);
                    command.Parameters.AddWithValue("@fingerprint", accepted ? (object)tokenFingerprint : DBNull.Value);
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Налаштування еАкциз не ініціалізовано.");
                }
                tx.Commit();
            }
        }

        // ---- bindings --------------------------------------------------------------------

        public List<EExciseLocalBindingOption> GetLocalBindingOptions()
        {
            var options = new List<EExciseLocalBindingOption>();
            using (SqliteConnection connection = Database.OpenConnection())
            {
                // Companies and legal entities map to operators, stores and warehouses to objects.
                // The list follows that order, each group sorted by id.
                ReadOptions(connection, options, "SELECT id,name FROM companies ORDER BY id;", "Company", "Компанія: ", "EconomicOperator");
                ReadOptions(connection, options, "SELECT id,name FROM legal_entities WHERE is_active=1 ORDER BY id;", "LegalEntity", "Юрособа/ФОП: ", "EconomicOperator");
                ReadOptions(connection, options, "SELECT id,name FROM stores ORDER BY id;", "Store", "Магазин: ", "Object");
                ReadOptions(connection, options, "SELECT id,name FROM warehouses WHERE is_active=1 ORDER BY id;", "Warehouse", "Склад: ", "Object");
            }
            return options;
        }

        /// <summary>Binds a local company/store to an XTrace operator/object that is in the cache.</summary>
        public void SaveBinding(EExciseLocalBindingOption option, string xtraceId, long userId)
        {
            if (option == null) throw new InvalidOperationException("Виберіть локальний запис OutPOSt для відповідності.");
            if (string.IsNullOrWhiteSpace(xtraceId)) throw new InvalidOperationException("Виберіть запис XTrace для відповідності.");
            // Any other remote type is rejected before a connection opens.
            string family = option.RemoteEntityType == "EconomicOperator" ? "EconomicOperator"
                : option.RemoteEntityType == "Object" ? "Object"
                : throw new InvalidOperationException("Невідомий тип відповідності XTrace.");
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                string remoteName;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Builds a label from code and name, adding the separator only when both are
                    // present, so code A1 with no name gives A1. LIMIT 1 picks one row when the
                    // same remote id appears under several parents.
                    command.CommandText = "SELECT COALESCE(code,'') || CASE WHEN code IS NULL OR name IS NULL THEN '' ELSE ' · ' END || COALESCE(name,'') FROM eexcise_remote_entities WHERE family=@family AND remote_id=@id LIMIT 1;";
                    command.Parameters.AddWithValue("@family", family);
                    command.Parameters.AddWithValue("@id", xtraceId);
                    remoteName = command.ExecuteScalar() as string;
                }
                // Only a missing row gives null. A cached row with neither code nor name gives an
                // empty string and still passes.
                if (remoteName == null)
                    throw new InvalidOperationException("Запис XTrace відсутній у локальному кеші. Виконайте синхронізацію.");
                // The upsert is keyed by binding_type and local_id, so each local record holds at
                // most one binding, and rebinding it overwrites the previous target.
                Execute(connection, tx, @"
INSERT INTO eexcise_bindings(binding_type,local_id,local_display_name,remote_entity_type,xtrace_id,remote_display_name,updated_by,updated_at)
VALUES(@type,@local,@localName,@remoteType,@xtrace,@remoteName,@user,@now)
ON CONFLICT(binding_type,local_id) DO UPDATE SET local_display_name=excluded.local_display_name,remote_entity_type=excluded.remote_entity_type,
 xtrace_id=excluded.xtrace_id,remote_display_name=excluded.remote_display_name,updated_by=excluded.updated_by,updated_at=excluded.updated_at;",
                    ("@type", option.BindingType), ("@local", option.LocalId), ("@localName", NullIfBlank(option.DisplayName)), ("@remoteType", option.RemoteEntityType),
                    ("@xtrace", xtraceId), ("@remoteName", remoteName), ("@user", userId > 0 ? (object)userId : DBNull.Value), ("@now", Now()));
                // The audit entry shares the transaction, so the binding and its audit entry are
                // stored together or not at all.
                MiniT400Repository.Audit(connection, tx, userId, "EEXCISE_BINDING_SAVED", option.BindingType, option.LocalId, option.RemoteEntityType + "=" + xtraceId);
                tx.Commit();
            }
        }

        public List<EExciseEntityBinding> GetBindings()
        {
            var bindings = new List<EExciseEntityBinding>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT binding_type,local_id,local_display_name,remote_entity_type,xtrace_id,remote_display_name,updated_at FROM eexcise_bindings ORDER BY binding_type,local_id;";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        bindings.Add(new EExciseEntityBinding
                        {
                            BindingType = reader.GetString(0),
                            LocalId = reader.GetInt64(1),
                            LocalDisplayName = reader.IsDBNull(2) ? null : reader.GetString(2),
                            RemoteEntityType = reader.GetString(3),
                            XTraceId = reader.GetString(4),
                            RemoteDisplayName = reader.IsDBNull(5) ? null : reader.GetString(5),
                            UpdatedAtUtc = ParseUtc(reader.GetString(6)) ?? DateTime.MinValue
                        });
                    }
                }
            }
            return bindings;
        }

        // ---- internals -------------------------------------------------------------------

        private static EExciseSettings ReadSettings(SqliteConnection connection, SqliteTransaction tx)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT environment,selected_economic_operator_xtrace_id,selected_object_xtrace_id,contract_sha256,last_api_version,last_successful_read_at,
 last_error_code,read_sandbox_status,accepted_token_fingerprint,remote_writes_enabled,protected_token,protected_token_scope,protection_scope
FROM eexcise_settings WHERE singleton_id=1;";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // A missing row gives defaults: the contract hash and Blocked status. Reads
                    // therefore work before initialisation, while the updates throw.
                    if (!reader.Read())
                        return new EExciseSettings { ContractSha256 = EExciseContract.ContractSha256, ReadSandboxStatus = EExciseSchema.BlockedStatus };
                    // Maps SQL NULL to a C# null for each text column.
                    Func<int, string> text = i => reader.IsDBNull(i) ? null : reader.GetString(i);
                    return new EExciseSettings
                    {
                        Environment = text(0),
                        SelectedEconomicOperatorId = text(1),
                        SelectedObjectId = text(2),
                        ContractSha256 = text(3),
                        LastApiVersion = text(4),
                        LastSuccessfulReadUtc = ParseUtc(text(5)),
                        LastErrorCode = text(6),
                        ReadSandboxStatus = text(7),
                        AcceptedTokenFingerprint = text(8),
                        RemoteWritesEnabled = !reader.IsDBNull(9) && reader.GetInt64(9) != 0,
                        ProtectedToken = text(10),
                        ProtectedTokenScope = text(11),
                        ProtectionScope = text(12)
                    };
                }
            }
        }

        private List<T> Cached<T>(string family, string parent)
        {
            var items = new List<T>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Every payload is deserialized into T, ordered by code, then name, then key.
                command.CommandText = "SELECT payload_json FROM eexcise_remote_entities WHERE family=@family AND parent_remote_id=@parent ORDER BY code,name,remote_key;";
                command.Parameters.AddWithValue("@family", family);
                command.Parameters.AddWithValue("@parent", parent ?? string.Empty);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) items.Add(_json.Deserialize<T>(reader.GetString(0)));
            }
            return items;
        }

        private void Put(SqliteConnection connection, SqliteTransaction tx, string family, string parent, string key, string remoteId, string code, string name, object payload, string now)
        {
            // A blank key throws inside the caller's transaction and so cancels the whole sync.
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("XTRACE_RESPONSE_INVALID");
            // The stored hash is computed over the exact JSON text being written.
            string json = _json.Serialize(payload);
            Execute(connection, tx, @"
INSERT OR REPLACE INTO eexcise_remote_entities(family,parent_remote_id,remote_key,remote_id,code,name,payload_json,source_sha256,last_seen_at)
VALUES(@family,@parent,@key,@id,@code,@name,@payload,@sha,@now);",
                ("@family", family), ("@parent", parent ?? string.Empty), ("@key", key), ("@id", remoteId ?? key), ("@code", NullIfBlank(code)), ("@name", NullIfBlank(name)),
                ("@payload", json), ("@sha", EExciseContract.Sha256Hex(json)), ("@now", now));
        }

        private static void ReadOptions(SqliteConnection connection, List<EExciseLocalBindingOption> options, string sql, string type, string prefix, string remoteType)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                try
                {
                    using (SqliteDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                            options.Add(new EExciseLocalBindingOption { BindingType = type, LocalId = reader.GetInt64(0), DisplayName = prefix + reader.GetString(1), RemoteEntityType = remoteType });
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
                {
                    // A table of a module that this database does not have offers no options.
                }
            }
        }

        private static void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (SqliteConnection connection = Database.OpenConnection())
                Execute(connection, null, sql, parameters);
        }

        /// <summary>
        /// Returns the affected row count, which CommitFoundationSync uses to check the journal.
        /// Null values are sent as DBNull.
        /// </summary>
        private static int Execute(SqliteConnection connection, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                foreach ((string Name, object Value) parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                return command.ExecuteNonQuery();
            }
        }

        private static string Now()
        {
            // UTC in round-trip format, the form the ParseUtc calls read back.
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
