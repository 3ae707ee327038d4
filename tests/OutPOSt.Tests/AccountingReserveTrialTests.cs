/*
 * Runs payroll calculation and saving, the accounting outbox and its gateway reader, the
 * reserve-cash queue and the trial state engine through the program's own classes, on a temporary
 * data folder and database. Each test builds its own data with the private helpers at the end.
 * Goods creates a product with opening stock, Sell posts a cash sale, Input covers today, Record
 * builds a parsed reserve record for shop-1, and Reply and Anchor sign trial tokens with a key
 * made inside the test. Scalar and Execute run raw SQL on the same database the repositories use,
 * so a test can read what was stored or alter it directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.Accounting;
using OutPOSt.Infrastructure.ReserveCash;
using OutPOSt.Models;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// Payroll, the accounting outbox, the reserve-cash queue and the trial state through the
/// program's own classes on a temporary data folder and database.
/// </summary>
[Collection("DataFolder")]
public sealed class AccountingReserveTrialTests : IDisposable
{
    /// <summary>
    /// Computer identity that the trial store and every signed reply are bound to; the second trial
    /// test opens the same file under a different identity.
    /// </summary>
    private const string Computer = "OPC1-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and database,
    /// and Dispose removes them.
    /// </summary>
    private readonly TempDataFolder _data = new TempDataFolder("outpost-acct-").WithDatabase();

    public void Dispose() => _data.Dispose();

    // ---- payroll ----

    [Fact]
    public void PayrollIsCalculatedFromTheSavedRuleTiersAndDailySteps()
    {
        // The local operator is both the director who sets the rule and the employee whose sales
        // are counted; a cash shift is ensured before the sale is posted.
        var director = LiteEdition.LocalOperator();
        LiteEdition.EnsureLocalCashShift(director.Id);
        Sell(director.Id, Goods("20001", 1800m), 1m, 1800m);
        var payroll = new PayrollRepository();
        var rule = payroll.GetRule(director, director.Id);
        // A rule that has never been saved comes back with an empty revision.
        Assert.Equal("", rule.Revision);
        rule.FixedMode = "Day"; rule.Rate = 500m;
        rule.CommissionBase = "NetRevenue"; rule.RevenueScope = "Employee";
        // The tiers are listed highest bound first, yet the expected commission of 60 applies them
        // by their From bounds: 0 to 1000 at 2 % and above 1000 at 5 %.
        rule.Progressive = true; rule.Tiers = new List<PayrollTier> { new PayrollTier { From = 1000m, Percent = 5m }, new PayrollTier { From = 0m, Percent = 2m } };
        // Daily steps: reaching 1000 in a day earns 50, and each further full 500 earns another
        // 50.
        rule.DailySteps = true; rule.StepThreshold = 1000m; rule.StepSize = 500m; rule.StepAmount = 50m;
        payroll.SaveRule(director, rule, "Умови магазину");

        // Preview reads the employee's facts for the period from the database and applies the
        // saved rule to them.
        var preview = payroll.Preview(director, Input(director.Id));

        Assert.Equal(1, preview.Facts.Days);
        Assert.Equal(1800m, preview.Facts.Sales);
        Assert.Equal(500m, preview.Fixed);
        // 1000 × 2 % + 800 × 5 %.
        Assert.Equal(60m, preview.Commission);
        // 1800 reaches 1000 and one more full step of 500.
        Assert.Equal(100m, preview.StepBonus);
        // Payable 660 = fixed 500 + commission 60 + step bonus 100.
        Assert.Equal(660m, preview.Payable);

        // SavePreview stores the whole calculation as a JSON snapshot in
        // director_payroll_documents; reading it back shows that the payable and the period start
        // survive the round trip.
        long id = payroll.SavePreview(director, preview, Guid.NewGuid());
        var saved = PayrollRepository.ReadSnapshot(Scalar("SELECT snapshot_json FROM director_payroll_documents WHERE id=" + id));
        Assert.Equal(660m, saved.Payable);
        Assert.Equal(DateTime.Today, saved.Input.Range.FromLocal);
    }

    [Fact]
    public void PayrollPlanBonusLimitsAndManualAdjustmentsFollowTheRule()
    {
        // Period pay of 1000, 10 % of net revenue counted only above the 5000 plan, a bonus of 300
        // for reaching the plan, and a ceiling of 1500.
        var rule = new PayrollRule { FixedMode = "Period", Rate = 1000m, CommissionBase = "NetRevenue", Percent = 10m, Target = 5000m, OnlyAboveTarget = true, TargetBonus = 300m, Maximum = 1500m };
        var facts = new PayrollFacts { Sales = 9000m, Returns = 1000m };
        var input = Input(1);
        input.Bonus = 100m; input.Advance = 250m; input.Reason = "Аванс виплачено";

        // Calculate is static and takes the facts directly, so no database rows are involved.
        var preview = PayrollRepository.Calculate("Продавець", rule, input, facts);

        // Net 8000: 10 % of the 3000 above plan, plus the plan bonus, capped at 1500; then the bonus and the advance.
        Assert.Equal(300m, preview.Commission);
        Assert.Equal(300m, preview.PlanBonus);
        // Accrued 1600: 1000 + 300 + 300 gives 1600, which is capped to 1500, and the manual bonus
        // of 100 is added after the cap.
        Assert.Equal(1600m, preview.Accrued);
        // Payable 1350 = accrued 1600 − advance 250.
        Assert.Equal(1350m, preview.Payable);

        // With a manual bonus and an advance present, an empty reason makes Calculate throw.
        input.Reason = "";
        Assert.Throws<InvalidOperationException>(() => PayrollRepository.Calculate("Продавець", rule, input, facts));
        // A minimum of 2000 above the 1500 maximum makes ValidateRule throw.
        rule.Minimum = 2000m;
        Assert.Throws<InvalidOperationException>(() => PayrollRepository.ValidateRule(rule));
    }

    [Fact]
    public void PayrollSaveRefusesAPreviewMadeBeforeTheRuleChangedAndANonDirector()
    {
        var director = LiteEdition.LocalOperator();
        var payroll = new PayrollRepository();
        var rule = payroll.GetRule(director, director.Id);
        rule.FixedMode = "Period"; rule.Rate = 100m;
        payroll.SaveRule(director, rule, "Перші умови");
        var preview = payroll.Preview(director, Input(director.Id));
        rule.Rate = 200m;
        // The rule is saved again from a fresh GetRule, not from the edited object, and that save
        // alone is enough for SavePreview to refuse the preview made before it.
        payroll.SaveRule(director, payroll.GetRule(director, director.Id), "Нові умови");

        Assert.Throws<InvalidOperationException>(() => payroll.SavePreview(director, preview, Guid.NewGuid()));
        // The edited object, with rate 200 and a blank reason, is refused by SaveRule.
        Assert.Throws<InvalidOperationException>(() => payroll.SaveRule(director, rule, " "));
        // A super-admin user who is not the director is still refused a payroll preview.
        Assert.Throws<UnauthorizedAccessException>(() => payroll.Preview(new User { Id = 999, IsSuperAdmin = true, IsActive = true }, Input(director.Id)));
    }

    // ---- accounting outbox ----

    [Fact]
    public void PostedSaleAndPurchaseWriteAccountingEventsThatTheGatewayReads()
    {
        // User id 1 acts as the administrator for every step of this test.
        const long admin = 1;
        LiteEdition.EnsureLocalCashShift(admin);
        long product = Goods("30001", 40m);
        // Two units at 40 make a sale of 80.00, which the event payload carries as 8000 minor
        // units.
        long saleId = Sell(admin, product, 2m, 40m);
        long supplierId = new SupplierRepository().Save(new Supplier { Name = "ТОВ Постачальник" }, admin);
        var purchases = new PurchaseRepository();
        long sessionId = purchases.CreateSessionForSupplier(new Purchase { SupplierId = supplierId, WarehouseId = 1, DocumentDate = DateTime.Today }, admin);
        var session = purchases.GetSessionById(sessionId);
        var item = new PurchaseItem { ProductId = product, InternalCode = "30001", ProductName = "Товар 30001", UnitName = "шт", Quantity = 5m, UnitCost = 20m };
        // The purchase line also records a retail price of 40, the same as the product's.
        item.RestoreRecordedRetailPrice(40m);
        session.Items = new List<PurchaseItem> { item };
        purchases.SaveDraftSession(session, admin);
        purchases.PostSession(sessionId, admin);

        // Exactly one outbox row is expected for each posted document, keyed by entity type and
        // id.
        Assert.Equal("1", Scalar("SELECT COUNT(*) FROM sync_outbox WHERE event_type='SALE_POSTED' AND source_entity_type='Sale' AND source_entity_id='" + saleId + "'"));
        Assert.Equal("1", Scalar("SELECT COUNT(*) FROM sync_outbox WHERE event_type='PURCHASE_SESSION_POSTED' AND source_entity_type='PurchaseSession' AND source_entity_id='" + sessionId + "'"));

        var source = new AccountingConnectorDataSource();
        // Probe must report the database ready, and it yields the store id that each event carries
        // as its organization key.
        var probe = source.Probe(AppPaths.DatabasePath);
        Assert.True(probe.IsReady, probe.Message);
        // A read from position 0 with a limit of 5000 takes in every event here, so ReachedEnd is
        // true.
        var batch = source.ReadBatch(AppPaths.DatabasePath, 0, 5000);
        var sale = batch.Events.Single(x => x.EventType == "SALE_POSTED");
        var purchase = batch.Events.Single(x => x.EventType == "PURCHASE_SESSION_POSTED");
        Assert.Equal(saleId.ToString(CultureInfo.InvariantCulture), sale.SourceEntityId);
        Assert.Equal(sessionId.ToString(CultureInfo.InvariantCulture), purchase.SourceEntityId);
        Assert.Contains("\"TotalMinor\":8000", sale.PayloadJson);
        Assert.True(batch.ReachedEnd);
        Assert.Equal(probe.StoreGlobalId, sale.OrganizationExternalKey);

        // Changing a stored payload directly in the table makes the next ReadBatch throw instead
        // of returning the changed event.
        Execute("UPDATE sync_outbox SET payload_json='{\"tampered\":true}' WHERE event_type='SALE_POSTED'");
        Assert.Throws<InvalidOperationException>(() => source.ReadBatch(AppPaths.DatabasePath, 0, 5000));
    }

    [Fact]
    public void GatewaySettingsRefusePlainHttpOutsideThisPcAndCheckTheTokenHash()
    {
        // The configuration keeps only the SHA-256 hash of the new token, and TokenMatches checks
        // a candidate against that hash.
        string token = AccountingConnectorConfiguration.NewToken();
        var configuration = new AccountingConnectorConfiguration
        {
            Enabled = true, Mode = "SamePc", GatewayInstanceId = Guid.NewGuid().ToString("D"), DatabasePath = AppPaths.DatabasePath,
            Prefix = "http://127.0.0.1:19443/", TokenSha256 = AccountingConnectorConfiguration.Sha256(token),
            SourceInstallationId = Guid.NewGuid(), StoreGlobalId = Guid.NewGuid().ToString("D")
        };
        // SamePc mode with a plain-http loopback prefix passes validation.
        configuration.DemandValid();
        Assert.True(configuration.TokenMatches(token));
        Assert.False(configuration.TokenMatches(token + "x"));
        // The same plain-http prefix on a LAN address is refused.
        configuration.Prefix = "http://192.168.1.20:19443/";
        Assert.Throws<InvalidOperationException>(() => configuration.DemandValid());
        // Without the command-line switch the gateway command is not requested.
        Assert.False(AccountingConnectorCommand.IsRequested(new string[0]));
        // With the switch but a configuration file that does not exist, Run returns exit code 3.
        Assert.Equal(3, AccountingConnectorCommand.Run(new[] { AccountingConnectorCommand.Switch, Path.Combine(_data.Folder, "missing.json") }));
    }

    // ---- reserve cash queue ----

    [Fact]
    public void ReserveQueueImportsRecordsAndKeepsAChangedCopyAsAConflict()
    {
        // The queue lives in its own SQLite file under the data folder.
        var store = new ReserveQueueStore(Path.Combine(_data.Folder, "reserve", "reserve-cash.sqlite"));
        var first = store.Import(new[] { Record("r-1", "120.50"), Record("r-2", "10") });
        Assert.Equal(2, first.Added);

        // 120.5 matches the stored 120.50, so totals compare by value and the copy counts as a
        // duplicate rather than a conflict.
        var again = store.Import(new[] { Record("r-1", "120.5") });
        Assert.Equal(1, again.Duplicates);

        // Same id with a different total: the changed copy is kept as a conflict variant next to
        // the original.
        var changed = store.Import(new[] { Record("r-1", "99.00") });
        Assert.Equal(1, changed.Conflicts);
        var item = store.List("shop-1").Single(x => x.Id == "r-1");
        Assert.True(item.Conflict);
        Assert.False(item.ConflictInspected);
        // A conflict that has not been inspected cannot be reviewed.
        Assert.Throws<InvalidOperationException>(() => store.Review("shop-1", "r-1", "1:Адмін", ""));

        // ConflictCase returns the original record, each differing variant and the digests that
        // InspectConflict requires.
        var conflict = store.ConflictCase("shop-1", "r-1");
        Assert.Equal("120.50", conflict.Original.total);
        var variant = Assert.Single(conflict.Variants);
        Assert.Equal("99.00", variant.Record.total);
        Assert.Contains(ReserveConflictDifference.Compare(conflict.Original, variant.Record), x => x.Original == "120.50" && x.Variant == "99.00");
        // Inspection must name both the current set digest and the variant digest, which ties it
        // to the variants actually shown.
        Assert.True(store.InspectConflict("shop-1", "r-1", conflict.SetDigest, variant.Digest, "1:Адмін", "Перевірено"));
        Assert.True(store.List("shop-1").Single(x => x.Id == "r-1").ConflictInspected);

        store.Review("shop-1", "r-2", "1:Адмін", "");
        // Order is Total, Pending, AwaitingAck, Conflicts: two records, none pending, one awaiting
        // acknowledgement, and r-1 still counted as a conflict after inspection.
        Assert.Equal(new[] { 2, 0, 1, 1 }, Totals(store.Totals("shop-1")));
    }

    [Fact]
    public void ReserveEnvelopeRejectsRecordsOfAnotherShopOrWithBadFields()
    {
        var store = new ReserveQueueStore(Path.Combine(_data.Folder, "reserve", "reserve-cash.sqlite"));
        // The serialized record writes its total as "10.00", and the Replace calls below depend on
        // that exact text.
        string good = Record("r-1", "10").Json();
        string otherShop = good.Replace("\"storeId\":\"shop-1\"", "\"storeId\":\"shop-2\"");
        string badTotal = Record("r-2", "10").Json().Replace("\"total\":\"10.00\"", "\"total\":\"-5\"");
        // The envelope for shop-1 holds one good record, one that claims shop-2 and one with a
        // negative total.
        string envelope = "{\"storeId\":\"shop-1\",\"records\":[" + good + "," + otherShop + "," + badTotal + "]}";

        // With the last argument false, the bad records are counted as rejected and the good one
        // is still added.
        var result = ReserveCloudClient.ImportEnvelope(envelope, "shop-1", store, false);
        Assert.Equal(1, result.Added);
        Assert.Equal(2, result.Rejected);
        // With it true, any bad record makes the whole import throw.
        Assert.ThrowsAny<Exception>(() => ReserveCloudClient.ImportEnvelope(envelope, "shop-1", store, true));
        // An envelope whose storeId differs from the expected shop is refused outright.
        Assert.Throws<InvalidDataException>(() => ReserveCloudClient.ImportEnvelope(envelope, "shop-2", store, false));
    }

    // ---- trial state ----

    [Fact]
    public void TrialRunsForTheSignedWeekAndRefusesExpiryRestartAndClockRollback()
    {
        // A key made for this test signs the trial tokens; PersistKeyInCsp false keeps it from
        // being saved in the key store.
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            rsa.PersistKeyInCsp = false;
            var start = new DateTimeOffset(2026, 10, 9, 12, 0, 0, TimeSpan.Zero);
            // The test moves the engine's wall time directly; elapsed time is never set and stays
            // 0.
            var clock = new Clock { WallUtc = start };
            var store = new TrialProtectedStateStore(Path.Combine(_data.Folder, "trial.dat"), Computer);
            var engine = new TrialRuntimeEngine(Computer, Anchor(rsa), store, clock);

            // With no stored state the engine asks for activation.
            Assert.Equal(TrialAccessState.ActivationRequired, engine.GetDecision(false).State);
            // The signed reply starts a 7-day trial counted from its issue time.
            Assert.Equal(TimeSpan.FromDays(7), engine.AcceptServerResponse(Reply(rsa, "job-1", start, start)).Remaining);
            clock.WallUtc = start.AddDays(6);
            Assert.True(engine.GetDecision(false).CanWrite);
            // Day 6 is still within the week, but at exactly day 7 the trial is already expired.
            clock.WallUtc = start.AddDays(7);
            Assert.Equal(TrialAccessState.TrialExpired, engine.GetDecision(false).State);

            // A new run, and asking the server again, do not start a new week.
            var restarted = new TrialRuntimeEngine(Computer, Anchor(rsa), store, new Clock { WallUtc = start.AddDays(8) });
            // The new engine reads the stored state, so the expired week carries over into a new
            // run.
            Assert.False(restarted.GetDecision(false).CanWrite);
            // Sending the first job's reply again leaves the state expired.
            Assert.Equal(TrialAccessState.TrialExpired, restarted.AcceptServerResponse(Reply(rsa, "job-1", start, start.AddDays(8))).State);
            // A reply for a fresh job issued at day 8 is refused, so asking the server again does
            // not restart the trial.
            Assert.ThrowsAny<Exception>(() => restarted.AcceptServerResponse(Reply(rsa, "job-2", start.AddDays(8), start.AddDays(8))));
            // A license overrides the trial state.
            Assert.Equal(TrialAccessState.Licensed, restarted.GetDecision(true).State);
        }
    }

    [Fact]
    public void TrialRefusesATamperedOrForeignStateFileAndAWallClockSetBack()
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            rsa.PersistKeyInCsp = false;
            var start = new DateTimeOffset(2026, 10, 9, 12, 0, 0, TimeSpan.Zero);
            string file = Path.Combine(_data.Folder, "trial.dat");
            var clock = new Clock { WallUtc = start };
            var engine = new TrialRuntimeEngine(Computer, Anchor(rsa), new TrialProtectedStateStore(file, Computer), clock);
            // One activation creates the state file, bound to Computer.
            engine.AcceptServerResponse(Reply(rsa, "job-1", start, start));

            const string other = "OPC1-BBBB-BBBB-BBBB-BBBB-BBBB-BBBB";
            // Another computer id opening the same file cannot write.
            Assert.False(new TrialRuntimeEngine(other, Anchor(rsa), new TrialProtectedStateStore(file, other), clock).GetDecision(false).CanWrite);

            // Setting the wall clock an hour before the activation puts the engine into
            // ClockReview.
            clock.WallUtc = start.AddHours(-1);
            Assert.Equal(TrialAccessState.ClockReview, engine.GetDecision(false).State);
            // Moving the clock forward again does not by itself leave ClockReview.
            clock.WallUtc = start.AddHours(2);
            Assert.Equal(TrialAccessState.ClockReview, engine.GetDecision(false).State);

            // Flipping bits in the last byte of the state file leaves it unusable, so writing is
            // refused.
            var raw = File.ReadAllBytes(file);
            raw[raw.Length - 1] ^= 0x55;
            File.WriteAllBytes(file, raw);
            Assert.False(engine.GetDecision(false).CanWrite);

            var forged = Reply(rsa, "job-1", start, start);
            // Raising ExpiresAt outside the signed payload leaves the reply disagreeing with its
            // token, and it is refused.
            forged.ExpiresAt += 86400;
            Assert.ThrowsAny<Exception>(() => engine.AcceptServerResponse(forged));
            using (var stranger = new RSACryptoServiceProvider(2048))
            {
                stranger.PersistKeyInCsp = false;
                // A reply signed with a key that Anchor does not return is refused.
                Assert.ThrowsAny<Exception>(() => engine.AcceptServerResponse(Reply(stranger, "job-1", start, start)));
            }
        }
    }

    // ---- helpers ----

    private sealed class Clock : ITrialClock
    {
        public DateTimeOffset WallUtc { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }

    /// <summary>
    /// Maps key ids to public-key XML: only LicenseTokenCodec.WebKeyId maps to the test key, and
    /// any other id yields null.
    /// </summary>
    private static Func<string, string> Anchor(RSACryptoServiceProvider rsa)
    {
        string key = rsa.ToXmlString(false);
        return id => id == LicenseTokenCodec.WebKeyId ? key : null;
    }

    private static TrialActivationReply Reply(RSACryptoServiceProvider rsa, string job, DateTimeOffset issued, DateTimeOffset now)
    {
        // Expiry is always 7 days after issue; ServerNow is separate so that a test can answer
        // later than the issue time.
        long issuedAt = issued.ToUnixTimeSeconds(), expiresAt = issued.AddDays(7).ToUnixTimeSeconds();
        byte[] payload = Encoding.UTF8.GetBytes(TrialTokenCodec.Canonical(job, Computer, issuedAt, expiresAt));
        // The token is the prefix, the Base64Url payload and the Base64Url RSA-SHA256 signature
        // joined by dots; the payload is the canonical text of job, computer and both times.
        string token = TrialTokenCodec.Prefix + "." + LicenseTokenCodec.Base64UrlEncode(payload) + "." + LicenseTokenCodec.Base64UrlEncode(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")));
        return new TrialActivationReply { Token = token, IssuedAt = issuedAt, ExpiresAt = expiresAt, ServerNow = now.ToUnixTimeSeconds() };
    }

    private static ReserveRecord Record(string id, string total)
    {
        // One line priced at the total with quantity 1, so the line sum and the total agree.
        string json = "{\"id\":\"" + id + "\",\"storeId\":\"shop-1\",\"createdAt\":\"2026-03-01T10:00:00+02:00\",\"paymentMethod\":\"Cash\",\"total\":\"" + total
            + "\",\"lines\":[{\"productId\":\"p-1\",\"code\":\"1001\",\"name\":\"Хліб\",\"price\":\"" + total + "\",\"quantity\":\"1\"}]}";
        return ReserveRecord.Parse(ReserveRecord.Serializer().DeserializeObject(json), "shop-1");
    }

    /// <summary>
    /// Flattens the totals into an array so that one assertion can compare all four.
    /// </summary>
    private static int[] Totals(ReserveQueueTotals totals) => new[] { totals.Total, totals.Pending, totals.AwaitingAck, totals.Conflicts };

    private static PayrollInput Input(long employee)
    {
        // A custom period from midnight today to midnight tomorrow, exclusive, as of now.
        return new PayrollInput { EmployeeId = employee, Range = new AnalyticsQuery { Period = "Custom", FromLocal = DateTime.Today, ToLocalExclusive = DateTime.Today.AddDays(1), AsOfLocal = DateTime.Now } };
    }

    private static long Goods(string code, decimal price)
    {
        // The purchase price is half the retail price.
        long id = new ProductRepository().Save(new Product { InternalCode = code, Name = "Товар " + code, UnitName = "шт", PurchasePrice = price / 2m, RetailPrice = price, IsActive = true }, 1, "Test");
        // An opening stock of 100 in warehouse 1, dated a minute back so that it comes before any
        // sale in the test.
        Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + id + ",1,'Opening',100,1,1,'" + DateTime.UtcNow.AddMinutes(-1).ToString("o") + "')");
        return id;
    }

    private static long Sell(long user, long product, decimal quantity, decimal price)
    {
        // A single-line cash sale on warehouse 1 and register 1, paid exactly quantity × price;
        // the sale id is returned.
        return new SaleRepository().PostSale(new Sale
        {
            WarehouseId = 1, CashRegisterId = 1,
            Items = new List<SaleItem> { new SaleItem { ProductId = product, ProductName = "#" + product, UnitName = "шт", ItemKind = CatalogItemKinds.Goods, Quantity = quantity, UnitPrice = price } },
            Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = quantity * price } }
        }, user);
    }

    private static string Scalar(string sql)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Invariant culture turns counts into plain digits for string comparison.
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static void Execute(string sql)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
