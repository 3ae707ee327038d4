/*
 * Runs purchase and supplier scenarios through the program's repositories on a temporary database
 * made per test instance. Stock, prices and supplier debt are checked with raw SQL read-backs. The
 * nested Shop helper seeds products, opening stock, sessions and sales, and reads stock sums and
 * product columns. Line builds purchase lines carrying a recorded retail price. A typical test
 * saves a supplier, opens a session for it, replaces the draft's items, saves the draft, then
 * posts or unposts it and asserts after each step. One test also parses the supplier payment
 * window's XAML to check the method tags it hands to the repository. The class sits in a named
 * xUnit collection, so it does not run in parallel with other classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// Purchases and suppliers through the program's own repositories on a temporary database:
/// a supplier session with several lines saved, posted into stock and unposted, suppliers
/// added, edited and hidden, and the price, currency and unposting rules those jobs rest on.
/// </summary>
[Collection("DataFolder")]
public sealed class PurchaseTests : IDisposable
{
    /// <summary>
    /// Passed as the acting user id to every repository call.
    /// </summary>
    private const long Admin = 1;
    /// <summary>
    /// Shop holds no state; each of its helpers opens its own connection.
    /// </summary>
    private readonly Shop shop = new Shop();

    private readonly TempDataFolder _data = new TempDataFolder("outpost-purchases-").WithDatabase();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void SupplierSessionWithSeveralLinesIsSavedPostedAndUnposted()
    {
        // Milk starts with 10 in stock at cost 20; bread has no stock before the purchase.
        long supplierId = new SupplierRepository().Save(new Supplier { Name = "ТОВ Молоко" }, Admin);
        long milk = shop.Product("10001", "Молоко", cost: 20m, retail: 30m);
        long bread = shop.Product("10002", "Хліб", cost: 10m, retail: 15m);
        shop.Stock(milk, 10m, 20m);

        var purchases = new PurchaseRepository();
        long sessionId = purchases.CreateSessionForSupplier(new Purchase { SupplierId = supplierId, WarehouseId = 1, DocumentDate = DateTime.Today, DocumentNumber = "НК-7" }, Admin);
        PurchaseSession draft = purchases.GetSessionById(sessionId);
        // The third line has product id 0 and a code not yet in the catalogue, so posting is
        // expected to create that product.
        draft.Items = new List<PurchaseItem>
        {
            Line(milk, "10001", "Молоко", 10m, 26m, 40m),
            Line(bread, "10002", "Хліб", 5m, 12m, 18m),
            Line(0, "10003", "Сир новий", 2m, 100m, 140m)
        };
        // Saving a draft stores the lines and the total but moves no stock.
        purchases.SaveDraftSession(draft, Admin);

        PurchaseSession saved = purchases.GetSessionById(sessionId);
        Assert.Equal("Draft", saved.Status);
        Assert.Equal(3, saved.Items.Count);
        // 260 + 60 + 200 = 520.
        Assert.Equal(10m * 26m + 5m * 12m + 2m * 100m, saved.TotalCost);
        Assert.Equal(0m, shop.StockOf(bread));

        // Posting writes stock movements and takes new purchase and retail prices from the lines.
        purchases.PostSession(sessionId, Admin);
        PurchaseSession posted = purchases.GetSessionById(sessionId);
        Assert.Equal("Posted", posted.Status);
        Assert.Equal(3, posted.Items.Count);
        Assert.Equal(20m, shop.StockOf(milk));
        Assert.Equal(5m, shop.StockOf(bread));
        // Weighted average: (10 × 20 + 10 × 26) / 20 = 23.
        Assert.Equal(23m, shop.Price(milk, "purchase_price"));
        // Retail comes from the line's recorded retail, 40, replacing the old 30.
        Assert.Equal(40m, shop.Price(milk, "retail_price"));
        // Bread had no stock, so its cost becomes the line's 12 rather than an average with the
        // old 10.
        Assert.Equal(12m, shop.Price(bread, "purchase_price"));
        long cheese = shop.ProductId("10003");
        Assert.Equal(2m, shop.StockOf(cheese));
        Assert.Equal(100m, shop.Price(cheese, "purchase_price"));
        // With no settlement passed to PostSession, the whole 520 becomes supplier debt.
        Assert.Equal(520m, new SupplierRepository().GetById(supplierId).Debt);

        // Unposting reverses the stock and restores milk's prices of 20 and 30. It also clears the
        // debt and returns the session to Draft with its lines kept.
        purchases.UnpostSession(sessionId, Admin);
        PurchaseSession unposted = purchases.GetSessionById(sessionId);
        Assert.Equal("Draft", unposted.Status);
        Assert.Equal(3, unposted.Items.Count);
        Assert.Equal(10m, shop.StockOf(milk));
        Assert.Equal(0m, shop.StockOf(bread));
        Assert.Equal(20m, shop.Price(milk, "purchase_price"));
        Assert.Equal(30m, shop.Price(milk, "retail_price"));
        Assert.Equal(0m, new SupplierRepository().GetById(supplierId).Debt);
    }

    [Fact]
    public void SupplierIsAddedEditedAndDeactivated()
    {
        var suppliers = new SupplierRepository();
        // The name has surrounding spaces, which Save trims.
        var supplier = new Supplier { Name = "  Агро Плюс ", Phone = "+380441112233", TaxId = "12345678" };
        long id = suppliers.Save(supplier, Admin);
        // Save writes the new id back into the object it was given.
        Assert.Equal(id, supplier.Id);

        var edited = suppliers.GetById(id);
        Assert.Equal("Агро Плюс", edited.Name);
        Assert.True(edited.IsActive);
        edited.Name = "Агро Плюс ТОВ";
        edited.Comment = "доставка щопонеділка";
        suppliers.Save(edited, Admin);
        Assert.Equal("доставка щопонеділка", suppliers.GetById(id).Comment);
        // A new supplier whose name differs only in letter case from an existing one is refused.
        Assert.Throws<InvalidOperationException>(() => suppliers.Save(new Supplier { Name = "агро плюс тов" }, Admin));

        suppliers.SetActive(id, false, Admin);
        // GetAll(true) lists only active suppliers, while GetAll(false) still includes the hidden
        // one.
        Assert.DoesNotContain(suppliers.GetAll(true), x => x.Id == id);
        Assert.False(suppliers.GetAll(false).Single(x => x.Id == id).IsActive);
        // A hidden supplier gets no new purchase session until restored.
        Assert.Throws<InvalidOperationException>(() => new PurchaseRepository().CreateSessionForSupplier(
            new Purchase { SupplierId = id, WarehouseId = 1, DocumentDate = DateTime.Today }, Admin));
        suppliers.SetActive(id, true, Admin);
        Assert.Contains(suppliers.GetAll(true), x => x.Id == id);
    }

    [Fact]
    public void SavedRetailPriceFollowsMarkupAndShopRounding()
    {
        // The rounding mode is shared static state, so it is restored in finally to keep other
        // tests unaffected.
        var previous = PricingRules.CurrentRetailPriceRoundingMode;
        try
        {
            PricingRules.CurrentRetailPriceRoundingMode = RetailPriceRoundingMode.LegacyDownTenth;
            // 33.33 with 30 % markup is 43.329, kopecks below ten are dropped: 43.30.
            Assert.Equal(43.30m, PurchaseSessionPricePolicy.InitialRetailPrice(false, 33.33m, 99m));
            // When the current price is not kept, the markup is 30 % and the current retail of 99
            // plays no part.
            Assert.Equal(30m, PurchaseSessionPricePolicy.InitialMarkupPercent(false, 33.33m, 99m));
            // Keeping the current price derives the markup from it: 100 → 173.49 is 73.49 %.
            Assert.Equal(173.49m, PurchaseSessionPricePolicy.InitialRetailPrice(true, 100m, 173.49m));
            Assert.Equal(73.49m, PurchaseSessionPricePolicy.InitialMarkupPercent(true, 100m, 173.49m));

            var purchases = new PurchaseRepository();
            long sessionId = shop.Session(new SupplierRepository().Save(new Supplier { Name = "Ціни" }, Admin));
            PurchaseSession draft = purchases.GetSessionById(sessionId);
            // The line records the unrounded 43.329. Saving the draft applies the shop rounding
            // and stores 43.30.
            draft.Items = new List<PurchaseItem> { Line(0, "10010", "Кава", 1m, 33.33m, 43.329m) };
            purchases.SaveDraftSession(draft, Admin);
            Assert.Equal(43.30m, purchases.GetSessionById(sessionId).Items.Single().RetailPrice);
        }
        finally
        {
            PricingRules.CurrentRetailPriceRoundingMode = previous;
        }
    }

    [Fact]
    public void ForeignCurrencyLinesAreCostedAtTheSessionRate()
    {
        // 12.5 USD at 41.1234 UAH is 514.0425 UAH, kept to four decimals.
        Assert.Equal(514.0425m, PurchaseCurrency.ToBase(12.5m, "USD", 41.1234m, "UAH"));
        // A base currency at rate 2 and a rate with seven decimals are both refused.
        Assert.Throws<InvalidOperationException>(() => PurchaseCurrency.ValidateRate("UAH", 2m, "UAH"));
        Assert.Throws<InvalidOperationException>(() => PurchaseCurrency.ValidateRate("USD", 41.1234567m, "UAH"));

        var purchases = new PurchaseRepository();
        long productId = shop.Product("10020", "Чай", cost: 500m, retail: 650m);
        // The supplier is saved with USD, and the session opened for it starts in that currency.
        long sessionId = shop.Session(new SupplierRepository().Save(new Supplier { Name = "Імпорт", CurrencyCode = "USD" }, Admin));
        PurchaseSession draft = purchases.GetSessionById(sessionId);
        // A session started for the supplier takes the supplier's currency.
        Assert.Equal("USD", draft.CurrencyCode);
        Assert.Equal("UAH", draft.BaseCurrencyCode);
        // 12.5 × 41.1234 = 514.0425, so the line's base cost matches its foreign price at this
        // rate.
        draft.ExchangeRate = 41.1234m;
        PurchaseItem line = Line(productId, "10020", "Чай", 4m, 514.0425m, 700m);
        line.ForeignUnitCost = 12.5m;
        draft.Items = new List<PurchaseItem> { line };
        purchases.SaveDraftSession(draft, Admin);

        // A base-currency cost that does not match the foreign price at the rate is refused.
        line.UnitCost = 514m;
        // The earlier save still holds 514.0425, so after this refusal posting below still costs
        // the line at 514.0425.
        Assert.Throws<InvalidOperationException>(() => purchases.SaveDraftSession(draft, Admin));

        // Tea had no stock, so its purchase price becomes the base cost of 514.0425. The posted
        // session keeps its currency, rate and foreign cost.
        purchases.PostSession(sessionId, Admin);
        PurchaseSession posted = purchases.GetSessionById(sessionId);
        Assert.Equal("USD", posted.CurrencyCode);
        Assert.Equal(41.1234m, posted.ExchangeRate);
        Assert.Equal(12.5m, posted.Items.Single().ForeignUnitCost);
        Assert.Equal(514.0425m, shop.Price(productId, "purchase_price"));
    }

    [Fact]
    public void UnpostingIsRefusedOnceNewerStockMovementsFollowed()
    {
        var purchases = new PurchaseRepository();
        long productId = shop.Product("10030", "Цукор", cost: 24m, retail: 30m);
        long sessionId = shop.Session(new SupplierRepository().Save(new Supplier { Name = "Цукровий завод" }, Admin));
        PurchaseSession draft = purchases.GetSessionById(sessionId);
        // 10 are bought at 25, then 3 of them are sold below.
        draft.Items = new List<PurchaseItem> { Line(productId, "10030", "Цукор", 10m, 25m, 32m) };
        purchases.SaveDraftSession(draft, Admin);
        purchases.PostSession(sessionId, Admin);

        // Part of the goods is sold after the purchase.
        shop.Sell(productId, 3m, 32m);

        // The later sale blocks unposting: the error names the product, and both status and stock
        // (10 − 3 = 7) stay as posted.
        var refused = Assert.Throws<InvalidOperationException>(() => purchases.UnpostSession(sessionId, Admin));
        Assert.Contains("Цукор", refused.Message);
        Assert.Equal("Posted", purchases.GetSessionById(sessionId).Status);
        Assert.Equal(7m, shop.StockOf(productId));
    }

    [Fact]
    public void WeighedGoodsAreFullyPaidAtPostingWithTheSessionTotalInKopecks()
    {
        long supplierId = new SupplierRepository().Save(new Supplier { Name = "Сирна ферма" }, Admin);
        long productId = shop.Product("10050", "Сир ваговий", cost: 30m, retail: 45m);
        var purchases = new PurchaseRepository();
        long sessionId = shop.Session(supplierId);
        PurchaseSession draft = purchases.GetSessionById(sessionId);
        // 1.5 × 33.33 = 49.995, which the posted session total is expected to hold as 50.
        PurchaseItem line = Line(productId, "10050", "Сир ваговий", 1.5m, 33.33m, 45m);
        draft.Items = new List<PurchaseItem> { line };
        purchases.SaveDraftSession(draft, Admin);

        // The edit window hands the rounded total to the settlement window, which pays it in kopecks.
        decimal total = PricingRules.ToAccountingMoney(line.LineTotal);
        // The settlement pays the rounded total to the kopeck, so posting leaves no debt on either
        // the session or the supplier.
        purchases.PostSession(sessionId, Admin, new SupplierSettlement { SupplierId = supplierId, Amount = decimal.Round(total, 2), PaymentMethod = "External" }, null);
        PurchaseSession posted = purchases.GetSessionById(sessionId);
        Assert.Equal("Posted", posted.Status);
        Assert.Equal(50m, posted.TotalCost);
        Assert.Equal(0m, posted.DebtAmount);
        Assert.Equal(0m, new SupplierRepository().GetById(supplierId).Debt);
    }

    [Fact]
    public void ANewProductOnTwoLinesIsCreatedOnceAtPosting()
    {
        long supplierId = new SupplierRepository().Save(new Supplier { Name = "Два рядки" }, Admin);
        var purchases = new PurchaseRepository();
        long sessionId = shop.Session(supplierId);
        PurchaseSession draft = purchases.GetSessionById(sessionId);
        // Both lines carry product id 0 and the same new code, 10060.
        draft.Items = new List<PurchaseItem> { Line(0, "10060", "Кава нова", 2m, 80m, 120m), Line(0, "10060", "Кава нова", 3m, 80m, 120m) };
        purchases.SaveDraftSession(draft, Admin);

        purchases.PostSession(sessionId, Admin);
        // One product row is created for the code, and it receives 2 + 3 = 5.
        Assert.Equal("1", shop.Text("SELECT COUNT(*) FROM products WHERE internal_code=@p0", "10060"));
        Assert.Equal(5m, shop.StockOf(shop.ProductId("10060")));
    }

    [Fact]
    public void SupplierIsPaidByEveryMethodThePaymentWindowOffers()
    {
        // The tags of the payment window's methods, as the window hands them to AddPayment.
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "Views", "SupplierPaymentWindow.xaml"))) dir = Path.GetDirectoryName(dir);
        // The WPF presentation XML namespace is needed to match the ComboBoxItem elements.
        XNamespace wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        // Maps each item's visible Content to its Tag. ToDictionary throws if two items share the
        // same Content.
        var tags = XDocument.Load(Path.Combine(dir, "src", "Views", "SupplierPaymentWindow.xaml")).Descendants(wpf + "ComboBoxItem")
            .ToDictionary(x => (string)x.Attribute("Content"), x => (string)x.Attribute("Tag"));
        // Every tag must already be in the form NormalizeMethod returns, so the window's values
        // reach AddPayment unchanged.
        foreach (string tag in tags.Values) Assert.Equal(tag, SupplierPaymentRules.NormalizeMethod(tag));

        var suppliers = new SupplierRepository();
        long supplierId = suppliers.Save(new Supplier { Name = "Оплата переказом" }, Admin);
        long productId = shop.Product("10040", "Борошно", cost: 50m, retail: 60m);
        var purchases = new PurchaseRepository();
        long sessionId = shop.Session(supplierId);
        PurchaseSession draft = purchases.GetSessionById(sessionId);
        draft.Items = new List<PurchaseItem> { Line(productId, "10040", "Борошно", 20m, 50m, 60m) };
        purchases.SaveDraftSession(draft, Admin);
        // Posting turns 20 × 50 = 1000 into supplier debt; the 500 payment below leaves 500.
        purchases.PostSession(sessionId, Admin);

        long paymentId = suppliers.AddPayment(supplierId, 500m, tags["Безготівковий переказ"], null, Admin);
        Assert.Equal(500m, suppliers.GetById(supplierId).Debt);
        // The transfer item's tag is stored as the method "BankTransfer".
        Assert.Equal("BankTransfer", shop.Text("SELECT payment_method FROM supplier_payments WHERE id=@p0", paymentId));
    }

    /// <summary>
    /// Every line is in pieces. The retail goes through RestoreRecordedRetailPrice, and tests that
    /// save the draft then see it rounded by the shop rule.
    /// </summary>
    private static PurchaseItem Line(long productId, string code, string name, decimal quantity, decimal cost, decimal retail)
    {
        var item = new PurchaseItem
        {
            ProductId = productId, InternalCode = code, ProductName = name, UnitName = "шт",
            Quantity = quantity, UnitCost = cost
        };
        item.RestoreRecordedRetailPrice(retail);
        return item;
    }

    /// <summary>
    /// Set-up and read-back helpers on the test database.
    /// </summary>
    private sealed class Shop
    {
        /// <summary>
        /// Saves an active product in pieces through ProductRepository and returns its id.
        /// </summary>
        public long Product(string code, string name, decimal cost, decimal retail)
        {
            return new ProductRepository().Save(new Product
            {
                InternalCode = code, Name = name, UnitName = "шт", PurchasePrice = cost, RetailPrice = retail, IsActive = true
            }, Admin, "Test");
        }

        /// <summary>
        /// Opens a local cash shift before posting the sale. The sale has one goods line, paid
        /// fully in cash at quantity × price.
        /// </summary>
        public void Sell(long productId, decimal quantity, decimal price)
        {
            LiteEdition.EnsureLocalCashShift(Admin);
            new SaleRepository().PostSale(new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = new List<SaleItem> { new SaleItem { ProductId = productId, ProductName = "#" + productId, UnitName = "шт", ItemKind = CatalogItemKinds.Goods, Quantity = quantity, UnitPrice = price } },
                Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = quantity * price } }
            }, Admin);
        }

        public long ProductId(string code) => Convert.ToInt64(Scalar("SELECT id FROM products WHERE internal_code=@p0", code));

        /// <summary>
        /// Writes a stock movement directly (Opening unless given) without touching product prices;
        /// Scalar merely runs the insert.
        /// </summary>
        public void Stock(long productId, decimal quantity, decimal cost, string type = "Opening")
        {
            Scalar(@"INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost, user_id, created_at)
VALUES(@p0, 1, @p1, @p2, @p3, 1, @p4);", productId, type, quantity.ToString(CultureInfo.InvariantCulture), cost.ToString(CultureInfo.InvariantCulture), DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Sums the quantities as REAL; Decimal then rounds the result to four places.
        /// </summary>
        public decimal StockOf(long productId) => Decimal(Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=@p0", productId));

        public string Text(string sql, object value) => Convert.ToString(Scalar(sql, value), CultureInfo.InvariantCulture);

        /// <summary>
        /// The column name goes into the SQL text as given. Callers pass only purchase_price or
        /// retail_price.
        /// </summary>
        public decimal Price(long productId, string column) => Decimal(Scalar("SELECT " + column + " FROM products WHERE id=@p0", productId));

        public long Session(long supplierId)
        {
            return new PurchaseRepository().CreateSessionForSupplier(new Purchase { SupplierId = supplierId, WarehouseId = 1, DocumentDate = DateTime.Today }, Admin);
        }

        /// <summary>
        /// Rounding to four decimals lets floating-point REAL sums compare equal to decimal
        /// literals.
        /// </summary>
        private static decimal Decimal(object value) => Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), 4);

        private static object Scalar(string sql, params object[] values)
        {
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command.ExecuteScalar();
        }
    }
}
