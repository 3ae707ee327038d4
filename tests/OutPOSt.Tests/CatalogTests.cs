/*
 * Runs the product catalog end to end against a real database in a temporary folder. Each test
 * saves products through ProductRepository and then reads them back, searches them, or round-trips
 * them through an Excel file with ProductExcelService. The later tests check the rules underneath:
 * stock balances computed from raw stock_movements rows written by the Movement helper,
 * soon-ending thresholds, search text matching and pack rounding for replenishment. xUnit builds a
 * new instance for every test, so each test gets a fresh folder and database, and Dispose releases
 * them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// The Products jobs of OutPOSt Lite through the real repositories on a temporary data folder,
/// then the rules they rest on.
/// </summary>
[Collection("DataFolder")]
public sealed class CatalogTests : IDisposable
{
    private readonly ProductRepository _products = new ProductRepository();

    /// <summary>
    /// A new temporary folder with its database is made for every test. The Collection attribute on
    /// the class keeps these tests from running in parallel with other tests of the same
    /// "DataFolder" collection.
    /// </summary>
    private readonly TempDataFolder _data = new TempDataFolder("outpost-catalog-").WithDatabase(bindToContext: false);

    /// <summary>
    /// Runs after each test and disposes the temporary folder together with its database.
    /// </summary>
    public void Dispose() => _data.Dispose();

    // ── jobs ─────────────────────────────────────────────────────────────

    [Fact]
    public void NewGoodsAndNewServiceAreSavedWithOwnCodes()
    {
        // The goods product leaves ItemKind unset, while the service sets it to "Service". Both go
        // through the same Save, which returns the new id.
        var goodsId = _products.Save(new Product { Name = "Молоко 2,5%", UnitName = "шт", PurchasePrice = 30m, RetailPrice = 42m }, 1);
        var serviceId = _products.Save(new Product { Name = "Доставка", ItemKind = "Service", UnitName = "посл.", RetailPrice = 50m }, 1);

        var goods = _products.GetById(goodsId);
        var service = _products.GetById(serviceId);
        Assert.False(goods.IsService);
        Assert.True(service.IsService);
        // The generated internal code is five digits with no leading zero, so it lies between
        // 10000 and 99999. The two products must not share a code.
        Assert.Matches("^[1-9][0-9]{4}$", goods.InternalCode);
        Assert.NotEqual(goods.InternalCode, service.InternalCode);
        // A product saved without setting IsActive comes back active.
        Assert.True(goods.IsActive);
        // A service carries no stock and its purchase price follows the estimated cost (none here).
        Assert.Equal(0m, service.PurchasePrice);
        Assert.Equal(0m, service.MinimumStock);
    }

    [Fact]
    public void EditChangesTheProductAndRecordsThePriceChange()
    {
        // The product is reloaded, edited and saved again under the same id, so Save updates the
        // existing row rather than adding another.
        var id = _products.Save(new Product { Name = "Хліб", PurchasePrice = 20m, RetailPrice = 28m }, 1);
        var product = _products.GetById(id);
        product.Name = "Хліб житній";
        product.RetailPrice = 31m;
        product.Barcodes.Add("4820000000017");
        _products.Save(product, 1);

        var saved = _products.GetById(id);
        Assert.Equal("Хліб житній", saved.Name);
        Assert.Equal(31m, saved.RetailPrice);
        Assert.Equal(new[] { "4820000000017" }, saved.Barcodes);
        // After the first save and one edit that moves the retail price from 28 to 31, the history
        // holds two entries.
        Assert.Equal(2, _products.GetPriceHistory(id).Count);
    }

    [Fact]
    public void HiddenProductLeavesTheActiveListAndComesBack()
    {
        var id = _products.Save(new Product { Name = "Сезонний товар", RetailPrice = 10m }, 1);
        // Goods and services are both included so that item kind does not narrow the search;
        // AnyText matches the name.
        var criteria = new ProductSearchCriteria { AnyText = "Сезонний", IncludeGoods = true, IncludeServices = true };

        var product = _products.GetById(id);
        product.IsActive = false;
        _products.Save(product, 1);
        // The third argument true lists only active products, so the hidden one is missing. With
        // false it is listed again.
        Assert.Empty(_products.SearchAdvanced(criteria, int.MaxValue, true));
        Assert.Single(_products.SearchAdvanced(criteria, int.MaxValue, false));

        // SetActive brings the product back into the active list without a full Save.
        _products.SetActive(id, true, 1);
        Assert.Single(_products.SearchAdvanced(criteria, int.MaxValue, true));
    }

    [Fact]
    public void SearchFindsByNameCodeSkuAndBarcode()
    {
        var id = _products.Save(new Product { Name = "Кава мелена Арабіка", Sku = "KAV-250", RetailPrice = 150m, Barcodes = { "4823456789012" } }, 1);
        _products.Save(new Product { Name = "Чай зелений", Sku = "TEA-100", RetailPrice = 80m }, 1);
        var code = _products.GetById(id).InternalCode;

        // Each text must find the coffee and must not find the tea. The texts are a lower-case
        // word of the name, an upper-case word, the internal code, the SKU in lower case and a
        // middle fragment of the barcode. So matching ignores case and accepts part of a barcode.
        foreach (var text in new[] { "арабіка", "КАВА", code, "kav-250", "456789" })
        {
            var found = _products.SearchAdvanced(new ProductSearchCriteria { AnyText = text }, 500, true);
            Assert.Contains(found, p => p.Id == id);
            Assert.DoesNotContain(found, p => p.Name == "Чай зелений");
        }
        // The exact lookup accepts either the internal code or a full barcode.
        Assert.Equal(id, _products.GetByBarcodeOrCodeExact(code).Id);
        Assert.Equal(id, _products.GetByBarcodeOrCodeExact("4823456789012").Id);
    }

    [Fact]
    public void CategoriesAreCreatedRenamedAndDeletedWithoutLosingProducts()
    {
        var categoryId = _products.AddCategory("Напої");
        var id = _products.Save(new Product { Name = "Сік яблучний", CategoryId = categoryId, RetailPrice = 45m }, 1);
        // CategoryName is read through the category record, so the rename below shows on the
        // product without saving the product again.
        Assert.Equal("Напої", _products.GetById(id).CategoryName);

        _products.RenameCategory(categoryId, "Соки та напої");
        Assert.Equal("Соки та напої", _products.GetById(id).CategoryName);
        // The Category criterion matches part of the category name regardless of case.
        Assert.Single(_products.SearchAdvanced(new ProductSearchCriteria { Category = "соки" }, 500, true));

        // Deleting a category keeps its products and only clears their CategoryId.
        _products.DeleteCategory(categoryId);
        Assert.DoesNotContain(_products.GetCategories(), c => c.Id == categoryId);
        var product = _products.GetById(id);
        Assert.NotNull(product);
        Assert.Null(product.CategoryId);
    }

    [Fact]
    public void ExcelRoundTripPreviewsAMistakeThenImports()
    {
        var categoryId = _products.AddCategory("Бакалія");
        var riceId = _products.Save(new Product { Name = "Рис", CategoryId = categoryId, PurchasePrice = 40m, RetailPrice = 55m, Barcodes = { "4820000000109" } }, 1);
        var saltId = _products.Save(new Product { Name = "Сіль", PurchasePrice = 10m, RetailPrice = 15m }, 1);
        var file = Path.Combine(_data.Folder, "products.xlsx");
        var excel = new ProductExcelService();

        // Export writes both products. A preview of the unedited file finds no errors and reports
        // both rows as unchanged.
        var export = excel.Export(file);
        Assert.Equal(2, export.ProductCount);
        var clean = excel.PreviewImport(file, false);
        Assert.Equal(0, clean.ErrorCount);
        Assert.Equal(2, clean.Unchanged);

        // The rice row gets a new price typed with a letter O instead of a zero; a new product row
        // is added with a new category.
        using (var book = new XLWorkbook(file))
        {
            var sheet = book.Worksheet(1);
            // Rows are located by the name in column 2. Column 8 holds the retail price and column
            // 5 the category. Row 4 is the first empty row after the header and the two exported
            // rows.
            var riceRow = sheet.RowsUsed().First(r => r.Cell(2).GetString() == "Рис").RowNumber();
            sheet.Cell(riceRow, 8).Value = "6O";
            sheet.Cell(4, 2).Value = "Цукор";
            sheet.Cell(4, 5).Value = "Солодке";
            sheet.Cell(4, 8).Value = 38.5;
            book.Save();
        }
        // The second argument allows new categories, as the next test shows. The preview counts
        // three data rows and reports the unparsable price once; the message holds the row word
        // and the bad text.
        var preview = excel.PreviewImport(file, true);
        Assert.Equal(3, preview.DataRowCount);
        Assert.Equal(1, preview.ErrorCount);
        Assert.Contains("Рядок", preview.Errors.Single());
        Assert.Contains("6O", preview.Errors.Single());
        // Import refuses the same file with an exception and writes nothing, so rice keeps its
        // price of 55.
        Assert.Throws<InvalidOperationException>(() => excel.Import(file, 1, true));
        Assert.Equal(55m, _products.GetById(riceId).RetailPrice);

        using (var book = new XLWorkbook(file))
        {
            var sheet = book.Worksheet(1);
            var riceRow = sheet.RowsUsed().First(r => r.Cell(2).GetString() == "Рис").RowNumber();
            sheet.Cell(riceRow, 8).Value = 60;
            book.Save();
        }
        // With a valid 60, the preview expects sugar created, rice updated, salt unchanged and one
        // new category.
        preview = excel.PreviewImport(file, true);
        Assert.Equal(0, preview.ErrorCount);
        Assert.Equal(1, preview.Created);
        Assert.Equal(1, preview.Updated);
        Assert.Equal(1, preview.Unchanged);
        Assert.Equal(1, preview.NewCategories);

        // Import reports the same counts as the preview. It also names a backup file, which must
        // exist afterwards.
        var result = excel.Import(file, 1, true);
        Assert.Equal(3, result.ImportedRows);
        Assert.Equal(1, result.Created);
        Assert.Equal(1, result.Updated);
        Assert.True(File.Exists(result.BackupFilePath));
        Assert.Equal(60m, _products.GetById(riceId).RetailPrice);
        // Barcodes are not among the edited columns, so they survive the update. The new product
        // starts with zero stock.
        Assert.Equal(new[] { "4820000000109" }, _products.GetById(riceId).Barcodes);
        Assert.Equal(15m, _products.GetById(saltId).RetailPrice);
        var sugar = _products.SearchAll("Цукор").Single();
        Assert.Equal("Солодке", sugar.CategoryName);
        Assert.Equal(0m, sugar.StockQuantity);
    }

    [Fact]
    public void ImportWithoutTheRightToCreateCategoriesReportsTheUnknownCategory()
    {
        _products.Save(new Product { Name = "Олія", RetailPrice = 70m }, 1);
        var file = Path.Combine(_data.Folder, "products.xlsx");
        var excel = new ProductExcelService();
        excel.Export(file);
        // Row 2, column 5 is the category of the only exported product. It receives a name that
        // does not exist yet.
        using (var book = new XLWorkbook(file)) { book.Worksheet(1).Cell(2, 5).Value = "Нова категорія"; book.Save(); }

        // Without the right to create categories, the unknown name is an error that quotes it.
        // With the right, the same file previews without errors.
        var preview = excel.PreviewImport(file, false);
        Assert.Equal(1, preview.ErrorCount);
        Assert.Contains("Нова категорія", preview.Errors[0]);
        Assert.Equal(0, excel.PreviewImport(file, true).ErrorCount);
    }

    // ── rules ────────────────────────────────────────────────────────────

    [Fact]
    public void StockIsTheExactSumOfTheMovements()
    {
        var id = _products.Save(new Product { Name = "Цвяхи", UnitName = "кг", PurchasePrice = 5m, RetailPrice = 9m }, 1);
        // The three movements are +0.1 at cost 5, +0.2 at cost 8 and −0.05 at cost 5. Stock is 0.1
        // + 0.2 − 0.05 = 0.25 exactly, because decimal keeps these tenths without rounding error.
        Movement(id, 0.1m, 5m);
        Movement(id, 0.2m, 8m);
        Movement(id, -0.05m, 5m);

        var stock = new StockRepository();
        // The balance from StockRepository and the StockQuantity loaded with the product must
        // agree.
        Assert.Equal(0.25m, stock.GetBalance(id, 1));
        Assert.Equal(0.25m, _products.GetById(id).StockQuantity);
        var balance = stock.SearchBalances("Цвяхи", 1, 10).Single();
        Assert.Equal(0.25m, balance.Quantity);
        // Average cost of what came in: (0.1 × 5 + 0.2 × 8) / 0.3 = 7.
        Assert.Equal(7m, balance.AverageCost);
        // Inventory value is stock times average cost: 0.25 × 7 = 1.75.
        Assert.Equal(1.75m, balance.InventoryValue);
    }

    [Fact]
    public void SoonEndingWatchesTheMinimumOrAFifthOfTheLastDelivery()
    {
        // A set minimum wins: 5, even though a fifth of 100 would be 20. With no minimum, a fifth
        // of the delivery is used: 40 / 5 = 8, and 3 / 5 = 0.6 gives 1. With neither, there is no
        // threshold.
        Assert.Equal(5m, StockRepository.SoonEndingThreshold(5m, 100m));
        Assert.Equal(8m, StockRepository.SoonEndingThreshold(0m, 40m));
        Assert.Equal(1m, StockRepository.SoonEndingThreshold(0m, 3m));
        Assert.Null(StockRepository.SoonEndingThreshold(0m, 0m));

        // Both products have minimum 5. The low product gets 4 in stock, under the threshold, and
        // the plenty product gets 9, above it.
        var low = _products.Save(new Product { Name = "Батарейки", MinimumStock = 5m, RetailPrice = 20m }, 1);
        var plenty = _products.Save(new Product { Name = "Лампочки", MinimumStock = 5m, RetailPrice = 30m }, 1);
        Movement(low, 4m, 10m);
        Movement(plenty, 9m, 10m);
        // The list carries the low product with quantity 4 and threshold 5, and leaves the plenty
        // product out.
        var ending = new StockRepository().GetSoonEndingProducts(1);
        Assert.Contains(ending, x => x.ProductId == low && x.Quantity == 4m && x.LowStockThreshold == 5m);
        Assert.DoesNotContain(ending, x => x.ProductId == plenty);
    }

    [Fact]
    public void SearchMatchingIgnoresCaseSpacesAndPunctuationAndToleratesTypos()
    {
        // Guillemets, the comma in 2,5 and the percent sign are ignored against a dot in 2.5, and
        // a hyphen is ignored against no hyphen. Different words still fail to match.
        Assert.True(SearchTextMatcher.NormalizedContains("Молоко «Ферма» 2,5%", "ферма 2.5"));
        Assert.True(SearchTextMatcher.NormalizedContains("KAV-250", "kav250"));
        Assert.False(SearchTextMatcher.NormalizedContains("Кава", "Чай"));

        _products.Save(new Product { Name = "Шоколад молочний", RetailPrice = 45m }, 1);
        // One wrong letter still finds the product by name; a too-short fragment does not fuzz.
        Assert.Single(_products.SearchAll("шоколaд"));
        Assert.Empty(_products.SearchAll("xyz"));
    }

    [Fact]
    public void ReplenishmentQuantitiesAreRoundedUpToWholePacks()
    {
        // Quantities are rounded up to whole packs. 17 / 6 ≈ 2.83 gives 3 packs = 18, and 0.4 /
        // 0.25 = 1.6 gives 2 packs = 0.5. A negative need gives 0.
        Assert.Equal(18m, ReplenishmentCalculator.RoundToPacks(17m, 6m));
        Assert.Equal(0.5m, ReplenishmentCalculator.RoundToPacks(0.4m, 0.25m));
        Assert.Equal(0m, ReplenishmentCalculator.RoundToPacks(-3m, 6m));

        var now = new DateTime(2026, 3, 1, 12, 0, 0);
        // The row uses a min-max rule with pack size 6, stock 3, unit cost 10 and an active
        // supplier. The product was created 100 days before the fixed now.
        var row = new ReplenishmentPlanRow
        {
            ProductId = 1,
            ProductName = "Вода 0,5 л",
            UnitCost = 10m,
            Stock = 3m,
            SupplierActive = true,
            CreatedLocal = now.AddDays(-100),
            Rule = new ReplenishmentRule { ProductId = 1, SupplierId = 7, Method = "MinMax", MinimumQuantity = 5m, MaximumQuantity = 20m, PackSize = 6m }
        };
        ReplenishmentCalculator.Calculate(row, new ReplenishmentOptions { SafetyDays = 0 }, now);
        // 20 − 3 = 17 needed, ordered as three packs of 6.
        Assert.Equal(18m, row.SuggestedQuantity);
        // The total is 18 × the unit cost of 10 = 180. Calculate also marks the row as orderable
        // and selected.
        Assert.Equal(180m, row.Total);
        Assert.True(row.CanOrder && row.IsSelected);

        row.OrderQuantity = 10m;
        // An order of 10 is not a whole number of packs of 6, so it is refused. An order of 12 is
        // two packs and returns its total, 12 × 10 = 120. With 100 as the second argument, below
        // that total, the selection is refused; with 0 it is accepted.
        Assert.Throws<InvalidOperationException>(() => ReplenishmentCalculator.ValidateSelection(new[] { row }, 0m));
        row.OrderQuantity = 12m;
        Assert.Equal(120m, ReplenishmentCalculator.ValidateSelection(new[] { row }, 0m));
        Assert.Throws<InvalidOperationException>(() => ReplenishmentCalculator.ValidateSelection(new[] { row }, 100m));
    }

    /// <summary>
    /// Inserts a raw 'Purchase' stock movement straight into the database, bypassing the
    /// repositories, so the balance tests see exactly these rows. Quantity and cost are bound as
    /// invariant-culture text so the decimal separator is always '.', and the time is bound as UTC
    /// in round-trip format.
    /// </summary>
    private static void Movement(long productId, decimal quantity, decimal unitCost)
    {
        using (var connection = Database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(@p,1,'Purchase',@q,@c,1,@at);";
            command.Parameters.AddWithValue("@p", productId);
            command.Parameters.AddWithValue("@q", quantity.ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@c", unitCost.ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            command.ExecuteNonQuery();
        }
    }
}
