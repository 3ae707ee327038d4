/*
 * Manages native fiscal routing for one store and checks the store's fiscal readiness. Writes go
 * through the repository held in `_routing`. Before a product or category rule is assigned, the
 * code checks two things: the chosen profile must be native, and the target must have no active
 * rule that points to a non-native provider. The read side covers inline route states, profile
 * choices, catalogue lookups, a rule list enriched with profile data, a health report built from
 * counts and issue checks, and a sale preview built from the routing plan plus card payment
 * routes. The second class resolves every active product's fiscal data and also checks store-level
 * prerequisites.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Management of native fiscal routing for the control center and the inline editors of
    /// products and categories: taxpayers, profiles, rules, health and a read-only sale preview.
    /// Rules that belong to another fiscal provider are shown but never overwritten here.
    /// </summary>
    public sealed class PrroRoutingManagementService
    {
        /// <summary>
        /// This single repository instance serves every instance method, and the service caches
        /// nothing itself. Profiles and rules are read again on each call, so the checks and
        /// previews always reflect current database rows.
        /// </summary>
        private readonly FiscalRoutingRepository _routing = new FiscalRoutingRepository();

        public long? TryResolveSingleStoreId() => _routing.TryResolveSingleStoreId();

        public List<LegalEntityRecord> GetLegalEntities(long storeId) => _routing.GetLegalEntities(storeId);

        public long CreateLegalEntity(long storeId, string name, string entityType, string taxId) => _routing.CreateLegalEntity(storeId, name, entityType, taxId);

        public void UpdateLegalEntity(long storeId, long legalEntityId, string name, string entityType, string taxId)
            => _routing.UpdateLegalEntity(storeId, legalEntityId, name, entityType, taxId);

        public void SetLegalEntityActive(long storeId, long legalEntityId, bool isActive) => _routing.SetLegalEntityActive(storeId, legalEntityId, isActive);

        public List<FiscalProfile> GetProfiles(long storeId) => _routing.GetProfiles(storeId);

        public long CreateNativeProfile(long storeId, long legalEntityId, string name, string fiscalNumber, string providerConfigKey, bool isDefault)
            => _routing.CreateNativeProfile(storeId, legalEntityId, name, fiscalNumber, providerConfigKey, isDefault);

        public void UpdateNativeProfile(long storeId, long profileId, long legalEntityId, string name, string fiscalNumber, string providerConfigKey)
            => _routing.UpdateNativeProfile(storeId, profileId, legalEntityId, name, fiscalNumber, providerConfigKey);

        public void SetDefaultProfile(long storeId, long profileId) => _routing.SetDefaultProfile(storeId, profileId);

        public void SetProfileEnabled(long storeId, long profileId, bool isEnabled) => _routing.SetProfileEnabled(storeId, profileId, isEnabled);

        public void DisableRule(long storeId, long ruleId) => _routing.DisableRule(storeId, ruleId);

        public long AssignProduct(long storeId, long productId, long profileId)
        {
            // The profile check runs before the target check, and both throw
            // InvalidOperationException before AssignRule is called. A rejected assignment
            // therefore writes nothing.
            RequireNative(storeId, profileId);
            RequireNotForeign(storeId, FiscalRoutingScopes.Product, productId);
            return _routing.AssignRule(storeId, FiscalRoutingScopes.Product, productId, profileId);
        }

        public long AssignCategory(long storeId, long categoryId, long profileId)
        {
            RequireNative(storeId, profileId);
            RequireNotForeign(storeId, FiscalRoutingScopes.Category, categoryId);
            return _routing.AssignRule(storeId, FiscalRoutingScopes.Category, categoryId, profileId);
        }

        /// <summary>
        /// A profile id sets the explicit native rule; null removes it so the product inherits
        /// from its category or the default.
        /// </summary>
        public void SetProductAssignment(long storeId, long productId, long? profileId)
        {
            // With a value, this delegates to AssignProduct and so gets both checks. With null,
            // only the foreign check runs, so a rule belonging to another provider is never
            // disabled from here.
            if (profileId.HasValue) AssignProduct(storeId, productId, profileId.Value);
            else
            {
                RequireNotForeign(storeId, FiscalRoutingScopes.Product, productId);
                _routing.DisableTargetRule(storeId, FiscalRoutingScopes.Product, productId);
            }
        }

        public void SetCategoryAssignment(long storeId, long categoryId, long? profileId)
        {
            if (profileId.HasValue) AssignCategory(storeId, categoryId, profileId.Value);
            else
            {
                RequireNotForeign(storeId, FiscalRoutingScopes.Category, categoryId);
                _routing.DisableTargetRule(storeId, FiscalRoutingScopes.Category, categoryId);
            }
        }

        private void RequireNative(long storeId, long profileId)
        {
            // Only this store's profiles are searched, so an id belonging to another store is
            // reported as not found rather than assigned.
            var profile = _routing.GetProfiles(storeId).FirstOrDefault(x => x.Id == profileId)
                ?? throw new InvalidOperationException("ПРРО #" + profileId + " не знайдено в цьому магазині.");
            if (!PrroNativeState.IsNative(profile))
                throw new InvalidOperationException("Профіль «" + profile.Name + "» належить провайдеру " + profile.ProviderType + ", а не Native ПРРО.");
        }

        private void RequireNotForeign(long storeId, string scope, long targetId)
        {
            var state = RouteState(storeId, scope, targetId);
            // The state's description names the rule, provider and profile, and it becomes the
            // start of the exception text shown to the user.
            if (state.ManagedByOtherProvider) throw new InvalidOperationException(state.Description + " Native ПРРО його не перезаписує.");
        }

        public PrroInlineRouteState GetProductRouteState(long storeId, long productId) => RouteState(storeId, FiscalRoutingScopes.Product, productId);

        public PrroInlineRouteState GetCategoryRouteState(long storeId, long categoryId) => RouteState(storeId, FiscalRoutingScopes.Category, categoryId);

        private PrroInlineRouteState RouteState(long storeId, string scope, long targetId)
        {
            // Takes the first active rule whose scope matches by ordinal comparison. The ternary
            // chooses which column identifies the target: ProductId for product scope, CategoryId
            // otherwise. Inactive rules never count as the current route.
            var rule = _routing.GetRules(storeId).FirstOrDefault(x => x.IsActive && string.Equals(x.ScopeType, scope, StringComparison.Ordinal)
                && (scope == FiscalRoutingScopes.Product ? x.ProductId == targetId : x.CategoryId == targetId));
            // With no active rule, ManagedByOtherProvider stays false and FiscalProfileId keeps
            // its default. The foreign check therefore passes and the editor shows the target as
            // inheriting.
            if (rule == null) return new PrroInlineRouteState { Description = "Явного правила немає." };
            var profile = _routing.GetProfiles(storeId).FirstOrDefault(x => x.Id == rule.FiscalProfileId);
            // A rule whose profile is missing is not treated as foreign. It falls through to the
            // state below, which marks the profile as not found, so native code may still replace
            // it.
            if (profile != null && !PrroNativeState.IsNative(profile))
            {
                return new PrroInlineRouteState
                {
                    ManagedByOtherProvider = true,
                    Description = "Правило #" + rule.Id + " веде на провайдера " + profile.ProviderType + " («" + profile.Name + "»)."
                };
            }
            return new PrroInlineRouteState
            {
                FiscalProfileId = rule.FiscalProfileId,
                Description = profile == null ? "ПРРО #" + rule.FiscalProfileId + " (не знайдено)" : profile.Name + " · " + profile.LegalEntityName
            };
        }

        /// <summary>
        /// The inherit entry first, then every operational native profile.
        /// </summary>
        public List<PrroInlineProfileChoice> GetInlineProfileChoices(long storeId, string inheritLabel)
        {
            // The inherit entry carries a null profile id, which SetProductAssignment and
            // SetCategoryAssignment treat as removing the explicit rule. If the label is null, the
            // display text falls back to a dash.
            var result = new List<PrroInlineProfileChoice>
            {
                new PrroInlineProfileChoice { FiscalProfileId = null, Name = inheritLabel, Display = inheritLabel ?? "—" }
            };
            // Only profiles that are both native and IsOperational are offered, so the editors
            // cannot pick a profile that the assign path or the health report would reject as
            // unusable.
            foreach (var profile in _routing.GetProfiles(storeId).Where(x => x.IsOperational && PrroNativeState.IsNative(x)))
            {
                result.Add(new PrroInlineProfileChoice
                {
                    FiscalProfileId = profile.Id,
                    Name = profile.Name,
                    Display = profile.Name + " · " + profile.LegalEntityName + (string.IsNullOrWhiteSpace(profile.FiscalNumber) ? string.Empty : " · ФН " + profile.FiscalNumber)
                        + (profile.IsDefault ? " · default" : string.Empty)
                });
            }
            return result;
        }

        public List<PrroRoutingLookupItem> FindProducts(long storeId, string term) => Find("products", term, true);

        public List<PrroRoutingLookupItem> FindCategories(long storeId, string term) => Find("product_categories", term, false);

        private static List<PrroRoutingLookupItem> Find(string table, string term, bool products)
        {
            // A null term becomes empty. The SQL branch @term='' then matches every row, so an
            // empty search lists up to 100 rows in name order.
            var clean = (term ?? string.Empty).Trim();
            var result = new List<PrroRoutingLookupItem>();
            using var db = Database.OpenConnection();
            // A product matches on name through contains_ci, or exactly on internal code, SKU, any
            // of its barcodes, or its id written as text, and only active products are searched. A
            // category matches on name or id. Example: term "15" returns the product with id 15
            // and any product whose name contains "15".
            var sql = products
                ? @"SELECT id, name FROM products p
                    WHERE p.is_active=1 AND (@term='' OR contains_ci(p.name, @term)=1 OR p.internal_code=@term OR p.sku=@term
                          OR EXISTS(SELECT 1 FROM product_barcodes b WHERE b.product_id=p.id AND b.barcode=@term) OR CAST(p.id AS TEXT)=@term)
                    ORDER BY p.name COLLATE NOCASE LIMIT 100;"
                : @"SELECT id, name FROM product_categories c
                    WHERE (@term='' OR contains_ci(c.name, @term)=1 OR CAST(c.id AS TEXT)=@term)
                    ORDER BY c.name COLLATE NOCASE LIMIT 100;";
            // The term is bound as a parameter, so it is compared as a value and never spliced
            // into the SQL text.
            using var cmd = PrroDb.Command(db, null, sql, ("@term", clean));
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(new PrroRoutingLookupItem { Id = r.GetInt64(0), Name = PrroDb.Str(r, 1) });
            return result;
        }

        public List<PrroRoutingAssignmentRow> GetAssignments(long storeId)
        {
            // Profiles are keyed by id so each rule row can be enriched with a dictionary lookup
            // instead of a query per rule.
            var profiles = _routing.GetProfiles(storeId).ToDictionary(x => x.Id);
            var result = new List<PrroRoutingAssignmentRow>();
            using var db = Database.OpenConnection();
            // COALESCE takes the product id for product rules and the category id otherwise. The
            // LEFT JOINs let a rule whose target row is gone still appear, with an empty name.
            // Inactive rules are included. Rows are ordered by scope, then name without regard to
            // case, then rule id.
            using var cmd = PrroDb.Command(db, null, @"
SELECT r.id, r.scope_type, COALESCE(r.product_id, r.category_id), COALESCE(p.name, c.name, ''), r.fiscal_profile_id, r.is_active
FROM fiscal_routing_rules r
LEFT JOIN products p ON p.id=r.product_id
LEFT JOIN product_categories c ON c.id=r.category_id
WHERE r.store_id=@store ORDER BY r.scope_type, COALESCE(p.name, c.name) COLLATE NOCASE, r.id;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // When the rule's profile is not among this store's profiles, the profile name,
                // legal entity and provider stay null, and ProfileEnabled and LegalEntityActive
                // become false.
                profiles.TryGetValue(r.GetInt64(4), out var profile);
                result.Add(new PrroRoutingAssignmentRow
                {
                    RuleId = r.GetInt64(0),
                    StoreId = storeId,
                    ScopeType = PrroDb.Str(r, 1),
                    TargetId = PrroDb.Long(r, 2),
                    TargetName = PrroDb.Str(r, 3),
                    FiscalProfileId = r.GetInt64(4),
                    FiscalProfileName = profile?.Name,
                    LegalEntityName = profile?.LegalEntityName,
                    ProviderType = profile?.ProviderType,
                    ProfileEnabled = profile?.IsEnabled ?? false,
                    LegalEntityActive = profile?.LegalEntityIsActive ?? false,
                    IsActive = PrroDb.Bool(r, 5)
                });
            }
            return result;
        }

        public PrroRoutingHealthReport GetHealthReport(long storeId)
        {
            var report = new PrroRoutingHealthReport { StoreId = storeId };
            var entities = _routing.GetLegalEntities(storeId);
            var profiles = _routing.GetProfiles(storeId);
            // The native subset drives the profile counts and checks. The default-profile check
            // below uses the full profile list instead.
            var native = profiles.Where(PrroNativeState.IsNative).ToList();
            // Only active rules are counted or checked. Disabled rules from GetAssignments take no
            // part in the report.
            var assignments = GetAssignments(storeId).Where(x => x.IsActive).ToList();
            report.ActiveLegalEntities = entities.Count(x => x.IsActive);
            report.NativeProfiles = native.Count;
            report.OperationalNativeProfiles = native.Count(x => x.IsOperational);
            report.ProductRules = assignments.Count(x => x.ScopeType == FiscalRoutingScopes.Product);
            report.CategoryRules = assignments.Count(x => x.ScopeType == FiscalRoutingScopes.Category);
            // Queue counts use a connection of their own that is closed right after the count.
            using (var db = Database.OpenConnection())
                report.Queue = PrroFiscalJobStore.CountForStore(db, null, storeId);

            void Add(string severity, string code, string message) => report.Issues.Add(new PrroRoutingHealthIssue { Severity = severity, Code = code, Message = message });
            // Issues are appended in a fixed order: legal entity, native profiles, default
            // profile, fiscal numbers, rules, queue.
            if (report.ActiveLegalEntities == 0)
                Add(PrroRoutingHealthSeverities.Error, "NO_LEGAL_ENTITY", "Немає активного ФОП або юридичної особи.");
            // The operational check is an else branch, so a store with no native profiles gets
            // only NO_NATIVE_PROFILE and not both errors.
            if (native.Count == 0)
                Add(PrroRoutingHealthSeverities.Error, "NO_NATIVE_PROFILE", "Немає жодного профілю Native ПРРО.");
            else if (report.OperationalNativeProfiles == 0)
                Add(PrroRoutingHealthSeverities.Error, "NO_OPERATIONAL_PROFILE", "Усі профілі Native ПРРО вимкнені або їх суб'єкти неактивні.");
            // The default is taken from all profiles, so a non-native default still counts as set.
            // A missing default is only a warning, but a default that is not operational is an
            // error.
            var defaultProfile = profiles.FirstOrDefault(x => x.IsDefault);
            if (defaultProfile == null)
                Add(PrroRoutingHealthSeverities.Warning, "NO_DEFAULT_PROFILE", "ПРРО за замовчуванням не задано: товари без правила не матимуть маршруту.");
            else if (!defaultProfile.IsOperational)
                Add(PrroRoutingHealthSeverities.Error, "DEFAULT_UNAVAILABLE", "ПРРО за замовчуванням «" + defaultProfile.Name + "» вимкнено або його суб'єкт неактивний.");
            // Only operational native profiles are checked for a blank fiscal number. Disabled
            // ones are already covered above.
            foreach (var profile in native.Where(x => x.IsOperational && string.IsNullOrWhiteSpace(x.FiscalNumber)))
                Add(PrroRoutingHealthSeverities.Warning, "FISCAL_NUMBER_MISSING", "ПРРО «" + profile.Name + "» не має фіскального номера.");
            // A rule is either reported as an error for a non-operational target or, if
            // operational, checked for a foreign provider. No rule is listed under both codes.
            foreach (var rule in assignments.Where(x => !x.IsOperational))
                Add(PrroRoutingHealthSeverities.Error, "RULE_TARGET_UNAVAILABLE", rule.ScopeDisplay + " «" + rule.TargetName + "» маршрутизовано на недоступний ПРРО «" + rule.FiscalProfileName + "».");
            foreach (var rule in assignments.Where(x => x.IsOperational && !string.Equals(x.ProviderType, FiscalProviderTypes.OutPostPrro, StringComparison.Ordinal)))
                Add(PrroRoutingHealthSeverities.Info, "FOREIGN_PROVIDER_RULE", rule.ScopeDisplay + " «" + rule.TargetName + "» обслуговує провайдер " + rule.ProviderType + ".");
            // Queue figures become warnings only when positive. Zero pending reviews or errors add
            // nothing.
            if (report.Queue.NeedsReview > 0)
                Add(PrroRoutingHealthSeverities.Warning, "QUEUE_NEEDS_REVIEW", "Фіскальних документів з невизначеним результатом: " + report.Queue.NeedsReview + ".");
            if (report.Queue.Error > 0)
                Add(PrroRoutingHealthSeverities.Warning, "QUEUE_ERRORS", "Фіскальних документів з помилкою: " + report.Queue.Error + ".");
            return report;
        }

        /// <summary>
        /// Read-only preview of how a posted sale would be split into receipts; nothing is
        /// stored and no job is created.
        /// </summary>
        public PrroSaleRoutePreview PreviewSale(long storeId, long saleId)
        {
            using var db = Database.OpenConnection();
            // The sale's store is found through its cash register. Because of the inner join, a
            // sale without a matching register row yields null and is reported as not found.
            var saleStore = PrroDb.Scalar(db, null, "SELECT cr.store_id FROM sales s JOIN cash_registers cr ON cr.id=s.cash_register_id WHERE s.id=@id;", ("@id", saleId));
            if (saleStore == null) throw new InvalidOperationException("Продаж #" + saleId + " не знайдено.");
            // Comparing against the requested store stops a preview of another store's sale even
            // when the sale id exists.
            if (Convert.ToInt64(saleStore) != storeId) throw new InvalidOperationException("Продаж #" + saleId + " належить іншому магазину.");
            // The plan is computed on the same connection with no transaction argument, and
            // nothing in the preview is written back.
            var plan = FiscalRoutingRepository.PlanSale(db, null, storeId, saleId);
            var preview = new PrroSaleRoutePreview
            {
                StoreId = storeId,
                SaleId = saleId,
                IsValid = plan.IsValid,
                IsSplit = plan.IsSplit,
                Total = plan.SaleTotal,
                Errors = plan.Errors.ToList(),
                Warnings = plan.Warnings.ToList()
            };
            // The table check lets the preview work on databases that lack prro_payment_routes. In
            // that case every card leg is described as having no merchant route.
            var routesAvailable = PrroDb.ScalarLong(db, null, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='prro_payment_routes';") > 0;
            var routes = routesAvailable ? PrroAcquiringRoutingService.GetPaymentRoutes(db, null, storeId) : new List<PrroPaymentRouteRecord>();
            foreach (var leg in plan.Legs)
            {
                // A leg routed to a provider other than OutPostPrro is still listed, but it also
                // gets a warning that names its ordinal and provider.
                if (!string.Equals(leg.ProviderType, FiscalProviderTypes.OutPostPrro, StringComparison.Ordinal))
                    preview.Warnings.Add("Частина " + leg.Ordinal + " маршрутизована на провайдера " + leg.ProviderType + ".");
                // Card amounts are summed with a case-insensitive comparison against "Card". This
                // sum decides whether an acquiring summary is shown at all.
                var card = leg.Payments.Where(x => string.Equals(x.PaymentType, "Card", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
                // The first route that is active, has its merchant enabled, matches the leg's
                // profile and has card payment type becomes the leg's acquiring route.
                var route = routes.FirstOrDefault(x => x.IsActive && x.MerchantEnabled && x.FiscalProfileId == leg.FiscalProfileId
                    && string.Equals(x.PaymentType, PrroPaymentRouteTypes.Card, StringComparison.OrdinalIgnoreCase));
                preview.Legs.Add(new PrroSaleRoutePreviewLeg
                {
                    Ordinal = leg.Ordinal,
                    FiscalProfileId = leg.FiscalProfileId,
                    FiscalProfileName = leg.FiscalProfileName,
                    LegalEntityName = leg.LegalEntityName,
                    FiscalNumber = leg.FiscalNumber,
                    ProviderType = leg.ProviderType,
                    Amount = leg.TotalAmount,
                    ItemCount = leg.Items.Count,
                    PaymentSummary = leg.Payments.Count == 0 ? "—" : string.Join(" · ", leg.Payments.Select(x => x.PaymentType + " " + x.Amount.ToString("N2", CultureInfo.CurrentCulture))),
                    AcquiringSummary = card <= 0m ? "—" : route == null
                        ? LocalizationService.T("картка без merchant-маршруту (зовнішній термінал)")
                        : route.MerchantProfileName + " · " + card.ToString("N2", CultureInfo.CurrentCulture)
                });
            }
            return preview;
        }
    }

    /// <summary>
    /// Readiness of the active catalogue for native receipts: each product's effective tax
    /// group, УКТ ЗЕД, marking and barcode against what its tax group requires, plus the
    /// store-level prerequisites.
    /// </summary>
    public sealed class PrroCatalogFiscalReadinessService
    {
        public PrroCatalogFiscalReadinessReport Build(long storeId)
        {
            // One connection serves the whole report: the profile, default, mapping and product
            // queries, and every per-product Resolve call.
            using var db = PrroSchema.Open();
            var report = new PrroCatalogFiscalReadinessReport { StoreId = storeId };

            var profiles = FiscalRoutingRepository.GetProfiles(db, null, storeId).Where(PrroNativeState.IsNative).ToList();
            // The store needs at least one native profile that is both operational and has a
            // non-blank fiscal number. Otherwise a single store issue is added.
            if (!profiles.Any(x => x.IsOperational && !string.IsNullOrWhiteSpace(x.FiscalNumber)))
                report.StoreIssues.Add("Немає робочого профілю Native ПРРО з фіскальним номером.");
            var defaults = PrroFiscalDataRepository.GetStoreDefaults(db, null, storeId);
            // The default tax group is checked only when one is set. A group that is missing or
            // inactive adds a store issue.
            if (defaults.TaxGroupId.HasValue)
            {
                var group = PrroFiscalDataRepository.GetTaxGroup(db, null, defaults.TaxGroupId.Value);
                if (group == null || !group.IsActive) report.StoreIssues.Add("Store default податкова група недоступна або неактивна.");
            }
            // Debt mappings are skipped outright and disabled mappings are ignored. Each enabled
            // mapping must be verified and have a non-blank protocol code.
            foreach (var mapping in PrroFiscalDataRepository.GetPaymentMappings(db, null, storeId).Where(x => x.PaymentType != "Debt"))
            {
                if (!mapping.IsEnabled) continue;
                if (!mapping.ProtocolMappingVerified || string.IsNullOrWhiteSpace(mapping.ProtocolCode))
                    report.StoreIssues.Add("Форма оплати «" + mapping.PaymentType + "» не звірена з протоколом.");
            }

            // Products are collected into a list first, so the reader is closed before Resolve
            // issues its own queries on the same connection.
            var sources = new List<PrroCatalogFiscalProductSource>();
            using (var cmd = PrroDb.Command(db, null, @"
SELECT p.id, p.name, p.category_id, c.name,
       EXISTS(SELECT 1 FROM product_barcodes b WHERE b.product_id=p.id AND trim(b.barcode)<>'')
FROM products p LEFT JOIN product_categories c ON c.id=p.category_id
WHERE p.is_active=1 ORDER BY p.name COLLATE NOCASE, p.id;"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    sources.Add(new PrroCatalogFiscalProductSource
                    {
                        ProductId = r.GetInt64(0),
                        ProductName = PrroDb.Str(r, 1),
                        CategoryId = PrroDb.NLong(r, 2),
                        CategoryName = PrroDb.Str(r, 3),
                        HasBarcode = PrroDb.Bool(r, 4)
                    });
            report.ActiveProducts = sources.Count;
            foreach (var source in sources)
            {
                // Resolve supplies the effective tax group, УКТ ЗЕД and marking values for the
                // product, together with the source each value was taken from.
                var resolved = PrroFiscalDataRepository.Resolve(db, null, storeId, source.ProductId);
                var row = new PrroCatalogFiscalReadinessRow
                {
                    ProductId = source.ProductId,
                    ProductName = source.ProductName,
                    CategoryName = source.CategoryName,
                    TaxGroupCode = resolved.TaxGroupCode,
                    TaxGroupSource = resolved.TaxGroupSource,
                    Uktzed = resolved.Uktzed,
                    UktzedSource = resolved.UktzedSource,
                    MarkingMode = resolved.MarkingMode,
                    HasBarcode = source.HasBarcode
                };
                // The tax group checks are chained with else, so only the first failure is
                // reported: missing group, then inactive group, then an unverified protocol
                // mapping.
                if (!resolved.TaxGroupId.HasValue || resolved.TaxGroup == null) row.Issues.Add("немає податкової групи");
                else if (!resolved.TaxGroupActive) row.Issues.Add("податкова група " + resolved.TaxGroupCode + " неактивна");
                else if (!resolved.ProtocolMappingVerified) row.Issues.Add("група " + resolved.TaxGroupCode + " не звірена з протоколом");
                // The УКТ ЗЕД and barcode checks apply only when the resolved data says they are
                // required, and each can add its own issue alongside a tax group issue.
                if (resolved.RequiresUktzed && string.IsNullOrWhiteSpace(resolved.Uktzed)) row.Issues.Add("потрібен УКТ ЗЕД");
                if (resolved.RequiresProductBarcode && !source.HasBarcode) row.Issues.Add("потрібен штрихкод");
                report.Rows.Add(row);
            }
            // The ready count is taken after all rows are built, so it uses each row's final issue
            // list.
            report.ReadyProducts = report.Rows.Count(x => x.IsReady);
            return report;
        }
    }
}
