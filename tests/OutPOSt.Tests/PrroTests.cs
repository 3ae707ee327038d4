/*
 * Drives the PRRO routing, fiscal-data, saga and recovery services against a fresh database that
 * each test instance creates in a temporary folder, and that Dispose releases. Sales and catalogue
 * rows are seeded with raw SQL helpers and then routed through PrroRoutingManagementService or
 * FiscalRoutingRepository. The readiness and recovery tests read back the services' reports. The
 * recovery test moves a fiscal job between states with direct updates to imitate interruptions,
 * then checks which action the service still offers. The class belongs to a named xUnit
 * collection, so it does not run in parallel with other classes of that collection.
 */
using System;
using System.Globalization;
using System.Linq;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// Native PRRO routing, catalogue readiness and recovery through the real services on a fresh
/// database in a temporary data folder.
/// </summary>
[Collection("OutPOSt data folder")]
public sealed class PrroTests : IDisposable
{
    /// <summary>
    /// Every seeded profile, rule and report in these tests belongs to store 1.
    /// </summary>
    private const long Store = 1;
    private readonly PrroRoutingManagementService _routing = new PrroRoutingManagementService();

    /// <summary>
    /// Built in a field initializer, so the database exists before any service call in a test body.
    /// </summary>
    private readonly TempDataFolder _data = new TempDataFolder("outpost-prro-").WithDatabase();

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Appends SQLite's last_insert_rowid() so one command writes the row and returns its new id.
    /// Null parameter values are sent as DBNull.
    /// </summary>
    private static long Insert(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql + " SELECT last_insert_rowid();";
        foreach (var p in parameters) command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the same parameter handling as Insert but returns nothing; it serves the state updates
    /// in the recovery test.
    /// </summary>
    private static void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var p in parameters) command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    private static long Category(string name) => Insert("INSERT INTO product_categories(name) VALUES(@name);", ("@name", name));

    /// <summary>
    /// created_at and updated_at get the same UTC round-trip timestamp. A null category is stored
    /// as SQL NULL through Insert.
    /// </summary>
    private static long Product(string name, long? categoryId) => Insert(
        "INSERT INTO products(name, category_id, created_at, updated_at) VALUES(@name, @category, @now, @now);",
        ("@name", name), ("@category", categoryId), ("@now", DateTime.UtcNow.ToString("o")));

