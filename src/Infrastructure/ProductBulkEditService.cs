/*
 * Defines the request, preview and result shapes of a bulk product edit, and the service that
 * carries it out. LoadCandidates lists products for selection. Preview validates a request and
 * runs Plan inside a read transaction; Plan computes each product's new state, its "was → becomes"
 * strings and a fingerprint of the values it read. Apply takes a backup, then re-runs Plan inside
 * a write transaction. It rejects the whole package if the product set or any fingerprint differs
 * from the preview, and otherwise saves changed cards, posts one inventory for stock changes and
 * writes an audit record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Models
{
    /// <summary>
    /// What a bulk edit does to the chosen products. Each part acts only when its operation or
    /// Change flag is set.
    /// </summary>
    public sealed class ProductBulkEditRequest
    {
        /// <summary>
        /// May contain duplicates; Validate counts distinct ids, and Plan works on a set of them.
        /// </summary>
        public List<long> ProductIds { get; set; } = new List<long>();
        /// <summary>
        /// The warehouse whose movements give the stock being shown and changed, and where
        /// correction movements are posted.
        /// </summary>
        public long WarehouseId { get; set; } = 1;
        public bool ChangeCategory { get; set; }
        /// <summary>
        /// When ChangeCategory is set and this is null, Apply creates a category from CategoryName.
        /// If that name is blank, the products are left with no category.
        /// </summary>
        public long? CategoryId { get; set; }
        /// <summary>
        /// A category name to create when CategoryId is null and a change is asked.
        /// </summary>
        public string CategoryName { get; set; }
        public bool ChangeUnit { get; set; }
        public string UnitName { get; set; }
        public bool ChangeActive { get; set; }
        public bool IsActive { get; set; }
        public bool ChangeMiniT400TaxNumber { get; set; }
        /// <summary>
        /// Checked by MiniT400TaxGroups.IsValidTaxNumber only when ChangeMiniT400TaxNumber is set.
        /// </summary>
        public int MiniT400TaxNumber { get; set; }
        public BulkNameOperation NameOperation { get; set; }
        public string NameFind { get; set; }
        public string NameValue { get; set; }
        public BulkNumericOperation PurchasePriceOperation { get; set; }
        public decimal PurchasePriceValue { get; set; }
        public BulkNumericOperation RetailPriceOperation { get; set; }
        public decimal RetailPriceValue { get; set; }
        /// <summary>
        /// Used only when RetailPriceOperation is not None; price changes without an operation are
        /// never re-rounded.
        /// </summary>
        public BulkRoundingMode RetailRounding { get; set; }
        public BulkNumericOperation MinimumPriceOperation { get; set; }
        public decimal MinimumPriceValue { get; set; }
        public BulkNumericOperation MinimumStockOperation { get; set; }
        public decimal MinimumStockValue { get; set; }
        /// <summary>
        /// Services never get a stock change, whatever is chosen here.
        /// </summary>
        public BulkStockOperation StockOperation { get; set; }
        public decimal StockValue { get; set; }
        /// <summary>
        /// Trimmed and added both to the audit text and to the comment of the posted inventory.
        /// </summary>
        public string Comment { get; set; }
    }

    /// <summary>
    /// One product of the bulk-edit preview: each column shows "was → becomes" for what changes.
    /// </summary>
    public sealed class ProductBulkPreviewRow
    {
        public string InternalCode { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Unit { get; set; }
        public string PurchasePrice { get; set; }
        public string RetailPrice { get; set; }
        public string MinimumPrice { get; set; }
        public string MinimumStock { get; set; }
        public string Active { get; set; }
        public string TaxGroup { get; set; }
        public string Stock { get; set; }
        /// <summary>
        /// These two flags decide what Apply writes: CatalogChanged rows are saved as cards, and
        /// StockChanged rows go into the inventory document.
        /// </summary>
        public bool CatalogChanged { get; set; }
        public bool StockChanged { get; set; }

        /// <summary>
        /// The internal members carry the planned state from Plan to Apply; they are not shown in
        /// the grid.
        /// </summary>
        internal long ProductId { get; set; }
        internal Product After { get; set; }
        internal decimal StockBefore { get; set; }
        internal decimal StockAfter { get; set; }
        /// <summary>
        /// Joined values of the product as read before any change, including stock, barcodes, code
        /// and SKU. Apply compares it between the preview and a fresh plan.
        /// </summary>
        internal string Fingerprint { get; set; }
    }

    /// <summary>
    /// A product in the bulk-edit list, with its tick.
    /// </summary>
    public sealed class ProductBulkSelectionRow : INotifyPropertyChanged
    {
        private bool _isSelected;
        public Product Product { get; set; }
        /// <summary>
        /// These pass-through members read Product, so Product must be set before a grid binds the
        /// row.
        /// </summary>
        public long Id => Product.Id;
        public string InternalCode => Product.InternalCode;
        public string Sku => Product.Sku;
        public string BarcodeDisplay => Product.BarcodeDisplay;
        public string Name => Product.Name;
        public string CategoryName => Product.CategoryName;
        public decimal RetailPrice => Product.RetailPrice;
        public decimal StockQuantity => Product.StockQuantity;
        public decimal MinimumStock => Product.MinimumStock;
        public bool IsActive => Product.IsActive;

        public bool IsSelected
        {
            get { return _isSelected; }
            // Raises PropertyChanged only when the value actually changes.
            set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public sealed class ProductBulkEditResult
    {
        /// <summary>
        /// Counts distinct ids, so a repeated id is counted once.
        /// </summary>
        public int SelectedCount { get; set; }
        public int CatalogChangedCount { get; set; }
        public int StockChangedCount { get; set; }
        public string InventoryNumber { get; set; }
        /// <summary>
        /// Null when the backup call returns null.
        /// </summary>
        public string BackupFilePath { get; set; }
    }
}

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Bulk edit of catalogue cards and stock: load candidates, preview every change, then apply
    /// the previewed package in one transaction after a PRE_BULK_PRODUCTS backup. A product that
    /// changed since the preview rejects the whole package. Stock is never rewritten in place: a
    /// posted inventory document with correction movements records every change.
    /// </summary>
    public sealed class ProductBulkEditService
    {
        /// <summary>
        /// Enforced by Validate on the distinct id count.
        /// </summary>
        public const int MaximumProducts = 10000;

        /// <summary>
        /// Products whose ids are in includeIds come first, whatever the limit. Other products then
        /// fill up to the limit, with a limit below 1 treated as 1. Example: limit 100 with 30
        /// included ids gives 30 + 70. With 120 included ids, no others are added. The result is
        /// sorted by name, then id.
        /// </summary>
        public List<Product> LoadCandidates(long warehouseId, IEnumerable<long> includeIds, int limit)
        {
            var include = new HashSet<long>(includeIds ?? Enumerable.Empty<long>());
            var list = new List<Product>();
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(true))
            {
                var all = ReadProducts(connection, tx, warehouseId, null);
                list.AddRange(all.Where(x => include.Contains(x.Id)));
                list.AddRange(all.Where(x => !include.Contains(x.Id)).Take(Math.Max(0, Math.Max(1, limit) - list.Count)));
                tx.Commit();
            }
            return list.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Id).ToList();
        }

        public List<ProductBulkPreviewRow> Preview(ProductBulkEditRequest request)
        {
            // Validate runs before any database work. Committing only ends the read transaction,
            // because Plan writes nothing.
            Validate(request);
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(true))
            {
                var rows = Plan(connection, tx, request);
                tx.Commit();
                return rows;
            }
        }

        public ProductBulkEditResult Apply(ProductBulkEditRequest request, IReadOnlyList<ProductBulkPreviewRow> preview, User user)
        {
            // Permission checks come before any backup or write. Stock changes also need
            // inventory.count. Choosing a new category by name also needs categories.manage, even
            // when that name is blank.
            PermissionService.Demand(user, "products.edit", "масово змінювати товари");
            Validate(request);
            if (request.StockOperation != BulkStockOperation.None)
                PermissionService.Demand(user, "inventory.count", "змінювати фактичні залишки");
            if (request.ChangeCategory && !request.CategoryId.HasValue)
                PermissionService.Demand(user, "categories.manage", "створювати категорії");
            // Apply refuses to run without a preview, because the preview's fingerprints are what
            // guard against concurrent changes.
            if (preview == null || preview.Count == 0) throw new InvalidOperationException("Спочатку сформуйте попередній перегляд.");

            var result = new ProductBulkEditResult { SelectedCount = request.ProductIds.Distinct().Count() };
            // The backup is taken before the write transaction opens, so it holds the state before
            // this package. It stays on disk even if the package is later rolled back.
            result.BackupFilePath = new BackupService().CreatePreBulkProductsBackup()?.FilePath;
            var repository = new ProductRepository();
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // Plan runs again inside the write transaction so the saved values come from
                    // the current data. The shown rows are used only for comparison.
                    var fresh = Plan(connection, tx, request).ToDictionary(x => x.ProductId);
                    var shown = preview.ToDictionary(x => x.ProductId);
                    // A different product count, a product missing from the preview or any changed
                    // fingerprint rejects the whole package; no product is saved on its own.
                    if (fresh.Count != shown.Count || fresh.Values.Any(x => !shown.ContainsKey(x.ProductId) || shown[x.ProductId].Fingerprint != x.Fingerprint))
                        throw new InvalidOperationException("Товари змінилися після попереднього перегляду. Оновіть список і сформуйте перегляд знову.");
                    long? categoryId = null;
                    // The new category is created once and given to every changed card. Plan had
                    // left CategoryId null for these rows.
                    if (request.ChangeCategory && !request.CategoryId.HasValue && !string.IsNullOrWhiteSpace(request.CategoryName))
                        categoryId = repository.AddCategoryInTransaction(request.CategoryName, connection, tx);
                    // One UTC round-trip timestamp is shared by every record this package writes.
                    var now = DateTime.UtcNow.ToString("o");
                    foreach (var row in fresh.Values.Where(x => x.CatalogChanged))
                    {
                        if (categoryId.HasValue) row.After.CategoryId = categoryId;
                        repository.SaveInTransaction(row.After, user.Id, connection, tx, "BulkEdit");
                        result.CatalogChangedCount++;
                    }
                    // All stock changes go into a single posted inventory rather than one document
                    // per product.
                    var stock = fresh.Values.Where(x => x.StockChanged).ToList();
                    if (stock.Count > 0)
                    {
                        result.InventoryNumber = PostStockInventory(connection, tx, request, stock, user.Id, now);
                        result.StockChangedCount = stock.Count;
                    }
                    // The audit record uses entity id 0 and lists the selected, card and stock
                    // counts, the inventory number when there is one, and the trimmed comment.
                    BatchExpiryRepository.Audit(connection, tx, user.Id, "PRODUCTS_BULK_EDIT", "Product", 0,
                        "вибрано=" + result.SelectedCount + "; картки=" + result.CatalogChangedCount + "; залишки=" + result.StockChangedCount +
                        (result.InventoryNumber == null ? string.Empty : "; " + result.InventoryNumber) + "; " + (request.Comment ?? string.Empty).Trim(), now);
                    tx.Commit();
                }
                catch
                {
                    // A failing rollback is ignored so that the original exception, not the
                    // rollback error, reaches the caller.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
            return result;
        }

        // ── rules ─────────────────────────────────────────────────────────

        /// <summary>
        /// Applies a numeric operation: Set 12 gives 12; +10 % of 50 gives 55; −10 % of 50 gives 45;
        /// Add/Subtract add or take the value; MarkupFromPurchase 30 on a purchase price of 40 gives
        /// 52; PercentOfRetail 90 of a retail price of 60 gives 54. Results never go below zero.
        /// </summary>
        public static decimal ApplyNumber(BulkNumericOperation operation, decimal current, decimal value, decimal purchaseAfter, decimal retailAfter)
        {
            // Plan passes the after-change purchase and retail prices as the last two arguments,
            // so markup and percent operations follow earlier changes in the same package.
            decimal result;
            switch (operation)
            {
                case BulkNumericOperation.Set: result = value; break;
                case BulkNumericOperation.IncreasePercent: result = current * (100m + value) / 100m; break;
                case BulkNumericOperation.DecreasePercent: result = current * (100m - value) / 100m; break;
                case BulkNumericOperation.Add: result = current + value; break;
                case BulkNumericOperation.Subtract: result = current - value; break;
                case BulkNumericOperation.MarkupFromPurchase: result = purchaseAfter * (100m + value) / 100m; break;
                case BulkNumericOperation.PercentOfRetail: result = retailAfter * value / 100m; break;
                // None or an unknown operation returns the current value unchanged, without
                // rounding or clamping.
                default: return current;
            }
            // Rounds to four decimals, halves away from zero, then clamps at zero: DecreasePercent
            // 150 on 50 gives −25, stored as 0.
            return Math.Max(0m, Math.Round(result, 4, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Retail rounding: ShopTenth follows the shop's rule; 12.34 gives 12.30 (nearest tenth),
        /// 12.40 (up to a tenth), 12.50 (nearest or up to a half), 13 (up to whole) or 12.90 (next
        /// ending .90; 12.95 gives 13.90).
        /// </summary>
        public static decimal RoundRetail(decimal price, BulkRoundingMode mode)
        {
            // Any mode not listed, including ShopTenth, uses PricingRules.ToConfiguredRetailPrice.
            switch (mode)
            {
                case BulkRoundingMode.NearestTenth: return Math.Round(price, 1, MidpointRounding.AwayFromZero);
                case BulkRoundingMode.UpTenth: return Math.Ceiling(price * 10m) / 10m;
                case BulkRoundingMode.NearestHalf: return Math.Round(price * 2m, MidpointRounding.AwayFromZero) / 2m;
                case BulkRoundingMode.UpHalf: return Math.Ceiling(price * 2m) / 2m;
                case BulkRoundingMode.UpWhole: return Math.Ceiling(price);
                case BulkRoundingMode.NextEnding90:
                    // A price already ending in .90 stays the same, because ending ≥ price. 13.00
                    // gives 13.90, and 12.91 gives 13.90.
                    var ending = Math.Floor(price) + 0.9m;
                    return ending >= price ? ending : ending + 1m;
                default: return PricingRules.ToConfiguredRetailPrice(price);
            }
        }

        /// <summary>
        /// Checks run in order and the first failure throws, so the user sees one message at a
        /// time.
        /// </summary>
        private static void Validate(ProductBulkEditRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var ids = (request.ProductIds ?? new List<long>()).Distinct().ToList();
            if (ids.Count == 0) throw new InvalidOperationException("Позначте хоча б один товар.");
            if (ids.Count > MaximumProducts) throw new InvalidOperationException("За один пакет можна змінити до 10 000 товарів.");
            if (request.ChangeUnit && (string.IsNullOrWhiteSpace(request.UnitName) || request.UnitName.Trim().Length > 30))
                throw new InvalidOperationException("Одиниця виміру: від 1 до 30 символів.");
            if (request.ChangeMiniT400TaxNumber && !MiniT400TaxGroups.IsValidTaxNumber(request.MiniT400TaxNumber))
                throw new InvalidOperationException("Податкова група повинна бути в межах 1–5.");
            if (request.NameOperation == BulkNameOperation.Replace && string.IsNullOrEmpty(request.NameFind))
                throw new InvalidOperationException("Укажіть текст, який треба замінити в назві.");
            if ((request.NameOperation == BulkNameOperation.Prefix || request.NameOperation == BulkNameOperation.Suffix) && string.IsNullOrWhiteSpace(request.NameValue))
                throw new InvalidOperationException("Укажіть префікс або суфікс назви.");
            // The 0 to 1 000 000 000 range applies to every value, even for fields whose operation
            // is None.
            foreach (var value in new[] { request.PurchasePriceValue, request.RetailPriceValue, request.MinimumPriceValue, request.MinimumStockValue, request.StockValue })
                if (value < 0 || value > 1000000000m) throw new InvalidOperationException("Значення змін мають бути від 0 до 1 000 000 000.");
            // Rejected because they would read the field they are computing (retail as a percent
            // of retail), or would need a purchase price derived from itself or from retail.
            if (request.RetailPriceOperation == BulkNumericOperation.PercentOfRetail || request.PurchasePriceOperation == BulkNumericOperation.MarkupFromPurchase || request.PurchasePriceOperation == BulkNumericOperation.PercentOfRetail)
                throw new InvalidOperationException("Ця операція недоступна для цього поля.");
            // StockValue may have at most three decimals: 1.234 passes, 1.2345 is rejected. The
            // check only applies when a stock operation is chosen.
            if (request.StockOperation != BulkStockOperation.None && decimal.Round(request.StockValue, 3) != request.StockValue)
                throw new InvalidOperationException("Кількість залишку: максимум три знаки після коми.");
        }

        private static List<ProductBulkPreviewRow> Plan(SqliteConnection connection, SqliteTransaction tx, ProductBulkEditRequest request)
        {
            var ids = new HashSet<long>(request.ProductIds);
            var products = ReadProducts(connection, tx, request.WarehouseId, ids);
            // If any selected id is no longer in the catalogue, the whole plan is refused instead
            // of editing the rest.
            if (products.Count != ids.Count) throw new InvalidOperationException("Частину вибраних товарів не знайдено. Оновіть список.");
            string categoryName = null;
            if (request.ChangeCategory && request.CategoryId.HasValue)
            {
                // An existing category is looked up by id so the preview can show its name; an id
                // with no row throws.
                using (var command = BatchExpiryRepository.Command(connection, tx, "SELECT name FROM product_categories WHERE id=@id", "@id", request.CategoryId.Value))
                    categoryName = command.ExecuteScalar() as string ?? throw new InvalidOperationException("Категорію не знайдено.");
            }
            else if (request.ChangeCategory) categoryName = (request.CategoryName ?? string.Empty).Trim();

            var rows = new List<ProductBulkPreviewRow>();
            foreach (var p in products)
            {
                // Changes are made on a copy, so p stays the "before" state for the display
                // strings, the change flags and the fingerprint.
                var after = Copy(p);
                if (request.ChangeCategory) { after.CategoryId = request.CategoryId; after.CategoryName = categoryName ?? string.Empty; }
                // The unit, purchase price, minimum stock and stock are never changed for
                // services.
                if (request.ChangeUnit && !p.IsService) after.UnitName = UnitRules.Normalize(request.UnitName);
                if (request.ChangeActive) after.IsActive = request.IsActive;
                if (request.ChangeMiniT400TaxNumber) after.MiniT400TaxNumber = request.MiniT400TaxNumber;
                switch (request.NameOperation)
                {
                    case BulkNameOperation.Prefix: after.Name = request.NameValue.Trim() + " " + p.Name; break;
                    case BulkNameOperation.Suffix: after.Name = p.Name + " " + request.NameValue.Trim(); break;
                    // Replace changes every occurrence of NameFind and then trims the result. A
                    // null NameValue removes the found text: replacing "Old " in "Old Milk" with
                    // nothing gives "Milk".
                    case BulkNameOperation.Replace: after.Name = p.Name.Replace(request.NameFind, request.NameValue ?? string.Empty).Trim(); break;
                }
                // The new name must be 1 to 300 characters; the error starts with the product's
                // internal code so the user can find it.
                if (string.IsNullOrWhiteSpace(after.Name) || after.Name.Length > 300)
                    throw new InvalidOperationException(p.InternalCode + ": нова назва має містити від 1 до 300 символів.");
                if (!p.IsService)
                    after.PurchasePrice = ApplyNumber(request.PurchasePriceOperation, p.PurchasePrice, request.PurchasePriceValue, p.PurchasePrice, p.RetailPrice);
                if (request.RetailPriceOperation != BulkNumericOperation.None)
                    after.RetailPrice = RoundRetail(ApplyNumber(request.RetailPriceOperation, p.RetailPrice, request.RetailPriceValue, after.PurchasePrice, p.RetailPrice), request.RetailRounding);
                // The minimum price uses the new purchase and retail prices, so PercentOfRetail 90
                // follows a retail price that changed in the same package. The minimum price is
                // not rounded by RoundRetail.
                after.MinimumPrice = ApplyNumber(request.MinimumPriceOperation, p.MinimumPrice, request.MinimumPriceValue, after.PurchasePrice, after.RetailPrice);
                if (!p.IsService)
                    after.MinimumStock = ApplyNumber(request.MinimumStockOperation, p.MinimumStock, request.MinimumStockValue, after.PurchasePrice, after.RetailPrice);

                decimal stockAfter = p.StockQuantity;
                if (!p.IsService)
                    switch (request.StockOperation)
                    {
                        // Services keep the zero stock ReadProducts gave them. Subtract can go
                        // below zero, for example 5 − 8 = −3, which the range check below then
                        // rejects.
                        case BulkStockOperation.SetZero: stockAfter = 0m; break;
                        case BulkStockOperation.SetExact: stockAfter = request.StockValue; break;
                        case BulkStockOperation.Add: stockAfter = p.StockQuantity + request.StockValue; break;
                        case BulkStockOperation.Subtract: stockAfter = p.StockQuantity - request.StockValue; break;
                    }

                var row = new ProductBulkPreviewRow
                {
                    ProductId = p.Id,
                    InternalCode = p.InternalCode,
                    Name = Change(p.Name, after.Name),
                    Category = Change(p.CategoryName, after.CategoryName),
                    Unit = Change(p.UnitName, after.UnitName),
                    PurchasePrice = Change(p.PurchasePrice.ToString("N2"), after.PurchasePrice.ToString("N2")),
                    RetailPrice = Change(p.RetailPrice.ToString("N2"), after.RetailPrice.ToString("N2")),
                    MinimumPrice = Change(p.MinimumPrice.ToString("N2"), after.MinimumPrice.ToString("N2")),
                    MinimumStock = Change(p.MinimumStock.ToString("0.###"), after.MinimumStock.ToString("0.###")),
                    Active = Change(p.IsActive ? "Так" : "Ні", after.IsActive ? "Так" : "Ні"),
                    TaxGroup = Change(p.MiniT400TaxNumber.ToString(CultureInfo.InvariantCulture), after.MiniT400TaxNumber.ToString(CultureInfo.InvariantCulture)),
                    Stock = p.IsService ? "—" : Change(p.StockQuantity.ToString("0.###"), stockAfter.ToString("0.###")),
                    After = after,
                    StockBefore = p.StockQuantity,
                    StockAfter = stockAfter,
                    StockChanged = !p.IsService && stockAfter != p.StockQuantity,
                    CatalogChanged = after.Name != p.Name || after.CategoryId != p.CategoryId || after.CategoryName != p.CategoryName || after.UnitName != p.UnitName || after.IsActive != p.IsActive ||
                                     after.MiniT400TaxNumber != p.MiniT400TaxNumber || after.PurchasePrice != p.PurchasePrice || after.RetailPrice != p.RetailPrice ||
                                     after.MinimumPrice != p.MinimumPrice || after.MinimumStock != p.MinimumStock,
                    Fingerprint = string.Join("|", p.Name, p.CategoryId, p.UnitName, p.IsActive, p.MiniT400TaxNumber, p.PurchasePrice, p.RetailPrice,
                        p.MinimumPrice, p.MinimumStock, p.StockQuantity, string.Join(",", p.Barcodes), p.InternalCode, p.Sku)
                };
                // The 0 to 1 000 000 range applies only when the stock actually changes, so a
                // product whose stock is already negative but is left unchanged still passes.
                if (row.StockChanged && (stockAfter < 0 || stockAfter > 1000000m))
                    throw new InvalidOperationException(p.InternalCode + ": новий залишок має бути від 0 до 1 000 000.");
                rows.Add(row);
            }
            return rows;
        }

        private static string Change(string before, string after)
        {
            before = before ?? string.Empty;
            after = after ?? string.Empty;
            // Equal values show once ("5"); different values show as "5 → 7". Null is treated as
            // an empty string on either side.
            return before == after ? before : before + " → " + after;
        }

        /// <summary>
        /// Creates a posted inventory of the warehouse whose counted quantities are the new stock,
        /// with one correction movement per product at its purchase price.
        /// </summary>
        private static string PostStockInventory(SqliteConnection connection, SqliteTransaction tx, ProductBulkEditRequest request, List<ProductBulkPreviewRow> rows, long userId, string now)
        {
            // The warehouse must exist and be active, which means exactly one matching row.
            if (BatchExpiryRepository.Scalar(connection, tx, "SELECT COUNT(*) FROM warehouses WHERE id=@w AND is_active=1", "@w", request.WarehouseId) != 1)
                throw new InvalidOperationException("Склад недоступний.");
            var comment = "[МАСОВЕ РЕДАГУВАННЯ] " + (request.Comment ?? string.Empty).Trim();
            long id;
            // The row is inserted with the placeholder number PENDING, because the real number
            // depends on the new row id.
            using (var command = BatchExpiryRepository.Command(connection, tx, @"
INSERT INTO inventories(number,warehouse_id,status,snapshot_at,comment,created_by,created_at,posted_at)
VALUES('PENDING',@w,'Posted',@now,@comment,@u,@now,@now); SELECT last_insert_rowid();", "@w", request.WarehouseId, "@now", now, "@comment", comment, "@u", userId))
                id = Convert.ToInt64(command.ExecuteScalar());
            // The number is the row id padded to six digits: id 42 becomes INV-000042.
            var number = "INV-" + id.ToString("D6");
            BatchExpiryRepository.Exec(connection, tx, "UPDATE inventories SET number=@n WHERE id=@id", "@n", number, "@id", id);
            // The highest movement id before and after the inserts brackets this inventory's
            // correction movements in the posting history. On an empty table the start value is 0.
            var start = BatchExpiryRepository.Scalar(connection, tx, "SELECT COALESCE(MAX(id),0) FROM stock_movements");
            var snapshot = new List<InventoryPostingRow>();
            foreach (var row in rows)
            {
                var p = row.After;
                BatchExpiryRepository.Exec(connection, tx, "INSERT INTO inventory_items(inventory_id,product_id,expected_quantity,actual_quantity,counted_at,unit_cost) VALUES(@i,@p,@e,@a,@now,@c)",
                    "@i", id, "@p", p.Id, "@e", BatchExpiryRepository.D(row.StockBefore), "@a", BatchExpiryRepository.D(row.StockAfter), "@now", now, "@c", BatchExpiryRepository.D(p.PurchasePrice));
                BatchExpiryRepository.Exec(connection, tx, @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@p,@w,'InventoryCorrection',@q,@c,'Inventory',@i,@u,@now)",
                    "@p", p.Id, "@w", request.WarehouseId, "@q", BatchExpiryRepository.D(row.StockAfter - row.StockBefore), "@c", BatchExpiryRepository.D(p.PurchasePrice), "@i", id, "@u", userId, "@now", now);
                snapshot.Add(new InventoryPostingRow
                {
                    ProductId = p.Id, InternalCode = p.InternalCode, ProductName = p.Name, UnitName = p.UnitName,
                    SnapshotQuantity = row.StockBefore, ExpectedAtCount = row.StockBefore, ActualQuantity = row.StockAfter,
                    CountedAtUtc = now, UnitCost = p.PurchasePrice
                });
            }
            var end = BatchExpiryRepository.Scalar(connection, tx, "SELECT COALESCE(MAX(id),0) FROM stock_movements");
            BatchExpiryRepository.Exec(connection, tx, @"INSERT INTO inventory_posting_history(inventory_id,posted_at,posted_by,movement_start_id,movement_end_id,snapshot_json,is_legacy)
VALUES(@i,@now,@u,@s,@e,@json,0)", "@i", id, "@now", now, "@u", userId, "@s", start, "@e", end,
                "@json", new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Serialize(snapshot));
            BatchExpiryRepository.Audit(connection, tx, userId, "INVENTORY_POSTED", "Inventory", id, number + "; масове редагування; corrections=" + rows.Count, now);
            return number;
        }

        /// <summary>
        /// Reads the whole catalogue and filters by only in memory; null means every product. Stock
        /// is the sum of the movement quantities on the given warehouse.
        /// </summary>
        private static List<Product> ReadProducts(SqliteConnection connection, SqliteTransaction tx, long warehouseId, HashSet<long> only)
        {
            var result = new Dictionary<long, Product>();
            using (var command = BatchExpiryRepository.Command(connection, tx, @"
SELECT p.id, COALESCE(p.internal_code,''), COALESCE(p.sku,''), p.name, p.category_id, COALESCE(c.name,''), p.unit_name, p.purchase_price, p.retail_price,
       p.minimum_price, p.minimum_stock, p.is_active, p.mini_t400_tax_number, p.item_kind, p.service_price_on_sale, p.service_estimated_cost, COALESCE(p.service_description,''),
       (SELECT GROUP_CONCAT(sm.quantity, ';') FROM stock_movements sm WHERE sm.product_id=p.id AND sm.warehouse_id=@w)
FROM products p LEFT JOIN product_categories c ON c.id=p.category_id
ORDER BY p.name COLLATE NOCASE, p.id", "@w", warehouseId))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var id = reader.GetInt64(0);
                    if (only != null && !only.Contains(id)) continue;
                    var stock = 0m;
                    // No movements gives NULL and a stock of 0. Otherwise the joined quantities
                    // are split and added: "5;-2;1.5" gives 4.5.
                    if (!reader.IsDBNull(17))
                        foreach (var part in reader.GetString(17).Split(';'))
                            if (part.Length > 0) stock += BatchExpiryRepository.Dec(part);
                    var p = new Product
                    {
                        Id = id, InternalCode = reader.GetString(1), Sku = reader.GetString(2), Name = reader.GetString(3),
                        CategoryId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4), CategoryName = reader.GetString(5), UnitName = reader.GetString(6),
                        PurchasePrice = BatchExpiryRepository.Dec(reader.GetValue(7)), RetailPrice = BatchExpiryRepository.Dec(reader.GetValue(8)),
                        MinimumPrice = BatchExpiryRepository.Dec(reader.GetValue(9)), MinimumStock = BatchExpiryRepository.Dec(reader.GetValue(10)),
                        IsActive = reader.GetInt64(11) == 1, MiniT400TaxNumber = reader.GetInt32(12), ItemKind = reader.GetString(13),
                        ServicePriceOnSale = reader.GetInt64(14) == 1,
                        ServiceEstimatedCost = reader.IsDBNull(15) ? (decimal?)null : BatchExpiryRepository.Dec(reader.GetValue(15)),
                        ServiceDescription = reader.GetString(16)
                    };
                    p.IsWeighted = UnitRules.IsMeasuredUnit(p.UnitName);
                    // Services get zero stock regardless of their movements.
                    p.StockQuantity = p.IsService ? 0m : stock;
                    result[id] = p;
                }
            // Barcodes are read for every product but attached only to loaded ones, in id order
            // within each product. That order feeds the fingerprint.
            using (var command = BatchExpiryRepository.Command(connection, tx, "SELECT product_id, barcode FROM product_barcodes ORDER BY product_id, id"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    Product p;
                    if (result.TryGetValue(reader.GetInt64(0), out p)) p.Barcodes.Add(reader.GetString(1));
                }
            return result.Values.ToList();
        }

        private static Product Copy(Product p)
        {
            // Barcodes are copied into a new list, so editing the copy never changes the original
            // product.
            return new Product
            {
                Id = p.Id, InternalCode = p.InternalCode, Sku = p.Sku, Name = p.Name, CategoryId = p.CategoryId, CategoryName = p.CategoryName,
                UnitName = p.UnitName, PurchasePrice = p.PurchasePrice, RetailPrice = p.RetailPrice, MinimumPrice = p.MinimumPrice,
                MinimumStock = p.MinimumStock, IsActive = p.IsActive, IsWeighted = p.IsWeighted, MiniT400TaxNumber = p.MiniT400TaxNumber,
                StockQuantity = p.StockQuantity, Barcodes = p.Barcodes.ToList(), ItemKind = p.ItemKind, ServicePriceOnSale = p.ServicePriceOnSale,
                ServiceEstimatedCost = p.ServiceEstimatedCost, ServiceDescription = p.ServiceDescription
            };
        }
    }
}
