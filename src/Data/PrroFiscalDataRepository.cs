/*
 * Keeps and resolves the fiscal data a product needs on a receipt: per-store tax groups, a store
 * default, category and product overrides, payment-type mappings, and excise marks on sale and
 * return lines. Public methods open their own connection through PrroSchema.Open, and for writes a
 * write transaction. Internal static forms take a connection and transaction so callers can read
 * inside their own transaction. Each save normalises and checks its input, checks referenced rows
 * inside the transaction, inserts or upserts, and after commit copies the normalised values and
 * the timestamp back onto the passed object. Resolve merges the product, category and store levels
 * into one effective setting and records where each part came from.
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
    /// Fiscal classification data of Native PRRO: tax groups, store defaults, category and
    /// product overrides with inheritance (product → category → store default), payment-type
    /// mappings and excise marks of document lines.
    /// </summary>
    public sealed class PrroFiscalDataRepository
    {
        /// <summary>
        /// Payment types a fiscal receipt can carry. Debt is listed only to show that it stays
        /// blocked: its mapping can never be enabled.
        /// </summary>
        internal static readonly string[] PaymentTypes = { "Cash", "Card", "Debt" };

        // ---------------------------------------------------------------- tax groups

        public List<PrroFiscalTaxGroup> GetTaxGroups(long storeId, bool activeOnly)
        {
            using var db = PrroSchema.Open();
            return GetTaxGroups(db, null, storeId, activeOnly);
        }

        internal static List<PrroFiscalTaxGroup> GetTaxGroups(SqliteConnection db, SqliteTransaction tx, long storeId, bool activeOnly)
        {
            var result = new List<PrroFiscalTaxGroup>();
            // ToDb turns activeOnly into 0 or 1, so 0 lists every group of the store and 1 only
            // the active ones. Codes sort without regard to case, with id as the tie-breaker.
            using var cmd = PrroDb.Command(db, tx, @"
SELECT id, store_id, code, name, vat_mode, vat_rate, excise_mode, excise_rate, protocol_group_code, protocol_mapping_verified,
       requires_uktzed, requires_product_barcode, requires_excise_mark, is_active, updated_at
FROM prro_fiscal_tax_groups
WHERE store_id=@store AND (@activeOnly=0 OR is_active=1)
ORDER BY code COLLATE NOCASE, id;", ("@store", storeId), ("@activeOnly", activeOnly));
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(ReadTaxGroup(r));
            return result;
        }

        internal static PrroFiscalTaxGroup GetTaxGroup(SqliteConnection db, SqliteTransaction tx, long taxGroupId)
        {
            using var cmd = PrroDb.Command(db, tx, @"
SELECT id, store_id, code, name, vat_mode, vat_rate, excise_mode, excise_rate, protocol_group_code, protocol_mapping_verified,
       requires_uktzed, requires_product_barcode, requires_excise_mark, is_active, updated_at
FROM prro_fiscal_tax_groups WHERE id=@id;", ("@id", taxGroupId));
            using var r = cmd.ExecuteReader();
            // Null when no group has that id; callers check the result against a store themselves.
            return r.Read() ? ReadTaxGroup(r) : null;
        }

        /// <summary>
        /// The column order here must match both SELECT lists above.
        /// </summary>
        private static PrroFiscalTaxGroup ReadTaxGroup(SqliteDataReader r)
        {
            return new PrroFiscalTaxGroup
            {
                Id = r.GetInt64(0),
                StoreId = r.GetInt64(1),
                Code = PrroDb.Str(r, 2),
                Name = PrroDb.Str(r, 3),
                VatMode = PrroDb.Str(r, 4),
                VatRate = PrroDb.NDec(r, 5),
                ExciseMode = PrroDb.Str(r, 6),
                ExciseRate = PrroDb.NDec(r, 7),
                ProtocolGroupCode = PrroDb.Str(r, 8),
                ProtocolMappingVerified = PrroDb.Bool(r, 9),
                RequiresUktzed = PrroDb.Bool(r, 10),
                RequiresProductBarcode = PrroDb.Bool(r, 11),
                RequiresExciseMark = PrroDb.Bool(r, 12),
                IsActive = PrroDb.Bool(r, 13),
                UpdatedAt = PrroDb.DateOf(r, 14)
            };
        }

        public void SaveTaxGroup(PrroFiscalTaxGroup group)
        {
            if (group == null) throw new ArgumentNullException(nameof(group));
            // The code is trimmed and upper-cased before the duplicate check, so "a1" and "A1"
            // count as the same code. It must be 1 to 16 characters after trimming.
            var code = (group.Code ?? string.Empty).Trim().ToUpperInvariant();
            var name = (group.Name ?? string.Empty).Trim();
            if (code.Length == 0 || code.Length > 16) throw new InvalidOperationException("Код податкової групи обов'язковий (до 16 символів).");
            if (name.Length == 0) throw new InvalidOperationException("Назва податкової групи обов'язкова.");
            // A blank mode becomes None. A rate is dropped for None and required, within 0 to 100
            // inclusive, for the other modes. VAT IncludedInPrice with 20 keeps 20, while None
            // with 20 stores null.
            var vatMode = NormalizeTaxMode(group.VatMode, "ПДВ");
            var exciseMode = NormalizeTaxMode(group.ExciseMode, "акцизу");
            var vatRate = ValidateRate(vatMode, group.VatRate, "ПДВ");
            var exciseRate = ValidateRate(exciseMode, group.ExciseRate, "акцизу");
            var protocolCode = (group.ProtocolGroupCode ?? string.Empty).Trim();
            // A group can be marked as verified only when it carries a protocol group code.
            if (group.ProtocolMappingVerified && protocolCode.Length == 0)
                throw new InvalidOperationException("Verified можна ставити лише разом із кодом групи протоколу.");

            using var db = PrroSchema.Open();
            // If anything throws before Commit, disposing the transaction rolls the work back.
            using var tx = Database.BeginWriteTransaction(db);
            var now = PrroDb.Now();
            // The group's own id is excluded so an update can keep its code. On insert the id is 0
            // or less, which excludes no stored row.
            var duplicate = PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM prro_fiscal_tax_groups WHERE store_id=@store AND code=@code AND id<>@id;",
                ("@store", group.StoreId), ("@code", code), ("@id", group.Id));
            if (duplicate > 0) throw new InvalidOperationException("Податкова група з кодом " + code + " уже існує.");
            if (group.Id > 0)
            {
                // An update must target an existing group of the same store; a store id that does
                // not match is reported as not found.
                var existing = GetTaxGroup(db, tx, group.Id);
                if (existing == null || existing.StoreId != group.StoreId) throw new InvalidOperationException("Податкову групу #" + group.Id + " не знайдено.");
                // Only switching an active group to inactive is checked. It is refused while any
                // store-default row points at the group, so the default has to be changed first.
                if (!group.IsActive && existing.IsActive)
                {
                    var used = PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM prro_store_fiscal_defaults WHERE tax_group_id=@id;", ("@id", group.Id));
                    if (used > 0) throw new InvalidOperationException("Група є store default. Спочатку змініть store default.");
                }
                PrroDb.Execute(db, tx, @"
UPDATE prro_fiscal_tax_groups SET code=@code, name=@name, vat_mode=@vatMode, vat_rate=@vatRate, excise_mode=@exciseMode, excise_rate=@exciseRate,
       protocol_group_code=@protocol, protocol_mapping_verified=@verified, requires_uktzed=@uktzed, requires_product_barcode=@barcode,
       requires_excise_mark=@mark, is_active=@active, updated_at=@now
WHERE id=@id;",
                    ("@code", code), ("@name", name), ("@vatMode", vatMode), ("@vatRate", vatRate), ("@exciseMode", exciseMode), ("@exciseRate", exciseRate),
                    ("@protocol", PrroDb.Text(protocolCode)), ("@verified", group.ProtocolMappingVerified), ("@uktzed", group.RequiresUktzed),
                    ("@barcode", group.RequiresProductBarcode), ("@mark", group.RequiresExciseMark), ("@active", group.IsActive), ("@now", now), ("@id", group.Id));
            }
            else
            {
                // The new id is written onto the group as soon as the insert runs.
                group.Id = PrroDb.Insert(db, tx, @"
INSERT INTO prro_fiscal_tax_groups(store_id, code, name, vat_mode, vat_rate, excise_mode, excise_rate, protocol_group_code, protocol_mapping_verified,
                                   requires_uktzed, requires_product_barcode, requires_excise_mark, is_active, updated_at)
VALUES(@store, @code, @name, @vatMode, @vatRate, @exciseMode, @exciseRate, @protocol, @verified, @uktzed, @barcode, @mark, @active, @now);",
                    ("@store", group.StoreId), ("@code", code), ("@name", name), ("@vatMode", vatMode), ("@vatRate", vatRate), ("@exciseMode", exciseMode),
                    ("@exciseRate", exciseRate), ("@protocol", PrroDb.Text(protocolCode)), ("@verified", group.ProtocolMappingVerified),
                    ("@uktzed", group.RequiresUktzed), ("@barcode", group.RequiresProductBarcode), ("@mark", group.RequiresExciseMark),
                    ("@active", group.IsActive), ("@now", now));
            }
            // The normalised values go back onto the object only after a successful commit, so the
            // caller sees what was stored, for example the upper-cased code and null rates for
            // None modes.
            tx.Commit();
            group.Code = code;
            group.Name = name;
            group.VatMode = vatMode;
            group.ExciseMode = exciseMode;
            group.VatRate = vatRate;
            group.ExciseRate = exciseRate;
            group.ProtocolGroupCode = protocolCode.Length == 0 ? null : protocolCode;
            group.UpdatedAt = PrroDb.ParseDate(now);
        }

        /// <summary>
        /// Modes are compared ordinally, so spelling and case must match the PrroFiscalTaxModes
        /// constants exactly. Leading and trailing spaces are tolerated.
        /// </summary>
        private static string NormalizeTaxMode(string mode, string what)
        {
            var clean = string.IsNullOrWhiteSpace(mode) ? PrroFiscalTaxModes.None : mode.Trim();
            if (clean == PrroFiscalTaxModes.None || clean == PrroFiscalTaxModes.IncludedInPrice || clean == PrroFiscalTaxModes.External) return clean;
            throw new InvalidOperationException("Невідомий режим " + what + ": " + mode + ".");
        }

        /// <summary>
        /// Returns null for mode None whatever rate was given, so no rate is stored for it.
        /// </summary>
        private static decimal? ValidateRate(string mode, decimal? rate, string what)
        {
            if (mode == PrroFiscalTaxModes.None) return null;
            if (!rate.HasValue) throw new InvalidOperationException("Для режиму " + mode + " потрібна ставка " + what + ".");
            if (rate.Value < 0m || rate.Value > 100m) throw new InvalidOperationException("Ставка " + what + " має бути від 0 до 100%.");
            return rate.Value;
        }

        /// <summary>
        /// The first entry is always the inherit choice with no tax group id. Inactive groups stay
        /// in the list with a marker, so a setting that already points at one can still be shown.
        /// </summary>
        public static List<PrroFiscalTaxGroupChoice> BuildTaxGroupChoices(IEnumerable<PrroFiscalTaxGroup> groups, string inheritLabel)
        {
            var result = new List<PrroFiscalTaxGroupChoice>
            {
                new PrroFiscalTaxGroupChoice { Inherit = true, TaxGroupId = null, Display = inheritLabel ?? "—" }
            };
            foreach (var group in groups ?? Enumerable.Empty<PrroFiscalTaxGroup>())
            {
                result.Add(new PrroFiscalTaxGroupChoice
                {
                    Inherit = false,
                    TaxGroupId = group.Id,
                    Display = group.Display + (group.IsActive ? string.Empty : " · " + LocalizationService.T("неактивна"))
                });
            }
            return result;
        }

        /// <summary>
        /// The first choice inherits with a null mode; the other three set an explicit marking
        /// mode.
        /// </summary>
        public static List<PrroFiscalMarkingChoice> BuildMarkingChoices(string inheritLabel)
        {
            return new List<PrroFiscalMarkingChoice>
            {
                new PrroFiscalMarkingChoice { Inherit = true, Mode = null, Display = inheritLabel ?? "—" },
                new PrroFiscalMarkingChoice { Inherit = false, Mode = PrroFiscalMarkingModes.None, Display = LocalizationService.T("Без марок") },
                new PrroFiscalMarkingChoice { Inherit = false, Mode = PrroFiscalMarkingModes.Optional, Display = LocalizationService.T("Марки за потреби") },
                new PrroFiscalMarkingChoice { Inherit = false, Mode = PrroFiscalMarkingModes.RequiredPerUnit, Display = LocalizationService.T("Марка на кожну одиницю") }
            };
        }

        // ---------------------------------------------------------------- store defaults

        public PrroStoreFiscalDefaults GetStoreDefaults(long storeId)
        {
            using var db = PrroSchema.Open();
            return GetStoreDefaults(db, null, storeId);
        }

        /// <summary>
        /// With no stored row, only StoreId is set and the rest keep the model's defaults. A stored
        /// NULL marking mode reads as None.
        /// </summary>
        internal static PrroStoreFiscalDefaults GetStoreDefaults(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            using var cmd = PrroDb.Command(db, tx, "SELECT tax_group_id, marking_mode, updated_at FROM prro_store_fiscal_defaults WHERE store_id=@store;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return new PrroStoreFiscalDefaults { StoreId = storeId };
            return new PrroStoreFiscalDefaults
            {
                StoreId = storeId,
                TaxGroupId = PrroDb.NLong(r, 0),
                MarkingMode = PrroDb.Str(r, 1) ?? PrroFiscalMarkingModes.None,
                UpdatedAt = PrroDb.DateOf(r, 2)
            };
        }

        public void SaveStoreDefaults(PrroStoreFiscalDefaults defaults)
        {
            if (defaults == null) throw new ArgumentNullException(nameof(defaults));
            // The marking mode is normalised before any connection is opened, so an unknown mode
            // fails without touching the database.
            var marking = NormalizeMarkingMode(defaults.MarkingMode);
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            // A store default may leave the tax group empty. If one is given, it must belong to
            // this store and be active, which is stricter than the check for category and product
            // overrides.
            if (defaults.TaxGroupId.HasValue) RequireActiveTaxGroup(db, tx, defaults.StoreId, defaults.TaxGroupId.Value);
            var now = PrroDb.Now();
            // An upsert keyed by store_id, so each store keeps at most one defaults row and saving
            // replaces it.
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_store_fiscal_defaults(store_id, tax_group_id, marking_mode, updated_at) VALUES(@store, @tax, @marking, @now)
ON CONFLICT(store_id) DO UPDATE SET tax_group_id=excluded.tax_group_id, marking_mode=excluded.marking_mode, updated_at=excluded.updated_at;",
                ("@store", defaults.StoreId), ("@tax", defaults.TaxGroupId), ("@marking", marking), ("@now", now));
            tx.Commit();
            defaults.MarkingMode = marking;
            defaults.UpdatedAt = PrroDb.ParseDate(now);
        }

        // ---------------------------------------------------------------- category and product settings

        public PrroCategoryFiscalSettings GetCategorySettings(long storeId, long categoryId)
        {
            using var db = PrroSchema.Open();
            return GetCategorySettings(db, null, storeId, categoryId);
        }

        internal static PrroCategoryFiscalSettings GetCategorySettings(SqliteConnection db, SqliteTransaction tx, long storeId, long categoryId)
        {
            using var cmd = PrroDb.Command(db, tx, @"
SELECT tax_group_id, inherit_tax_group, uktzed, inherit_uktzed, marking_mode, inherit_marking_mode, updated_at
FROM prro_category_fiscal_settings WHERE store_id=@store AND category_id=@category;", ("@store", storeId), ("@category", categoryId));
            using var r = cmd.ExecuteReader();
            // With no stored row, Exists stays at its default, and Resolve then skips this level.
            if (!r.Read()) return new PrroCategoryFiscalSettings { StoreId = storeId, CategoryId = categoryId };
            return new PrroCategoryFiscalSettings
            {
                StoreId = storeId,
                CategoryId = categoryId,
                TaxGroupId = PrroDb.NLong(r, 0),
                InheritTaxGroup = PrroDb.Bool(r, 1),
                Uktzed = PrroDb.Str(r, 2),
                InheritUktzed = PrroDb.Bool(r, 3),
                MarkingMode = PrroDb.Str(r, 4),
                InheritMarkingMode = PrroDb.Bool(r, 5),
                Exists = true,
                UpdatedAt = PrroDb.DateOf(r, 6)
            };
        }

        public void SaveCategorySettings(PrroCategoryFiscalSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // Normalised before opening the database. The tax group id is cleared when inheriting,
            // and the UKTZED and marking values are checked.
            var values = NormalizeOverrides(settings.TaxGroupId, settings.InheritTaxGroup, settings.Uktzed, settings.InheritUktzed,
                settings.MarkingMode, settings.InheritMarkingMode);
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            // The category must exist. Its tax group only has to belong to the store, so an
            // inactive group is accepted here.
            if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM product_categories WHERE id=@id;", ("@id", settings.CategoryId)) == 0)
                throw new InvalidOperationException("Категорію #" + settings.CategoryId + " не знайдено.");
            if (values.TaxGroupId.HasValue) RequireTaxGroupOfStore(db, tx, settings.StoreId, values.TaxGroupId.Value);
            var now = PrroDb.Now();
            // Upsert keyed by store and category, so every call replaces the category's whole row
            // for that store.
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_category_fiscal_settings(store_id, category_id, tax_group_id, inherit_tax_group, uktzed, inherit_uktzed, marking_mode, inherit_marking_mode, updated_at)
VALUES(@store, @category, @tax, @inheritTax, @uktzed, @inheritUktzed, @marking, @inheritMarking, @now)
ON CONFLICT(store_id, category_id) DO UPDATE SET tax_group_id=excluded.tax_group_id, inherit_tax_group=excluded.inherit_tax_group,
    uktzed=excluded.uktzed, inherit_uktzed=excluded.inherit_uktzed, marking_mode=excluded.marking_mode,
    inherit_marking_mode=excluded.inherit_marking_mode, updated_at=excluded.updated_at;",
                ("@store", settings.StoreId), ("@category", settings.CategoryId), ("@tax", values.TaxGroupId), ("@inheritTax", values.InheritTax),
                ("@uktzed", values.Uktzed), ("@inheritUktzed", values.InheritUktzed), ("@marking", values.Marking), ("@inheritMarking", values.InheritMarking), ("@now", now));
            tx.Commit();
            settings.Exists = true;
            settings.UpdatedAt = PrroDb.ParseDate(now);
        }

        public PrroProductFiscalSettings GetProductSettings(long storeId, long productId)
        {
            using var db = PrroSchema.Open();
            return GetProductSettings(db, null, storeId, productId);
        }

        internal static PrroProductFiscalSettings GetProductSettings(SqliteConnection db, SqliteTransaction tx, long storeId, long productId)
        {
            // The left join adds the group's code; the code is null when the group row no longer
            // exists.
            using var cmd = PrroDb.Command(db, tx, @"
SELECT s.tax_group_id, g.code, s.inherit_tax_group, s.uktzed, s.inherit_uktzed, s.marking_mode, s.inherit_marking_mode, s.updated_at
FROM prro_product_fiscal_settings s
LEFT JOIN prro_fiscal_tax_groups g ON g.id=s.tax_group_id
WHERE s.store_id=@store AND s.product_id=@product;", ("@store", storeId), ("@product", productId));
            using var r = cmd.ExecuteReader();
            // With no stored row, Exists stays at its default and the product falls back to
            // category and store settings.
            if (!r.Read()) return new PrroProductFiscalSettings { StoreId = storeId, ProductId = productId };
            return new PrroProductFiscalSettings
            {
                StoreId = storeId,
                ProductId = productId,
                TaxGroupId = PrroDb.NLong(r, 0),
                TaxGroupCode = PrroDb.Str(r, 1),
                InheritTaxGroup = PrroDb.Bool(r, 2),
                Uktzed = PrroDb.Str(r, 3),
                InheritUktzed = PrroDb.Bool(r, 4),
                MarkingMode = PrroDb.Str(r, 5),
                InheritMarkingMode = PrroDb.Bool(r, 6),
                Exists = true,
                UpdatedAt = PrroDb.DateOf(r, 7)
            };
        }

        public void SaveProductSettings(PrroProductFiscalSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            var values = NormalizeOverrides(settings.TaxGroupId, settings.InheritTaxGroup, settings.Uktzed, settings.InheritUktzed,
                settings.MarkingMode, settings.InheritMarkingMode);
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            // The product must exist, and its tax group must belong to the store; active status is
            // not required.
            if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM products WHERE id=@id;", ("@id", settings.ProductId)) == 0)
                throw new InvalidOperationException("Товар #" + settings.ProductId + " не знайдено.");
            if (values.TaxGroupId.HasValue) RequireTaxGroupOfStore(db, tx, settings.StoreId, values.TaxGroupId.Value);
            var now = PrroDb.Now();
            // Upsert keyed by store and product, replacing all three settings at once.
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_product_fiscal_settings(store_id, product_id, tax_group_id, inherit_tax_group, uktzed, inherit_uktzed, marking_mode, inherit_marking_mode, updated_at)
VALUES(@store, @product, @tax, @inheritTax, @uktzed, @inheritUktzed, @marking, @inheritMarking, @now)
ON CONFLICT(store_id, product_id) DO UPDATE SET tax_group_id=excluded.tax_group_id, inherit_tax_group=excluded.inherit_tax_group,
    uktzed=excluded.uktzed, inherit_uktzed=excluded.inherit_uktzed, marking_mode=excluded.marking_mode,
    inherit_marking_mode=excluded.inherit_marking_mode, updated_at=excluded.updated_at;",
                ("@store", settings.StoreId), ("@product", settings.ProductId), ("@tax", values.TaxGroupId), ("@inheritTax", values.InheritTax),
                ("@uktzed", values.Uktzed), ("@inheritUktzed", values.InheritUktzed), ("@marking", values.Marking), ("@inheritMarking", values.InheritMarking), ("@now", now));
            tx.Commit();
            settings.Exists = true;
            settings.UpdatedAt = PrroDb.ParseDate(now);
        }

        /// <summary>
        /// Each of the three settings either inherits or must carry its own value. An inherited tax
        /// group and UKTZED are stored as NULL. An inherited marking is stored as None, but Resolve
        /// ignores it because the inherit flag is set. For example, inheritTax false with no group
        /// id throws.
        /// </summary>
        private static (long? TaxGroupId, bool InheritTax, string Uktzed, bool InheritUktzed, string Marking, bool InheritMarking) NormalizeOverrides(
            long? taxGroupId, bool inheritTax, string uktzed, bool inheritUktzed, string markingMode, bool inheritMarking)
        {
            if (!inheritTax && !taxGroupId.HasValue)
                throw new InvalidOperationException("Виберіть податкову групу або залиште успадкування.");
            var cleanUktzed = inheritUktzed ? null : NormalizeUktzed(uktzed);
            if (!inheritUktzed && cleanUktzed == null)
                throw new InvalidOperationException("Вкажіть УКТ ЗЕД або залиште успадкування.");
            var marking = inheritMarking ? PrroFiscalMarkingModes.None : NormalizeMarkingMode(markingMode);
            return (inheritTax ? null : taxGroupId, inheritTax, cleanUktzed, inheritUktzed, marking, inheritMarking);
        }

        /// <summary>
        /// УКТ ЗЕД: digits only, 4 to 10 of them; spaces and dots used for readability are
        /// dropped.
        /// </summary>
        internal static string NormalizeUktzed(string value)
        {
            // Spaces and dots are removed before checking, so "8517 12.00" becomes "85171200",
            // which has 8 digits and is accepted. Input that is empty after cleanup returns null,
            // and the caller decides whether that is allowed.
            var clean = new string((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '.').ToArray());
            if (clean.Length == 0) return null;
            if (!clean.All(char.IsDigit) || clean.Length < 4 || clean.Length > 10)
                throw new InvalidOperationException("УКТ ЗЕД має містити від 4 до 10 цифр.");
            return clean;
        }

        /// <summary>
        /// Blank becomes None. Otherwise the trimmed value must match one of the
        /// PrroFiscalMarkingModes constants exactly.
        /// </summary>
        private static string NormalizeMarkingMode(string mode)
        {
            var clean = string.IsNullOrWhiteSpace(mode) ? PrroFiscalMarkingModes.None : mode.Trim();
            if (clean == PrroFiscalMarkingModes.None || clean == PrroFiscalMarkingModes.Optional || clean == PrroFiscalMarkingModes.RequiredPerUnit) return clean;
            throw new InvalidOperationException("Невідомий режим маркування: " + mode + ".");
        }

        /// <summary>
        /// Store membership only. Overrides may point at an inactive group, and Resolve reports
        /// that through TaxGroupActive.
        /// </summary>
        private static void RequireTaxGroupOfStore(SqliteConnection db, SqliteTransaction tx, long storeId, long taxGroupId)
        {
            var group = GetTaxGroup(db, tx, taxGroupId);
            if (group == null || group.StoreId != storeId) throw new InvalidOperationException("Податкову групу #" + taxGroupId + " не знайдено в цьому магазині.");
        }

        /// <summary>
        /// The same store check as above, plus the group must be active; used only for the store
        /// default.
        /// </summary>
        private static void RequireActiveTaxGroup(SqliteConnection db, SqliteTransaction tx, long storeId, long taxGroupId)
        {
            var group = GetTaxGroup(db, tx, taxGroupId);
            if (group == null || group.StoreId != storeId) throw new InvalidOperationException("Податкову групу #" + taxGroupId + " не знайдено в цьому магазині.");
            if (!group.IsActive) throw new InvalidOperationException("Податкова група " + group.Code + " неактивна.");
        }

        /// <summary>
        /// Effective fiscal data of a product: each of tax group, УКТ ЗЕД and marking comes from
        /// the product's own override, else its category's, else (tax group and marking only) the
        /// store default. Barcode and excise requirements come from the resolved tax group.
        /// </summary>
        internal static PrroResolvedProductFiscalSettings Resolve(SqliteConnection db, SqliteTransaction tx, long storeId, long productId)
        {
            // Scalar returns null both for a missing product and for a product with no category;
            // in either case the category level is skipped.
            var categoryId = PrroDb.Scalar(db, tx, "SELECT category_id FROM products WHERE id=@id;", ("@id", productId));
            var category = categoryId == null ? null : GetCategorySettings(db, tx, storeId, Convert.ToInt64(categoryId));
            var product = GetProductSettings(db, tx, storeId, productId);
            var defaults = GetStoreDefaults(db, tx, storeId);
            var resolved = new PrroResolvedProductFiscalSettings
            {
                StoreId = storeId,
                ProductId = productId,
                CategoryId = categoryId == null ? (long?)null : Convert.ToInt64(categoryId)
            };

            // A level counts only if its row exists, its inherit flag is off and it holds a group
            // id. The store default is the last fallback, and when it has no group the TaxGroupId
            // and its source stay unset.
            if (product.Exists && !product.InheritTaxGroup && product.TaxGroupId.HasValue)
            {
                resolved.TaxGroupId = product.TaxGroupId;
                resolved.TaxGroupSource = PrroFiscalSettingSources.Product;
            }
            else if (category != null && category.Exists && !category.InheritTaxGroup && category.TaxGroupId.HasValue)
            {
                resolved.TaxGroupId = category.TaxGroupId;
                resolved.TaxGroupSource = PrroFiscalSettingSources.Category;
            }
            else if (defaults.TaxGroupId.HasValue)
            {
                resolved.TaxGroupId = defaults.TaxGroupId;
                resolved.TaxGroupSource = PrroFiscalSettingSources.StoreDefault;
            }

            // UKTZED has no store-level default. When neither the product nor the category sets
            // one, Uktzed and its source stay unset.
            if (product.Exists && !product.InheritUktzed && !string.IsNullOrWhiteSpace(product.Uktzed))
            {
                resolved.Uktzed = product.Uktzed;
                resolved.UktzedSource = PrroFiscalSettingSources.Product;
            }
            else if (category != null && category.Exists && !category.InheritUktzed && !string.IsNullOrWhiteSpace(category.Uktzed))
            {
                resolved.Uktzed = category.Uktzed;
                resolved.UktzedSource = PrroFiscalSettingSources.Category;
            }

            // Marking always gets a value. When neither override applies it falls back to the
            // store default, and that is None when the store has no defaults row.
            if (product.Exists && !product.InheritMarkingMode)
            {
                resolved.MarkingMode = product.MarkingMode ?? PrroFiscalMarkingModes.None;
                resolved.MarkingModeSource = PrroFiscalSettingSources.Product;
            }
            else if (category != null && category.Exists && !category.InheritMarkingMode)
            {
                resolved.MarkingMode = category.MarkingMode ?? PrroFiscalMarkingModes.None;
                resolved.MarkingModeSource = PrroFiscalSettingSources.Category;
            }
            else
            {
                resolved.MarkingMode = defaults.MarkingMode ?? PrroFiscalMarkingModes.None;
                resolved.MarkingModeSource = PrroFiscalSettingSources.StoreDefault;
            }

            // The group's requirement flags are copied only when the group row is found. An id
            // with no row leaves TaxGroup null and every flag false.
            if (resolved.TaxGroupId.HasValue)
            {
                var group = GetTaxGroup(db, tx, resolved.TaxGroupId.Value);
                resolved.TaxGroup = group;
                if (group != null)
                {
                    resolved.TaxGroupCode = group.Code;
                    resolved.TaxGroupActive = group.IsActive;
                    resolved.ProtocolMappingVerified = group.ProtocolMappingVerified;
                    resolved.RequiresUktzed = group.RequiresUktzed;
                    resolved.RequiresProductBarcode = group.RequiresProductBarcode;
                    resolved.RequiresExciseMark = group.RequiresExciseMark;
                }
            }
            // RequiredPerUnit marking forces RequiresExciseMark on even when the tax group does
            // not ask for it; nothing here turns the flag off.
            if (string.Equals(resolved.MarkingMode, PrroFiscalMarkingModes.RequiredPerUnit, StringComparison.Ordinal))
                resolved.RequiresExciseMark = true;
            return resolved;
        }

        // ---------------------------------------------------------------- payment mappings

        public List<PrroFiscalPaymentMapping> GetPaymentMappings(long storeId)
        {
            using var db = PrroSchema.Open();
            return GetPaymentMappings(db, null, storeId);
        }

        internal static List<PrroFiscalPaymentMapping> GetPaymentMappings(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            // Stored rows are keyed by payment type, compared ordinally. A stored type that is not
            // in PaymentTypes never appears in the result, because the loop below walks
            // PaymentTypes.
            var stored = new Dictionary<string, PrroFiscalPaymentMapping>(StringComparer.Ordinal);
            using (var cmd = PrroDb.Command(db, tx, @"
SELECT payment_type, is_enabled, protocol_code, protocol_name, protocol_mapping_verified, updated_at
FROM prro_fiscal_payment_mappings WHERE store_id=@store;", ("@store", storeId)))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    stored[PrroDb.Str(r, 0)] = new PrroFiscalPaymentMapping
                    {
                        StoreId = storeId,
                        PaymentType = PrroDb.Str(r, 0),
                        IsEnabled = PrroDb.Bool(r, 1),
                        ProtocolCode = PrroDb.Str(r, 2),
                        ProtocolName = PrroDb.Str(r, 3),
                        ProtocolMappingVerified = PrroDb.Bool(r, 4),
                        UpdatedAt = PrroDb.DateOf(r, 5)
                    };
            var result = new List<PrroFiscalPaymentMapping>();
            foreach (var type in PaymentTypes)
            {
                // A type without a stored row is listed unmapped: enabled only in the sense that
                // it is not switched off, but never verified, so it cannot reach a receipt.
                result.Add(stored.TryGetValue(type, out var mapping)
                    ? mapping
                    : new PrroFiscalPaymentMapping { StoreId = storeId, PaymentType = type, IsEnabled = type != "Debt", ProtocolMappingVerified = false });
            }
            return result;
        }

        public void SavePaymentMapping(PrroFiscalPaymentMapping mapping)
        {
            if (mapping == null) throw new ArgumentNullException(nameof(mapping));
            // The type is matched without regard to case and stored in its canonical spelling, so
            // "card" is saved as "Card".
            var type = PaymentTypes.FirstOrDefault(x => string.Equals(x, (mapping.PaymentType ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            if (type == null) throw new InvalidOperationException("Невідомий тип оплати: " + mapping.PaymentType + ".");
            // Debt can be saved, but only with IsEnabled false.
            if (type == "Debt" && mapping.IsEnabled)
                throw new InvalidOperationException("Оплата в борг заблокована для Native ПРРО: перевіреного протоколу для неї немає.");
            var code = (mapping.ProtocolCode ?? string.Empty).Trim();
            var name = (mapping.ProtocolName ?? string.Empty).Trim();
            // A protocol code must be digits only, for example "0" or "1". Verified requires both
            // a code and a name.
            if (code.Length > 0 && !code.All(char.IsDigit))
                throw new InvalidOperationException("Код форми оплати протоколу (PAYFORMCD) має бути числом.");
            if (mapping.ProtocolMappingVerified && (code.Length == 0 || name.Length == 0))
                throw new InvalidOperationException("Verified можна ставити лише разом із кодом і назвою форми оплати.");
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var now = PrroDb.Now();
            // Upsert keyed by store and payment type; an empty code or name is stored as NULL
            // through Text.
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_fiscal_payment_mappings(store_id, payment_type, is_enabled, protocol_code, protocol_name, protocol_mapping_verified, updated_at)
VALUES(@store, @type, @enabled, @code, @name, @verified, @now)
ON CONFLICT(store_id, payment_type) DO UPDATE SET is_enabled=excluded.is_enabled, protocol_code=excluded.protocol_code,
    protocol_name=excluded.protocol_name, protocol_mapping_verified=excluded.protocol_mapping_verified, updated_at=excluded.updated_at;",
                ("@store", mapping.StoreId), ("@type", type), ("@enabled", mapping.IsEnabled), ("@code", PrroDb.Text(code)), ("@name", PrroDb.Text(name)),
                ("@verified", mapping.ProtocolMappingVerified), ("@now", now));
            tx.Commit();
            mapping.PaymentType = type;
            mapping.ProtocolCode = code.Length == 0 ? null : code;
            mapping.ProtocolName = name.Length == 0 ? null : name;
            mapping.UpdatedAt = PrroDb.ParseDate(now);
        }

        // ---------------------------------------------------------------- excise marks

        public List<string> GetSourceMarks(string operationType, long sourceLineId)
        {
            // The operation is normalised before the database is opened, so an invalid operation
            // fails without a connection.
            var operation = NormalizeOperation(operationType);
            using var db = PrroSchema.Open();
            return GetSourceMarks(db, null, operation, sourceLineId);
        }

        internal static List<string> GetSourceMarks(SqliteConnection db, SqliteTransaction tx, string operationType, long sourceLineId)
        {
            var result = new List<string>();
            using var cmd = PrroDb.Command(db, tx, @"
SELECT mark_code FROM prro_fiscal_source_marks WHERE operation_type=@op AND source_line_id=@line ORDER BY ordinal;",
                ("@op", operationType), ("@line", sourceLineId));
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(r.GetString(0));
            return result;
        }

        public void ReplaceSourceMarks(string operationType, long sourceLineId, IEnumerable<string> marks)
        {
            var operation = NormalizeOperation(operationType);
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            // The table name is chosen from the normalised operation, so only one of two fixed
            // names is ever concatenated into the SQL.
            var table = operation == PrroFiscalPayloadOperations.Sale ? "sale_items" : "sale_return_items";
            if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM " + table + " WHERE id=@id;", ("@id", sourceLineId)) == 0)
                throw new InvalidOperationException("Рядок документа " + operation + " #" + sourceLineId + " не знайдено.");
            // Marks are locked once any Frozen payload snapshot of this operation includes the
            // line.
            var frozen = PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_fiscal_payload_items i
JOIN prro_fiscal_payload_snapshots s ON s.id=i.snapshot_id
WHERE s.operation_type=@op AND s.status='Frozen' AND i.source_line_id=@line;", ("@op", operation), ("@line", sourceLineId));
            if (frozen > 0)
                throw new InvalidOperationException("Fiscal payload цього рядка вже заморожено; марки змінювати не можна.");
            ReplaceSourceMarks(db, tx, operation, sourceLineId, marks);
            tx.Commit();
        }

        /// <summary>
        /// This form skips the line-existence and frozen checks, so callers must make them first.
        /// Duplicates are looked for after NormalizeMarks, using exact ordinal comparison. All
        /// existing marks are deleted and the new list is inserted with ordinals 1, 2, 3 in the
        /// given order, so an empty list clears the line's marks.
        /// </summary>
        internal static void ReplaceSourceMarks(SqliteConnection db, SqliteTransaction tx, string operation, long sourceLineId, IEnumerable<string> marks)
        {
            var clean = PrroCashierFiscalPreflightPolicy.NormalizeMarks(marks);
            if (clean.Distinct(StringComparer.Ordinal).Count() != clean.Count)
                throw new InvalidOperationException("Список марок містить дублікати.");
            PrroDb.Execute(db, tx, "DELETE FROM prro_fiscal_source_marks WHERE operation_type=@op AND source_line_id=@line;", ("@op", operation), ("@line", sourceLineId));
            // All marks of one replacement share a single created_at.
            var now = PrroDb.Now();
            for (var i = 0; i < clean.Count; i++)
            {
                PrroDb.Execute(db, tx, @"
INSERT INTO prro_fiscal_source_marks(operation_type, source_line_id, ordinal, mark_code, created_at) VALUES(@op, @line, @ordinal, @mark, @now);",
                    ("@op", operation), ("@line", sourceLineId), ("@ordinal", i + 1), ("@mark", clean[i]), ("@now", now));
            }
        }

        /// <summary>
        /// Matching ignores case and returns the constant's own spelling, so "sale" is stored as
        /// the Sale constant; any other text throws.
        /// </summary>
        private static string NormalizeOperation(string operationType)
        {
            if (string.Equals(operationType, PrroFiscalPayloadOperations.Sale, StringComparison.OrdinalIgnoreCase)) return PrroFiscalPayloadOperations.Sale;
            if (string.Equals(operationType, PrroFiscalPayloadOperations.Return, StringComparison.OrdinalIgnoreCase)) return PrroFiscalPayloadOperations.Return;
            throw new InvalidOperationException("Операція має бути Sale або Return.");
        }
    }
}