    /// <summary>
    /// A posted sale of the given (product, line total) lines on cash register 1, paid by the
    /// given payments in that order.
    /// </summary>
    private static long Sale((long Product, decimal Total)[] lines, params (string Type, decimal Amount)[] payments)
    {
        // The sale total is the sum of line totals; the payments passed in are not checked against
        // it here.
        var total = lines.Sum(x => x.Total);
        var now = DateTime.UtcNow.ToString("o");
        // A random GUID number keeps every inserted sale unique. Money is written as
        // invariant-culture text so the decimal separator is always a point.
        var saleId = Insert(@"INSERT INTO sales(number, warehouse_id, cash_register_id, status, total_amount, created_at, posted_at)
VALUES(@number, 1, 1, 'Posted', @total, @now, @now);", ("@number", "T-" + Guid.NewGuid().ToString("N")), ("@total", total.ToString(CultureInfo.InvariantCulture)), ("@now", now));
        // Each line is one unit priced at its own total, with the product name copied by a
        // subquery.
        foreach (var line in lines)
            Insert(@"INSERT INTO sale_items(sale_id, product_id, product_name, quantity, unit_price, line_total)
VALUES(@sale, @product, (SELECT name FROM products WHERE id=@product), 1, @total, @total);",
                ("@sale", saleId), ("@product", line.Product), ("@total", line.Total.ToString(CultureInfo.InvariantCulture)));
        foreach (var payment in payments)
            Insert("INSERT INTO payments(sale_id, payment_type, amount, created_at) VALUES(@sale, @type, @amount, @now);",
                ("@sale", saleId), ("@type", payment.Type), ("@amount", payment.Amount.ToString(CultureInfo.InvariantCulture)), ("@now", now));
        return saleId;
    }

    /// <summary>
    /// Creates a FOP and a company, each with one native profile. Only the first profile is created
    /// with the final flag true, and the tests expect it to act as the store's default.
    /// </summary>
    private (long Default, long Other) TwoProfiles()
    {
        var fop = _routing.CreateLegalEntity(Store, "ФОП Перший", LegalEntityTypes.Fop, "1234567890");
        var company = _routing.CreateLegalEntity(Store, "ТОВ Другий", LegalEntityTypes.LegalEntity, "12345678");
        var first = _routing.CreateNativeProfile(Store, fop, "Каса ФОП", "4000000001", null, true);
        var second = _routing.CreateNativeProfile(Store, company, "Каса ТОВ", "4000000002", null, false);
        return (first, second);
    }

    [Fact]
    public void SaleIsSplitByProductThenCategoryThenDefaultRuleAndPaymentsCoverEachLeg()
    {
        // Bread has no rule and falls to the default profile (50). Juice reaches the other profile
        // through its category (70) and cheese through its product rule (30). The legs are
        // therefore 50 and 100.
        var profiles = TwoProfiles();
        var drinks = Category("Напої");
        var bread = Product("Хліб", null);
        var juice = Product("Сік", drinks);
        var cheese = Product("Сир", null);
        _routing.AssignCategory(Store, drinks, profiles.Other);
        _routing.AssignProduct(Store, cheese, profiles.Other);

        var saleId = Sale(new[] { (bread, 50m), (juice, 70m), (cheese, 30m) }, ("Cash", 60m), ("Card", 90m));
        // PreviewSale gives the per-leg summary; the repository plan below adds payments and
        // per-line decisions.
        var preview = _routing.PreviewSale(Store, saleId);

        Assert.True(preview.IsValid, string.Join(" ", preview.Errors));
        Assert.True(preview.IsSplit);
        Assert.Equal(150m, preview.Total);
        Assert.Equal(new[] { profiles.Default, profiles.Other }, preview.Legs.Select(x => x.FiscalProfileId).ToArray());
        Assert.Equal(new[] { 50m, 100m }, preview.Legs.Select(x => x.Amount).ToArray());
        Assert.Equal(new[] { 1, 2 }, preview.Legs.Select(x => x.ItemCount).ToArray());
        // Waterfall: the first leg takes the cash up to its total, the rest of the cash and the
        // card go to the second leg.
        var plan = new FiscalRoutingRepository().PlanSale(Store, saleId);
        Assert.Equal(150m, plan.PlannedTotal);
        // Payments are consumed in the order given: cash 60 fills leg 1 up to 50. The remaining 10
        // plus card 90 make leg 2's 100.
        Assert.Equal(new[] { ("Cash", 50m) }, plan.Legs[0].Payments.Select(x => (x.PaymentType, x.Amount)).ToArray());
        Assert.Equal(new[] { ("Cash", 10m), ("Card", 90m) }, plan.Legs[1].Payments.Select(x => (x.PaymentType, x.Amount)).ToArray());
        // The decisions follow the sale's line order: bread, juice, cheese.
        Assert.Equal(new[] { "Default", "Category", "Product" }, plan.Decisions.Select(x => x.RuleSource).ToArray());
    }

    [Fact]
    public void RuleToADisabledProfileMakesThePlanInvalidInsteadOfFallingBackToTheDefault()
    {
        var profiles = TwoProfiles();
        var wine = Product("Вино", null);
        _routing.AssignProduct(Store, wine, profiles.Other);
        // The product rule now points at a disabled profile.
        _routing.SetProfileEnabled(Store, profiles.Other, false);

        var preview = _routing.PreviewSale(Store, Sale(new[] { (wine, 80m) }, ("Cash", 80m)));

        // The plan fails with no legs rather than routing the wine to the default profile. The
        // error names the product and says the target is disabled, and the health report flags the
        // rule.
        Assert.False(preview.IsValid);
        Assert.Empty(preview.Legs);
        Assert.Contains(preview.Errors, x => x.Contains("Вино") && x.Contains("вимкнено"));
        Assert.Contains(_routing.GetHealthReport(Store).Issues, x => x.Code == "RULE_TARGET_UNAVAILABLE");
    }

    [Fact]
    public void ProductWithoutFiscalDataIsNotReadyUntilItsTaxGroupAndUktzedAreSet()
    {
        TwoProfiles();
        var alcohol = Category("Алкоголь");
        var bread = Product("Хліб", null);
        var wine = Product("Вино", alcohol);
        var readiness = new PrroCatalogFiscalReadinessService();

        // With no tax groups yet, both active products report the missing group and none is ready.
        var before = readiness.Build(Store);
        Assert.Equal(2, before.ActiveProducts);
        Assert.Equal(0, before.ReadyProducts);
        Assert.All(before.Rows, x => Assert.Contains("немає податкової групи", x.Issues));
        Assert.False(before.IsReady);

        var data = new PrroFiscalDataRepository();
        var standard = new PrroFiscalTaxGroup { StoreId = Store, Code = "A", Name = "ПДВ 20%", VatMode = PrroFiscalTaxModes.IncludedInPrice, VatRate = 20m, ProtocolGroupCode = "А", ProtocolMappingVerified = true };
        data.SaveTaxGroup(standard);
        // Unlike the standard group, the excise group requires a UKTZED code.
        var excise = new PrroFiscalTaxGroup { StoreId = Store, Code = "E", Name = "Підакцизні", VatMode = PrroFiscalTaxModes.IncludedInPrice, VatRate = 20m, ExciseMode = PrroFiscalTaxModes.IncludedInPrice, ExciseRate = 5m, ProtocolGroupCode = "Б", ProtocolMappingVerified = true, RequiresUktzed = true };
        data.SaveTaxGroup(excise);
        // The store default gives every product the standard group. The alcohol category overrides
        // the tax group but inherits the UKTZED and the marking mode.
        data.SaveStoreDefaults(new PrroStoreFiscalDefaults { StoreId = Store, TaxGroupId = standard.Id });
        data.SaveCategorySettings(new PrroCategoryFiscalSettings { StoreId = Store, CategoryId = alcohol, TaxGroupId = excise.Id, InheritTaxGroup = false, InheritUktzed = true, InheritMarkingMode = true });

        var middle = readiness.Build(Store);
        // Bread is ready through the store default alone. Wine takes group E from its category and
        // is blocked only by the missing UKTZED.
        Assert.True(middle.Rows.Single(x => x.ProductId == bread).IsReady);
        var wineRow = middle.Rows.Single(x => x.ProductId == wine);
        Assert.Equal("E", wineRow.TaxGroupCode);
        Assert.Equal(PrroFiscalSettingSources.Category, wineRow.TaxGroupSource);
        Assert.Equal(new[] { "потрібен УКТ ЗЕД" }, wineRow.Issues);

        // The product keeps the inherited tax group but sets its own UKTZED, written with spaces.
        data.SaveProductSettings(new PrroProductFiscalSettings { StoreId = Store, ProductId = wine, InheritTaxGroup = true, Uktzed = "2204 21 00 00", InheritUktzed = false, InheritMarkingMode = true });
        var after = readiness.Build(Store);
        Assert.Equal(2, after.ReadyProducts);
        // The readiness row reports that code with its spaces removed.
        Assert.Equal("2204210000", after.Rows.Single(x => x.ProductId == wine).Uktzed);
        // Payment forms are still unmapped, so the store as a whole is not ready yet.
        Assert.False(after.IsReady);
        Assert.Contains(after.StoreIssues, x => x.Contains("Cash"));
    }

    [Fact]
    public void UnfinishedReceiptGetsOnlyTheRecoveryActionItsStateMakesSafe()
    {
        var profiles = TwoProfiles();
        var milk = Product("Молоко", null);
        var saleId = Sale(new[] { (milk, 40m) }, ("Cash", 40m));
        // Preparing the saga for the posted sale creates linked jobs. The fiscal job is the one
        // the recovery items are matched against.
        var saga = new PrroPaymentFiscalSagaService().PrepareSale(Store, saleId);
        var jobId = saga.Links.Single(x => x.JobKind == PrroPaymentFiscalSagaJobKinds.Fiscal).JobId;
        var recovery = new PrroRecoveryService();
        // Re-reads the recovery snapshot on every call. It returns null if the job has no recovery
        // item.
        PrroRecoveryItem Item() => recovery.GetSnapshot(Store).Items.SingleOrDefault(x => x.ItemKind == PrroRecoveryItemKinds.FiscalJob && x.ItemId == jobId);

        Assert.Equal(PrroPaymentFiscalSagaStatuses.AwaitFiscal, saga.Saga.Status);
        var pending = Item();
        // A job that has not started offers payload preparation, on the profile the sale was
        // routed to by default.
        Assert.Equal(PrroRecoveryActions.PreparePayload, pending.SafeAction);
        Assert.Equal(profiles.Default, pending.FiscalProfileId);

        // Interrupted after local preparation started but before anything was sent.
        Execute("UPDATE prro_fiscal_jobs SET status='Preparing', preparing_at=@now WHERE id=@id;", ("@now", DateTime.UtcNow.ToString("o")), ("@id", jobId));
        var preparing = Item();
        Assert.Equal(PrroRecoveryActions.RequeueFiscalPreSend, preparing.SafeAction);
        // A successful requeue puts the job back into the state that offers PreparePayload.
        var requeued = recovery.ExecuteSafeAction(Store, preparing, 1);
        Assert.True(requeued.Changed, requeued.Message);
        Assert.Equal(PrroRecoveryActions.PreparePayload, Item().SafeAction);

        // Interrupted while sending: the outcome at the tax service is unknown, so no local
        // action is offered and a stale request for one is refused.
        Execute("UPDATE prro_fiscal_jobs SET status='Sending', send_started_at=@now WHERE id=@id;", ("@now", DateTime.UtcNow.ToString("o")), ("@id", jobId));
        var sending = Item();
        Assert.True(sending.IsUncertain);
        Assert.False(sending.CanMutate);
        // The item captured while the job was Preparing is replayed here. The service is expected
        // to check the job's current state and refuse it.
        Assert.False(recovery.ExecuteSafeAction(Store, preparing, 1).Changed);
        // The raw column shows that the refused action left the job in Sending.
        Assert.Equal("Sending", Convert.ToString(ScalarStatus(jobId)));
    }

    /// <summary>
    /// Reads the status straight from the table, so the check does not rest on the recovery
    /// service's own view.
    /// </summary>
    private static object ScalarStatus(long jobId)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT status FROM prro_fiscal_jobs WHERE id=@id;";
        command.Parameters.AddWithValue("@id", jobId);
        return command.ExecuteScalar();
    }
}
