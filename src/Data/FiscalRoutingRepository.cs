/*
 * Keeps the fiscal routing data of a store in SQLite and turns sales and returns into fiscal legs,
 * one per fiscal profile. Each public method opens its own connection, and writes also open a
 * write transaction; the internal static overloads take a caller's connection and transaction so
 * several steps can run in one transaction. A sale goes through PlanSale, which loads a
 * RoutingContext once, resolves every line with Resolve, and groups and pays the legs in BuildPlan
 * and AllocatePayments; CreateSaleLegs then stores a valid plan with snapshots of each profile's
 * identity. A return goes through PlanReturn, which reads those stored legs back instead of the
 * current rules, and CreateReturnLegs stores the result. Switching off a taxpayer or a register,
 * or changing a register's identity, is refused while fiscal jobs in Pending, Preparing, Sending,
 * Error or NeedsReview still point at it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// Storage and rules of fiscal routing: legal entities, fiscal profiles, product and category
    /// rules, and the plan that splits one sale into one fiscal leg per profile. Routing priority
    /// is product rule, then the nearest category rule up the category tree, then the store's
    /// default profile. A rule that points at a disabled profile is an error, never a silent
    /// fallback to another taxpayer.
    /// </summary>
    public sealed class FiscalRoutingRepository
    {
        /// <summary>
        /// Opens a short-lived connection and returns the store that owns the cash register, using
        /// the transaction-aware overload with no transaction.
        /// </summary>
        public long GetStoreIdForCashRegister(long cashRegisterId)
        {
            using var db = Database.OpenConnection();
            return GetStoreIdForCashRegister(db, null, cashRegisterId);
        }

        /// <summary>
        /// Overload for callers that are already inside a transaction, so the lookup sees their
        /// uncommitted rows.
        /// </summary>
        internal static long GetStoreIdForCashRegister(SqliteConnection db, SqliteTransaction tx, long cashRegisterId)
        {
            return PrroDb.ScalarLong(db, tx, "SELECT store_id FROM cash_registers WHERE id=@id;", ("@id", cashRegisterId));
        }

        /// <summary>
        /// The only store id when exactly one store exists; null for none or several.
        /// </summary>
        public long? TryResolveSingleStoreId()
        {
            // Reading at most two ids is enough to tell one store from several without scanning
            // the whole table. For stores 3, 7 and 9 the list holds [3, 7], and the method returns
            // null.
            using var db = Database.OpenConnection();
            var ids = new List<long>();
            using (var cmd = PrroDb.Command(db, null, "SELECT id FROM stores ORDER BY id LIMIT 2;"))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) ids.Add(r.GetInt64(0));
            return ids.Count == 1 ? ids[0] : (long?)null;
        }

        // ---------------------------------------------------------------- legal entities

        public List<LegalEntityRecord> GetLegalEntities(long storeId)
        {
            using var db = Database.OpenConnection();
            return GetLegalEntities(db, null, storeId);
        }

        /// <summary>
        /// Rows are ordered active first, then by name ignoring case, with id as the tie-breaker so
        /// the order stays stable between calls.
        /// </summary>
        internal static List<LegalEntityRecord> GetLegalEntities(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var result = new List<LegalEntityRecord>();
            using var cmd = PrroDb.Command(db, tx, @"
SELECT id, store_id, name, entity_type, tax_id, is_active, created_at, updated_at
FROM legal_entities WHERE store_id=@store ORDER BY is_active DESC, name COLLATE NOCASE, id;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                result.Add(new LegalEntityRecord
                {
                    Id = r.GetInt64(0),
                    StoreId = r.GetInt64(1),
                    Name = PrroDb.Str(r, 2),
                    EntityType = PrroDb.Str(r, 3),
                    TaxId = PrroDb.Str(r, 4),
                    IsActive = PrroDb.Bool(r, 5),
                    CreatedAt = PrroDb.DateOf(r, 6),
                    UpdatedAt = PrroDb.DateOf(r, 7)
                });
            }
            return result;
        }

        /// <summary>
        /// Input is validated before a connection is opened, so bad input never starts a write
        /// transaction. A new entity always starts active, with both timestamps set to the same
        /// value.
        /// </summary>
        public long CreateLegalEntity(long storeId, string name, string entityType, string taxId)
        {
            var clean = ValidateLegalEntity(name, entityType, taxId);
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            // The store is checked inside the same transaction as the insert, so the store cannot
            // disappear between the check and the write.
            RequireStore(db, tx, storeId);
            var now = PrroDb.Now();
            var id = PrroDb.Insert(db, tx, @"
INSERT INTO legal_entities(store_id, name, entity_type, tax_id, is_active, created_at, updated_at)
VALUES(@store, @name, @type, @tax, 1, @now, @now);",
                ("@store", storeId), ("@name", clean.Name), ("@type", clean.Type), ("@tax", clean.TaxId), ("@now", now));
            // Commit happens only after the insert succeeds. Any exception leaves the transaction
            // uncommitted when it is disposed.
            tx.Commit();
            return id;
        }

        /// <summary>
        /// Uses the same validation as creation. The WHERE clause also matches store_id, so an
        /// entity that belongs to another store is reported as not found and nothing is committed.
        /// </summary>
        public void UpdateLegalEntity(long storeId, long legalEntityId, string name, string entityType, string taxId)
        {
            var clean = ValidateLegalEntity(name, entityType, taxId);
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            var changed = PrroDb.Execute(db, tx, @"
UPDATE legal_entities SET name=@name, entity_type=@type, tax_id=@tax, updated_at=@now
WHERE id=@id AND store_id=@store;",
                ("@name", clean.Name), ("@type", clean.Type), ("@tax", clean.TaxId), ("@now", PrroDb.Now()), ("@id", legalEntityId), ("@store", storeId));
            if (changed == 0) throw new InvalidOperationException("Суб'єкт господарювання не знайдено в цьому магазині.");
            tx.Commit();
        }

        /// <summary>
        /// Only switching off is guarded. Switching an entity back on is never blocked by its jobs.
        /// </summary>
        public void SetLegalEntityActive(long storeId, long legalEntityId, bool isActive)
        {
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            if (!isActive)
            {
                // A taxpayer with fiscal work still in flight cannot be switched off: its
                // receipts would have nowhere to go.
                var open = PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_fiscal_jobs
WHERE legal_entity_id=@id AND status IN ('Pending','Preparing','Sending','Error','NeedsReview');", ("@id", legalEntityId));
                if (open > 0)
                    throw new InvalidOperationException("Суб'єкт має незавершені фіскальні документи (" + open + "). Спочатку завершіть або звірте їх.");
            }
            var changed = PrroDb.Execute(db, tx, "UPDATE legal_entities SET is_active=@active, updated_at=@now WHERE id=@id AND store_id=@store;",
                ("@active", isActive), ("@now", PrroDb.Now()), ("@id", legalEntityId), ("@store", storeId));
            if (changed == 0) throw new InvalidOperationException("Суб'єкт господарювання не знайдено в цьому магазині.");
            tx.Commit();
        }

        /// <summary>
        /// Normalises and checks a name, type and tax id, and returns the values to store. A blank
        /// name throws.
        /// </summary>
        private static (string Name, string Type, string TaxId) ValidateLegalEntity(string name, string entityType, string taxId)
        {
            var cleanName = (name ?? string.Empty).Trim();
            if (cleanName.Length == 0) throw new InvalidOperationException("Вкажіть назву ФОП або юридичної особи.");
            // Type matching ignores case and surrounding spaces. The stored value is always one of
            // the two constants, and a null or blank type becomes Fop. For example, " fop "
            // becomes Fop, while "LLC" throws.
            var type = string.Equals((entityType ?? string.Empty).Trim(), LegalEntityTypes.LegalEntity, StringComparison.OrdinalIgnoreCase)
                ? LegalEntityTypes.LegalEntity
                : string.IsNullOrWhiteSpace(entityType) || string.Equals(entityType.Trim(), LegalEntityTypes.Fop, StringComparison.OrdinalIgnoreCase)
                    ? LegalEntityTypes.Fop
                    : throw new InvalidOperationException("Невідомий тип суб'єкта: " + entityType + ".");
            // The tax id is optional. Blank input is stored as null, so the length rule applies
            // only when a value is given.
            var tax = (taxId ?? string.Empty).Trim();
            if (tax.Length > 0)
            {
                // FOP: 10-digit individual tax number (РНОКПП); legal entity: 8-digit ЄДРПОУ.
                var expected = type == LegalEntityTypes.Fop ? 10 : 8;
                // For a legal entity, "1234567" fails because it has seven characters, and
                // "12345678" passes.
                if (tax.Length != expected || !tax.All(char.IsDigit))
                    throw new InvalidOperationException(type == LegalEntityTypes.Fop
                        ? "РНОКПП ФОП має містити 10 цифр."
                        : "Код ЄДРПОУ юридичної особи має містити 8 цифр.");
            }
            return (cleanName, type, tax.Length == 0 ? null : tax);
        }

        // ---------------------------------------------------------------- profiles

        public List<FiscalProfile> GetProfiles(long storeId)
        {
            using var db = Database.OpenConnection();
            return GetProfiles(db, null, storeId);
        }

        /// <summary>
        /// The LEFT JOIN keeps a profile even when its entity row is missing. In that case the name
        /// comes back as an empty string and the active flag as 0, so such a profile reads as
        /// having an inactive entity. The default profile is listed first.
        /// </summary>
        internal static List<FiscalProfile> GetProfiles(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var result = new List<FiscalProfile>();
            using var cmd = PrroDb.Command(db, tx, @"
SELECT p.id, p.store_id, p.legal_entity_id, COALESCE(e.name,''), p.name, p.provider_type, p.provider_config_key,
       p.fiscal_number, p.is_enabled, COALESCE(e.is_active,0), p.is_default, p.created_at, p.updated_at
FROM fiscal_profiles p
LEFT JOIN legal_entities e ON e.id=p.legal_entity_id
WHERE p.store_id=@store
ORDER BY p.is_default DESC, p.name COLLATE NOCASE, p.id;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(ReadProfile(r));
            return result;
        }

        /// <summary>
        /// Same column list as GetProfiles, filtered by id only. It returns null when no row
        /// matches, and callers that care about the store check it themselves, as RequireProfile
        /// does.
        /// </summary>
        internal static FiscalProfile GetProfile(SqliteConnection db, SqliteTransaction tx, long profileId)
        {
            using var cmd = PrroDb.Command(db, tx, @"
SELECT p.id, p.store_id, p.legal_entity_id, COALESCE(e.name,''), p.name, p.provider_type, p.provider_config_key,
       p.fiscal_number, p.is_enabled, COALESCE(e.is_active,0), p.is_default, p.created_at, p.updated_at
FROM fiscal_profiles p
LEFT JOIN legal_entities e ON e.id=p.legal_entity_id
WHERE p.id=@id;", ("@id", profileId));
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadProfile(r) : null;
        }

        /// <summary>
        /// Reads columns by position, so the index of every field must stay in step with the SELECT
        /// lists of both GetProfiles and GetProfile.
        /// </summary>
        private static FiscalProfile ReadProfile(SqliteDataReader r)
        {
            return new FiscalProfile
            {
                Id = r.GetInt64(0),
                StoreId = r.GetInt64(1),
                LegalEntityId = r.GetInt64(2),
                LegalEntityName = PrroDb.Str(r, 3),
                Name = PrroDb.Str(r, 4),
                ProviderType = PrroDb.Str(r, 5),
                ProviderConfigKey = PrroDb.Str(r, 6),
                FiscalNumber = PrroDb.Str(r, 7),
                IsEnabled = PrroDb.Bool(r, 8),
                LegalEntityIsActive = PrroDb.Bool(r, 9),
                IsDefault = PrroDb.Bool(r, 10),
                CreatedAt = PrroDb.DateOf(r, 11),
                UpdatedAt = PrroDb.DateOf(r, 12)
            };
        }

        /// <summary>
        /// Creates a profile of the built-in OutPostPrro provider, always enabled. The name and
        /// number are checked first. Inside the transaction, the entity must be active in this
        /// store and the number must be unused by any profile in any store, because the uniqueness
        /// query has no store filter.
        /// </summary>
        public long CreateNativeProfile(long storeId, long legalEntityId, string name, string fiscalNumber, string providerConfigKey, bool isDefault)
        {
            var cleanName = RequireName(name);
            var number = NormalizeFiscalNumber(fiscalNumber);
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            RequireActiveEntity(db, tx, storeId, legalEntityId);
            RequireUniqueFiscalNumber(db, tx, number, null);
            var now = PrroDb.Now();
            // The existing defaults of the store are cleared before the insert, in the same
            // transaction, so the new row ends up as the store's only default.
            if (isDefault)
                PrroDb.Execute(db, tx, "UPDATE fiscal_profiles SET is_default=0, updated_at=@now WHERE store_id=@store AND is_default=1;", ("@now", now), ("@store", storeId));
            var id = PrroDb.Insert(db, tx, @"
INSERT INTO fiscal_profiles(store_id, legal_entity_id, name, provider_type, provider_config_key, fiscal_number, is_enabled, is_default, created_at, updated_at)
VALUES(@store, @entity, @name, @provider, @config, @number, 1, @default, @now, @now);",
                ("@store", storeId), ("@entity", legalEntityId), ("@name", cleanName), ("@provider", FiscalProviderTypes.OutPostPrro),
                ("@config", PrroDb.Text(providerConfigKey)), ("@number", number), ("@default", isDefault), ("@now", now));
            tx.Commit();
            return id;
        }

        /// <summary>
        /// Edits only OutPostPrro profiles. Name and config key can always change, while the
        /// enabled and default flags are left untouched.
        /// </summary>
        public void UpdateNativeProfile(long storeId, long profileId, long legalEntityId, string name, string fiscalNumber, string providerConfigKey)
        {
            var cleanName = RequireName(name);
            var number = NormalizeFiscalNumber(fiscalNumber);
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            // RequireProfile also confirms the profile belongs to storeId, which is why the later
            // UPDATE can rely on the same store filter.
            var profile = RequireProfile(db, tx, storeId, profileId);
            if (!string.Equals(profile.ProviderType, FiscalProviderTypes.OutPostPrro, StringComparison.Ordinal))
                throw new InvalidOperationException("Цей профіль належить іншому фіскальному провайдеру і не редагується тут.");
            // The profile's own id is excluded, so saving it unchanged does not collide with its
            // own number.
            RequireUniqueFiscalNumber(db, tx, number, profileId);
            // Null and empty are compared as equal, so a stored null number and a blank new value
            // count as no change. Example: the stored entity is 4 and the new one is 4, the stored
            // number is "123" and the new one is "124", so this is an identity change and the
            // open-jobs check runs.
            var identityChanges = profile.LegalEntityId != legalEntityId || !string.Equals(profile.FiscalNumber ?? string.Empty, number ?? string.Empty, StringComparison.Ordinal);
            if (identityChanges)
            {
                // Only a new entity has to be active and in this store. Keeping an entity that has
                // since been deactivated does not block the edit.
                if (profile.LegalEntityId != legalEntityId) RequireActiveEntity(db, tx, storeId, legalEntityId);
                // Taxpayer or fiscal number of a register cannot change under documents that are
                // still waiting: they were planned for the old identity.
                var open = PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_fiscal_jobs
WHERE fiscal_profile_id=@id AND status IN ('Pending','Preparing','Sending','Error','NeedsReview');", ("@id", profileId));
                if (open > 0)
                    throw new InvalidOperationException("ПРРО має незавершені фіскальні документи (" + open + "); суб'єкт і фіскальний номер змінювати не можна.");
            }
            PrroDb.Execute(db, tx, @"
UPDATE fiscal_profiles SET legal_entity_id=@entity, name=@name, fiscal_number=@number, provider_config_key=@config, updated_at=@now
WHERE id=@id AND store_id=@store;",
                ("@entity", legalEntityId), ("@name", cleanName), ("@number", number), ("@config", PrroDb.Text(providerConfigKey)),
                ("@now", PrroDb.Now()), ("@id", profileId), ("@store", storeId));
            tx.Commit();
        }

        /// <summary>
        /// Makes one profile the store's default. It must pass IsOperational first, so a disabled
        /// profile or one whose entity is inactive cannot become the fallback that Resolve uses.
        /// </summary>
        public void SetDefaultProfile(long storeId, long profileId)
        {
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            var profile = RequireProfile(db, tx, storeId, profileId);
            if (!profile.IsOperational)
                throw new InvalidOperationException("ПРРО за замовчуванням має бути увімкненим і належати активному суб'єкту.");
            var now = PrroDb.Now();
            // The other defaults are cleared first and this one is set second, both with the same
            // timestamp. The second statement filters by id only because RequireProfile has
            // already tied the profile to this store.
            PrroDb.Execute(db, tx, "UPDATE fiscal_profiles SET is_default=0, updated_at=@now WHERE store_id=@store AND is_default=1 AND id<>@id;",
                ("@now", now), ("@store", storeId), ("@id", profileId));
            PrroDb.Execute(db, tx, "UPDATE fiscal_profiles SET is_default=1, updated_at=@now WHERE id=@id;", ("@now", now), ("@id", profileId));
            tx.Commit();
        }

        /// <summary>
        /// Enabling is never blocked. Disabling does not touch rules or the default flag, so
        /// products routed to this profile then fail in Resolve with a disabled-register error
        /// instead of moving to another profile.
        /// </summary>
        public void SetProfileEnabled(long storeId, long profileId, bool isEnabled)
        {
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            // The result is discarded; the call is made only for its not-found check against this
            // store.
            RequireProfile(db, tx, storeId, profileId);
            if (!isEnabled)
            {
                var open = PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_fiscal_jobs
WHERE fiscal_profile_id=@id AND status IN ('Pending','Preparing','Sending','Error','NeedsReview');", ("@id", profileId));
                if (open > 0)
                    throw new InvalidOperationException("ПРРО має незавершені фіскальні документи (" + open + "). Вимкнення заблоковано до їх завершення.");
            }
            PrroDb.Execute(db, tx, "UPDATE fiscal_profiles SET is_enabled=@enabled, updated_at=@now WHERE id=@id;",
                ("@enabled", isEnabled), ("@now", PrroDb.Now()), ("@id", profileId));
            tx.Commit();
        }

        /// <summary>
        /// Trims the name and rejects a blank one; shared by profile creation and update.
        /// </summary>
        private static string RequireName(string name)
        {
            var clean = (name ?? string.Empty).Trim();
            if (clean.Length == 0) throw new InvalidOperationException("Вкажіть назву ПРРО.");
            return clean;
        }

        /// <summary>
        /// The fiscal number (ФН ПРРО) is the register number assigned by the tax service: digits
        /// only. An empty value is allowed while the register is being set up; such a profile is
        /// never execution-ready.
        /// </summary>
        internal static string NormalizeFiscalNumber(string fiscalNumber)
        {
            // Surrounding spaces are trimmed before the check. For example, " 4000123456 " becomes
            // "4000123456", and "40-001" throws because of the dash.
            var clean = (fiscalNumber ?? string.Empty).Trim();
            if (clean.Length == 0) return null;
            if (!clean.All(char.IsDigit) || clean.Length > 20)
                throw new InvalidOperationException("Фіскальний номер ПРРО має містити лише цифри (до 20).");
            return clean;
        }

        /// <summary>
        /// Numbers are compared across all stores. A null number returns early, so any number of
        /// profiles may still have no number.
        /// </summary>
        private static void RequireUniqueFiscalNumber(SqliteConnection db, SqliteTransaction tx, string number, long? exceptProfileId)
        {
            if (number == null) return;
            // With no profile to skip, 0 is bound as the id to exclude.
            var other = PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM fiscal_profiles WHERE fiscal_number=@number AND id<>@id;",
                ("@number", number), ("@id", exceptProfileId ?? 0L));
            if (other > 0) throw new InvalidOperationException("Фіскальний номер " + number + " уже використовується іншим ПРРО.");
        }

        private static void RequireStore(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM stores WHERE id=@id;", ("@id", storeId)) == 0)
                throw new InvalidOperationException("Магазин #" + storeId + " не знайдено.");
        }

        /// <summary>
        /// Scalar comes back null when no row matches, which separates the not-found message from
        /// the inactive one. The entity must belong to the given store.
        /// </summary>
        internal static void RequireActiveEntity(SqliteConnection db, SqliteTransaction tx, long storeId, long legalEntityId)
        {
            var active = PrroDb.Scalar(db, tx, "SELECT is_active FROM legal_entities WHERE id=@id AND store_id=@store;", ("@id", legalEntityId), ("@store", storeId));
            if (active == null) throw new InvalidOperationException("Суб'єкт господарювання не знайдено в цьому магазині.");
            if (Convert.ToInt64(active) == 0) throw new InvalidOperationException("Суб'єкт господарювання неактивний.");
        }

        /// <summary>
        /// A profile of another store gets the same message as a missing one, so callers cannot act
        /// on another store's register.
        /// </summary>
        internal static FiscalProfile RequireProfile(SqliteConnection db, SqliteTransaction tx, long storeId, long profileId)
        {
            var profile = GetProfile(db, tx, profileId);
            if (profile == null || profile.StoreId != storeId) throw new InvalidOperationException("ПРРО #" + profileId + " не знайдено в цьому магазині.");
            return profile;
        }

        // ---------------------------------------------------------------- rules

        public List<FiscalRoutingRule> GetRules(long storeId)
        {
            using var db = Database.OpenConnection();
            return GetRules(db, null, storeId);
        }

        /// <summary>
        /// Inactive rules are returned too, ordered by id. Resolve filters on IsActive and takes
        /// the first match in this order.
        /// </summary>
        internal static List<FiscalRoutingRule> GetRules(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var result = new List<FiscalRoutingRule>();
            using var cmd = PrroDb.Command(db, tx, @"
SELECT id, store_id, scope_type, product_id, category_id, fiscal_profile_id, is_active, created_at, updated_at
FROM fiscal_routing_rules WHERE store_id=@store ORDER BY id;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                result.Add(new FiscalRoutingRule
                {
                    Id = r.GetInt64(0),
                    StoreId = r.GetInt64(1),
                    ScopeType = PrroDb.Str(r, 2),
                    ProductId = PrroDb.NLong(r, 3),
                    CategoryId = PrroDb.NLong(r, 4),
                    FiscalProfileId = r.GetInt64(5),
                    IsActive = PrroDb.Bool(r, 6),
                    CreatedAt = PrroDb.DateOf(r, 7),
                    UpdatedAt = PrroDb.DateOf(r, 8)
                });
            }
            return result;
        }

        /// <summary>
        /// Creates or re-targets the one rule of a product or category. The unique indexes allow
        /// one row per target, so an existing (even disabled) rule is updated and reactivated.
        /// </summary>
        public long AssignRule(long storeId, string scopeType, long targetId, long profileId)
        {
            // The scope is normalised before anything else, so an unknown scope throws before a
            // connection is opened.
            var scope = NormalizeScope(scopeType);
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            // The profile must be usable when the rule is assigned. If it is disabled later,
            // Resolve still reports that as an error on each sale.
            var profile = RequireProfile(db, tx, storeId, profileId);
            if (!profile.IsOperational)
                throw new InvalidOperationException("Маршрут можна призначити лише на увімкнений ПРРО активного суб'єкта.");
            // The table and column names are chosen only from the normalised scope, never taken
            // from caller text.
            var table = scope == FiscalRoutingScopes.Product ? "products" : "product_categories";
            if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM " + table + " WHERE id=@id;", ("@id", targetId)) == 0)
                throw new InvalidOperationException((scope == FiscalRoutingScopes.Product ? "Товар" : "Категорію") + " #" + targetId + " не знайдено.");
            var column = scope == FiscalRoutingScopes.Product ? "product_id" : "category_id";
            var now = PrroDb.Now();
            // The search is by store and target column only, so a rule found here is re-targeted
            // rather than duplicated. Example: category 12 has a disabled rule to profile 3, and
            // assigning profile 5 updates that same row to profile 5, reactivates it and returns
            // its existing id.
            var existing = PrroDb.Scalar(db, tx, "SELECT id FROM fiscal_routing_rules WHERE store_id=@store AND " + column + "=@target;",
                ("@store", storeId), ("@target", targetId));
            long id;
            if (existing != null)
            {
                id = Convert.ToInt64(existing);
                PrroDb.Execute(db, tx, "UPDATE fiscal_routing_rules SET fiscal_profile_id=@profile, is_active=1, updated_at=@now WHERE id=@id;",
                    ("@profile", profileId), ("@now", now), ("@id", id));
            }
            else
            {
                // Only the column that matches the scope gets the target id; the other one is
                // bound as null.
                id = PrroDb.Insert(db, tx, @"
INSERT INTO fiscal_routing_rules(store_id, scope_type, product_id, category_id, fiscal_profile_id, is_active, created_at, updated_at)
VALUES(@store, @scope, @product, @category, @profile, 1, @now, @now);",
                    ("@store", storeId), ("@scope", scope),
                    ("@product", scope == FiscalRoutingScopes.Product ? (object)targetId : null),
                    ("@category", scope == FiscalRoutingScopes.Category ? (object)targetId : null),
                    ("@profile", profileId), ("@now", now));
            }
            tx.Commit();
            return id;
        }

        /// <summary>
        /// Turns off the rule of a product or category, if there is an active one.
        /// </summary>
        public bool DisableTargetRule(long storeId, string scopeType, long targetId)
        {
            var scope = NormalizeScope(scopeType);
            var column = scope == FiscalRoutingScopes.Product ? "product_id" : "category_id";
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            var changed = PrroDb.Execute(db, tx, "UPDATE fiscal_routing_rules SET is_active=0, updated_at=@now WHERE store_id=@store AND " + column + "=@target AND is_active=1;",
                ("@now", PrroDb.Now()), ("@store", storeId), ("@target", targetId));
            tx.Commit();
            return changed > 0;
        }

        /// <summary>
        /// Switches off a rule by its id. An id from another store matches no row and throws, and
        /// nothing is committed.
        /// </summary>
        public void DisableRule(long storeId, long ruleId)
        {
            using var db = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(db);
            var changed = PrroDb.Execute(db, tx, "UPDATE fiscal_routing_rules SET is_active=0, updated_at=@now WHERE id=@id AND store_id=@store;",
                ("@now", PrroDb.Now()), ("@id", ruleId), ("@store", storeId));
            if (changed == 0) throw new InvalidOperationException("Правило маршрутизації #" + ruleId + " не знайдено.");
            tx.Commit();
        }

        /// <summary>
        /// Comparison ignores case, but the returned value is always the constant itself, so the
        /// ordinal comparisons in Resolve match what is stored. Null and any other value throw.
        /// </summary>
        private static string NormalizeScope(string scopeType)
        {
            if (string.Equals(scopeType, FiscalRoutingScopes.Product, StringComparison.OrdinalIgnoreCase)) return FiscalRoutingScopes.Product;
            if (string.Equals(scopeType, FiscalRoutingScopes.Category, StringComparison.OrdinalIgnoreCase)) return FiscalRoutingScopes.Category;
            throw new ArgumentOutOfRangeException(nameof(scopeType), "Область правила має бути Product або Category.");
        }

        // ---------------------------------------------------------------- resolution and plans

        /// <summary>
        /// Everything routing needs for one store, loaded once: profiles, rules, the category of
        /// each product and the parent of each category.
        /// </summary>
        internal sealed class RoutingContext
        {
            /// <summary>
            /// Profiles, rules and the category of each product for one store; also the only part
            /// that GetSnapshot returns.
            /// </summary>
            public FiscalRoutingSnapshot Snapshot { get; set; }
            /// <summary>
            /// Maps each category id to its parent, or to null at the top of the tree; Resolve
            /// walks it upward.
            /// </summary>
            public Dictionary<long, long?> CategoryParents { get; set; } = new Dictionary<long, long?>();
            /// <summary>
            /// Catalogue names by product id, used when a sale line carries no name of its own.
            /// </summary>
            public Dictionary<long, string> ProductNames { get; set; } = new Dictionary<long, string>();
        }

        /// <summary>
        /// Loads the full context but hands back only the snapshot; the parent map and the names
        /// are dropped.
        /// </summary>
        public FiscalRoutingSnapshot GetSnapshot(long storeId)
        {
            using var db = Database.OpenConnection();
            return LoadContext(db, null, storeId).Snapshot;
        }

        internal static RoutingContext LoadContext(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            // Profiles and rules are read with the same connection and transaction, so within a
            // transaction the snapshot matches the caller's own uncommitted changes.
            var context = new RoutingContext
            {
                Snapshot = new FiscalRoutingSnapshot
                {
                    StoreId = storeId,
                    Profiles = GetProfiles(db, tx, storeId),
                    Rules = GetRules(db, tx, storeId)
                }
            };
            // Every product and category is read, with no store filter. Only the profiles and
            // rules are limited to storeId.
            using (var cmd = PrroDb.Command(db, tx, "SELECT id, category_id, name FROM products;"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    context.Snapshot.ProductCategories[r.GetInt64(0)] = PrroDb.NLong(r, 1);
                    context.ProductNames[r.GetInt64(0)] = PrroDb.Str(r, 2);
                }
            using (var cmd = PrroDb.Command(db, tx, "SELECT id, parent_id FROM product_categories;"))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) context.CategoryParents[r.GetInt64(0)] = PrroDb.NLong(r, 1);
            return context;
        }

        /// <summary>
        /// Resolves one product: its own active rule, else the nearest active category rule up the
        /// tree, else the store default. The chosen profile must exist and be operational.
        /// </summary>
        internal static FiscalRouteDecision Resolve(RoutingContext context, long productId)
        {
            // Works only from the preloaded context. A product missing from the catalogue gets no
            // name and no category, so only a product rule or the default can route it.
            var snapshot = context.Snapshot;
            context.ProductNames.TryGetValue(productId, out var productName);
            var decision = new FiscalRouteDecision { ProductId = productId, ProductName = productName };
            snapshot.ProductCategories.TryGetValue(productId, out var categoryId);
            decision.CategoryId = categoryId;

            // A product rule needs an active row whose scope is exactly Product and whose product
            // id matches. If none exists, the category walk below runs.
            var productRule = snapshot.Rules.FirstOrDefault(x => x.IsActive && x.ProductId == productId
                && string.Equals(x.ScopeType, FiscalRoutingScopes.Product, StringComparison.Ordinal));
            FiscalRoutingRule rule = productRule;
            if (rule == null)
            {
                // The visited set stops a cycle in the category tree. For the parents 5→2→5, the
                // walk checks 5, then 2, and then stops because 5 was already seen, which leaves
                // the default as the route.
                var visited = new HashSet<long>();
                var current = categoryId;
                while (current.HasValue && visited.Add(current.Value))
                {
                    var id = current.Value;
                    rule = snapshot.Rules.FirstOrDefault(x => x.IsActive && x.CategoryId == id
                        && string.Equals(x.ScopeType, FiscalRoutingScopes.Category, StringComparison.Ordinal));
                    if (rule != null) break;
                    // A category with no entry in the parent map sets current to null and ends the
                    // walk. Example: the product is in category 8, whose parent is 3; category 8
                    // has no rule and category 3 has one, so the rule on 3 is chosen with source
                    // Category.
                    context.CategoryParents.TryGetValue(id, out current);
                }
            }

            FiscalProfile profile;
            if (rule != null)
            {
                decision.RuleSource = rule.ScopeType;
                decision.RuleId = rule.Id;
                // The profile id is written to the decision even when the profile is missing, so
                // the error can still be traced to the rule.
                profile = snapshot.Profiles.FirstOrDefault(x => x.Id == rule.FiscalProfileId);
                decision.FiscalProfileId = rule.FiscalProfileId;
                if (profile == null)
                {
                    decision.Error = "правило #" + rule.Id + " посилається на відсутній ПРРО #" + rule.FiscalProfileId + ".";
                    return decision;
                }
            }
            else
            {
                // With no rule, the first IsDefault profile in GetProfiles order is used. RuleId
                // stays unset, which marks a default route.
                decision.RuleSource = FiscalRoutingScopes.Default;
                profile = snapshot.Profiles.FirstOrDefault(x => x.IsDefault);
                if (profile == null)
                {
                    decision.Error = "немає правила маршрутизації і ПРРО за замовчуванням.";
                    return decision;
                }
                decision.FiscalProfileId = profile.Id;
            }

            // Applies to profiles from both rules and the default. Only the first failure is
            // reported, with disabled checked before the inactive entity, and no other profile is
            // tried.
            if (!profile.IsEnabled)
                decision.Error = "ПРРО «" + profile.Name + "» вимкнено.";
            else if (!profile.LegalEntityIsActive)
                decision.Error = "суб'єкт «" + profile.LegalEntityName + "» ПРРО «" + profile.Name + "» неактивний.";
            return decision;
        }

        /// <summary>
        /// One sale or return line as read from storage, carried into a leg item unchanged.
        /// </summary>
        internal sealed class RoutingLine
        {
            public long SaleItemId { get; set; }
            public long ProductId { get; set; }
            public string ProductName { get; set; }
            public decimal Quantity { get; set; }
            public decimal UnitPrice { get; set; }
            public decimal DiscountAmount { get; set; }
            /// <summary>
            /// The line's amount after discount; the leg totals are built from these values and
            /// compared with the sale total.
            /// </summary>
            public decimal LineTotal { get; set; }
        }

        /// <summary>
        /// Splits lines into one leg per fiscal profile, in order of first appearance, and
        /// spreads the payments over the legs with a deterministic waterfall: legs in ordinal
        /// order take payments in their recorded order until each leg is covered.
        /// </summary>
        internal static FiscalRoutingPlan BuildPlan(RoutingContext context, long saleId, decimal saleTotal,
            IList<RoutingLine> lines, IList<FiscalPaymentAllocation> payments)
        {
            // The sale total is rounded with PrroDb.Money before it is compared with the planned
            // total.
            var plan = new FiscalRoutingPlan { SaleId = saleId, StoreId = context.Snapshot.StoreId, SaleTotal = PrroDb.Money(saleTotal) };
            // A sale with no lines gets a single error and no legs.
            if (lines == null || lines.Count == 0)
            {
                plan.Errors.Add("Документ не містить позицій.");
                return plan;
            }

            foreach (var line in lines)
            {
                var decision = Resolve(context, line.ProductId);
                decision.SaleItemId = line.SaleItemId;
                // The name stored on the sale line takes precedence over the current catalogue
                // name whenever it is not blank.
                if (!string.IsNullOrWhiteSpace(line.ProductName)) decision.ProductName = line.ProductName;
                plan.Decisions.Add(decision);
                // A line that cannot be routed is recorded and skipped, so one pass collects every
                // routing error instead of stopping at the first.
                if (!decision.IsResolved)
                {
                    plan.Errors.Add((decision.ProductName ?? ("товар #" + line.ProductId)) + ": " + decision.Error);
                    continue;
                }

                // First cannot fail here, because a resolved decision always refers to a profile
                // found in the same snapshot.
                var profile = context.Snapshot.Profiles.First(x => x.Id == decision.FiscalProfileId.Value);
                // Legs are grouped by profile in order of first appearance. With lines A→P2, B→P1,
                // C→P2, leg 1 is P2 with A and C, and leg 2 is P1 with B.
                var leg = plan.Legs.FirstOrDefault(x => x.FiscalProfileId == profile.Id);
                if (leg == null)
                {
                    leg = new FiscalLegPlan
                    {
                        FiscalProfileId = profile.Id,
                        FiscalProfileName = profile.Name,
                        LegalEntityId = profile.LegalEntityId,
                        LegalEntityName = profile.LegalEntityName,
                        ProviderType = profile.ProviderType,
                        ProviderConfigKey = profile.ProviderConfigKey,
                        FiscalNumber = profile.FiscalNumber,
                        Ordinal = plan.Legs.Count + 1
                    };
                    plan.Legs.Add(leg);
                }
                leg.Items.Add(new FiscalLegItemPlan
                {
                    SaleItemId = line.SaleItemId,
                    ProductId = line.ProductId,
                    ProductName = decision.ProductName,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    DiscountAmount = line.DiscountAmount,
                    LineTotal = line.LineTotal,
                    RouteSource = decision.RuleSource,
                    RouteRuleId = decision.RuleId
                });
            }

            // Totals and payments are checked only once every line has a route.
            if (plan.Errors.Count > 0) return plan;

            // A difference of more than one kopeck is an error. For example, a planned 100.00
            // against a sale of 100.02 fails.
            if (Math.Abs(plan.PlannedTotal - plan.SaleTotal) > 0.01m)
                plan.Errors.Add("Сума фіскальних частин " + plan.PlannedTotal.ToString("0.00") + " не збігається із сумою документа " + plan.SaleTotal.ToString("0.00") + ".");
            if (plan.Legs.Count > 1)
                plan.Warnings.Add("Документ буде розділено на " + plan.Legs.Count + " фіскальні чеки різних ПРРО.");

            // Each tuple holds a reference to the leg's own Payments list, so AllocatePayments
            // fills the legs directly. It runs even after a total mismatch and adds its errors to
            // the same list.
            AllocatePayments(plan.Legs.Select(x => (x.TotalAmount, x.Payments)).ToList(), payments, plan.Errors);
            return plan;
        }

        /// <summary>
        /// Spreads payments over legs in order. Errors go into the given list, and the legs' target
        /// lists receive merged payment-type amounts.
        /// </summary>
        internal static void AllocatePayments(IList<(decimal Total, List<FiscalPaymentAllocation> Target)> legs,
            IList<FiscalPaymentAllocation> payments, List<string> errors)
        {
            // Null and non-positive payments are dropped. The rest are copied with rounded
            // amounts, so the caller's payment objects are not changed by the countdown below.
            var remaining = (payments ?? new List<FiscalPaymentAllocation>())
                .Where(x => x != null && x.Amount > 0m)
                .Select(x => new FiscalPaymentAllocation { PaymentType = x.PaymentType, Amount = PrroDb.Money(x.Amount) })
                .ToList();
            var paymentTotal = remaining.Sum(x => x.Amount);
            var legTotal = legs.Sum(x => x.Total);
            // When payments and legs differ by more than 0.01, an error is added and no leg gets
            // any payments.
            if (Math.Abs(paymentTotal - legTotal) > 0.01m)
            {
                errors.Add("Сума оплат " + paymentTotal.ToString("0.00") + " не збігається із сумою фіскальних частин " + legTotal.ToString("0.00") + ".");
                return;
            }

            var index = 0;
            foreach (var leg in legs)
            {
                var need = leg.Total;
                // A payment can span legs, because the index moves on only when the payment is
                // used up. For legs of 300 and 200 with cash 100 and card 400, leg 1 gets cash 100
                // and card 200, and leg 2 gets card 200.
                while (need > 0m && index < remaining.Count)
                {
                    var payment = remaining[index];
                    var take = Math.Min(need, payment.Amount);
                    // Takes of the same payment type within one leg are merged into one entry,
                    // compared by ordinal string.
                    var existing = leg.Target.FirstOrDefault(x => string.Equals(x.PaymentType, payment.PaymentType, StringComparison.Ordinal));
                    if (existing == null) leg.Target.Add(new FiscalPaymentAllocation { PaymentType = payment.PaymentType, Amount = take });
                    else existing.Amount += take;
                    need -= take;
                    payment.Amount -= take;
                    if (payment.Amount <= 0m) index++;
                }
                // The last kopeck of rounding difference goes to the last leg.
                if (need > 0m && leg.Target.Count > 0) leg.Target[leg.Target.Count - 1].Amount += need;
            }
        }

        /// <summary>
        /// The routing plan of a posted sale, read from its stored lines and payments.
        /// </summary>
        public FiscalRoutingPlan PlanSale(long storeId, long saleId)
        {
            // Public entry point; it plans on a fresh connection with no transaction.
            using var db = Database.OpenConnection();
            return PlanSale(db, null, storeId, saleId);
        }

        internal static FiscalRoutingPlan PlanSale(SqliteConnection db, SqliteTransaction tx, long storeId, long saleId)
        {
            // The sale is looked up by id only. storeId decides which routing rules and profiles
            // apply.
            var total = PrroDb.Scalar(db, tx, "SELECT total_amount FROM sales WHERE id=@id;", ("@id", saleId));
            if (total == null) throw new InvalidOperationException("Продаж #" + saleId + " не знайдено.");
            var lines = new List<RoutingLine>();
            // Lines and payments are read ordered by id, so leg ordinals and the payment waterfall
            // come out the same every time for the same sale.
            using (var cmd = PrroDb.Command(db, tx, @"
SELECT id, product_id, product_name, quantity, unit_price, discount_amount, line_total
FROM sale_items WHERE sale_id=@sale ORDER BY id;", ("@sale", saleId)))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    lines.Add(new RoutingLine
                    {
                        SaleItemId = r.GetInt64(0),
                        ProductId = r.GetInt64(1),
                        ProductName = PrroDb.Str(r, 2),
                        Quantity = PrroDb.Dec(r, 3),
                        UnitPrice = PrroDb.Dec(r, 4),
                        DiscountAmount = PrroDb.Dec(r, 5),
                        LineTotal = PrroDb.Dec(r, 6)
                    });
            var payments = new List<FiscalPaymentAllocation>();
            using (var cmd = PrroDb.Command(db, tx, "SELECT payment_type, amount FROM payments WHERE sale_id=@sale ORDER BY id;", ("@sale", saleId)))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) payments.Add(new FiscalPaymentAllocation { PaymentType = PrroDb.Str(r, 0), Amount = PrroDb.Dec(r, 1) });
            // The context is loaded after the lines and payments, on the same connection and
            // transaction.
            return BuildPlan(LoadContext(db, tx, storeId), saleId, PrroDb.ToDecimal(total), lines, payments);
        }

        /// <summary>
        /// Routes a posted return onto the legs of its original sale: every returned line goes
        /// back to the fiscal profile that fiscalised the original line, whatever the current
        /// routing rules say. Payments of the return are spread over its legs with the same
        /// waterfall as a sale.
        /// </summary>
        internal static FiscalReturnRoutingPlan PlanReturn(SqliteConnection db, SqliteTransaction tx, long returnId)
        {
            // A missing return throws before any plan is built.
            var saleIdValue = PrroDb.Scalar(db, tx, "SELECT sale_id FROM sale_returns WHERE id=@id;", ("@id", returnId));
            if (saleIdValue == null) throw new InvalidOperationException("Повернення #" + returnId + " не знайдено.");
            var plan = new FiscalReturnRoutingPlan
            {
                ReturnId = returnId,
                OriginalSaleId = Convert.ToInt64(saleIdValue),
                ReturnTotal = PrroDb.ToDecimal(PrroDb.Scalar(db, tx, "SELECT total_amount FROM sale_returns WHERE id=@id;", ("@id", returnId)))
            };
            var rows = new List<(FiscalReturnLegItemPlan Item, OriginalFiscalLegLookup Original)>();
            // Each return line is joined to the leg item of its sale line and then to a leg of the
            // original sale that is not Cancelled. The snapshot columns written by CreateSaleLegs
            // take precedence over the current profile values. The enabled and active flags,
            // however, come from the current profile and entity rows.
            using (var cmd = PrroDb.Command(db, tx, @"
SELECT ri.id, ri.sale_item_id, ri.product_id, ri.product_name, ri.unit_name, ri.quantity, ri.unit_price, ri.discount_amount, ri.line_total,
       li.id, l.id, l.fiscal_profile_id, COALESCE(p.name,''), COALESCE(l.legal_entity_id_snapshot, p.legal_entity_id), COALESCE(e.name,''),
       COALESCE(l.provider_type_snapshot, p.provider_type), COALESCE(l.provider_config_key_snapshot, p.provider_config_key),
       COALESCE(l.fiscal_number_snapshot, p.fiscal_number), COALESCE(p.is_enabled,0), COALESCE(e.is_active,0)
FROM sale_return_items ri
LEFT JOIN fiscal_sale_leg_items li ON li.sale_item_id = ri.sale_item_id
LEFT JOIN fiscal_sale_legs l ON l.id = li.leg_id AND l.sale_id = @sale AND l.status <> 'Cancelled'
LEFT JOIN fiscal_profiles p ON p.id = l.fiscal_profile_id
LEFT JOIN legal_entities e ON e.id = COALESCE(l.legal_entity_id_snapshot, p.legal_entity_id)
WHERE ri.return_id = @return
ORDER BY ri.id;", ("@sale", plan.OriginalSaleId), ("@return", returnId)))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var item = new FiscalReturnLegItemPlan
                    {
                        SaleReturnItemId = r.GetInt64(0),
                        SaleItemId = r.GetInt64(1),
                        ProductId = r.GetInt64(2),
                        ProductName = PrroDb.Str(r, 3),
                        UnitName = PrroDb.Str(r, 4),
                        Quantity = PrroDb.Dec(r, 5),
                        UnitPrice = PrroDb.Dec(r, 6),
                        DiscountAmount = PrroDb.Dec(r, 7),
                        LineTotal = PrroDb.Dec(r, 8)
                    };
                    OriginalFiscalLegLookup original = null;
                    // Column 10 is the leg id. It is null when the sale line had no leg item, or
                    // when its leg belongs to another sale or is Cancelled, and such a row is kept
                    // with no original.
                    if (!r.IsDBNull(10))
                    {
                        item.OriginalSaleLegItemId = r.GetInt64(9);
                        original = new OriginalFiscalLegLookup
                        {
                            OriginalSaleLegItemId = r.GetInt64(9),
                            OriginalSaleLegId = r.GetInt64(10),
                            FiscalProfileId = r.GetInt64(11),
                            FiscalProfileName = PrroDb.Str(r, 12),
                            LegalEntityId = PrroDb.Long(r, 13),
                            LegalEntityName = PrroDb.Str(r, 14),
                            ProviderType = PrroDb.Str(r, 15),
                            ProviderConfigKey = PrroDb.Str(r, 16),
                            FiscalNumber = PrroDb.Str(r, 17),
                            ProfileIsEnabled = PrroDb.Bool(r, 18),
                            LegalEntityIsActive = PrroDb.Bool(r, 19)
                        };
                    }
                    rows.Add((item, original));
                }
            }
            // An empty return is an error, but the loop below still runs over nothing and the
            // method goes on to return the plan.
            if (rows.Count == 0) plan.Errors.Add("Повернення не містить позицій.");
            foreach (var row in rows)
            {
                if (row.Original == null)
                {
                    plan.Errors.Add((row.Item.ProductName ?? "позиція") + ": у початковому продажу немає фіскальної частини для цієї позиції.");
                    continue;
                }
                // Return legs are grouped by original sale leg, in order of first appearance, and
                // ordinals start at 1.
                var leg = plan.Legs.FirstOrDefault(x => x.OriginalSaleLegId == row.Original.OriginalSaleLegId);
                if (leg == null)
                {
                    leg = new FiscalReturnLegPlan
                    {
                        OriginalSaleLegId = row.Original.OriginalSaleLegId,
                        FiscalProfileId = row.Original.FiscalProfileId,
                        FiscalProfileName = row.Original.FiscalProfileName,
                        LegalEntityId = row.Original.LegalEntityId,
                        LegalEntityName = row.Original.LegalEntityName,
                        ProviderType = row.Original.ProviderType,
                        ProviderConfigKey = row.Original.ProviderConfigKey,
                        FiscalNumber = row.Original.FiscalNumber,
                        Ordinal = plan.Legs.Count + 1
                    };
                    // A disabled profile or an inactive entity is reported once per leg, when the
                    // leg is first created. The leg is still added, so the plan shows where the
                    // lines belong.
                    if (!row.Original.ProfileIsEnabled)
                        plan.Errors.Add("ПРРО «" + row.Original.FiscalProfileName + "» початкового чека вимкнено; повернення не можна перенаправити на інший ПРРО.");
                    else if (!row.Original.LegalEntityIsActive)
                        plan.Errors.Add("Суб'єкт «" + row.Original.LegalEntityName + "» початкового чека неактивний.");
                    plan.Legs.Add(leg);
                }
                leg.Items.Add(row.Item);
            }
            // Unlike sales, return leg totals are computed here as the rounded sum of their line
            // totals.
            foreach (var leg in plan.Legs) leg.TotalAmount = PrroDb.Money(leg.Items.Sum(x => x.LineTotal));
            // Total and payment checks run only when every line found its original leg and every
            // leg is usable.
            if (plan.Errors.Count > 0) return plan;
            if (Math.Abs(plan.Legs.Sum(x => x.TotalAmount) - plan.ReturnTotal) > 0.01m)
                plan.Errors.Add("Сума фіскальних частин повернення не збігається із сумою повернення.");

            // Return payments are read by id order and go through the same waterfall as a sale.
            // The multi-leg warning is added after allocation.
            var payments = new List<FiscalPaymentAllocation>();
            using (var cmd = PrroDb.Command(db, tx, "SELECT payment_type, amount FROM sale_return_payments WHERE return_id=@id ORDER BY id;", ("@id", returnId)))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) payments.Add(new FiscalPaymentAllocation { PaymentType = PrroDb.Str(r, 0), Amount = PrroDb.Dec(r, 1) });
            AllocatePayments(plan.Legs.Select(x => (x.TotalAmount, x.Payments)).ToList(), payments, plan.Errors);
            if (plan.Legs.Count > 1) plan.Warnings.Add("Повернення розділено на " + plan.Legs.Count + " фіскальні чеки початкових ПРРО.");
            return plan;
        }

        /// <summary>
        /// Writes the return legs of a valid plan in the caller's transaction without committing.
        /// The given status is applied to every leg, and the leg ids are returned in ordinal order.
        /// </summary>
        internal static List<long> CreateReturnLegs(SqliteConnection db, SqliteTransaction tx, FiscalReturnRoutingPlan plan, string status)
        {
            // A null plan still produces a message, because its errors are replaced by an empty
            // list.
            if (plan == null || !plan.IsValid) throw new InvalidOperationException("Фіскальний план повернення невалідний: " + string.Join(" ", plan?.Errors ?? new List<string>()));
            // A return that already has legs is refused, so writing the same plan twice cannot
            // double them.
            if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM fiscal_return_legs WHERE return_id=@id;", ("@id", plan.ReturnId)) > 0)
                throw new InvalidOperationException("Для повернення #" + plan.ReturnId + " фіскальні частини вже створено.");
            var now = PrroDb.Now();
            var ids = new List<long>();
            foreach (var leg in plan.Legs.OrderBy(x => x.Ordinal))
            {
                // Each leg stores the profile identity as it stands in the plan, together with the
                // original sale leg it reverses.
                var legId = PrroDb.Insert(db, tx, @"
INSERT INTO fiscal_return_legs(return_id, original_sale_leg_id, fiscal_profile_id, legal_entity_id_snapshot, provider_type_snapshot,
                               provider_config_key_snapshot, fiscal_number_snapshot, ordinal, amount, status, created_at, updated_at)
VALUES(@return, @original, @profile, @entity, @provider, @config, @number, @ordinal, @amount, @status, @now, @now);",
                    ("@return", plan.ReturnId), ("@original", leg.OriginalSaleLegId), ("@profile", leg.FiscalProfileId), ("@entity", leg.LegalEntityId),
                    ("@provider", leg.ProviderType), ("@config", leg.ProviderConfigKey), ("@number", leg.FiscalNumber), ("@ordinal", leg.Ordinal),
                    ("@amount", leg.TotalAmount), ("@status", status), ("@now", now));
                foreach (var item in leg.Items)
                {
                    // Each item keeps the link to its original sale leg item and sale line
                    // alongside its own amounts.
                    PrroDb.Execute(db, tx, @"
INSERT INTO fiscal_return_leg_items(return_leg_id, sale_return_item_id, sale_item_id, original_sale_leg_item_id, product_id, quantity, unit_price, discount_amount, line_total)
VALUES(@leg, @returnItem, @saleItem, @original, @product, @quantity, @price, @discount, @total);",
                        ("@leg", legId), ("@returnItem", item.SaleReturnItemId), ("@saleItem", item.SaleItemId), ("@original", item.OriginalSaleLegItemId),
                        ("@product", item.ProductId), ("@quantity", item.Quantity), ("@price", item.UnitPrice), ("@discount", item.DiscountAmount), ("@total", item.LineTotal));
                }
                foreach (var payment in leg.Payments)
                    PrroDb.Execute(db, tx, "INSERT INTO fiscal_return_leg_payments(return_leg_id, payment_type, amount) VALUES(@leg, @type, @amount);",
                        ("@leg", legId), ("@type", payment.PaymentType), ("@amount", payment.Amount));
                ids.Add(legId);
            }
            return ids;
        }

        /// <summary>
        /// Writes the legs of a valid plan (sale legs, their items and payments) with snapshots
        /// of the profile identity, and returns the leg ids in ordinal order. A sale already
        /// planned keeps its legs; planning twice is refused.
        /// </summary>
        internal static List<long> CreateSaleLegs(SqliteConnection db, SqliteTransaction tx, FiscalRoutingPlan plan, string status)
        {
            if (plan == null || !plan.IsValid) throw new InvalidOperationException("Фіскальний план невалідний: " + string.Join(" ", plan?.Errors ?? new List<string>()));
            if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM fiscal_sale_legs WHERE sale_id=@sale;", ("@sale", plan.SaleId)) > 0)
                throw new InvalidOperationException("Для продажу #" + plan.SaleId + " фіскальні частини вже створено.");
            var now = PrroDb.Now();
            var ids = new List<long>();
            foreach (var leg in plan.Legs.OrderBy(x => x.Ordinal))
            {
                // The snapshot columns written here are what PlanReturn later prefers over the
                // current profile values, so a return follows the identity used at sale time.
                var legId = PrroDb.Insert(db, tx, @"
INSERT INTO fiscal_sale_legs(sale_id, fiscal_profile_id, legal_entity_id_snapshot, provider_type_snapshot, provider_config_key_snapshot,
                             fiscal_number_snapshot, ordinal, amount, status, created_at, updated_at)
VALUES(@sale, @profile, @entity, @provider, @config, @number, @ordinal, @amount, @status, @now, @now);",
                    ("@sale", plan.SaleId), ("@profile", leg.FiscalProfileId), ("@entity", leg.LegalEntityId), ("@provider", leg.ProviderType),
                    ("@config", leg.ProviderConfigKey), ("@number", leg.FiscalNumber), ("@ordinal", leg.Ordinal), ("@amount", leg.TotalAmount),
                    ("@status", status), ("@now", now));
                foreach (var item in leg.Items)
                {
                    // route_source and route_rule_id record whether each line was routed by a
                    // product rule, a category rule or the default, and through which rule.
                    // PlanReturn finds these rows again by sale_item_id.
                    PrroDb.Execute(db, tx, @"
INSERT INTO fiscal_sale_leg_items(leg_id, sale_item_id, product_id, quantity, unit_price, discount_amount, line_total, route_source, route_rule_id)
VALUES(@leg, @item, @product, @quantity, @price, @discount, @total, @source, @rule);",
                        ("@leg", legId), ("@item", item.SaleItemId), ("@product", item.ProductId), ("@quantity", item.Quantity),
                        ("@price", item.UnitPrice), ("@discount", item.DiscountAmount), ("@total", item.LineTotal),
                        ("@source", item.RouteSource), ("@rule", item.RouteRuleId));
                }
                // Payments are written exactly as AllocatePayments left them on the leg. Nothing
                // is committed here; the caller's transaction decides whether the legs are kept.
                foreach (var payment in leg.Payments)
                {
                    PrroDb.Execute(db, tx, "INSERT INTO fiscal_sale_leg_payments(leg_id, payment_type, amount) VALUES(@leg, @type, @amount);",
                        ("@leg", legId), ("@type", payment.PaymentType), ("@amount", payment.Amount));
                }
                ids.Add(legId);
            }
            return ids;
        }
    }
}
