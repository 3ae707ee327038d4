/*
 * Moves goods between the database and one ClosedXML worksheet in both directions. Export loads
 * products through the shared ProductRepository and writes one row per product under a fixed
 * header row. The import path always runs ReadFile first, which turns the sheet into SheetData
 * keyed by column name. BuildPlan then loads a Catalog snapshot with LoadCatalog and checks every
 * row against it and against the other rows, producing a Plan of PlanLine entries and errors.
 * PreviewImport only reports that Plan; Import applies its lines through the same repository.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Products to an .xlsx workbook and back. Export writes every goods row (inactive included) with
    /// its stock for reference. Import matches a row to an existing product by its internal code, or,
    /// when the row has no code, by a barcode that belongs to exactly one product; other rows create
    /// products. Products missing from the file are never deleted, and stock is never changed. The
    /// preview reads the file and the database without writing; the import checks the same rules,
    /// refuses a file with any error, makes a PRE_IMPORT backup and applies all rows in one
    /// transaction.
    /// </summary>
    public sealed class ProductExcelService
    {
        /// <summary>
        /// Export names its sheet this; ReadFile looks for a sheet with this name first and falls
        /// back to the first sheet in the workbook.
        /// </summary>
        public const string SheetName = "Товари";

        /// <summary>
        /// Header texts for row 1. ReadFile trims headers and matches them case-insensitively, so
        /// only the wording has to match, not the letter case.
        /// </summary>
        private const string ColCode = "Код";
        private const string ColName = "Назва";
        private const string ColSku = "Артикул";
        private const string ColBarcodes = "Штрихкоди";
        private const string ColCategory = "Категорія";
        private const string ColUnit = "Одиниця";
        private const string ColPurchase = "Ціна закупівлі";
        private const string ColRetail = "Роздрібна ціна";
        private const string ColMinimumPrice = "Мінімальна ціна";
        private const string ColMinimumStock = "Мінімальний залишок";
        private const string ColTax = "Податкова група";
        private const string ColActive = "Активний";
        private const string ColStock = "Залишок";

        /// <summary>
        /// Sets the column order that Export writes. The hard-coded cell indexes 1 to 13 in Export
        /// assume this order. BuildPlan never reads ColStock, so edits to the stock column have no
        /// effect on import.
        /// </summary>
        private static readonly string[] Columns =
        {
            ColCode, ColName, ColSku, ColBarcodes, ColCategory, ColUnit, ColPurchase, ColRetail,
            ColMinimumPrice, ColMinimumStock, ColTax, ColActive, ColStock
        };

        /// <summary>
        /// The service's only instance state. Export reads through it, and Import uses it to create
        /// categories and save products inside its transaction.
        /// </summary>
        private readonly ProductRepository _products = new ProductRepository();

        /// <summary>
        /// Writes all products to filePath and returns the full path and the product count. An
        /// existing file at that path is replaced by SaveAs.
        /// </summary>
        public ProductExcelExportResult Export(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Не вказано файл Excel.", nameof(filePath));
            var products = _products.GetAllForExcelExport();
            var fullPath = Path.GetFullPath(filePath);
            var directory = Path.GetDirectoryName(fullPath);
            // GetDirectoryName gives null or empty for a bare root or a plain file name, so the
            // directory is created only when there is one.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.Worksheets.Add(SheetName);
                for (int c = 0; c < Columns.Length; c++)
                {
                    sheet.Cell(1, c + 1).Value = Columns[c];
                    sheet.Cell(1, c + 1).Style.Font.Bold = true;
                }
                // Row 1 holds the bold headers, so product data starts at row 2.
                int row = 2;
                foreach (var p in products)
                {
                    // The code is written as text so Excel keeps it as typed and never turns it into
                    // a number with a different format.
                    sheet.Cell(row, 1).SetValue(p.InternalCode ?? string.Empty);
                    sheet.Cell(row, 2).SetValue(p.Name ?? string.Empty);
                    sheet.Cell(row, 3).SetValue(p.Sku ?? string.Empty);
                    // Barcodes are joined with "; ". SplitBarcodes splits on ';' and trims, so the
                    // cell reads back as the same list.
                    sheet.Cell(row, 4).SetValue(string.Join("; ", p.Barcodes ?? new List<string>()));
                    sheet.Cell(row, 5).SetValue(p.CategoryName ?? string.Empty);
                    sheet.Cell(row, 6).SetValue(p.UnitName ?? string.Empty);
                    sheet.Cell(row, 7).SetValue(p.PurchasePrice);
                    sheet.Cell(row, 8).SetValue(p.RetailPrice);
                    sheet.Cell(row, 9).SetValue(p.MinimumPrice);
                    sheet.Cell(row, 10).SetValue(p.MinimumStock);
                    sheet.Cell(row, 11).SetValue(p.MiniT400TaxNumber);
                    // ParseYesNo accepts these two words on import, so an exported file
                    // round-trips without changes.
                    sheet.Cell(row, 12).SetValue(p.IsActive ? "Так" : "Ні");
                    sheet.Cell(row, 13).SetValue(p.StockQuantity);
                    row++;
                }
                // The text format is set on the code, SKU and barcode columns. Long digit strings
                // there then stay text if the user edits them, instead of becoming numbers.
                sheet.Column(1).Style.NumberFormat.Format = "@";
                sheet.Column(3).Style.NumberFormat.Format = "@";
                sheet.Column(4).Style.NumberFormat.Format = "@";
                // Freezes the header row so it stays visible while scrolling.
                sheet.SheetView.FreezeRows(1);
                sheet.Column(2).Width = 40;
                sheet.Column(4).Width = 28;
                sheet.Column(5).Width = 22;
                workbook.SaveAs(fullPath);
            }
            // ProductCount is the number of data rows written, which is the size of the list
            // returned by GetAllForExcelExport.
            return new ProductExcelExportResult { FilePath = fullPath, ProductCount = products.Count };
        }

        /// <summary>
        /// Builds the same plan that Import would build, but writes nothing. The counts it returns
        /// are zero whenever the plan has errors.
        /// </summary>
        public ProductExcelImportPreview PreviewImport(string filePath, bool canCreateCategories)
        {
            var rows = ReadFile(filePath);
            // BeginTransaction(true) opens a deferred SQLite transaction. The catalog queries in
            // BuildPlan therefore read one consistent snapshot without taking the write lock up
            // front.
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(true))
            {
                var plan = BuildPlan(rows, connection, tx, canCreateCategories);
                // BuildPlan only runs SELECT statements, so committing just ends the read
                // transaction.
                tx.Commit();
                return plan.ToPreview();
            }
        }

        /// <summary>
        /// Returns per-action counts and the backup path. Any plan error, save failure or commit
        /// failure propagates as an exception, and in those cases no row is applied.
        /// </summary>
        public ProductExcelImportResult Import(string filePath, long? userId, bool canCreateCategories)
        {
            var rows = ReadFile(filePath);
            // A first check before the backup, so a broken file leaves no PRE_IMPORT copy behind.
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(true))
            {
                // ThrowIfErrors throws with the first 20 messages. An invalid file therefore stops
                // the import before CreatePreImportBackup runs.
                BuildPlan(rows, connection, tx, canCreateCategories).ThrowIfErrors();
                tx.Commit();
            }

            var backup = new BackupService().CreatePreImportBackup();
            // The null-conditional leaves BackupFilePath null when the backup call returns
            // nothing.
            var result = new ProductExcelImportResult { BackupFilePath = backup?.FilePath };
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // Planned again under the write lock: the database may have changed since the
                    // check above.
                    var plan = BuildPlan(rows, connection, tx, canCreateCategories);
                    plan.ThrowIfErrors();
                    // Caches new category ids by name, ignoring case. If rows 5 and 9 both name
                    // the same unknown category, row 5 creates it and row 9 reuses its id.
                    var categoryIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in plan.Lines)
                    {
                        // ImportedRows counts every plan line, including unchanged ones. It
                        // therefore equals Created + Updated + Unchanged.
                        result.ImportedRows++;
                        // Unchanged lines are not saved at all, so they cause no write and no
                        // history entry.
                        if (line.Action == ImportAction.Unchanged) { result.Unchanged++; continue; }
                        var product = line.Target;
                        if (line.NewCategoryName != null)
                        {
                            long id;
                            if (!categoryIds.TryGetValue(line.NewCategoryName, out id))
                            {
                                id = _products.AddCategoryInTransaction(line.NewCategoryName, connection, tx);
                                categoryIds[line.NewCategoryName] = id;
                            }
                            // BuildPlan left CategoryId null for a row with a new category,
                            // because the category had no id yet. The id is filled in here just
                            // before the save.
                            product.CategoryId = id;
                        }
                        _products.SaveInTransaction(product, userId, connection, tx, "ExcelImport");
                        // Lines reaching this point are either Create or Update, so anything that
                        // is not Create counts as updated.
                        if (line.Action == ImportAction.Create) result.Created++; else result.Updated++;
                    }
                    tx.Commit();
                }
                catch
                {
                    // Errors from the rollback itself are swallowed, so the caller sees the
                    // exception that caused the failure.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
            return result;
        }

        // ── reading the workbook ─────────────────────────────────────────

        internal sealed class SheetRow
        {
            /// <summary>
            /// The Excel row number, used as the "row N" prefix in error messages and for duplicate
            /// reports.
            /// </summary>
            public int RowNumber;
            /// <summary>
            /// Holds a key only for columns present in the header, with empty text for blank cells.
            /// This separates a missing column, which leaves the stored value, from an empty cell.
            /// An empty category cell, for example, clears the category.
            /// </summary>
            public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Get(string column) { string v; return Values.TryGetValue(column, out v) ? v : null; }
            /// <summary>
            /// True when the column exists in the file, even if this row's cell is empty.
            /// </summary>
            public bool Has(string column) => Values.ContainsKey(column);
        }

        internal sealed class SheetData
        {
            public List<SheetRow> Rows = new List<SheetRow>();
            /// <summary>
            /// Header problems found by ReadFile. BuildPlan copies them into the plan, so they
            /// block the import like row errors.
            /// </summary>
            public List<string> Errors = new List<string>();
        }

        /// <summary>
        /// Throws FileNotFoundException for a blank or missing path. Throws
        /// InvalidOperationException when the file cannot be loaded as a workbook or has no sheets.
        /// Other problems come back as entries in Errors.
        /// </summary>
        private static SheetData ReadFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                throw new FileNotFoundException("Файл Excel не знайдено.", filePath);
            var data = new SheetData();
            XLWorkbook workbook;
            try
            {
                // Opened for shared reading so a file still open in Excel can be imported.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    workbook = new XLWorkbook(stream);
            }
            catch (Exception ex)
            {
                // Any failure while loading is rewrapped with the library's message and the inner
                // exception kept, whatever its original type.
                throw new InvalidOperationException("Файл не є книгою Excel (.xlsx): " + ex.Message, ex);
            }
            using (workbook)
            {
                IXLWorksheet sheet;
                if (!workbook.Worksheets.TryGetWorksheet(SheetName, out sheet)) sheet = workbook.Worksheets.FirstOrDefault();
                if (sheet == null) throw new InvalidOperationException("У файлі Excel немає аркушів.");
                // LastColumnUsed and LastRowUsed return null on an empty sheet. The fallback of 0
                // makes both loops below run zero times.
                var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
                var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
                var headers = new Dictionary<int, string>();
                for (int c = 1; c <= lastColumn; c++)
                {
                    var header = sheet.Cell(1, c).GetString().Trim();
                    // Headers that match no known column are skipped, so extra columns in the file
                    // are ignored.
                    var known = Columns.FirstOrDefault(x => string.Equals(x, header, StringComparison.OrdinalIgnoreCase));
                    if (known == null) continue;
                    // When a header repeats, the first column keeps the mapping and each later
                    // copy adds an error.
                    if (headers.ContainsValue(known)) { data.Errors.Add("Рядок 1: стовпець «" + known + "» повторюється."); continue; }
                    headers[c] = known;
                }
                // Without a name column no row can be checked, so reading stops with zero rows.
                // DataRowCount in the preview is then 0.
                if (!headers.ContainsValue(ColName))
                {
                    data.Errors.Add("Рядок 1: немає стовпця «" + ColName + "». Використайте файл, створений експортом OutPOSt.");
                    return data;
                }
                for (int r = 2; r <= lastRow; r++)
                {
                    var row = new SheetRow { RowNumber = r };
                    bool any = false;
                    foreach (var header in headers)
                    {
                        // Only mapped columns are read. A row's values therefore always carry the
                        // same set of keys.
                        var text = CellText(sheet.Cell(r, header.Key));
                        if (text.Length > 0) any = true;
                        row.Values[header.Value] = text;
                    }
                    // Wholly empty rows (for example a gap left between products) are skipped.
                    if (any) data.Rows.Add(row);
                }
            }
            return data;
        }

        /// <summary>
        /// Numbers are read back in invariant form, so "12.5" comes out the same whatever the
        /// culture of the machine that saved the file.
        /// </summary>
        private static string CellText(IXLCell cell)
        {
            // Reduces a cell to text so BuildPlan parses strings alone.
            var value = cell.Value;
            if (value.IsBlank) return string.Empty;
            // "R" gives the round-trip form, so a stored 12.5 becomes "12.5" and parses back to
            // the same number.
            if (value.IsNumber) return value.GetNumber().ToString("R", CultureInfo.InvariantCulture);
            // Booleans become "1" or "0", which ParseYesNo accepts for the active column.
            if (value.IsBoolean) return value.GetBoolean() ? "1" : "0";
            return cell.GetString().Trim();
        }

        // ── planning ──────────────────────────────────────────────────────

        private enum ImportAction { Create, Update, Unchanged }

        /// <summary>
        /// One accepted row. Target is always a new Product or a Copy, never the catalog object, so
        /// the catalog stays available for comparison.
        /// </summary>
        private sealed class PlanLine
        {
            public int RowNumber;
            public ImportAction Action;
            public Product Target;
            /// <summary>
            /// Non-null only when the category must be created during Import. Target.CategoryId is
            /// null until then.
            /// </summary>
            public string NewCategoryName;
        }

        private sealed class Plan
        {
            /// <summary>
            /// The number of non-empty data rows read, whether or not they passed.
            /// </summary>
            public int DataRowCount;
            public List<PlanLine> Lines = new List<PlanLine>();
            public List<string> Errors = new List<string>();
            /// <summary>
            /// Distinct new category names, ignoring case, shown as a count in the preview.
            /// </summary>
            public HashSet<string> NewCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// When there is any error, the action counts are reported as zero, because Import
            /// would apply none of the lines.
            /// </summary>
            public ProductExcelImportPreview ToPreview()
            {
                return new ProductExcelImportPreview
                {
                    DataRowCount = DataRowCount,
                    ErrorCount = Errors.Count,
                    Errors = Errors.ToList(),
                    Created = Errors.Count == 0 ? Lines.Count(x => x.Action == ImportAction.Create) : 0,
                    Updated = Errors.Count == 0 ? Lines.Count(x => x.Action == ImportAction.Update) : 0,
                    Unchanged = Errors.Count == 0 ? Lines.Count(x => x.Action == ImportAction.Unchanged) : 0,
                    NewCategories = Errors.Count == 0 ? NewCategories.Count : 0
                };
            }

            /// <summary>
            /// With 25 errors, the message gives the count 25, lists the first 20 lines and ends
            /// with "…".
            /// </summary>
            public void ThrowIfErrors()
            {
                if (Errors.Count == 0) return;
                throw new InvalidOperationException("Імпорт не виконано. У файлі знайдено помилки: " + Errors.Count + "\n" +
                    string.Join("\n", Errors.Take(20)) + (Errors.Count > 20 ? "\n…" : string.Empty));
            }
        }

        private sealed class Catalog
        {
            /// <summary>
            /// ById keeps every product. Matching by barcode resolves candidate ids through it.
            /// </summary>
            public Dictionary<long, Product> ById = new Dictionary<long, Product>();
            /// <summary>
            /// Codes are compared exactly. When two products share a code, the one with the lower
            /// id is kept, because LoadCatalog reads in id order and skips codes already present.
            /// </summary>
            public Dictionary<string, Product> ByCode = new Dictionary<string, Product>(StringComparer.Ordinal);
            /// <summary>
            /// Each barcode lists all products that own it, ignoring case. This lets BuildPlan
            /// detect both ambiguity and conflicts.
            /// </summary>
            public Dictionary<string, List<Product>> ByBarcode = new Dictionary<string, List<Product>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Category ids by trimmed name, ignoring case. When names repeat, the lowest id is
            /// kept.
            /// </summary>
            public Dictionary<string, long> Categories = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The tax group stored on each category, or null. New products inherit it when the row
            /// gives none.
            /// </summary>
            public Dictionary<long, int?> CategoryTax = new Dictionary<long, int?>();
        }

        /// <summary>
        /// Checks every row and never stops at the first bad one, so the user gets all errors at
        /// once. A row with any error adds no line.
        /// </summary>
        private static Plan BuildPlan(SheetData data, SqliteConnection connection, SqliteTransaction tx, bool canCreateCategories)
        {
            var plan = new Plan { DataRowCount = data.Rows.Count };
            plan.Errors.AddRange(data.Errors);
            var catalog = LoadCatalog(connection, tx);
            // Maps each code and barcode to the first row that used it, so the message for a later
            // duplicate can name that row.
            var seenCodes = new Dictionary<string, int>(StringComparer.Ordinal);
            var seenBarcodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Maps product id to the row matched to it, so no product is matched by two rows.
            var matchedIds = new Dictionary<long, int>();

            foreach (var row in data.Rows)
            {
                var errors = new List<string>();
                var prefix = "Рядок " + row.RowNumber + ": ";
                var name = (row.Get(ColName) ?? string.Empty).Trim();
                // The name is the only required value. Its length is limited to 300 characters
                // after trimming.
                if (name.Length == 0) errors.Add("не вказано назву.");
                else if (name.Length > 300) errors.Add("назва довша за 300 символів.");

                var code = (row.Get(ColCode) ?? string.Empty).Trim();
                // The code is optional. An invalid code adds an error, and no match by code or
                // barcode is attempted for that row.
                if (code.Length > 0 && !IsValidCode(code)) errors.Add("код «" + code + "» має містити рівно 5 цифр (10000–99999).");
                var barcodes = SplitBarcodes(row.Get(ColBarcodes));

                // Each of these returns null for an empty cell or a bad value. A null leaves the
                // stored value alone, and a bad value also adds an error.
                decimal? purchase = ReadMoney(row, ColPurchase, errors);
                decimal? retail = ReadMoney(row, ColRetail, errors);
                decimal? minimumPrice = ReadMoney(row, ColMinimumPrice, errors);
                decimal? minimumStock = ReadMoney(row, ColMinimumStock, errors);
                int? tax = null;
                var taxText = (row.Get(ColTax) ?? string.Empty).Trim();
                if (taxText.Length > 0)
                {
                    decimal parsed;
                    // Accepts whole numbers written in any form that TryParseDecimal reads, such
                    // as "3" or "3.0". "2.5" fails because truncation changes it. The final range
                    // check is left to MiniT400TaxGroups.
                    if (!TryParseDecimal(taxText, out parsed) || parsed != decimal.Truncate(parsed) || !MiniT400TaxGroups.IsValidTaxNumber((int)parsed))
                        errors.Add("податкова група «" + taxText + "» має бути числом від 1 до 5.");
                    else tax = (int)parsed;
                }
                bool? active = null;
                var activeText = (row.Get(ColActive) ?? string.Empty).Trim();
                if (activeText.Length > 0)
                {
                    active = ParseYesNo(activeText);
                    if (!active.HasValue) errors.Add("«" + ColActive + "» має бути «Так» або «Ні», а не «" + activeText + "».");
                }
                var unitText = (row.Get(ColUnit) ?? string.Empty).Trim();
                if (unitText.Length > 30) errors.Add("одиниця довша за 30 символів.");

                // Duplicates inside the file are errors: two rows cannot describe one product.
                int other;
                if (code.Length > 0)
                {
                    if (seenCodes.TryGetValue(code, out other)) errors.Add("код " + code + " уже є в рядку " + other + ".");
                    else seenCodes[code] = row.RowNumber;
                }
                foreach (var barcode in barcodes)
                {
                    // SplitBarcodes already removed repeats within a row, so this reports a
                    // barcode that appears in two different rows.
                    if (seenBarcodes.TryGetValue(barcode, out other) && other != row.RowNumber) errors.Add("штрихкод " + barcode + " уже є в рядку " + other + ".");
                    else seenBarcodes[barcode] = row.RowNumber;
                }

                // Find the product this row describes.
                Product existing = null;
                // A valid code decides the match by itself. An unknown code leads to creating a
                // product with that code, even if the row's barcodes belong to another product;
                // that case is then caught by the owner check below.
                if (code.Length > 0 && IsValidCode(code))
                {
                    catalog.ByCode.TryGetValue(code, out existing);
                }
                else if (code.Length == 0 && barcodes.Count > 0)
                {
                    // The owners of all the row's barcodes are collected as distinct ids. Two
                    // barcodes of one product give one candidate, which is matched. Barcodes of
                    // two different products give an error. No owner means the row creates a
                    // product.
                    var candidates = barcodes.SelectMany(b => catalog.ByBarcode.TryGetValue(b, out var list) ? list : new List<Product>())
                        .Select(p => p.Id).Distinct().ToList();
                    if (candidates.Count == 1) existing = catalog.ById[candidates[0]];
                    else if (candidates.Count > 1) errors.Add("штрихкоди рядка належать кільком товарам; вкажіть код товару.");
                }
                if (existing != null)
                {
                    // A row matched to a service is refused, but it is still recorded in
                    // matchedIds.
                    if (existing.IsService) errors.Add("код " + existing.InternalCode + " належить послузі; послуги не імпортуються з Excel.");
                    if (matchedIds.TryGetValue(existing.Id, out other)) errors.Add("товар " + existing.InternalCode + " уже описано в рядку " + other + ".");
                    else matchedIds[existing.Id] = row.RowNumber;
                }
                foreach (var barcode in barcodes)
                {
                    List<Product> owners;
                    // Any barcode owned by a product other than the matched one is a conflict. For
                    // a new product, every existing owner conflicts. Only the first such owner is
                    // named in the message.
                    if (catalog.ByBarcode.TryGetValue(barcode, out owners) && owners.Any(p => existing == null || p.Id != existing.Id))
                    {
                        var owner = owners.First(p => existing == null || p.Id != existing.Id);
                        errors.Add("штрихкод " + barcode + " уже належить товару " + owner.InternalCode + " «" + owner.Name + "».");
                    }
                }

                // Category by name; unknown names are created only with the right to do so.
                long? categoryId = existing?.CategoryId;
                string newCategory = null;
                // A missing column keeps the current category. An empty cell clears it. A known
                // name sets it. An unknown name becomes a new category, but only with permission
                // and at most 100 characters.
                if (row.Has(ColCategory))
                {
                    var categoryName = (row.Get(ColCategory) ?? string.Empty).Trim();
                    if (categoryName.Length == 0) categoryId = null;
                    else
                    {
                        long id;
                        if (catalog.Categories.TryGetValue(categoryName, out id)) categoryId = id;
                        else if (!canCreateCategories) errors.Add("категорії «" + categoryName + "» немає, а створювати категорії вам не дозволено.");
                        else if (categoryName.Length > 100) errors.Add("назва категорії довша за 100 символів.");
                        else { newCategory = categoryName; categoryId = null; }
                    }
                }

                // Errors are prefixed with the row number. The row is then dropped, and the loop
                // goes on checking the rest of the file.
                if (errors.Count > 0)
                {
                    plan.Errors.AddRange(errors.Select(e => prefix + e));
                    continue;
                }

                // Copy keeps the catalog product untouched, so SameStoredValues can compare old
                // and new values. New products start active unless the active column says
                // otherwise.
                var target = existing == null ? new Product { InternalCode = code, IsActive = true } : Copy(existing);
                target.Name = name;
                // SKU and barcodes are replaced only when their columns exist. An empty barcode
                // cell then clears all the product's barcodes.
                if (row.Has(ColSku)) target.Sku = (row.Get(ColSku) ?? string.Empty).Trim();
                if (row.Has(ColBarcodes)) target.Barcodes = barcodes;
                target.CategoryId = categoryId;
                // An empty or missing unit keeps the existing unit. A new product gets the default
                // unit written here.
                if (row.Has(ColUnit) && unitText.Length > 0) target.UnitName = UnitRules.Normalize(unitText);
                else if (existing == null) target.UnitName = "шт";
                // Prices and minimum stock change only when the cell held a valid number.
                // Otherwise the copied value, or the new product's default, stays.
                if (purchase.HasValue) target.PurchasePrice = purchase.Value;
                if (retail.HasValue) target.RetailPrice = retail.Value;
                if (minimumPrice.HasValue) target.MinimumPrice = minimumPrice.Value;
                if (minimumStock.HasValue) target.MinimumStock = minimumStock.Value;
                // An explicit tax group always wins. A new product with a category that has a tax
                // group takes that group. An existing product keeps its own group.
                if (tax.HasValue) target.MiniT400TaxNumber = tax.Value;
                else if (existing == null && categoryId.HasValue && catalog.CategoryTax.TryGetValue(categoryId.Value, out var categoryTax) && categoryTax.HasValue)
                    target.MiniT400TaxNumber = categoryTax.Value;
                if (active.HasValue) target.IsActive = active.Value;

                var line = new PlanLine { RowNumber = row.RowNumber, Target = target, NewCategoryName = newCategory };
                // A pending new category forces Update. Without this check, a target whose
                // CategoryId is still null could compare equal to a product that has no category
                // and be skipped.
                if (existing == null) line.Action = ImportAction.Create;
                else line.Action = newCategory == null && SameStoredValues(existing, target) ? ImportAction.Unchanged : ImportAction.Update;
                if (newCategory != null) plan.NewCategories.Add(newCategory);
                plan.Lines.Add(line);
            }
            return plan;
        }

        /// <summary>
        /// Loads products, their barcodes and categories, all in the caller's transaction, so the
        /// plan sees one snapshot.
        /// </summary>
        private static Catalog LoadCatalog(SqliteConnection connection, SqliteTransaction tx)
        {
            var catalog = new Catalog();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // COALESCE turns a NULL code, SKU or description into '', so GetString below never
                // reads NULL from those columns.
                command.CommandText = @"
SELECT id, COALESCE(internal_code,''), COALESCE(sku,''), name, category_id, unit_name, purchase_price, retail_price,
       minimum_price, minimum_stock, is_active, mini_t400_tax_number, item_kind, service_price_on_sale,
       service_estimated_cost, COALESCE(service_description,'')
FROM products ORDER BY id;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var p = new Product
                        {
                            Id = reader.GetInt64(0),
                            InternalCode = reader.GetString(1),
                            Sku = reader.GetString(2),
                            Name = reader.GetString(3),
                            CategoryId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                            UnitName = reader.GetString(5),
                            PurchasePrice = ToDecimal(reader.GetValue(6)),
                            RetailPrice = ToDecimal(reader.GetValue(7)),
                            MinimumPrice = ToDecimal(reader.GetValue(8)),
                            MinimumStock = ToDecimal(reader.GetValue(9)),
                            IsActive = reader.GetInt64(10) == 1,
                            MiniT400TaxNumber = reader.GetInt32(11),
                            ItemKind = reader.GetString(12),
                            ServicePriceOnSale = reader.GetInt64(13) == 1,
                            ServiceEstimatedCost = reader.IsDBNull(14) ? (decimal?)null : ToDecimal(reader.GetValue(14)),
                            ServiceDescription = reader.GetString(15)
                        };
                        // Derived from the unit, not read from the table.
                        p.IsWeighted = UnitRules.IsMeasuredUnit(p.UnitName);
                        catalog.ById[p.Id] = p;
                        // Products with an empty code are left out of ByCode, so they can only be
                        // matched by barcode.
                        if (p.InternalCode.Length > 0 && !catalog.ByCode.ContainsKey(p.InternalCode)) catalog.ByCode[p.InternalCode] = p;
                    }
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Ordered by product and then by row id, so each product's Barcodes list keeps its
                // stored order. SameStoredValues compares that order.
                command.CommandText = "SELECT product_id, barcode FROM product_barcodes ORDER BY product_id, id;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        Product p;
                        // Barcode rows whose product id was not loaded are skipped.
                        if (!catalog.ById.TryGetValue(reader.GetInt64(0), out p)) continue;
                        var barcode = reader.GetString(1);
                        p.Barcodes.Add(barcode);
                        List<Product> list;
                        if (!catalog.ByBarcode.TryGetValue(barcode, out list)) catalog.ByBarcode[barcode] = list = new List<Product>();
                        // The Contains check stops one product from being listed twice when a
                        // barcode repeats for it, even in different letter case.
                        if (!list.Contains(p)) list.Add(p);
                    }
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT id, name, mini_t400_tax_number FROM product_categories ORDER BY id;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Names are trimmed before lookup, so a stored name with stray spaces
                        // still matches a trimmed cell.
                        var name = reader.GetString(1).Trim();
                        if (!catalog.Categories.ContainsKey(name)) catalog.Categories[name] = reader.GetInt64(0);
                        catalog.CategoryTax[reader.GetInt64(0)] = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2);
                    }
            }
            return catalog;
        }

        /// <summary>
        /// Compares what the save would store: the retail price after the shop's rounding, the unit
        /// normalised, blank SKU as empty, barcodes as a case-insensitive set in order.
        /// </summary>
        private static bool SameStoredValues(Product current, Product next)
        {
            // Barcodes are compared in order, so a file that lists the same barcodes in a
            // different order produces an Update.
            return current.Name.Trim() == next.Name.Trim()
                && (current.Sku ?? string.Empty).Trim() == (next.Sku ?? string.Empty).Trim()
                && current.CategoryId == next.CategoryId
                && UnitRules.Normalize(current.UnitName) == UnitRules.Normalize(next.UnitName)
                && current.PurchasePrice == next.PurchasePrice
                && current.RetailPrice == PricingRules.ToConfiguredRetailPrice(next.RetailPrice)
                && current.MinimumPrice == next.MinimumPrice
                && current.MinimumStock == next.MinimumStock
                && current.MiniT400TaxNumber == next.MiniT400TaxNumber
                && current.IsActive == next.IsActive
                && current.Barcodes.Select(x => x.Trim()).SequenceEqual(
                    (next.Barcodes ?? new List<string>()).Select(x => (x ?? string.Empty).Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The barcode list is copied with ToList, so replacing or changing the target's barcodes
        /// never alters the catalog product.
        /// </summary>
        private static Product Copy(Product p)
        {
            return new Product
            {
                Id = p.Id,
                InternalCode = p.InternalCode,
                Sku = p.Sku,
                Name = p.Name,
                CategoryId = p.CategoryId,
                UnitName = p.UnitName,
                PurchasePrice = p.PurchasePrice,
                RetailPrice = p.RetailPrice,
                MinimumPrice = p.MinimumPrice,
                MinimumStock = p.MinimumStock,
                IsActive = p.IsActive,
                IsWeighted = p.IsWeighted,
                MiniT400TaxNumber = p.MiniT400TaxNumber,
                Barcodes = p.Barcodes.ToList(),
                ItemKind = p.ItemKind,
                ServicePriceOnSale = p.ServicePriceOnSale,
                ServiceEstimatedCost = p.ServiceEstimatedCost,
                ServiceDescription = p.ServiceDescription
            };
        }

        private static bool IsValidCode(string code)
        {
            int value;
            // Exactly five characters, all digits, with a value of at least 10000. "12345" passes.
            // "01234" fails the minimum, and "1234" fails the length.
            return code.Length == 5 && code.All(char.IsDigit) && int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= 10000;
        }

        /// <summary>
        /// Splits on semicolon, comma, tab and line breaks, then trims and keeps the first of any
        /// case-insensitive repeats. For example, "A1; a1, B2" gives A1 and B2.
        /// </summary>
        private static List<string> SplitBarcodes(string text)
        {
            return (text ?? string.Empty)
                .Split(new[] { ';', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// An empty cell keeps the stored value (0 for a new product); anything else must be a
        /// number from 0 to 1 000 000 000.
        /// </summary>
        private static decimal? ReadMoney(SheetRow row, string column, List<string> errors)
        {
            // Checks the range before rounding, then rounds to 4 decimal places away from zero, so
            // 1.23455 becomes 1.2346.
            var text = (row.Get(column) ?? string.Empty).Trim();
            if (text.Length == 0) return null;
            decimal value;
            if (!TryParseDecimal(text, out value))
            {
                errors.Add("«" + column + "» містить не число: «" + text + "».");
                return null;
            }
            if (value < 0 || value > 1000000000m)
            {
                errors.Add("«" + column + "» має бути від 0 до 1 000 000 000.");
                return null;
            }
            return Math.Round(value, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Accepts "12.5", "12,5" and "1 234,50" (spaces, including no-break spaces, as thousands
        /// separators); "R" text of a double is read back exactly.
        /// </summary>
        internal static bool TryParseDecimal(string text, out decimal value)
        {
            // Removes plain, no-break and narrow no-break spaces. "1 234,50" becomes "1234,50".
            var clean = (text ?? string.Empty).Trim().Replace("\u00A0", "").Replace("\u202F", "").Replace(" ", "");
            // A comma is taken as the decimal point only when there is no dot. In "1,234.50" it
            // stays, and NumberStyles.Number reads it as a thousands separator, giving 1234.50.
            if (clean.IndexOf(',') >= 0 && clean.IndexOf('.') < 0) clean = clean.Replace(',', '.');
            if (decimal.TryParse(clean, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value)) return true;
            double d;
            // A fallback through double for text the decimal parser rejects. NaN, infinity and
            // magnitudes of 7.9e27 or more are refused so the cast to decimal stays in range.
            if (double.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && !double.IsNaN(d) && !double.IsInfinity(d) && Math.Abs(d) < 7.9e27)
            {
                value = (decimal)d;
                return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// Case-insensitive after lowering. It also accepts "1" and "0", which CellText produces
        /// for boolean cells. Any other text returns null, and BuildPlan reports that as an error.
        /// </summary>
        private static bool? ParseYesNo(string text)
        {
            switch (text.Trim().ToLowerInvariant())
            {
                case "так": case "1": case "true": case "yes": case "да": case "+": return true;
                case "ні": case "0": case "false": case "no": case "нет": case "-": return false;
                default: return null;
            }
        }
    }
}
