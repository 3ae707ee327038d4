/*
 * Posts sales, returns, cash deposits and withdrawals through the real repositories, and checks
 * the results through the dashboard summary, the cash repository and direct SQL on
 * stock_movements. Each test creates its own catalog items with the Goods and Service helpers.
 * Stock is never read from a product field: it is the sum of all movements in warehouse 1, and
 * Goods seeds that sum with an 'Opening' row. Warehouse 1 and cash register 1 are used throughout.
 * Most tests call LiteEdition.EnsureLocalCashShift before reading a drawer balance, so the
 * baseline already includes the open shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// Selling, returns and the cash drawer through the real repositories on a fresh database in a
/// temporary data folder.
/// </summary>
[Collection("OutPOSt data folder")]
public sealed class SalesCashTests : IDisposable
{
    /// <summary>
    /// Acting user id passed to every repository call in these tests.
    /// </summary>
    private const long User = 1;
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own folder
    /// and database, and Dispose removes them afterwards.
    /// </summary>
    private readonly TempDataFolder _data = new TempDataFolder("outpost-sales-").WithDatabase();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void SaleOfGoodsAndServicePaidByCashAndCardLowersStockAndShowsInSummary()
    {
        // Worked numbers: 2 goods at 50 plus 1 service at 30 come to 130, paid as 80 cash and 50
        // card. Goods stock falls from 10 to 8.
        long goods = Goods("10001", 50m, 10m);
        long service = Service("10002", 30m);
        LiteEdition.EnsureLocalCashShift(User);
        // The baseline is read after the shift is ensured. The summary drawer should then rise by
        // the cash part only (80), not by the card part.
        decimal drawerBefore = new CashRepository().GetCurrentCashBalance(1);

        var sale = Sale(Line(goods, 2m, 50m), Line(service, 1m, 30m, CatalogItemKinds.Service));
        sale.Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 80m }, new Payment { PaymentType = "Card", Amount = 50m } };
        long id = new SaleRepository().PostSale(sale, User);

        Assert.True(id > 0);
        Assert.Equal(8m, Stock(goods));
        // No stock is seeded for a service, and the sale is expected to add no movement for it, so
        // its sum stays 0.
        Assert.Equal(0m, Stock(service));
        var summary = new LiteDashboardRepository().Read(DateTime.Today, DateTime.Today);
        Assert.Equal(1, summary.SaleCount);
        Assert.Equal(130m, summary.Sales);
        Assert.Equal(80m, summary.Cash);
        Assert.Equal(50m, summary.Card);
        Assert.Equal(drawerBefore + 80m, summary.Drawer);
    }

    [Fact]
    public void ReturnWithCashRefundShowsInReturnsAndNet()
    {
        // Worked numbers: 5 in stock, 2 sold at 40 for 80 cash, then 1 returned for a 40 cash
        // refund. Stock goes 5 → 3 → 4, net is 80 − 40 = 40, and the drawer drops by 40.
        long goods = Goods("10003", 40m, 5m);
        var sale = Sale(Line(goods, 2m, 40m));
        sale.Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 80m } };
        long saleId = new SaleRepository().PostSale(sale, User);
        decimal drawerAfterSale = new CashRepository().GetCurrentCashBalance(1);

        var returns = new ReturnRepository();
        // The sale has one line, so exactly one returnable line is expected. Its quantity is
        // lowered from 2 to 1 to make the return partial.
        var line = returns.GetReturnableItems(saleId).Single();
        line.Quantity = 1m;
        long returnId = returns.PostReturn(new SaleReturn
        {
            SaleId = saleId,
            Items = new List<SaleReturnItem> { line },
            Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = 40m } }
        }, User);

        Assert.True(returnId > 0);
        Assert.Equal(4m, Stock(goods));
        var summary = new LiteDashboardRepository().Read(DateTime.Today, DateTime.Today);
        Assert.Equal(80m, summary.Sales);
        Assert.Equal(40m, summary.Returns);
        Assert.Equal(40m, summary.Net);
        Assert.Equal(drawerAfterSale - 40m, summary.Drawer);
    }

    [Fact]
    public void DepositAndWithdrawalChangeTheDrawerButNotTheSales()
    {
        var cash = new CashRepository();
        LiteEdition.EnsureLocalCashShift(User);
        decimal before = cash.GetCurrentCashBalance(1);

        // The drawer moves by +100 − 40 = +60. Sales stay 0 because no sale was posted.
        cash.AddCashIn(1, 100m, "розмінна монета", User);
        cash.AddCashOut(1, 40m, "інкасація", User);

        var summary = new LiteDashboardRepository().Read(DateTime.Today, DateTime.Today);
        Assert.Equal(before + 60m, summary.Drawer);
        Assert.Equal(0m, summary.Sales);
        // Only the withdrawal is listed, and it is stored with a negative amount.
        Assert.Equal(new[] { -40m }, cash.GetCashOutsForDate(DateTime.Today, 1, 10).Select(x => x.Amount));
    }

    [Fact]
    public void WithdrawalAboveTheDrawerIsRefused()
    {
        var cash = new CashRepository();
        LiteEdition.EnsureLocalCashShift(User);
        decimal drawer = cash.GetCurrentCashBalance(1);

        // Asking for one cent more than the drawer holds must throw. The balance check afterwards
        // shows that the refused withdrawal left no entry behind.
        Assert.Throws<InvalidOperationException>(() => cash.AddCashOut(1, drawer + 0.01m, "забагато", User));
        Assert.Equal(drawer, cash.GetCurrentCashBalance(1));
    }

    [Fact]
    public void LocalShiftIsOpenedOnlyOnce()
    {
        LiteEdition.EnsureLocalCashShift(User);
        long first = new CashRepository().GetOpenShift(1).Id;
        // The second call must reuse the open shift: the id stays the same and the fresh database
        // holds exactly one shift row.
        LiteEdition.EnsureLocalCashShift(User);

        Assert.Equal(first, new CashRepository().GetOpenShift(1).Id);
        Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM cash_shifts;"));
    }

    [Fact]
    public void ExpiredShiftIsClosedAndItsCashCarriedIntoTheNewOne()
    {
        var cash = new CashRepository();
        LiteEdition.EnsureLocalCashShift(User);
        cash.AddCashIn(1, 250m, "залишок", User);
        long old = cash.GetOpenShift(1).Id;
        decimal expected = cash.GetExpectedBalance(1);
        // Backdates the open shift to yesterday's local midnight, written as UTC round-trip text,
        // so the next EnsureLocalCashShift treats it as expired.
        Execute("UPDATE cash_shifts SET opened_at=@at WHERE id=" + old + ";", DateTime.Today.AddDays(-1).ToUniversalTime().ToString("o"));

        LiteEdition.EnsureLocalCashShift(User);

        var shifts = cash.GetRecentShifts(1, 10);
        var closed = shifts.Single(x => x.Id == old);
        var current = cash.GetOpenShift(1);
        Assert.False(closed.IsOpen);
        // The expired shift is closed at its expected balance (opening + 250) with zero
        // difference, and that same amount becomes the new shift's opening balance.
        Assert.Equal(expected, closed.ActualClosingBalance);
        Assert.Equal(0m, closed.Difference);
        Assert.NotEqual(old, current.Id);
        Assert.Equal(expected, current.OpeningBalance);
    }

    [Fact]
    public void SummaryRefusesFromDateAfterToDate()
    {
        // A range whose start (today) is after its end (yesterday) is refused rather than read as
        // empty.
        Assert.Throws<InvalidOperationException>(() => new LiteDashboardRepository().Read(DateTime.Today, DateTime.Today.AddDays(-1)));
    }

    [Fact]
    public void NegativeStockPolicyDecidesWhetherAnOversellPosts()
    {
        // One unit in stock, and every attempt sells two, so each posted oversell lowers stock by
        // 2 below what was there.
        long goods = Goods("10004", 10m, 1m);
        var control = new NegativeStockControlRepository();
        var sales = new SaleRepository();
        // A new Sale is built for each attempt, so every post starts from an unposted object. The
        // Monitor case reads its warnings back from the very instance it posted.
        Func<Sale> oversell = () =>
        {
            var sale = Sale(Line(goods, 2m, 10m));
            sale.Payments = new List<Payment> { new Payment { PaymentType = "Card", Amount = 20m } };
            return sale;
        };

        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Block, ShowCartForecast = true }, User);
        // Block: the oversell throws and stock stays at 1.
        Assert.Throws<InvalidOperationException>(() => sales.PostSale(oversell(), User));
        Assert.Equal(1m, Stock(goods));

        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Warn, ShowCartForecast = true }, User);
        // Warn: the sale throws without authorization and posts once the seller confirms the
        // warning, taking stock from 1 to −1.
        Assert.Throws<InvalidOperationException>(() => sales.PostSale(oversell(), User));
        sales.PostSale(oversell(), User, negativeStockAuthorization: new NegativeStockAuthorization { SellerConfirmedWarning = true });
        Assert.Equal(-1m, Stock(goods));

        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Monitor, ShowCartForecast = true }, User);
        var monitored = oversell();
        // Monitor: the sale posts with no authorization, stock goes −1 → −3, and the warning is
        // recorded on the sale. The two posted oversells (Warn and Monitor) match the expected
        // incident count of 2.
        sales.PostSale(monitored, User);
        Assert.Equal(-3m, Stock(goods));
        Assert.Single(monitored.NegativeStockWarnings);
        Assert.Equal(2, control.GetRecentIncidentCount(1));
    }

    private static Sale Sale(params SaleItem[] items)
    {
        // Warehouse 1 matches the warehouse that Stock sums, and register 1 matches the drawer
        // balances read in the tests.
        return new Sale { WarehouseId = 1, CashRegisterId = 1, Items = items.ToList() };
    }

    private static SaleItem Line(long productId, decimal quantity, decimal price, string kind = CatalogItemKinds.Goods)
    {
        return new SaleItem { ProductId = productId, ProductName = "#" + productId, UnitName = "шт", ItemKind = kind, Quantity = quantity, UnitPrice = price };
    }

    private static long Goods(string code, decimal price, decimal stock)
    {
        // Purchase price is half the retail price, so 50 retail saves with 25 purchase.
        long id = new ProductRepository().Save(new Product
        {
            InternalCode = code, Name = "Товар " + code, UnitName = "шт", PurchasePrice = price / 2m, RetailPrice = price, IsActive = true
        }, User, "Test");
        // Seeds stock with an invariant-culture quantity, so the decimal separator is always '.'.
        // The row is dated a minute before now, so it is earlier than anything the test posts
        // next.
        Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + id
            + ",1,'Opening'," + stock.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",1,1,@at);", DateTime.UtcNow.AddMinutes(-1).ToString("o"));
        return id;
    }

    private static long Service(string code, decimal price)
    {
        // A service gets no opening movement, unlike Goods.
        return new ProductRepository().Save(new Product
        {
            InternalCode = code, Name = "Послуга " + code, UnitName = "посл.", RetailPrice = price, IsActive = true,
            ItemKind = CatalogItemKinds.Service, ServiceEstimatedCost = 0m
        }, User, "Test");
    }

    private static decimal Stock(long productId)
    {
        // Sums every movement quantity for the product in warehouse 1. COALESCE yields 0 when
        // there are no rows, as for a service. The sum comes back as a floating value and is
        // converted to decimal.
        return Convert.ToDecimal(Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=" + productId + " AND warehouse_id=1;"));
    }

    private static object Scalar(string sql)
    {
        // Each helper opens its own connection and disposes it after one command.
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    private static void Execute(string sql, string at)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Both callers put @at in their SQL, so the timestamp is bound as a parameter.
        command.Parameters.AddWithValue("@at", at);
        command.ExecuteNonQuery();
    }
}
