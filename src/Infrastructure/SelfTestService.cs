/*
 * Runs an ordered regression suite against a throwaway SQLite file in a new temporary directory,
 * with Database redirected to that file and a QA entitlement scope open for the whole run. Each
 * case is a delegate given to RunCase, which times it and turns any exception into a failed
 * result, so one failure never stops later cases; Require and ExpectFailure raise those
 * exceptions. Cases share the IDs held in four locals and the rows earlier cases leave behind, so
 * order matters: later stock, cash and outbox expectations are sums of earlier postings. Finally
 * the report is saved as text and the directory deleted, each failure swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure.Accounting;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;
using OutPOSt.Services;
using OutPOSt.Views;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Repeatable regression suite for OutPOSt core. It runs in a fresh temporary SQLite database
    /// and exercises schema/auth/permissions/product/barcode/purchase/cash/sale/return/debt/backup/
    /// import-export through public production methods.
    /// It never targets fiscal devices and never permanently mutates the production database.
    /// </summary>
    public sealed class SelfTestService
    {
        /// <summary>Runs the suite in a fresh temporary SQLite database.</summary>
        public SelfTestReport Run()
        {
            // Passes a null directory, so SaveReport falls back to AppPaths.ExportDirectory for
            // the report file.
            return Run(null);
        }

        /// <summary>
        /// Runs the suite and optionally saves its result to an explicit directory.
        /// The method never targets the working database or external hardware.
        /// </summary>
        /// <param name="reportDirectory">Optional report directory.</param>
        public SelfTestReport Run(string reportDirectory)
        {
            // The report object is created before any database work so that StartedAt and the
            // version are filled even when the runner itself fails; an assembly without a version
            // number reports "unknown".
            SelfTestReport report = new SelfTestReport
            {
                StartedAt = DateTime.Now,
                ApplicationVersion = typeof(SelfTestService).Assembly.GetName().Version?.ToString() ?? "unknown"
            };

            // A GUID in "N" format gives 32 hex digits without dashes, so every run gets its own
            // directory and never reuses a database file from an earlier or parallel run; the
            // finally block removes the whole directory.
            string root = Path.Combine(Path.GetTempPath(), "OutPOSt-SelfTest-" + Guid.NewGuid().ToString("N"));
            // The same path is also handed straight to components that open the file themselves
            // (the accounting connector source and the business audit), so it must be the file the
            // redirected Database uses.
            string databasePath = Path.Combine(root, "selftest.db");
            // Created before the scopes open because the database file, backups made by production
            // code paths and the XLSX and copied databases of later cases are all written under
            // this root.
            Directory.CreateDirectory(root);

            // RunCase catches everything a case throws, so only failures outside a case reach the
            // catch below: creating or disposing the database override or the entitlement scope.
            try
            {
                // While both disposables are alive, Database calls in this context go to
                // databasePath and entitlement checks see the QA licence; leaving the using block
                // disposes them before the report is saved and the directory deleted.
                using (Database.UseAutomatedTestDatabaseForCurrentContext(databasePath))
                using (DesktopEntitlement.UseQaLicensed())
                {
                    // Case 01 proves that migration is repeatable: Initialize runs twice and the
                    // identity values read between the two calls must survive the second call
                    // unchanged.
                    RunCase(report, "01 · Чиста ініціалізація та повторна міграція", delegate
                    {
                        // The first call migrates the empty file; the two identity GUIDs are read
                        // right after it so they can be compared with the values left by the
                        // second call.
                        Database.Initialize();
                        string installationBefore = ScalarText("SELECT value FROM app_meta WHERE key='accounting_source_installation_id';");
                        string storeIdentityBefore = ScalarText("SELECT value FROM app_meta WHERE key='accounting_store_global_id';");
                        // The second call runs on an already migrated database; the exact-count
                        // checks below would fail if it seeded a second company or replaced the
                        // identity values.
                        Database.Initialize();
                        report.SchemaVersion = ScalarText("SELECT value FROM app_meta WHERE key='schema_version';");
                        // The expected schema version is an exact string, so any schema bump in
                        // Database.Initialize needs this literal updated in step.
                        Require(report.SchemaVersion == "0.21.12", "Очікувалася schema_version 0.21.12, отримано " + report.SchemaVersion + ".");
                        Require(ScalarText("SELECT value FROM app_meta WHERE key='prro_schema_version';") == "0.65-unified", "Маркер повторюваної PRRO-міграції не встановлено.");
                        // Exactly one company after two Initialize calls shows that the seed is
                        // not repeated, while at least one super admin must exist for later cases
                        // that post as user 1.
                        Require(ScalarLong("SELECT COUNT(*) FROM companies;") == 1, "Seed компанії не створено рівно один раз.");
                        Require(ScalarLong("SELECT COUNT(*) FROM users WHERE is_super_admin=1;") >= 1, "Немає Головного Адміна після seed.");
                        Require(ScalarText("SELECT value FROM app_meta WHERE key='sync_protocol_version';") == "1", "Sync protocol version не 1.");
                        Guid bootstrapInstallation;
                        // TryParse rejects a missing or malformed value (ScalarText returns an
                        // empty string when the row is absent), and the explicit Guid.Empty
                        // comparison rejects an all-zero identifier.
                        Require(Guid.TryParse(installationBefore, out bootstrapInstallation) && bootstrapInstallation != Guid.Empty, "Accounting SourceInstallationId не є стабільним GUID.");
                        Guid bootstrapStore;
                        Require(Guid.TryParse(storeIdentityBefore, out bootstrapStore) && bootstrapStore != Guid.Empty, "Accounting StoreGlobalId не є стабільним GUID.");
                        // The installation identity and the store identity must be two distinct
                        // generated values, not one value stored under both keys.
                        Require(bootstrapInstallation != bootstrapStore, "SourceInstallationId помилково збігається зі StoreGlobalId.");
                        // Re-reads both keys after the second Initialize and compares them with
                        // the values captured after the first one.
                        Require(installationBefore == ScalarText("SELECT value FROM app_meta WHERE key='accounting_source_installation_id';")
                             && storeIdentityBefore == ScalarText("SELECT value FROM app_meta WHERE key='accounting_store_global_id';"), "Повторна міграція змінила стабільну ідентичність джерела або магазину.");
                        // The connector flag defaults to "0" while outbox capture defaults to "1":
                        // events are collected locally even while nothing is connected to read
                        // them.
                        Require(ScalarText("SELECT value FROM app_meta WHERE key='accounting_connector_enabled';") == "0", "Accounting connector має бути вимкнений за замовчуванням.");
                        Require(ScalarText("SELECT value FROM app_meta WHERE key='eexcise_schema_version';") == "0.2-read-sandbox-acceptance",
                            "Маркер схеми еАкциз не встановлено.");
                        Require(ScalarText("SELECT value FROM app_meta WHERE key='accounting_outbox_capture';") == "1",
                            "Локальне накопичення Accounting outbox має працювати навіть до підключення мережі.");
                        // Migration and seeding must not emit entity-change events, so later
                        // outbox counts only reflect what business operations in this run add.
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox;") == 0, "Міграція/seed не повинні створювати Cloud Outbox events.");
                    });

                    // Case 02 checks the freshly migrated file at the SQLite level before any
                    // business data is written.
                    RunCase(report, "02 · SQLite integrity / FK / WAL", delegate
                    {
                        // integrity_check returns the single text "ok" when it finds nothing;
                        // ScalarText reads only the first column of the first row.
                        Require(ScalarText("PRAGMA integrity_check;") == "ok", "integrity_check повернув не ok.");
                        Require(ScalarLong("SELECT COUNT(*) FROM pragma_foreign_key_check;") == 0, "foreign_key_check знайшов порушення.");
                        string journal = ScalarText("PRAGMA journal_mode;");
                        // The journal mode name is compared case-insensitively; any other mode,
                        // such as the default rollback journal, fails the case and is shown in the
                        // message.
                        Require(string.Equals(journal, "wal", StringComparison.OrdinalIgnoreCase), "journal_mode не WAL: " + journal);
                    });

                    // Suites that expose a static Run method are passed as method groups; they run
                    // against the same redirected database and licence scope as the inline cases.
                    RunCase(report, "02-startup · Idempotent maintenance / active WAL reader",
                        StartupMaintenanceSelfTest.Run);

                    RunCase(report, "02-eexcise · Sandbox-only read foundation / DPAPI / mappings",
                        EExciseSelfTest.Run);

                    // TestPermissions checks only in-memory User objects and PermissionService, so
                    // it does not depend on rows created by other cases.
                    RunCase(report, "03 · Політика прав Admin / Guest / Custom", TestPermissions);

                    RunCase(report, "03-receipts · Immutable snapshot / off-ask-auto / one job / printer failure / safe settings",
                        ReceiptPrintingSelfTest.Run);
                    RunCase(report, "03-receipt-templates · Independent schema / protected fields / undo / archive / import / permissions",
                        ReceiptTemplateSelfTest.Run);
                    RunCase(report, "03-mini-products · Durable queue / five minutes / read-back / lost ACK / latest price / conflicts / recovery", MiniT400ProductQueueSelfTest.Run);
                    RunCase(report, "03-sales-history · Day navigation / mixed payments / full period totals / local midnight / exact kopecks",
                        SalesHistorySelfTest.Run);

                    // The trial and entitlement suites run before any business data exists in this
                    // file; the business cases from 04 on then rely on writes being allowed under
                    // the QA licence scope.
                    RunCase(report, "03-trial-contract · Signed device right / 7x24h / expiry / clock / perpetual compatibility (not runtime activation)",
                        TrialEntitlementSelfTest.Run);
                    RunCase(report, "03-trial-client · Protected state / monotonic clock / restart / online recovery / HTTP limits (not runtime activation)",
                        TrialRuntimeSelfTest.Run);
                    RunCase(report, "03-trial-sql · Every business table / cached SQL / expiry during commit (staged guard)",
                        EntitlementSqlGuardSelfTest.Run);
                    RunCase(report, "03-trial-business · Real purchase/sale/catalog/cash/customer writes / expiry / history / backup (release gate closed)",
                        TrialBusinessIntegrationSelfTest.Run);
                    RunCase(report, "03-trial-mini-completion · Existing Pending/Sending/Done/return/debt receipts after expiry, no fresh enqueue or accounting changes",
                        MiniT400DebtSelfTest.RunExpiryCompletion);
                    RunCase(report, "03-trial-checkbox-completion · Immutable UUID/payload / lost ACK / existing sale and return / expiry / no fresh job or accounting changes",
                        TrialCheckboxCompletionSelfTest.Run);

                    // These four IDs are assigned inside cases 04, 05 and 07 and read by later
                    // delegates; if an earlier case fails before assigning, the value stays 0 and
                    // the dependent cases fail with their own messages instead of being skipped.
                    long productId = 0;
                    long purchaseSessionId = 0;
                    long cashSaleId = 0;
                    long customerId = 0;

                    // Case 04 creates the product used by most later cases and walks a purchase
                    // session through draft, posting, unposting and reposting.
                    RunCase(report, "04 · Товар + закупівля + проведення", delegate
                    {
                        // InternalCode 90001 and barcode 2900000000011 are reused by the sale and
                        // return cases, which refer to the product by these values as well as by
                        // productId.
                        ProductRepository productRepository = new ProductRepository();
                        Product product = new Product
                        {
                            InternalCode = "90001",
                            Sku = "SELFTEST",
                            Name = "Self-test товар",
                            UnitName = "шт",
                            PurchasePrice = 10,
                            RetailPrice = 20,
                            MinimumPrice = 10,
                            MinimumStock = 1,
                            IsActive = true,
                            Barcodes = new List<string> { "2900000000011" }
                        };
                        // Save takes the product, user 1 and a source label and returns the new
                        // row id; a non-positive id means nothing was created.
                        productId = productRepository.Save(product, 1, "SelfTest");
                        Require(productId > 0, "Товар не створено.");
                        // Exact barcode lookup must return the same product id that Save returned.
                        Product foundByBarcode = productRepository.GetByBarcodeExact("2900000000011");
                        Require(foundByBarcode != null && foundByBarcode.Id == productId, "Exact barcode lookup не повернув створений товар.");

                        // A purchase document is created first and then a draft session attached
                        // to it; items are edited only through the session.
                        PurchaseRepository purchases = new PurchaseRepository();
                        long purchaseId = purchases.CreatePurchase(new Purchase
                        {
                            SupplierName = "Self-test supplier",
                            WarehouseId = 1,
                            DocumentNumber = "SELFTEST-1",
                            DocumentDate = DateTime.Today,
                            Comment = "Automated self-test"
                        }, 1);
                        purchaseSessionId = purchases.CreateDraftSession(purchaseId, 1);
                        PurchaseSession session = purchases.GetSessionById(purchaseSessionId);
                        // The single item renames the product and sets tax number 5 so the checks
                        // below can tell whether draft data leaks into the product card before
                        // posting.
                        session.Items = new List<PurchaseItem>
                        {
                            new PurchaseItem
                            {
                                ProductId = productId,
                                InternalCode = product.InternalCode,
                                ProductName = "Self-test товар перейменований",
                                Sku = product.Sku,
                                UnitName = "шт",
                                Quantity = 10,
                                UnitCost = 10,
                                CurrentRetailPrice = 20,
                                MarkupPercent = 100,
                                RetailPrice = 20,
                                MiniT400TaxNumber = 5,
                                Barcodes = new List<string> { "2900000000011" }
                            }
                        };
                        // A zero unit cost is tried first: SaveDraftSession must reject it with
                        // one of the exception types ExpectFailure accepts, after which the cost
                        // is set back to 10 and the draft is saved for real.
                        session.Items[0].UnitCost = 0m;
                        ExpectFailure(delegate { purchases.SaveDraftSession(session, 1); }, "Закупівля дозволила зберегти товар із нульовою закупівельною ціною.");
                        session.Items[0].UnitCost = 10m;
                        purchases.SaveDraftSession(session, 1);
                        PurchaseSession savedDraft = purchases.GetSessionById(purchaseSessionId);
                        // The tax number is read back from a fresh load of the session, not from
                        // the object that was saved.
                        Require(savedDraft.Items.Single().MiniT400TaxNumber == 5,
                            "Податкова група MINI-T400 не збереглася в чернетці сесії.");
                        // The product card must still carry its original name while only the draft
                        // holds the renamed item.
                        Require(productRepository.GetById(productId).Name == product.Name,
                            "Редагування назви в чернетці передчасно змінило основну картку товару.");
                        // Posting is the step that copies the edited name and tax number into the
                        // product card and creates the stock movement for quantity 10.
                        purchases.PostSession(purchaseSessionId, 1);
                        PurchaseSession posted = purchases.GetSessionById(purchaseSessionId);
                        Require(posted.Status == "Posted", "Сесія не стала Posted.");
                        Require(productRepository.GetById(productId).Name == "Self-test товар перейменований",
                            "Проведення сесії не перенесло виправлену назву в картку існуючого товару.");
                        Require(productRepository.GetById(productId).MiniT400TaxNumber == 5
                            && posted.Items.Single().MiniT400TaxNumber == 5,
                            "Проведення сесії не перенесло податкову групу 5 в картку товару/позицію.");
                        // Rounding 8.30375 to accounting money gives 8.3038; a settlement of
                        // 8.3038 must then not count as greater than a session of 8.30375, while
                        // 8.3039, one ten-thousandth more, must.
                        Require(PricingRules.ToAccountingMoney(8.30375m) == 8.3038m
                            && !PurchaseRepository.IsSettlementGreaterThanSession(8.3038m, 8.30375m)
                            && PurchaseRepository.IsSettlementGreaterThanSession(8.3039m, 8.30375m),
                            "Регресія оплати закупівельної сесії 830,38 = 830,38: порівняння не виконується в копійках.");
                        // Queue classification: a document-scoped NeedsReview result lets later
                        // documents proceed, while a device-global block or an uncertain-scope
                        // NeedsReview must stop the pending queue.
                        Require(!MiniT400Service.ShouldStopPendingQueue(new MiniT400FiscalizationResult { NeedsReview = true, FailureScope = MiniT400FailureScope.Document })
                            && MiniT400Service.ShouldStopPendingQueue(new MiniT400FiscalizationResult { Blocked = true, FailureScope = MiniT400FailureScope.DeviceGlobal })
                            && MiniT400Service.ShouldStopPendingQueue(new MiniT400FiscalizationResult { NeedsReview = true, FailureScope = MiniT400FailureScope.Uncertain }),
                            "Класифікація черги MINI-T400: помилка одного документа не повинна блокувати наступні, глобальна/невизначена — повинна.");
                        // GetStock sums movements in warehouse 1; the tolerance allows for the
                        // REAL conversion used in that sum.
                        Require(Math.Abs(GetStock(productId) - 10m) < 0.0001m, "Після закупівлі очікувався залишок 10.");
                        // Saving a posted session must be refused; unposting is the only path back
                        // to editing.
                        ExpectFailure(delegate { purchases.SaveDraftSession(posted, 1); }, "Проведену сесію вдалося редагувати без розпроведення.");

                        // UnpostSession returns the safety backup it made; the file must exist
                        // before the session is considered safely reverted.
                        BackupInfo preUnpost = purchases.UnpostSession(purchaseSessionId, 1);
                        Require(preUnpost != null && File.Exists(preUnpost.FilePath), "PRE_UNPOST safety backup не створено в self-test sandbox.");
                        PurchaseSession unposted = purchases.GetSessionById(purchaseSessionId);
                        Require(unposted.Status == "Draft", "Після safe unpost сесія не повернулась у Draft.");
                        // Stock traced through the cycle: 10 after posting, 0 after unposting; the
                        // item and its tax number must also come back into the draft.
                        Require(Math.Abs(GetStock(productId)) < 0.0001m, "Safe unpost не відкотив склад 10 → 0.");
                        Require(unposted.Items.Count == 1, "Unpost не відновив draft item.");
                        Require(unposted.Items[0].MiniT400TaxNumber == 5,
                            "Unpost не відновив податкову групу MINI-T400 в чернетку.");

                        // Editing and reposting must bring stock back to 10, not 20, which shows
                        // that unposting removed the first posting's effect instead of leaving it
                        // to add to the repost.
                        unposted.Comment = "Self-test після розпроведення";
                        purchases.SaveDraftSession(unposted, 1);
                        purchases.PostSession(purchaseSessionId, 1);
                        Require(purchases.GetSessionById(purchaseSessionId).Status == "Posted", "Повторне проведення після редагування не спрацювало.");
                        Require(Math.Abs(GetStock(productId) - 10m) < 0.0001m, "Repost не відновив склад до 10.");
                    });

                    // Case 05 opens a cash shift with 100 in the drawer and posts a two-unit cash
                    // sale; cashSaleId is reused by the receipt, return, accounting and dismissal
                    // cases.
                    RunCase(report, "05 · Каса + продаж кількох одиниць", delegate
                    {
                        CashRepository cash = new CashRepository();
                        Require(cash.OpenShift(1, 100m, 1) > 0, "Касову зміну не відкрито.");
                        // Two units at 20 make a 40 total paid entirely in cash, so the expected
                        // drawer balance is 100 + 40 = 140.
                        Sale sale = new Sale
                        {
                            WarehouseId = 1,
                            CashRegisterId = 1,
                            Items = new List<SaleItem>
                            {
                                new SaleItem { ProductId = productId, InternalCode = "90001", Barcode = "2900000000011", ProductName = "Self-test товар", UnitName = "шт", Quantity = 2, UnitPrice = 20m }
                            },
                            Payments = new List<Payment>
                            {
                                new Payment { PaymentType = "Cash", Amount = 40m }
                            }
                        };
                        cashSaleId = new SaleRepository().PostSale(sale, 1);
                        Require(cashSaleId > 0, "Продаж не проведено.");
                        // Stock goes from 10 after case 04 to 10 − 2 = 8.
                        Require(Math.Abs(GetStock(productId) - 8m) < 0.0001m, "Продаж не зменшив склад 10 → 8.");
                        Require(Math.Abs(cash.GetExpectedBalance(1) - 140m) < 0.01m, "Очікувана готівка після продажу не 140 грн.");
                    });

                    // Case 05-receipts shows that a printer failure after a sale is committed
                    // leaves every business record unchanged.
                    RunCase(report, "05-receipts · Printer failure after commit preserves SQLite sale / cash / stock / queues", delegate
                    {
                        // Sale values and row counts are captured before dispatch so that any
                        // write caused by the failure path would show up as a difference.
                        Sale sold = new SaleRepository().GetById(cashSaleId);
                        decimal stockBefore = GetStock(productId);
                        decimal cashBefore = new CashRepository().GetExpectedBalance(1);
                        long salesBefore = ScalarLong("SELECT COUNT(*) FROM sales;");
                        long paymentsBefore = ScalarLong("SELECT COUNT(*) FROM payments;");
                        long movementsBefore = ScalarLong("SELECT COUNT(*) FROM stock_movements;");
                        // Capture builds the receipt from the stored sale, and the dispatcher
                        // works only on that snapshot.
                        MerchandiseReceipt receipt = MerchandiseReceipt.Capture(sold);
                        // In Automatic mode the prompt delegate must not run; if it did, its plain
                        // Exception would escape this try and fail the case. The print delegate
                        // simulates an offline printer with IOException, which is tolerated here.
                        try
                        {
                            new AfterSaleReceiptDispatcher().Dispatch(receipt,
                                new ReceiptPrintSettings { Mode = ReceiptAfterSaleMode.Automatic, PrinterName = "TEST" },
                                delegate { throw new Exception("Auto asked."); },
                                delegate { throw new IOException("Test printer offline"); });
                        }
                        catch (IOException)
                        {
                        }
                        // The sale is reloaded and every field and count compared with its value
                        // before dispatch, including the fiscal and device statuses.
                        Sale afterFailure = new SaleRepository().GetById(cashSaleId);
                        Require(afterFailure.TotalAmount == sold.TotalAmount
                            && afterFailure.Status == sold.Status
                            && afterFailure.FiscalStatus == sold.FiscalStatus
                            && afterFailure.MiniT400Status == sold.MiniT400Status
                            && GetStock(productId) == stockBefore
                            && new CashRepository().GetExpectedBalance(1) == cashBefore
                            && ScalarLong("SELECT COUNT(*) FROM sales;") == salesBefore
                            && ScalarLong("SELECT COUNT(*) FROM payments;") == paymentsBefore
                            && ScalarLong("SELECT COUNT(*) FROM stock_movements;") == movementsBefore,
                            "Printer failure changed committed business records.");
                    });

                    // Case 06 returns one of the two units sold in case 05 and refunds 20 in cash.
                    RunCase(report, "06 · Часткове повернення продажу", delegate
                    {
                        ReturnRepository returns = new ReturnRepository();
                        // Single() requires exactly one returnable line, which holds because the
                        // cash sale had one item; its quantity is then reduced from 2 to 1.
                        SaleReturnItem returnable = returns.GetReturnableItems(cashSaleId).Single();
                        returnable.Quantity = 1;
                        SaleReturn sr = new SaleReturn
                        {
                            SaleId = cashSaleId,
                            Items = new List<SaleReturnItem> { returnable },
                            Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = 20m } }
                        };
                        Require(returns.PostReturn(sr, 1) > 0, "Повернення не проведено.");
                        // Stock 8 + 1 = 9, drawer 140 − 20 = 120, and the line may still be
                        // returned for 2 − 1 = 1 unit.
                        Require(Math.Abs(GetStock(productId) - 9m) < 0.0001m, "Повернення не відновило склад 8 → 9.");
                        Require(Math.Abs(new CashRepository().GetExpectedBalance(1) - 120m) < 0.01m, "Очікувана готівка після повернення не 120 грн.");
                        Require(Math.Abs(returns.GetReturnableItems(cashSaleId).Single().AvailableToReturn - 1m) < 0.0001m, "Невірна доступна кількість для повторного повернення.");
                    });

                    // Case 07 creates a credit customer, sells one unit on debt and records a
                    // partial repayment by card.
                    RunCase(report, "07 · Продаж у борг + часткове погашення", delegate
                    {
                        CustomerRepository customers = new CustomerRepository();
                        // CreditAllowed with a 1000 limit lets a Debt payment type pass for this
                        // 20 sale; customerId is later used by the connector counterparty checks.
                        customerId = customers.Save(new Customer
                        {
                            Name = "Self-test клієнт",
                            CreditAllowed = true,
                            CreditLimit = 1000m,
                            IsActive = true
                        }, 1);
                        Sale debt = new Sale
                        {
                            WarehouseId = 1,
                            CashRegisterId = 1,
                            CustomerId = customerId,
                            Items = new List<SaleItem> { new SaleItem { ProductId = productId, InternalCode = "90001", ProductName = "Self-test товар", UnitName = "шт", Quantity = 1, UnitPrice = 20m } },
                            Payments = new List<Payment> { new Payment { PaymentType = "Debt", Amount = 20m } }
                        };
                        // The debt sale also takes one unit from stock (9 − 1 = 8) and is the
                        // second posted sale expected by cases 10A, 10B and 11.
                        new SaleRepository().PostSale(debt, 1);
                        Require(Math.Abs(customers.GetDebt(customerId) - 20m) < 0.01m, "Борг після credit sale не 20 грн.");
                        // Debt traced: 20 after the sale, 20 − 5 = 15 after the card repayment.
                        customers.RecordDebtPayment(customerId, 5m, "Card", "Self-test", 1);
                        Require(Math.Abs(customers.GetDebt(customerId) - 15m) < 0.01m, "Борг після погашення не 15 грн.");
                    });

                    // Case 08 inserts a category inside a write transaction and rolls it back;
                    // neither the row nor any outbox event produced for it may remain.
                    RunCase(report, "08 · Transaction rollback", delegate
                    {
                        // The outbox count is taken first so the check tolerates whatever earlier
                        // cases left there.
                        long outboxBefore = ScalarLong("SELECT COUNT(*) FROM sync_outbox;");
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "INSERT INTO product_categories(name) VALUES('SELFTEST_ROLLBACK');";
                            command.ExecuteNonQuery();
                            transaction.Rollback();
                        }
                        // Both checks run on new connections after the transaction is gone, so
                        // they see only committed data.
                        Require(ScalarLong("SELECT COUNT(*) FROM product_categories WHERE name='SELFTEST_ROLLBACK';") == 0, "Rollback залишив запис у БД.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox;") == outboxBefore, "Rollback залишив Cloud Outbox event.");
                    });

                    // Case 09 exports the catalog to XLSX inside the temporary root and reads that
                    // same file back through the import preview.
                    RunCase(report, "09 · Excel export + безпечний preview", delegate
                    {
                        string file = Path.Combine(root, "products-selftest.xlsx");
                        ProductExcelService excel = new ProductExcelService();
                        ProductExcelExportResult export = excel.Export(file);
                        Require(File.Exists(file) && new FileInfo(file).Length > 0, "XLSX не створено.");
                        Require(export.ProductCount >= 1, "Excel export не містить тестового товару.");
                        // Preview only reads the file; the own export must produce no errors and
                        // at least one data row.
                        ProductExcelImportPreview preview = excel.PreviewImport(file, false);
                        // Errors may be null, so the message joins an empty list in that case
                        // instead of failing on null.
                        Require(preview.Errors == null || preview.Errors.Count == 0, "Preview власного export повернув помилки: " + string.Join("; ", preview.Errors ?? new List<string>()));
                        Require(preview.DataRowCount >= 1, "Preview не прочитав жодного товару.");
                    });

                    // Case 10 checks entity identity tracking: revision bump on update, GUID
                    // global id, a tombstone on delete and matching outbox events.
                    RunCase(report, "10 · Cloud identity / revision / tombstone / Outbox", delegate
                    {
                        // The revision is read straight from sync_entity_identity before and after
                        // a repository Save, and must strictly increase.
                        long revisionBefore = ScalarLong("SELECT revision FROM sync_entity_identity WHERE entity_type='Product' AND local_id=" + productId + ";");
                        ProductRepository productRepository = new ProductRepository();
                        Product product = productRepository.GetById(productId);
                        Require(product != null, "Тестовий товар не знайдено. Спочатку перевірте результат case 04 · Товар + закупівля + проведення.");
                        product.Name = "Self-test товар updated";
                        productRepository.Save(product, 1, "SelfTest");
                        long revisionAfter = ScalarLong("SELECT revision FROM sync_entity_identity WHERE entity_type='Product' AND local_id=" + productId + ";");
                        Require(revisionAfter > revisionBefore, "Revision товару не збільшилась після UPDATE.");
                        string globalId = ScalarText("SELECT global_id FROM sync_entity_identity WHERE entity_type='Product' AND local_id=" + productId + ";");
                        Guid parsedGlobalId;
                        Require(Guid.TryParse(globalId, out parsedGlobalId), "GlobalId товару не GUID.");

                        // The customer is inserted and deleted with raw SQL in two committed
                        // transactions, so the tombstone and CustomerDeleted event checked below
                        // do not depend on CustomerRepository.
                        long customerTombstoneId;
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // The insert and last_insert_rowid run in one command on the same
                            // connection, so the returned id is the row just inserted.
                            command.CommandText = @"INSERT INTO customers(name,phone,email,comment,discount_percent,credit_allowed,credit_limit,is_active,is_deleted,created_at,updated_at) VALUES('Tombstone','','','',0,1,NULL,1,0,@now,@now); SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            customerTombstoneId = Convert.ToInt64(command.ExecuteScalar());
                            transaction.Commit();
                        }
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "DELETE FROM customers WHERE id=@id;";
                            command.Parameters.AddWithValue("@id", customerTombstoneId);
                            command.ExecuteNonQuery();
                            transaction.Commit();
                        }
                        // After the delete the identity row must remain, marked with deleted_at,
                        // so the deletion can still be synchronised.
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_entity_identity WHERE entity_type='Customer' AND local_id=" + customerTombstoneId + " AND deleted_at IS NOT NULL;") == 1, "DELETE не залишив tombstone.");
                        // Exactly one ProductUpdated event must carry both the product's global id
                        // and the revision read after the update.
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE event_type='ProductUpdated' AND entity_global_id='" + globalId + "' AND revision=" + revisionAfter + ";") == 1, "ProductUpdated не потрапив у atomic SyncOutbox.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE event_type='CustomerDeleted' AND entity_type='Customer';") >= 1, "CustomerDeleted не потрапив у atomic SyncOutbox.");
                        // Every outbox row, whatever its source, must use contract version 1 and
                        // one of the two known contract names.
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE contract_version<>1 OR contract_name NOT IN ('outpost.entity-change','outpost.accounting-event');") == 0,
                            "Outbox містить event з невідомою версією контракту.");
                        // ValidateLocalQueue signals problems by throwing, which RunCase records
                        // as this case's failure.
                        new SyncRepository().ValidateLocalQueue();
                    });

                    // Case 10A checks the accounting events produced by cases 04–07, their
                    // envelope and hashes, and that the writer shares the caller's transaction.
                    RunCase(report, "10A · Accounting outbox v1 / SHA / atomic rollback", delegate
                    {
                        // The purchase was posted twice in case 04, so only "at least one" event
                        // is required here; the two sales need at least two.
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE contract_name='outpost.accounting-event' AND event_type='PURCHASE_SESSION_POSTED';") >= 1,
                            "Проведена закупівля не створила Accounting event.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE contract_name='outpost.accounting-event' AND event_type='SALE_POSTED';") >= 2,
                            "Готівковий продаж або продаж у борг не створив Accounting event.");
                        // The single return and the single debt repayment must each produce
                        // exactly one event, so duplicates fail.
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE contract_name='outpost.accounting-event' AND event_type='SALE_RETURN_POSTED';") == 1,
                            "Повернення не створило рівно один Accounting event.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE contract_name='outpost.accounting-event' AND event_type='CUSTOMER_DEBT_PAYMENT_POSTED';") == 1,
                            "Погашення боргу не створило рівно один Accounting event.");
                        // Any accounting row with a missing envelope column, a hash that is not 64
                        // characters long or no dedupe key counts as a failure.
                        Require(ScalarLong(@"SELECT COUNT(*) FROM sync_outbox
WHERE contract_name='outpost.accounting-event' AND (
  source_installation_id IS NULL OR store_global_id IS NULL OR source_entity_type IS NULL OR
  source_entity_id IS NULL OR source_entity_version IS NULL OR document_local_time IS NULL OR
  payload_sha256 IS NULL OR length(payload_sha256)<>64 OR dedupe_key IS NULL);") == 0,
                            "Accounting event не має повного envelope/ідентичності.");

                        // Recomputes every stored payload hash; the first mismatch throws from
                        // inside the helper.
                        VerifyAccountingPayloadHashes();

                        // Rollback probe: a cash movement and its accounting event are written in
                        // one transaction, seen inside it, then rolled back, and both must
                        // disappear.
                        long accountingCountBefore = ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE contract_name='outpost.accounting-event';");
                        long transientMovementId;
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                        {
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                // The subquery attaches the movement to the newest open shift,
                                // which is the one opened in case 05.
                                command.CommandText = @"INSERT INTO cash_movements(
cash_shift_id,cash_register_id,movement_type,amount,reference_type,reference_id,comment,user_id,created_at)
VALUES((SELECT id FROM cash_shifts WHERE status='Open' ORDER BY id DESC LIMIT 1),1,'CashIn',12.34,
       'AccountingSelfTest',NULL,'rollback probe',1,@createdAt);
SELECT last_insert_rowid();";
                                command.Parameters.AddWithValue("@createdAt",
                                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                                transientMovementId = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                            }
                            // The writer is given the caller's connection and transaction, so its
                            // event lives or dies with the cash movement.
                            Require(AccountingOutboxWriter.EnqueueCashMovementPosted(connection, transaction, transientMovementId),
                                "Accounting writer не створив подію в транзакції.");
                            long countInsideTransaction;
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText = "SELECT COUNT(*) FROM sync_outbox WHERE contract_name='outpost.accounting-event';";
                                countInsideTransaction = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                            }
                            // The count read inside the transaction must be exactly one higher,
                            // showing the event is visible before commit on the same transaction.
                            Require(countInsideTransaction == accountingCountBefore + 1,
                                "Accounting event не видимий у спільній господарській транзакції.");
                            transaction.Rollback();
                        }
                        // After rollback neither the movement id nor the extra event may exist.
                        Require(ScalarLong("SELECT COUNT(*) FROM cash_movements WHERE id=" + transientMovementId + ";") == 0,
                            "Rollback залишив тестову касову операцію.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE contract_name='outpost.accounting-event';") == accountingCountBefore,
                            "Rollback залишив фантомну Accounting event.");

                        // Enqueuing the case 05 sale again must return false because an event for
                        // the same document version already exists; the transaction is rolled back
                        // regardless.
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                        {
                            Require(!AccountingOutboxWriter.EnqueueSalePosted(connection, transaction, cashSaleId),
                                "Повторне формування тієї самої версії документа створило дубль.");
                            transaction.Rollback();
                        }
                    });

                    // Case 10B rebuilds accounting history from posted documents after deleting
                    // every accounting event, and checks that the rebuild is counted, backed up,
                    // journalled and not repeatable.
                    RunCase(report, "10B · Accounting history preview / backfill / idempotence", delegate
                    {
                        using (SqliteConnection cleanupConnection = Database.OpenConnection())
                        using (SqliteTransaction cleanupTransaction = Database.BeginWriteTransaction(cleanupConnection))
                        using (SqliteCommand deleteCommand = cleanupConnection.CreateCommand())
                        {
                            deleteCommand.Transaction = cleanupTransaction;
                            // The deletion is committed so the history preview sees every document
                            // as lacking an event.
                            deleteCommand.CommandText = "DELETE FROM sync_outbox WHERE contract_name='outpost.accounting-event';";
                            deleteCommand.ExecuteNonQuery();
                            cleanupTransaction.Commit();
                        }
                        AccountingHistoryPreparationService service = new AccountingHistoryPreparationService();
                        // A start date of tomorrow must exclude all documents, since everything in
                        // this run was posted today.
                        Require(service.Preview(DateTime.Today.AddDays(1)).TotalCount == 0,
                            "Фільтр дати включив документи, проведені до вибраної дати.");
                        AccountingHistoryPreview routinePreview = service.Preview(null);
                        Require(routinePreview.CanExecute && routinePreview.IdentityProblemCount == 0,
                            "Preview історії знайшов проблему стабільної ідентичності.");
                        // Expected counts match what cases 04–07 posted: two sales, one return,
                        // one purchase session and one repayment, 5 in total; the case 10A cash
                        // movement was rolled back, so cash movements stay 0.
                        Require(routinePreview.SaleCount == 2 && routinePreview.ReturnCount == 1
                            && routinePreview.PurchaseCount == 1 && routinePreview.DebtPaymentCount == 1
                            && routinePreview.SupplierPaymentCount == 0 && routinePreview.CashMovementCount == 0
                            && routinePreview.TotalCount == 5,
                            "Preview історії повернув неочікувані лічильники документів.");
                        Require(!string.IsNullOrWhiteSpace(routinePreview.PreviewSha256)
                            && routinePreview.PreviewSha256.Length == 64,
                            "Preview історії не має контрольної суми.");

                        // Execute must create exactly the previewed number of events and return a
                        // 64-character result hash and an existing backup.
                        AccountingHistoryPreparationResult result = service.Execute(routinePreview, 1);
                        Require(result.CreatedEventCount == routinePreview.TotalCount && result.ResultSha256 != null
                            && result.ResultSha256.Length == 64,
                            "Підготовка історії не створила підтверджену кількість подій/контрольну суму.");
                        Require(result.BackupPath != null && File.Exists(result.BackupPath),
                            "Підготовка історії не створила перевірену резервну копію.");
                        // The run journal row must reach state Completed with its hash, and
                        // exactly one audit entry must point at the run id.
                        Require(ScalarLong("SELECT COUNT(*) FROM accounting_history_backfill_runs WHERE id=" + result.RunId
                            + " AND state='Completed' AND length(result_sha256)=64;") == 1,
                            "Журнал підготовки історії не завершено.");
                        Require(ScalarLong("SELECT COUNT(*) FROM audit_log WHERE action='ACCOUNTING_HISTORY_PREPARED' AND entity_id="
                            + result.RunId + ";") == 1, "Підготовка історії не залишила audit-запис.");
                        // A new preview after execution finds nothing, since every document now
                        // has its event.
                        Require(service.Preview(null).TotalCount == 0,
                            "Повторний preview пропонує вже створені бухгалтерські події.");
                        // Executing the old preview a second time must be refused rather than
                        // creating the same history again.
                        ExpectFailure(delegate
                        {
                            service.Execute(routinePreview, 1);
                        }, "Застарілий preview повторно створив історію.");
                        new SyncRepository().ValidateLocalQueue();
                    });

                    // Case 10C drives the read-only connector source directly against the database
                    // file and against tampered copies of it.
                    RunCase(report, "10C · Accounting Source Gateway v1 / read-only / identity", delegate
                    {
                        AccountingConnectorDataSource source = new AccountingConnectorDataSource();
                        // Probe reads the source installation and store identities from the file
                        // and reports whether the source is usable.
                        AccountingConnectorProbe probe = source.Probe(databasePath);
                        Require(probe.IsReady && probe.SourceInstallationId != Guid.Empty
                            && !string.IsNullOrWhiteSpace(probe.StoreGlobalId),
                            "Read-only probe не підтвердив identity тестової бази.");
                        // Reading from cursor 0 with a 5000 limit must return exactly the five
                        // events rebuilt in 10B, reach the end and leave the cursor at the highest
                        // outbox id.
                        AccountingConnectorBatch batch = source.ReadBatch(databasePath, 0, 5000);
                        Require(batch.ProtocolVersion == "1" && batch.ReachedEnd
                            && batch.CursorAfter == batch.SourceOutboxMaxId && batch.Events.Count == 5,
                            "Source Gateway v1 не повернув повний пакет бухгалтерських подій.");
                        // Every event must carry the probe's installation id, use the store id as
                        // its organisation key and have a 64-character hash.
                        Require(batch.Events.All(delegate(AccountingConnectorEvent x)
                            {
                                return x.SourceInstallationId == probe.SourceInstallationId
                                    && x.OrganizationExternalKey == probe.StoreGlobalId
                                    && x.PayloadSha256?.Length == 64;
                            }),
                            "Пакет Source Gateway має неповну або підмінену identity/SHA.");
                        // The serialised batch must contain the version and local-time property
                        // names and stay under 33554432 bytes, that is 32 × 1024 × 1024.
                        string wire = AccountingConnectorJson.Serialize(batch);
                        Require(wire.Contains("\"ProtocolVersion\":\"1\"") && wire.Contains("\"DocumentLocalTime\"")
                            && Encoding.UTF8.GetByteCount(wire) < 33554432,
                            "JSON Source Gateway несумісний із Protocol v1 або перевищує ліміт.");
                        // ReadCounterparties returns the whole directory, while
                        // ReadRelayCounterparties returns only counterparties tied to the batch's
                        // events; the debt customer must appear in both.
                        IList<AccountingConnectorCounterparty> counterparties = source.ReadCounterparties(databasePath);
                        IList<AccountingConnectorCounterparty> relayCounterparties = source.ReadRelayCounterparties(databasePath, batch);
                        Require(relayCounterparties.Any(delegate(AccountingConnectorCounterparty x)
                            {
                                return x.SourceEntityType == "Customer" && x.SourceEntityId == customerId;
                            }),
                            "Encrypted relay не підготував метадані контрагента події.");
                        // A batch carrying only identity and no events must yield no relay
                        // counterparties.
                        Require(source.ReadRelayCounterparties(databasePath, new AccountingConnectorBatch
                            {
                                SourceInstallationId = batch.SourceInstallationId,
                                StoreGlobalId = batch.StoreGlobalId
                            }).Count == 0,
                            "Relay передає зайвий довідник без пов’язаних подій.");
                        Require(counterparties.Any(delegate(AccountingConnectorCounterparty x)
                            {
                                return x.SourceEntityType == "Customer" && x.SourceEntityId == customerId;
                            }),
                            "Read-only endpoint контрагентів не повернув тестового клієнта.");

                        // A connection from OpenReadOnly must reject an UPDATE with
                        // SqliteException; any other exception type escapes and fails the case.
                        using (SqliteConnection readOnly = AccountingConnectorDataSource.OpenReadOnly(databasePath))
                        using (SqliteCommand write = readOnly.CreateCommand())
                        {
                            write.CommandText = "UPDATE app_meta SET value='broken' WHERE key='schema_version';";
                            bool writeRejected = false;
                            try { write.ExecuteNonQuery(); }
                            catch (SqliteException) { writeRejected = true; }
                            Require(writeRejected, "Accounting Connector зміг записати в SQLite.");
                        }

                        // BackupDatabase copies the live file; the copy's first accounting payload
                        // is then changed without touching its stored hash.
                        string tamperedPath = Path.Combine(root, "accounting-source-tampered.db");
                        using (SqliteConnection live = Database.OpenConnection())
                        using (SqliteConnection destination = new SqliteConnection("Data Source=" + tamperedPath + ";Cache=Private"))
                        {
                            destination.Open();
                            live.BackupDatabase(destination);
                        }
                        using (SqliteConnection tampered = new SqliteConnection("Data Source=" + tamperedPath + ";Cache=Private"))
                        using (SqliteCommand update = tampered.CreateCommand())
                        {
                            tampered.Open();
                            update.CommandText = @"
UPDATE sync_outbox SET payload_json='{""tampered"":true}'
WHERE id=(SELECT MIN(id) FROM sync_outbox WHERE contract_name='outpost.accounting-event');";
                            update.ExecuteNonQuery();
                        }
                        // Reading a batch from the tampered copy must throw because the payload no
                        // longer matches its SHA-256.
                        ExpectFailure(delegate
                        {
                            source.ReadBatch(tamperedPath, 0, 5000);
                        }, "Source Gateway прийняв payload із хибним SHA-256.");

                        // A second copy gets a new installation id; the probe must still be ready
                        // but report the changed id, which confirms the probe reads identity from
                        // the file it is given.
                        string replacedPath = Path.Combine(root, "accounting-source-replaced.db");
                        using (SqliteConnection live = Database.OpenConnection())
                        using (SqliteConnection destination = new SqliteConnection("Data Source=" + replacedPath + ";Cache=Private"))
                        {
                            destination.Open();
                            live.BackupDatabase(destination);
                        }
                        using (SqliteConnection replaced = new SqliteConnection("Data Source=" + replacedPath + ";Cache=Private"))
                        using (SqliteCommand update = replaced.CreateCommand())
                        {
                            replaced.Open();
                            update.CommandText = "UPDATE app_meta SET value=@id WHERE key='accounting_source_installation_id';";
                            update.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("D"));
                            update.ExecuteNonQuery();
                        }
                        AccountingConnectorProbe replacedProbe = source.Probe(replacedPath);
                        Require(replacedProbe.IsReady
                            && replacedProbe.SourceInstallationId != probe.SourceInstallationId,
                            "Тестова підміна SourceInstallationId не була створена.");

                        // A configuration stores only the SHA-256 of the bearer token; DemandValid
                        // accepts a loopback HTTP prefix in SamePc mode.
                        string token = AccountingConnectorConfiguration.NewToken();
                        AccountingConnectorConfiguration configuration = new AccountingConnectorConfiguration
                        {
                            GatewayInstanceId = Guid.NewGuid().ToString("D"),
                            DatabasePath = databasePath,
                            Prefix = "http://127.0.0.1:19443/",
                            TokenSha256 = AccountingConnectorConfiguration.Sha256(token),
                            SourceInstallationId = probe.SourceInstallationId,
                            StoreGlobalId = probe.StoreGlobalId,
                            Enabled = true,
                            Mode = "SamePc"
                        };
                        configuration.DemandValid();
                        // TokenMatches must accept the exact token and reject the token with one
                        // extra character.
                        Require(configuration.TokenMatches(token) && !configuration.TokenMatches(token + "x"),
                            "Bearer token hash validation працює некоректно.");
                        // Switching the prefix to a private-network HTTP address must make
                        // DemandValid throw.
                        configuration.Prefix = "http://192.168.1.20:9443/";
                        ExpectFailure(delegate { configuration.DemandValid(); },
                            "Accounting Connector дозволив незахищений HTTP не на loopback.");
                    });

                    // Case 11 copies the live database with the SQLite backup API and checks the
                    // copy opened read-only.
                    RunCase(report, "11 · SQLite backup round-trip", delegate
                    {
                        string copyPath = Path.Combine(root, "roundtrip.db");
                        using (SqliteConnection live = Database.OpenConnection())
                        using (SqliteConnection destination = new SqliteConnection("Data Source=" + copyPath + ";Cache=Private"))
                        {
                            destination.Open();
                            live.BackupDatabase(destination);
                        }
                        // Mode=ReadOnly and Cache=Private open the copy on its own, without
                        // writing to it or sharing a cache with the live connection.
                        using (SqliteConnection copy = new SqliteConnection("Data Source=" + copyPath + ";Mode=ReadOnly;Cache=Private"))
                        {
                            copy.Open();
                            using (SqliteCommand command = copy.CreateCommand())
                            {
                                command.CommandText = "PRAGMA integrity_check;";
                                Require(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) == "ok", "Backup copy integrity_check не ok.");
                            }
                            using (SqliteCommand command = copy.CreateCommand())
                            {
                                command.CommandText = "SELECT COUNT(*) FROM sales WHERE status='Posted';";
                                // At least the two posted sales from cases 05 and 07 must be
                                // present in the copy.
                                Require(Convert.ToInt64(command.ExecuteScalar()) >= 2, "Backup copy втратила тестові продажі.");
                            }
                        }
                    });

                    // Case 12 deliberately writes absurd cost values for the case 04 product and
                    // checks that the repair service restores them from the posted purchase
                    // without touching money totals or stock.
                    RunCase(report, "12 · Безпечне виправлення аномальної собівартості", delegate
                    {
                        // Totals are summed with the same CAST expressions before and after the
                        // repair, so the later equality checks compare like with like.
                        decimal salesTotalBefore = ScalarDecimal("SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sales;");
                        decimal lineTotalBefore = ScalarDecimal("SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_items;");
                        decimal paymentsBefore = ScalarDecimal("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments;");
                        decimal stockBefore = GetStock(productId);
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                        {
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                // One batch corrupts the product's purchase price, the cost on all
                                // its sale and return lines, and adds a price history row with a
                                // negative cost.
                                command.CommandText = @"
UPDATE products SET purchase_price='3255649054955790' WHERE id=@product;
UPDATE sale_items SET unit_cost='3255649054955790' WHERE product_id=@product;
UPDATE sale_return_items SET unit_cost='-72988071056.926' WHERE product_id=@product;
INSERT INTO product_price_history(product_id,purchase_price,retail_price,source_type,reference_id,changed_by,changed_at)
SELECT id,'-32746560874.738',retail_price,'SelfTestCorruption',NULL,1,@now FROM products WHERE id=@product;";
                                command.Parameters.AddWithValue("@product", productId);
                                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                                command.ExecuteNonQuery();
                            }
                            transaction.Commit();
                        }
                        CostIntegrityRepairService repairService = new CostIntegrityRepairService();
                        CostRepairAnalysis analysis = repairService.Analyze();
                        // Expected findings: one product card, at least two sale lines (the cash
                        // and debt sales), at least one return line and one history row; no value
                        // may be unresolved because the posted purchase supplies a source cost.
                        Require(analysis.ProductsToRepair == 1, "Preview не знайшов пошкоджену картку товару.");
                        Require(analysis.SaleItemsToRepair >= 2, "Preview не знайшов пошкоджені знімки продажів.");
                        Require(analysis.ReturnItemsToRepair >= 1, "Preview не знайшов пошкоджений знімок повернення.");
                        Require(analysis.PriceHistoryRowsToRepair >= 1, "Preview не знайшов пошкоджену історію собівартості.");
                        Require(analysis.UnresolvedValues == 0, "Для тестового товару не знайдено проведеної закупівлі-джерела.");
                        // Repair must make a backup and report its own sales history check as
                        // passed.
                        CostRepairResult repair = repairService.Repair(1);
                        Require(repair.Backup != null && File.Exists(repair.Backup.FilePath), "PRE_REPAIR backup не створено в self-test sandbox.");
                        Require(repair.SalesHistoryVerified, "Внутрішня звірка історії продажів не пройдена.");
                        // The restored cost is 10, the unit cost posted in case 04; every sale and
                        // return line of the product must be within 0.0001 of it.
                        Require(Math.Abs(ScalarDecimal("SELECT purchase_price FROM products WHERE id=" + productId + ";") - 10m) < 0.0001m, "Поточну собівартість не відновлено з закупівлі.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sale_items WHERE product_id=" + productId + " AND ABS(CAST(unit_cost AS REAL)-10)>0.0001;") == 0, "У продажах залишилася пошкоджена собівартість.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sale_return_items WHERE product_id=" + productId + " AND ABS(CAST(unit_cost AS REAL)-10)>0.0001;") == 0, "У поверненнях залишилася пошкоджена собівартість.");
                        // A second analysis must find nothing left to repair.
                        Require(!repairService.Analyze().HasRepairableValues, "Повторний preview знову пропонує ті самі виправлення.");
                        // Receipt totals, line totals, payments and stock must be exactly as
                        // before, since only cost fields were damaged.
                        Require(ScalarDecimal("SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sales;") == salesTotalBefore, "Виправлення змінило суми чеків.");
                        Require(ScalarDecimal("SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_items;") == lineTotalBefore, "Виправлення змінило суми рядків продажів.");
                        Require(ScalarDecimal("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments;") == paymentsBefore, "Виправлення змінило оплати.");
                        Require(GetStock(productId) == stockBefore, "Виправлення змінило залишок товару.");
                    });

                    // Case 13 creates two products with negative stock from different causes and
                    // resolves both through a targeted inventory count.
                    RunCase(report, "13 · Аудит від’ємних залишків і контрольна інвентаризація", delegate
                    {
                        ProductRepository productRepository = new ProductRepository();
                        long importedProductId = productRepository.Save(new Product
                        {
                            InternalCode = "90002",
                            Sku = "SELFTEST-NEG-IMPORT",
                            Name = "Self-test мінус з імпорту",
                            UnitName = "шт",
                            PurchasePrice = 5m,
                            RetailPrice = 9m,
                            MinimumPrice = 5m,
                            MinimumStock = 0m,
                            IsActive = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");
                        long saleProductId = productRepository.Save(new Product
                        {
                            InternalCode = "90003",
                            Sku = "SELFTEST-NEG-SALE",
                            Name = "Self-test мінус від продажу",
                            UnitName = "шт",
                            PurchasePrice = 7m,
                            RetailPrice = 12m,
                            MinimumPrice = 7m,
                            MinimumStock = 0m,
                            IsActive = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");
                        // Raw movements give one product −5 through a client shop sync import and
                        // the other −2 through a sale; the audit must name these causes.
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                        {
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText = @"
INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@imported,1,'ClientShopSync','-5','5','ClientShopImport',NULL,1,@now);
INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@sale,1,'Sale','-2','7','SelfTest',NULL,1,@now);";
                                command.Parameters.AddWithValue("@imported", importedProductId);
                                command.Parameters.AddWithValue("@sale", saleProductId);
                                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                                command.ExecuteNonQuery();
                            }
                            transaction.Commit();
                        }
                        NegativeStockAuditService auditService = new NegativeStockAuditService();
                        // SingleOrDefault requires at most one audit row per product and
                        // warehouse; a missing row leaves null and fails the check below.
                        NegativeStockAuditReport audit = auditService.Analyze();
                        NegativeStockAuditRow importedRow = audit.Rows.SingleOrDefault(delegate(NegativeStockAuditRow x)
                        {
                            return x.ProductId == importedProductId && x.WarehouseId == 1;
                        });
                        NegativeStockAuditRow saleRow = audit.Rows.SingleOrDefault(delegate(NegativeStockAuditRow x)
                        {
                            return x.ProductId == saleProductId && x.WarehouseId == 1;
                        });
                        Require(importedRow != null && importedRow.CauseCode == "Import" && importedRow.CurrentBalance == -5m, "Аудит не класифікував від’ємний імпортований залишок.");
                        Require(saleRow != null && saleRow.CauseCode == "Sale" && saleRow.CurrentBalance == -2m, "Аудит не класифікував продаж понад залишок.");
                        // ExportReport returns a file path; the report only reads data and must
                        // exist afterwards.
                        Require(File.Exists(auditService.ExportReport(audit)), "Read-only звіт від’ємних залишків не створено в self-test sandbox.");
                        // Both rows are passed together and must land in one inventory draft of
                        // two products, without changing stock.
                        List<InventoryDraftInfo> drafts = auditService.CreateInventoryDrafts(new[] { importedRow, saleRow }, 1);
                        Require(drafts.Count == 1 && drafts[0].IncludedProducts == 2, "Не створено одну цільову чернетку для двох позицій складу.");
                        Require(GetStock(importedProductId) == -5m && GetStock(saleProductId) == -2m, "Створення чернетки саме змінило залишок.");
                        InventoryRepository inventories = new InventoryRepository();
                        InventoryDocument inventory = inventories.GetInventory(drafts[0].InventoryId, null);
                        Require(inventory != null && inventory.Status == "Draft" && inventory.Items.Count == 2, "Цільова інвентаризація має неправильний стан або склад позицій.");
                        // Draft items must start with no actual quantity so the count has to be
                        // entered by hand.
                        Require(inventory.Items.All(delegate(InventoryItem x) { return !x.ActualQuantity.HasValue; }),
                            "Чернетка автоматично підставила фактичну кількість замість фізичного підрахунку.");
                        // Each item gets a count time, the expected quantity at that moment and an
                        // actual count: 2 for the imported product and 0 for the sale product.
                        foreach (InventoryItem item in inventory.Items)
                        {
                            DateTime countedAt = DateTime.Now;
                            item.CountedAt = countedAt;
                            item.ExpectedAtCount = inventories.GetExpectedAt(inventory.Id, item.ProductId, countedAt);
                            item.ActualQuantity = item.ProductId == importedProductId ? 2m : 0m;
                            inventories.SaveInventoryItem(inventory.Id, item);
                        }
                        // A pre-audit backup is made before posting the count.
                        BackupInfo backup = new BackupService().CreatePreNegativeStockAuditBackup();
                        Require(backup != null && File.Exists(backup.FilePath), "PRE_NEGATIVE_STOCK_AUDIT backup не створено в self-test sandbox.");
                        // Posting must create two corrections; stock traced as −5 + 7 = 2 and −2 +
                        // 2 = 0 while the original movements stay, since each must still be
                        // counted exactly once.
                        Require(inventories.PostInventory(inventory.Id, 1).CorrectedItems == 2, "Контрольна інвентаризація не створила два коригування.");
                        Require(GetStock(importedProductId) == 2m && GetStock(saleProductId) == 0m, "Контрольна інвентаризація не встановила фізично пораховані залишки.");
                        Require(ScalarLong("SELECT COUNT(*) FROM stock_movements WHERE product_id=" + importedProductId + " AND movement_type='ClientShopSync';") == 1, "Історичний імпортований рух було переписано.");
                        Require(ScalarLong("SELECT COUNT(*) FROM stock_movements WHERE product_id=" + saleProductId + " AND movement_type='Sale';") == 1, "Історичний рух продажу було переписано.");
                        // After the count neither product may appear in a new audit.
                        Require(!auditService.Analyze().Rows.Any(delegate(NegativeStockAuditRow x)
                            {
                                return x.ProductId == importedProductId || x.ProductId == saleProductId;
                            }), "Після контрольної інвентаризації виправлені позиції залишилися в аудиті.");
                    });

                    // Case 14 walks the negative-stock policies (Monitor, Warn, Block,
                    // AdminOverride and exceptions) using products with no stock.
                    RunCase(report, "14 · Контроль продажу понад залишок", delegate
                    {
                        ProductRepository productRepository = new ProductRepository();
                        // The first two products share a new category so a category exception can
                        // be tested apart from a product exception.
                        long categoryId = productRepository.AddCategory("SELFTEST NEGATIVE CONTROL", null);
                        long controlledProductId = productRepository.Save(new Product
                        {
                            InternalCode = "90004",
                            Sku = "SELFTEST-NEG-CONTROL",
                            Name = "Self-test контроль мінуса",
                            CategoryId = categoryId,
                            UnitName = "шт",
                            PurchasePrice = 1m,
                            RetailPrice = 3m,
                            MinimumPrice = 0m,
                            MinimumStock = 0m,
                            IsActive = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");
                        long categoryProductId = productRepository.Save(new Product
                        {
                            InternalCode = "90005",
                            Sku = "SELFTEST-NEG-CATEGORY",
                            Name = "Self-test виняток групи",
                            CategoryId = categoryId,
                            UnitName = "шт",
                            PurchasePrice = 1m,
                            RetailPrice = 3m,
                            MinimumPrice = 0m,
                            MinimumStock = 0m,
                            IsActive = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");
                        // The weighted product has no category and is used only for the
                        // duplicate-line check.
                        long weightedProductId = productRepository.Save(new Product
                        {
                            InternalCode = "90006",
                            Sku = "SELFTEST-NEG-DUP",
                            Name = "Self-test сумарна кількість",
                            CategoryId = null,
                            UnitName = "кг",
                            PurchasePrice = 1m,
                            RetailPrice = 3m,
                            MinimumPrice = 0m,
                            MinimumStock = 0m,
                            IsActive = true,
                            IsWeighted = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");
                        NegativeStockControlRepository control = new NegativeStockControlRepository();
                        SaleRepository sales = new SaleRepository();
                        // makeSale builds a one-unit cash sale at 3 for the given product; each
                        // call makes a new Sale, so a failed post leaves nothing to reuse.
                        Func<long, Sale> makeSale = delegate(long id)
                        {
                            return new Sale
                            {
                                WarehouseId = 1,
                                CashRegisterId = 1,
                                Items = new List<SaleItem> { new SaleItem { ProductId = id, ProductName = "Self-test мінус", UnitName = "шт", Quantity = 1m, UnitPrice = 3m } },
                                Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 3m } }
                            };
                        };

                        // Monitor lets the sale through, stock goes 0 → −1, and PostSale puts one
                        // warning on the Sale object.
                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Monitor, ShowCartForecast = true }, 1);
                        Sale monitored = makeSale(controlledProductId);
                        sales.PostSale(monitored, 1);
                        Require(GetStock(controlledProductId) == -1m, "Monitor не дозволив контрольований продаж.");
                        Require(monitored.NegativeStockWarnings.Count == 1, "Monitor не повернув попередження про мінус.");

                        // Warn refuses an unconfirmed sale; with SellerConfirmedWarning the sale
                        // posts and stock goes to −2.
                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Warn, ShowCartForecast = true }, 1);
                        ExpectFailure(delegate { sales.PostSale(makeSale(controlledProductId), 1); }, "Warn дозволив продаж без підтвердження.");
                        sales.PostSale(makeSale(controlledProductId), 1, false, false, new NegativeStockAuthorization { SellerConfirmedWarning = true }, false);
                        Require(GetStock(controlledProductId) == -2m, "Warn з підтвердженням не провів продаж.");

                        // Block refuses the sale and stock must stay −2.
                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Block, ShowCartForecast = false }, 1);
                        ExpectFailure(delegate { sales.PostSale(makeSale(controlledProductId), 1); }, "Block пропустив продаж понад залишок.");
                        Require(GetStock(controlledProductId) == -2m, "Заблокований продаж змінив склад.");

                        // One kilogram is added by raw movement, then a receipt with two 0.6 kg
                        // lines is tried: each line alone fits, but 1.2 kg exceeds 1, so Block
                        // must sum lines per product.
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                        {
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText = @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@product,1,'SelfTest','1','1','SelfTest',NULL,1,@now);";
                                command.Parameters.AddWithValue("@product", weightedProductId);
                                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                                command.ExecuteNonQuery();
                            }
                            transaction.Commit();
                        }
                        Sale duplicateLineSale = new Sale
                        {
                            WarehouseId = 1,
                            CashRegisterId = 1,
                            Items = new List<SaleItem>
                            {
                                new SaleItem { ProductId = weightedProductId, ProductName = "Self-test сумарна кількість", UnitName = "кг", Quantity = 0.6m, UnitPrice = 3m },
                                new SaleItem { ProductId = weightedProductId, ProductName = "Self-test сумарна кількість", UnitName = "кг", Quantity = 0.6m, UnitPrice = 3m }
                            },
                            Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 3.6m } }
                        };
                        ExpectFailure(delegate { sales.PostSale(duplicateLineSale, 1); }, "Block не підсумував дубльовані рядки одного товару.");
                        Require(GetStock(weightedProductId) == 1m, "Заблокований дубльований чек змінив склад.");

                        // AdminOverride refuses a sale without an approver; with ApprovedByUserId
                        // set it posts and stock goes to −3.
                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.AdminOverride, ShowCartForecast = true }, 1);
                        ExpectFailure(delegate { sales.PostSale(makeSale(controlledProductId), 1); }, "AdminOverride пропустив продаж без адміністратора.");
                        sales.PostSale(makeSale(controlledProductId), 1, false, false, new NegativeStockAuthorization { ApprovedByUserId = 1 }, false);
                        Require(GetStock(controlledProductId) == -3m, "PIN-підтвердження адміністратора не провело продаж.");

                        // Under Block, an active product exception allows the sale (−4);
                        // deactivating it blocks again, and a category exception allows the
                        // sibling product (0 → −1).
                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Block, ShowCartForecast = true }, 1);
                        long productExceptionId = control.SaveException("Product", controlledProductId, "Self-test product exception", 1);
                        sales.PostSale(makeSale(controlledProductId), 1);
                        Require(GetStock(controlledProductId) == -4m, "Виняток товару не дозволив продаж у режимі Block.");
                        control.SetExceptionActive(productExceptionId, false, 1);
                        ExpectFailure(delegate { sales.PostSale(makeSale(controlledProductId), 1); }, "Вимкнений виняток товару продовжив діяти.");
                        control.SaveException("Category", categoryId, "Self-test category exception", 1);
                        sales.PostSale(makeSale(categoryProductId), 1);
                        Require(GetStock(categoryProductId) == -1m, "Виняток групи не дозволив продаж у режимі Block.");
                        // Allowed sales below zero so far are Monitor, confirmed Warn,
                        // AdminOverride, product exception and category exception, five in total.
                        Require(control.GetRecentIncidentCount(7) >= 5, "Журнал не містить усі дозволені продажі понад залишок.");
                        Require(ScalarLong("SELECT COUNT(*) FROM audit_log WHERE action='SALE_NEGATIVE_STOCK_ALLOWED';") >= 5, "Атомарний аудит дозволених мінусових продажів не створено.");

                        // Every stored incident keeps its raw Details starting with "Режим=",
                        // while DisplayDetails hides that prefix; reading DisplayDetails must not
                        // change Details.
                        foreach (NegativeStockIncident incident in control.GetRecentIncidents(30, 500))
                        {
                            string details = incident.Details;
                            Require(details.StartsWith("Режим=", StringComparison.Ordinal) && !incident.DisplayDetails.Contains("Режим=") && incident.Details == details,
                                "Журнал показав службовий режим або змінив початкові дані аудиту.");
                            // The text after "позиції: " is taken from the raw details and must
                            // end the display text unchanged.
                            string positions = details.Substring(details.IndexOf("позиції: ", StringComparison.Ordinal) + "позиції: ".Length);
                            Require(incident.DisplayDetails.EndsWith(positions, StringComparison.Ordinal),
                                "Зрозумілий опис змінив назви товарів чи числові зміни залишків.");
                        }
                        // Older records, including an unknown mode, must lose only the leading
                        // mode segment, even when product names contain "Monitor" or
                        // "Режим=Monitor".
                        foreach (string mode in new[] { "Monitor", "Warn", "Block", "AdminOverride", "FuturePolicy" })
                        {
                            string legacyDetails = "Режим=" + mode + "; позиції: Товар Monitor; Режим=Monitor (0 → -1)";
                            NegativeStockIncident legacy = new NegativeStockIncident { Details = legacyDetails };
                            Require(legacy.DisplayDetails == LocalizationService.T("Позиції: ") + "Товар Monitor; Режим=Monitor (0 → -1)" && legacy.Details == legacyDetails,
                                "Форматування старих режимів видалило частину назви товару або змінило аудит.");
                        }
                        // Edge cases: details with only a mode show a localised default phrase, no
                        // details give an empty string, and text without the prefix is shown as
                        // is.
                        NegativeStockIncident modeOnly = new NegativeStockIncident();
                        modeOnly.Details = "Режим=Monitor";
                        Require(modeOnly.DisplayDetails == LocalizationService.T("Продаж проведено понад залишок")
                            && new NegativeStockIncident().DisplayDetails == string.Empty
                            && new NegativeStockIncident { Details = "Довільний опис Monitor" }.DisplayDetails == "Довільний опис Monitor",
                            "Форматування порожнього або довільного запису працює неправильно.");
                        // The seller confirmation and the confirming user id are turned into
                        // localised phrases joined to the position list with "; ".
                        Require(new NegativeStockIncident { Details = "Режим=Warn; продавець підтвердив; позиції: Кава (0 → -1)" }.DisplayDetails
                            == LocalizationService.T("Підтверджено продавцем") + "; " + LocalizationService.T("Позиції: ") + "Кава (0 → -1)",
                            "Журнал втратив підтвердження продавця.");
                        Require(new NegativeStockIncident { Details = "Режим=AdminOverride; підтвердив користувач #1; позиції: Кава (0 → -1)" }.DisplayDetails
                            == LocalizationService.T("Підтверджено уповноваженим користувачем") + "; " + LocalizationService.T("Позиції: ") + "Кава (0 → -1)",
                            "Журнал показав службовий ID замість зрозумілого підтвердження.");
                    });

                    // Case 15 runs the cross-module business audit over the whole file after all
                    // earlier postings; only the first three issues go into the message.
                    RunCase(report, "15 · Cross-module business audit", delegate
                    {
                        BusinessLogicAuditReport audit = new BusinessLogicAuditService().CheckDatabase(databasePath, false);
                        Require(audit.IsClean, "Business audit знайшов " + audit.Issues.Count + " аномалій: "
                            + string.Join(" | ", audit.Issues.Take(3).Select(delegate(BusinessLogicAuditIssue x) { return x.ToString(); })));
                    });

                    // Case 16 checks the device protocol encoders and pricing rules as pure
                    // functions, without opening any port.
                    RunCase(report, "16 · MINI-T400 CRC wire-order regression", delegate
                    {
                        // The CRC of the ASCII bytes of "abcde" must be 54994; since 54994 = 214 ×
                        // 256 + 210, the wire bytes 210 then 214 decode to it with the low byte
                        // first.
                        ushort referenceCrc = MiniT400ProtocolClient.ComputeCrc16(Encoding.ASCII.GetBytes("abcde"), 0, 5);
                        Require(referenceCrc == 54994, "CRC routine no longer matches the vendor Appendix 6 reference routine.");
                        Require(MiniT400ProtocolClient.DecodeWireCrc(210, 214) == referenceCrc, "MINI-T400 wire CRC must be decoded low-byte first (D2 D6 for abcde).");
                        byte[] v0Packet = MiniT400ProtocolClient.BuildPacket(27, Encoding.ASCII.GetBytes("V0"));
                        // The expected packet starts with the 27 passed as first argument and
                        // contains the ASCII bytes of "V0" (86, 48); seven bytes for a two-byte
                        // payload means five bytes of framing.
                        byte[] expectedV0 = { 27, 2, 0, 86, 48, 126, 124 };
                        Require(v0Packet.SequenceEqual(expectedV0), "V0 packet does not match the byte sequence verified on MINI-T400ME 4101-9: " + BitConverter.ToString(v0Packet));
                        // With five framing bytes, a 250-byte payload gives the 255-byte packet
                        // expected here.
                        byte[] maxPayload = Enumerable.Repeat((byte)165, 250).ToArray();
                        Require(MiniT400ProtocolClient.BuildPacket(29, maxPayload).Length == 255, "MINI-T400 packet with SIZE=250 must be accepted as a valid 255-byte wire packet.");
                        // Both timeout helpers turn a 3000 ms setting into 15000 ms but keep 20000
                        // ms, behaving as a 15-second floor at these two points.
                        Require(MiniT400ProtocolClient.GetProductDatabaseReadTimeout(3000) == 15000, "Command 57 product reads must not inherit the short 3-second fiscal-command timeout.");
                        Require(MiniT400ProtocolClient.GetProductDatabaseReadTimeout(20000) == 20000, "A longer user-configured MINI-T400 timeout must be preserved for product reads.");
                        Require(MiniT400ProtocolClient.GetProductProgrammingResponseTimeout(3000) == 15000, "Command 30 product programming must not inherit the short 3-second command timeout.");
                        Require(MiniT400ProtocolClient.GetProductProgrammingResponseTimeout(20000) == 20000, "A longer user-configured MINI-T400 timeout must be preserved for product programming.");
                        // A 248-byte reply must be cut to 210 bytes, that is three whole 70-byte
                        // product records.
                        Require(MiniT400ProtocolClient.GetCompleteProductPayloadLength(248) == 210, "A full command 57 ACK2 must retain exactly three complete 70-byte product records before CAN paging.");
                        // Byte 4 of the product card holds the tax group in its low three bits and
                        // the weight flag in bit 3 (value 8).
                        Require(new MiniT400Settings().TaxGroup == 0, "New MINI-T400 settings must default to protocol tax group 0 (group A / goods.xls Tax=1).");
                        // New cards built with tax number 1 land in group 0 and with 5 in group 4,
                        // so the user-facing number maps to the protocol group minus one at these
                        // points.
                        Require((MiniT400ProtocolClient.BuildNewProductWriteData(16795u, "Лимонад", 41m, 0ul, false, 1, 0, true)[4] & 7) == 0,
                            "A new MINI-T400 card must always be encoded as non-excisable group A, never protocol group 1 / XML TX=2.");
                        byte[] weightedCard = MiniT400ProtocolClient.BuildNewProductWriteData(12484u, "Комбікорм ваговий", 36m, 0ul, true, 1, 0, true);
                        Require((weightedCard[4] & 7) == 0 && (weightedCard[4] & 8) != 0, "A new weighted MINI-T400 card must keep the weight flag while remaining in group A.");
                        Require((MiniT400ProtocolClient.BuildNewProductWriteData(15372u, "Пиво", 58m, 0ul, false, 5, 0, true)[4] & 7) == 4,
                            "User-facing MINI-T400 tax number 5 must map to protocol group 4.");
                        // The existing card has a price of 25000 kopecks, zero barcode and zero
                        // quantity; updating the price to 260 must write 26000 at offset 6.
                        MiniT400Product existing = new MiniT400Product { Code = 12022u, AdditionalFlags = 0, Department = 0, PriceKopecks = 25000u, Barcode = 0ul, Name = "Цемент 25кг", Quantity1000 = 0u };
                        byte[] priceUpdate = MiniT400ProtocolClient.BuildExistingProductUpdateData(existing, 260m, false, null);
                        // The update payload is 70 bytes: barcode as an eight-byte value at offset
                        // 10 and quantity as a four-byte value at offset 66 must stay zero, and
                        // bytes 4 and 5 must equal the card's flags and department.
                        Require(priceUpdate.Length == 70, "Command 30 product payload must remain exactly 70 bytes.");
                        Require(BitConverter.ToUInt32(priceUpdate, 6) == 26000u, "Command 30 did not encode the updated OutPOSt price in kopecks.");
                        Require(BitConverter.ToUInt64(priceUpdate, 10) == 0ul && BitConverter.ToUInt32(priceUpdate, 66) == 0u,
                            "Existing MINI-T400 zero barcode/quantity must be preserved. Replacing them caused NAC1 code 14 on physical 4101-9.");
                        Require(priceUpdate[4] == existing.AdditionalFlags && priceUpdate[5] == existing.Department, "A price-only MINI-T400 update modified fiscal flags or department.");
                        MiniT400Product readBack = new MiniT400Product { Code = 12022u, AdditionalFlags = 0, Department = 0, PriceKopecks = 26000u, Barcode = 0ul, Name = "Цемент 25кг", Quantity1000 = 0u };
                        // Read-back matching must accept the exact card written and reject one
                        // whose price is 1 kopeck lower.
                        Require(MiniT400ProtocolClient.ProductMatchesWriteData(readBack, priceUpdate), "Command 30 timeout recovery must recognize an exact read-back match.");
                        readBack.PriceKopecks = 25999u;
                        Require(!MiniT400ProtocolClient.ProductMatchesWriteData(readBack, priceUpdate), "Command 30 timeout recovery must reject a read-back with a different price.");
                        // A weighted update may only OR bit 3 into the flags; a tax update may
                        // only replace the low three bits, here with 4.
                        byte[] weightedUpdate = MiniT400ProtocolClient.BuildExistingProductUpdateData(existing, 260m, true, null);
                        Require(weightedUpdate[4] == (existing.AdditionalFlags | 8) && BitConverter.ToUInt64(weightedUpdate, 10) == 0ul && BitConverter.ToUInt32(weightedUpdate, 66) == 0u,
                            "Weighted MINI-T400 update must change only ADD.bit3 while preserving zero card fields.");
                        byte[] taxUpdate = MiniT400ProtocolClient.BuildExistingProductUpdateData(existing, 260m, false, 5);
                        Require((taxUpdate[4] & 7) == 4 && (taxUpdate[4] & ~7) == (existing.AdditionalFlags & ~7),
                            "Updating tax number 5 must encode protocol group 4 without changing unrelated flags.");
                        // Cancel acknowledgements are accepted for the first argument 6 with
                        // result byte 0 or 79 and rejected for 29 or for result byte 1.
                        Require(MiniT400ProtocolClient.IsCancelAcknowledgement(6, new byte[] { 24, 0 }), "Protocol CAN success marker 00 must be accepted.");
                        Require(MiniT400ProtocolClient.IsCancelAcknowledgement(6, new byte[] { 24, 79 }), "Physical MINI-T400ME 4101-9 CAN success marker 4F must be accepted.");
                        Require(!MiniT400ProtocolClient.IsCancelAcknowledgement(29, new byte[] { 24, 79 }) && !MiniT400ProtocolClient.IsCancelAcknowledgement(6, new byte[] { 24, 1 }),
                            "Unexpected CAN packets and result markers must remain rejected.");
                        // A fixed-price sale item is 9 bytes with type byte 0, so the price is
                        // left out.
                        byte[] fixedPriceItem = MiniT400ProtocolClient.BuildSaleItemData(123u, 1m, false);
                        Require(fixedPriceItem.Length == 9 && fixedPriceItem[0] == 0, "O1 for a fixed-price registered product must omit PRICE (TYPE.bit2=0). NAC1 code 47 regression.");
                        // 0.375 kg is sent as 375 grams: bytes 1 and 2 hold 119 and 1, and 1 × 256
                        // + 119 = 375.
                        byte[] weightedItem = MiniT400ProtocolClient.BuildSaleItemData(124u, 0.375m, true);
                        Require(weightedItem.Length == 9 && weightedItem[1] == 119 && weightedItem[2] == 1, "Weighted O1 quantity must encode kilograms as grams (0.375 kg = 375).");
                        // 2.092 × 36 = 75.312, which must become 75.31 exactly, and the device
                        // line adjustment for that exact total must be 0.
                        Require(PricingRules.ToSaleLineTotal(75.312m) == 75.31m, "A weighted sale must preserve the exact kopeck total (2.092 x 36.00 = 75.31), not round it up to 75.40.");
                        Require(MiniT400Service.CalculateLineAdjustment(2.092m, 36m, 75.31m) == 0m, "An exact weighted sale generated a synthetic MINI-T400 O3 markup/discount adjustment.");
                        // 5.69 becomes 5.6, so saving a catalog price drops to the tenth below
                        // instead of rounding to the nearest tenth.
                        Require(PricingRules.ToRetailTenth(5.69m) == 5.6m, "Removing sale rounding must not change catalog price normalization when a product price is saved.");
                        // NearestHalf picks the closer 0.50 step: 2.31 → 2.50, 13.45 → 13.50,
                        // 14.66 → 14.50; NearestCent keeps 45.30, and the sale line total is
                        // unchanged.
                        Require(PricingRules.RoundRetailPrice(2.31m, RetailPriceRoundingMode.NearestHalf) == 2.50m
                            && PricingRules.RoundRetailPrice(13.45m, RetailPriceRoundingMode.NearestHalf) == 13.50m
                            && PricingRules.RoundRetailPrice(14.66m, RetailPriceRoundingMode.NearestHalf) == 14.50m,
                            "The shared 0.50 UAH retail-price step does not match the documented examples.");
                        Require(PricingRules.RoundRetailPrice(45.30m, RetailPriceRoundingMode.NearestCent) == 45.30m && PricingRules.ToSaleLineTotal(45.30m) == 45.30m,
                            "Retail-price configuration must not change exact sale totals.");
                        // A one-letter typo must score at least 80 against the right name and
                        // below 55 against a name that only shares the short word "на".
                        long typoScore = SearchTextMatcher.FuzzyScore("Напильник круглий", "напмльник");
                        long unrelatedScore = SearchTextMatcher.FuzzyScore("Іграшка автомат на пульках", "напмльник");
                        Require(typoScore >= 80 && unrelatedScore < 55 && typoScore > unrelatedScore,
                            "Fuzzy product search did not rank a one-letter typo above unrelated names containing the short word «на».");
                        ProductRepository productRepository = new ProductRepository();
                        long fuzzyProductId = productRepository.Save(new Product
                        {
                            InternalCode = "90991",
                            Name = "Напильник круглий",
                            UnitName = "шт",
                            PurchasePrice = 10m,
                            RetailPrice = 15m,
                            MinimumPrice = 0m,
                            MinimumStock = 0m,
                            IsActive = true
                        }, 1, "SelfTest fuzzy search");
                        long unrelatedFuzzyProductId = productRepository.Save(new Product
                        {
                            InternalCode = "90992",
                            Name = "Іграшка автомат на пульках",
                            UnitName = "шт",
                            PurchasePrice = 10m,
                            RetailPrice = 15m,
                            MinimumPrice = 0m,
                            MinimumStock = 0m,
                            IsActive = true
                        }, 1, "SelfTest fuzzy search");
                        // The repository search must put the typo match first and leave the
                        // unrelated product out of the 20 results.
                        List<Product> found = productRepository.SearchAdvanced(new ProductSearchCriteria { Name = "напмльник" }, 20, true);
                        Require(found.Count > 0 && found[0].Id == fuzzyProductId
                            && found.All(delegate(Product x) { return x.Id != unrelatedFuzzyProductId; }),
                            "ProductRepository did not return the closest product first for a one-letter name typo.");
                        Product weightedProduct = new Product();
                        weightedProduct.UnitName = "кг";
                        weightedProduct.IsWeighted = true;
                        // Only weighted goods must ask for a quantity right after being picked; a
                        // piece item must not.
                        Require(SalesView.RequiresManualQuantity(weightedProduct) && !SalesView.RequiresManualQuantity(new Product { UnitName = "шт", IsWeighted = false }),
                            "Sales must request quantity immediately for weighted goods only.");
                        // A fractional quantity for a non-weighted item must be refused by the
                        // encoder itself.
                        ExpectFailure(delegate
                        {
                            MiniT400ProtocolClient.BuildSaleItemData(125u, 0.5m, false);
                        }, "Fractional quantity was accepted for a non-weighted MINI-T400 product.");
                    });

                    // Case 17 checks the Windows device and driver classification on hand-built
                    // data; no real device enumeration takes place.
                    RunCase(report, "17 · MINI-T400 Windows driver discovery policy", delegate
                    {
                        // Two vendor and product id pairs are accepted, and a different serial
                        // adapter id is rejected.
                        Require(MiniT400WindowsDeviceService.IsSupportedHardwareId("USB\\VID_FFFF&PID_0033\\UniSystem"), "MINI-T400ME 4101-9 USB hardware ID is not recognized.");
                        Require(MiniT400WindowsDeviceService.IsSupportedHardwareId("USB\\VID_FFFF&PID_0005\\Legacy"), "Legacy MINI-TXX USB hardware ID is not recognized.");
                        Require(!MiniT400WindowsDeviceService.IsSupportedHardwareId("USB\\VID_1A86&PID_7523\\Other"), "Unrelated USB serial adapters must not be classified as MINI-T400ME.");
                        Require(MiniT400WindowsDeviceService.ExtractComPort("USB Serial Device (COM6)") == "COM6", "COM port parser did not extract COM6 from the Windows friendly name.");
                        // A driver is trusted only when the usbser service and the usbser.inf file
                        // appear together.
                        Require(MiniT400WindowsDeviceService.IsTrustedInboxDriver("usbser", "usbser.inf"), "Signed Microsoft usbser.inf must be accepted.");
                        Require(!MiniT400WindowsDeviceService.IsTrustedInboxDriver("usbser", "unsusb.inf"), "Unsigned legacy INF must never be accepted by the connection wizard.");
                        Require(!MiniT400WindowsDeviceService.IsTrustedInboxDriver("foo", "usbser.inf"), "usbser.inf without the usbser service must not be trusted.");
                        // The inbox usbser identity must be Ready even with a localised provider
                        // name and a reported unsigned flag, so DriverState does not rely on those
                        // two fields.
                        Require(new MiniT400WindowsDeviceInfo
                            {
                                DeviceId = "USB\\VID_FFFF&PID_0033\\UNISYSTEM",
                                Present = true,
                                ConfigManagerErrorCode = 0u,
                                ComPort = "COM4",
                                ServiceName = "usbser",
                                DriverInfName = "usbser.inf",
                                DriverProvider = "Корпорация Майкрософт",
                                DriverMetadataAvailable = true,
                                IsDriverSigned = false
                            }.DriverState == MiniT400DriverState.ReadyMicrosoftInboxUsbser,
                            "Localized Microsoft ProviderName or a fragile WMI IsSigned=false must not reject the exact inbox usbser identity.");
                        // Each of the following objects changes one field from the ready case and
                        // must land in its own blocking state: unsigned third-party INF, no COM
                        // port, non-zero PnP code, unknown driver.
                        Require(new MiniT400WindowsDeviceInfo
                            {
                                Present = true,
                                ConfigManagerErrorCode = 0u,
                                ComPort = "COM4",
                                ServiceName = "usbser",
                                DriverInfName = "unsusb.inf",
                                DriverMetadataAvailable = true,
                                IsDriverSigned = false
                            }.DriverState == MiniT400DriverState.UnsignedThirdPartyDriver,
                            "Unsigned UNISYSTEM INF must remain blocked.");
                        Require(new MiniT400WindowsDeviceInfo
                            {
                                Present = true,
                                ConfigManagerErrorCode = 0u,
                                ServiceName = "usbser",
                                DriverInfName = "usbser.inf",
                                DriverMetadataAvailable = true,
                                IsDriverSigned = true
                            }.DriverState == MiniT400DriverState.NoComPort,
                            "Healthy usbser without a COM port must remain blocked.");
                        Require(new MiniT400WindowsDeviceInfo
                            {
                                Present = true,
                                ConfigManagerErrorCode = 10u,
                                ComPort = "COM4",
                                ServiceName = "usbser",
                                DriverInfName = "usbser.inf",
                                DriverMetadataAvailable = true,
                                IsDriverSigned = true
                            }.DriverState == MiniT400DriverState.PnpError,
                            "A non-zero Windows PnP problem code must remain blocked.");
                        Require(new MiniT400WindowsDeviceInfo
                            {
                                Present = true,
                                ConfigManagerErrorCode = 0u,
                                ComPort = "COM4",
                                ServiceName = "foo",
                                DriverInfName = "foo.inf",
                                DriverMetadataAvailable = true,
                                IsDriverSigned = true
                            }.DriverState == MiniT400DriverState.UnsupportedDriver,
                            "An unknown signed serial driver must remain blocked.");
                    });

                    // Case 18 checks which products a posted purchase session would send to the
                    // device.
                    RunCase(report, "18 · MINI-T400 posted purchase-session scope", delegate
                    {
                        // Duplicate product 41 must appear once, keeping the first-seen order, so
                        // the result is exactly 41 then 57.
                        Require(MiniT400Service.GetPostedSessionProductIds(new PurchaseSession
                            {
                                Status = "Posted",
                                Items = new List<PurchaseItem>
                                {
                                    new PurchaseItem { ProductId = 41 },
                                    new PurchaseItem { ProductId = 41 },
                                    new PurchaseItem { ProductId = 57 }
                                }
                            }).SequenceEqual(new long[] { 41, 57 }),
                            "Posted-session MINI sync must send each session product exactly once.");
                        // A draft session and a posted session without items must both be refused
                        // before any device operation starts.
                        ExpectFailure(delegate
                        {
                            MiniT400Service.GetPostedSessionProductIds(new PurchaseSession
                            {
                                Status = "Draft",
                                Items = new List<PurchaseItem> { new PurchaseItem { ProductId = 41 } }
                            });
                        }, "Draft purchase session was allowed to write products to MINI-T400ME.");
                        ExpectFailure(delegate
                        {
                            MiniT400Service.GetPostedSessionProductIds(new PurchaseSession { Status = "Posted" });
                        }, "Empty posted purchase session was allowed to start a MINI-T400ME operation.");
                    });

                    // Case 19 dismisses a sale and a return from the device queue and checks that
                    // accounting, stock and history stay untouched.
                    RunCase(report, "19 · Історія товарів і безпечне виключення з черги MINI-T400", delegate
                    {
                        uint confirmedReceipt;
                        // Receipt numbers 2803, 2804 and 2804 with the flag off must resolve to
                        // 2804; a missing second value, a mismatch (2805) or the flag set must not
                        // resolve.
                        Require(MiniT400Service.TryResolveConfirmedReceipt(2803, 2804, 2804u, false, out confirmedReceipt) && confirmedReceipt == 2804u,
                            "MINI-T400 consecutive receipt recovery evidence was not accepted.");
                        Require(!MiniT400Service.TryResolveConfirmedReceipt(2803, null, 2805u, false, out confirmedReceipt)
                            && !MiniT400Service.TryResolveConfirmedReceipt(2803, 2804, 2804u, true, out confirmedReceipt),
                            "MINI-T400 unsafe recovery evidence was accepted.");
                        SaleRepository sales = new SaleRepository();
                        // Sale total, payments and stock are captured first so the dismissal can
                        // be shown to change none of them.
                        decimal saleTotalBefore = Convert.ToDecimal(ScalarText("SELECT total_amount FROM sales WHERE id=" + cashSaleId + ";"), CultureInfo.InvariantCulture);
                        decimal paymentsBefore = Convert.ToDecimal(ScalarText("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments WHERE sale_id=" + cashSaleId + ";"), CultureInfo.InvariantCulture);
                        decimal stockBefore = GetStock(productId);
                        MiniT400Repository miniRepository = new MiniT400Repository();
                        // The sale is put into the queue, marked NeedsReview with receipt 777,
                        // then dismissed by user 1; the record must end up Dismissed with exactly
                        // one audit entry.
                        miniRepository.EnsureSalePending(cashSaleId);
                        miniRepository.MarkNeedsReview(cashSaleId, "Self-test ambiguous hardware result", 777u);
                        miniRepository.DismissSaleNeedsReview(cashSaleId, 1, "Self-test administrator decision");
                        MiniT400ReceiptRecord saleRecord = miniRepository.GetForSale(cashSaleId);
                        Require(saleRecord != null && saleRecord.Status == "Dismissed", "NeedsReview sale was not moved to the non-runnable Dismissed state.");
                        Require(Convert.ToDecimal(ScalarText("SELECT total_amount FROM sales WHERE id=" + cashSaleId + ";"), CultureInfo.InvariantCulture) == saleTotalBefore
                            && Convert.ToDecimal(ScalarText("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments WHERE sale_id=" + cashSaleId + ";"), CultureInfo.InvariantCulture) == paymentsBefore
                            && GetStock(productId) == stockBefore,
                            "Dismissing the MINI-T400 queue item changed sale, payment or stock accounting.");
                        Require(ScalarLong("SELECT COUNT(*) FROM audit_log WHERE action='MINI_T400_SALE_QUEUE_DISMISSED' AND entity_id=" + cashSaleId + ";") == 1,
                            "Queue dismissal did not create an audit record.");

                        // The return from case 06 is the first by id for this sale; a missing row
                        // would give 0 from ScalarLong.
                        long returnId = ScalarLong("SELECT id FROM sale_returns WHERE sale_id=" + cashSaleId + " ORDER BY id LIMIT 1;");
                        string returnStatusBefore = ScalarText("SELECT status FROM sale_returns WHERE id=" + returnId);
                        string cashMovementsBefore = ScalarText("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements;");
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
                        {
                            // Enqueueing takes the caller's connection and transaction, so the
                            // queue row exists only after Commit.
                            MiniT400Repository.EnqueueReturn(connection, transaction, returnId, cashSaleId, DateTime.UtcNow.ToString("o"));
                            transaction.Commit();
                        }
                        // The return is started and marked NeedsReview with the same receipt
                        // number 3181 and an error text containing "код 16", then dismissed
                        // through the service.
                        miniRepository.BeginReturn(returnId, 3181u);
                        miniRepository.MarkReturnNeedsReview(returnId, "NAC1: O2, код 16", 3181u);
                        new MiniT400Service().DismissReturnNeedsReview(returnId, 1, "Self-test manual reconciliation");
                        MiniT400ReturnReceiptRecord returnRecord = miniRepository.GetForReturn(returnId);
                        // Dismissal must keep the receipt numbers before and after and the error
                        // text as evidence.
                        Require(returnRecord.Status == "Dismissed"
                            && returnRecord.ReceiptBefore == 3181
                            && returnRecord.ReceiptAfter == 3181
                            && ScalarText("SELECT last_error FROM mini_t400_return_receipts WHERE return_id=" + returnId).Contains("код 16"),
                            "Return dismissal lost hardware evidence.");
                        // Stock, return status and the sum of all cash movements must equal their
                        // earlier values.
                        Require(GetStock(productId) == stockBefore
                            && ScalarText("SELECT status FROM sale_returns WHERE id=" + returnId) == returnStatusBefore
                            && ScalarText("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements;") == cashMovementsBefore,
                            "Return queue dismissal changed local return, stock or cash.");
                        Require(ScalarLong("SELECT COUNT(*) FROM audit_log WHERE action='MINI_T400_RETURN_QUEUE_DISMISSED' AND entity_id=" + returnId) == 1,
                            "Return dismissal audit missing.");
                        // A second dismissal of the same return must be refused, and fiscalising a
                        // dismissed return must come back Blocked without running.
                        ExpectFailure(delegate
                        {
                            miniRepository.DismissReturnNeedsReview(returnId, 1, "Duplicate");
                        }, "Duplicate return dismissal accepted.");
                        Require(new MiniT400Service().FiscalizeReturn(returnId).Blocked, "Dismissed return attempted hardware execution.");

                        // The product sales history searches two days back to tomorrow by name and
                        // keeps the row for the case 05 sale.
                        SaleProductHistoryRow historyRow = sales.GetSoldProductsByPeriod(DateTime.Today.AddDays(-2), DateTime.Today.AddDays(1), "Self-test товар", 100)
                            .FirstOrDefault(delegate(SaleProductHistoryRow x) { return x.SaleId == cashSaleId; });
                        Require(historyRow != null && historyRow.ProductId == productId, "Product-based sales history did not return the sold product.");
                        // Sold 2, returned 1, so net quantity 2 − 1 = 1.
                        Require(Math.Abs(historyRow.ReturnedQuantity - 1m) < 0.0001m && Math.Abs(historyRow.NetQuantity - 1m) < 0.0001m,
                            "Product-based sales history did not aggregate the partial return correctly.");
                    });

                    // This suite returns a list of failure texts instead of throwing, so an empty
                    // list means success and the texts are joined into the case message.
                    RunCase(report, "02A · Native PRRO v0.2 dormant execution invariants", delegate
                    {
                        List<string> failures = PrroV02SelfTest.Run();
                        Require(failures.Count == 0, string.Join("; ", failures));
                    });
                    // The following suites signal failure by throwing from their static Run
                    // methods, and RunCase records each one separately.
                    RunCase(report, "02B · Native PRRO v0.3 DPS TEST-only endpoint lock", delegate { Prro.PrroV03SelfTest.Run(); });
                    RunCase(report, "02C · Native PRRO v0.4 DPS TEST client boundary", delegate { Prro.PrroV04SelfTest.Run(); });
                    RunCase(report, "02D · Native PRRO v0.5 multi-profile routing", delegate { Prro.PrroV05SelfTest.Run(); });
                    RunCase(report, "02E · Native PRRO v0.6 inline routing", delegate { Prro.PrroV06SelfTest.Run(); });
                    RunCase(report, "02F · Native PRRO v0.7 acquiring routing", delegate { Prro.PrroV07SelfTest.Run(); });
                    RunCase(report, "02G · Native PRRO v0.8 payment/fiscal saga", delegate { Prro.PrroV08SelfTest.Run(); });
                    RunCase(report, "02H · Native PRRO v0.9 cashier workflow", delegate { Prro.PrroV09SelfTest.Run(); });
                    RunCase(report, "02I · Native PRRO v0.10 cashier status", delegate { Prro.PrroV010SelfTest.Run(); });
                    RunCase(report, "02J · Native PRRO v0.11 recovery policy", delegate { Prro.PrroV011SelfTest.Run(); });
                    RunCase(report, "02K · Native PRRO v0.12 fiscal catalog", delegate { Prro.PrroV012SelfTest.Run(); });
                    RunCase(report, "02L · Native PRRO v0.13 fiscal payload", delegate { Prro.PrroV013SelfTest.Run(); });
                    RunCase(report, "02M · Native PRRO v0.14 fiscal metadata inheritance", delegate { Prro.PrroV014SelfTest.Run(); });
                    RunCase(report, "02N · Native PRRO v0.15 cashier fail-closed preflight", delegate { Prro.PrroV015SelfTest.Run(); });
                    RunCase(report, "02O · Native PRRO v0.16 cashier keyboard/policy", delegate { Prro.PrroV016SelfTest.Run(); });
                    RunCase(report, "02P · Native PRRO v0.17 local fiscal preparation", delegate { Prro.PrroV017SelfTest.Run(); });
                    RunCase(report, "02Q · Native PRRO v0.18 deterministic payload", delegate { Prro.PrroV018SelfTest.Run(); });
                    RunCase(report, "02R · Native PRRO v0.19 fiscal execution guard", delegate { Prro.PrroV019SelfTest.Run(); });
                    RunCase(report, "02S · Native PRRO v0.20 recovery invariants", delegate { Prro.PrroV020SelfTest.Run(); });
                    RunCase(report, "02T · Native PRRO v0.21 TEST query crypto", delegate { Prro.PrroV021SelfTest.Run(); });
                    RunCase(report, "02U · Native PRRO v0.22 query transport", delegate { Prro.PrroV022SelfTest.Run(); });
                    RunCase(report, "02V · Native PRRO v0.23 query orchestration", delegate { Prro.PrroV023SelfTest.Run(); });
                    RunCase(report, "02W · Native PRRO v0.24 offline safety", delegate { Prro.PrroV024SelfTest.Run(); });
                    RunCase(report, "02X · Native PRRO v0.25 KEP boundary", delegate { Prro.PrroV025SelfTest.Run(); });
                    RunCase(report, "02Y · Native PRRO v0.26 KEP diagnostics", delegate { Prro.PrroV026SelfTest.Run(); });
                    RunCase(report, "02Z · Native PRRO v0.27 KEP state", delegate { Prro.PrroV027SelfTest.Run(); });
                    RunCase(report, "02AA · Native PRRO v0.28 KEP provider", delegate { Prro.PrroV028SelfTest.Run(); });
                    RunCase(report, "02AB · Native PRRO v0.29 IIT adapter", delegate { Prro.PrroV029SelfTest.Run(); });
                    RunCase(report, "02AC · Native PRRO v0.30 IIT local diagnostics", delegate { Prro.PrroV030SelfTest.Run(); });
                    RunCase(report, "02AD · Native PRRO v0.31 IIT EUSign x86 profile-bound KEP backend", delegate { Prro.PrroV031SelfTest.Run(); });
                    RunCase(report, "02AE · Native PRRO v0.32 IIT ABI / KEP identity diagnostics gate", delegate { Prro.PrroV032SelfTest.Run(); });
                    RunCase(report, "02AF · Native PRRO v0.33 local KEP diagnostics UI policy", delegate { Prro.PrroV033SelfTest.Run(); });
                    RunCase(report, "02AG · Native PRRO v0.34 real DPS TEST read-only execution gate", delegate { Prro.PrroV034SelfTest.Run(); });
                    RunCase(report, "02AH · Native PRRO v0.35 SZZD lastChk XML evidence inspector", delegate { Prro.PrroV035SelfTest.Run(); });
                    RunCase(report, "02AI · Native PRRO v0.36 deterministic Fiscal XML Core", delegate { Prro.PrroV036SelfTest.Run(); });
                    RunCase(report, "02AJ · Native PRRO v0.37 local XML / pinned XSD validation gate", delegate { Prro.PrroV037SelfTest.Run(); });
                    RunCase(report, "02AK · Native PRRO v0.38 shift lifecycle / open-shift candidate", delegate { Prro.PrroV038SelfTest.Run(); });
                    RunCase(report, "02AL · Native PRRO v0.39 Sale / Return Fiscal XML Builder", delegate { Prro.PrroV039SelfTest.Run(); });
                    RunCase(report, "02AM · Native PRRO v0.40 KEP Signing Dry Run", delegate { Prro.PrroV040SelfTest.Run(); });
                    RunCase(report, "02AN · Native PRRO v0.41 durable submission / crash-recovery state machine", delegate { Prro.PrroV041SelfTest.Run(); });
                    RunCase(report, "02AO · Native PRRO v0.42 hard-disabled TEST sendChkV2 transport boundary", delegate { Prro.PrroV042SelfTest.Run(); });
                    RunCase(report, "02AP · Native PRRO v0.43 TEST-send execution / orchestration gate", delegate { Prro.PrroV043SelfTest.Run(); });
                    RunCase(report, "02AQ · Native PRRO v0.44 product fiscal metadata store / resolver", delegate { Prro.PrroV044SelfTest.Run(); });
                    RunCase(report, "02AR · Native PRRO v0.45 local-number / previous-XML chain allocator", delegate { Prro.PrroV045SelfTest.Run(); });
                    RunCase(report, "02AS · Native PRRO v0.46 local document preparation pipeline", delegate { Prro.PrroV046SelfTest.Run(); });
                    RunCase(report, "02AT · Native PRRO v0.47 immutable CHECKHEAD profile snapshot", delegate { Prro.PrroV047SelfTest.Run(); });
                    RunCase(report, "02AU · Native PRRO v0.48 audited tax catalog / CHECKTAX boundary", delegate { Prro.PrroV048SelfTest.Run(); });
                    RunCase(report, "02AV · Native PRRO v0.49 automatic CHECKTAX preparation integration", delegate { Prro.PrroV049SelfTest.Run(); });
                    RunCase(report, "02AW · Native PRRO v0.50 audited payment mapping boundary", delegate { Prro.PrroV050SelfTest.Run(); });
                    RunCase(report, "02AX · Native PRRO v0.51 trusted official XSD bundle boundary", delegate { Prro.PrroV051SelfTest.Run(); });
                    RunCase(report, "02AY · Native PRRO v0.52 durable Prepared-to-Signed orchestrator", delegate { Prro.PrroV052SelfTest.Run(); });
                    RunCase(report, "02AZ · Native PRRO v0.53 outcome-to-chain/shift projector", delegate { Prro.PrroV053SelfTest.Run(); });
                    RunCase(report, "02BA · Native PRRO v0.54 durable XSD/KEP signing evidence", delegate { Prro.PrroV054SelfTest.Run(); });
                    RunCase(report, "02BB · Native PRRO v0.55 composite pre-send proof gate", delegate { Prro.PrroV055SelfTest.Run(); });
                    RunCase(report, "02BC · Native PRRO v0.56 unified startup recovery coordinator", delegate { Prro.PrroV056SelfTest.Run(); });
                    RunCase(report, "02BD · Native PRRO v0.57 crash-audited startup recovery journal", delegate { Prro.PrroV057SelfTest.Run(); });
                    RunCase(report, "02BE · Native PRRO v0.58 immutable fiscal-job UID/time identity", delegate { Prro.PrroV058SelfTest.Run(); });
                    RunCase(report, "02BF · Native PRRO v0.59 unified local preparation bootstrap", delegate { Prro.PrroV059SelfTest.Run(); });
                    RunCase(report, "02BG · Native PRRO v0.60 local fiscal workflow facade", delegate { Prro.PrroV060SelfTest.Run(); });
                    RunCase(report, "02BH · Native PRRO v0.61 redacted diagnostic snapshot", delegate { Prro.PrroV061SelfTest.Run(); });
                    RunCase(report, "02BI · Native PRRO v0.62 safe composition root / IIT signer bridge", delegate { Prro.PrroV062SelfTest.Run(); });
                    RunCase(report, "02BJ · Native PRRO v0.63 Windows/Codex acceptance matrix", delegate { Prro.PrroV063SelfTest.Run(); });
                    RunCase(report, "02BK · Native PRRO v0.64 physical validation evidence registry", delegate { Prro.PrroV064SelfTest.Run(); });
                    RunCase(report, "02BL · Native PRRO v0.65 future TEST enablement eligibility gate", delegate { Prro.PrroV065SelfTest.Run(); });
                    RunCase(report, "02BN · Native PRRO v0.66 legacy XML RPC source gate and conclusive shift status", delegate { Prro.PrroV066SelfTest.Run(); });

                    // Native PRRO must stay off in default module settings and be enabled only by
                    // licence module claims.
                    RunCase(report, "02BM · Native PRRO optional license isolation", delegate
                    {
                        Require(!new ModuleSettings().NativePrro, "Native ПРРО повинен бути вимкнений у чистих налаштуваннях.");
                        // "all", a comma-separated list containing native-prro, and the older
                        // preview claim are allowed; null and unrelated module names are denied.
                        Require(NativePrroLicensePolicy.AllowsModules("all"), "Ліцензія all повинна дозволяти Native ПРРО.");
                        Require(NativePrroLicensePolicy.AllowsModules("advanced-analytics, native-prro"), "Явний модуль native-prro не розпізнано.");
                        Require(NativePrroLicensePolicy.AllowsModules("native-prro-preview"), "Сумісний legacy claim не розпізнано.");
                        Require(!NativePrroLicensePolicy.AllowsModules(null), "Порожній modules claim не повинен дозволяти Native ПРРО.");
                        Require(!NativePrroLicensePolicy.AllowsModules("director-network"), "Сторонній модуль не повинен дозволяти Native ПРРО.");
                    });

                    // Case 20 checks the cart grid selection settings and the length limit of the
                    // cash-received field.
                    RunCase(report, "20 · SalesCartDataGridSelectionContractSelfTest", delegate
                    {
                        // Only FullRow with Single selection is accepted; Cell selection or
                        // Extended multi-row selection are both rejected.
                        Require(SalesView.IsCartGridSelectionContractCompatible(System.Windows.Controls.DataGridSelectionUnit.FullRow, System.Windows.Controls.DataGridSelectionMode.Single),
                            "CartGrid FullRow + Single must remain the supported row-selection contract.");
                        Require(!SalesView.IsCartGridSelectionContractCompatible(System.Windows.Controls.DataGridSelectionUnit.Cell, System.Windows.Controls.DataGridSelectionMode.Single),
                            "CartGrid incorrectly accepted Cell selection together with row-oriented SelectedItem APIs.");
                        Require(!SalesView.IsCartGridSelectionContractCompatible(System.Windows.Controls.DataGridSelectionUnit.FullRow, System.Windows.Controls.DataGridSelectionMode.Extended),
                            "CartGrid incorrectly accepted multi-row selection for the single-receipt-position workflow.");
                        // Seven characters are allowed after trimming, so "9999,99" passes with
                        // and without spaces, while the eight-character "10000,00" and a
                        // thirteen-digit barcode are rejected.
                        Require(SalesView.IsCashReceivedInputLengthAllowed("9999,99") && SalesView.IsCashReceivedInputLengthAllowed(" 9999,99 "),
                            "Поле «Отримано» відхилило допустиме значення з 7 символів.");
                        Require(!SalesView.IsCashReceivedInputLengthAllowed("10000,00") && !SalesView.IsCashReceivedInputLengthAllowed("4820001234567"),
                            "Поле «Отримано» пропустило аномальну суму або штрихкод понад 7 символів.");
                    });

                    // Each AssertContract method throws on a broken contract, which RunCase
                    // records as this case's failure.
                    RunCase(report, "20A · Accounting Internet pairing identity contract", delegate
                    {
                        AccountingInternetPairingClient.AssertContract();
                        AccountingPairingArtifactService.AssertContract();
                    });

                    RunCase(report, "20B · Accounting Internet encrypted relay envelope", delegate
                    {
                        AccountingInternetRelayCrypto.AssertContract();
                        AccountingInternetRelayPublisher.AssertContract();
                    });

                    RunCase(report, "20C · Accounting LAN/VPN HTTPS certificate policy", delegate
                    {
                        AccountingLanVpnTlsPolicy.AssertContract();
                    });

                    // Case 21 builds a version 2 cloud snapshot from the data posted in this run
                    // and checks its internal totals and size limits.
                    RunCase(report, "21 · Cloud snapshot v2 без персональних даних", delegate
                    {
                        NetworkIdentitySnapshot identity = new NetworkIdentitySnapshot
                        {
                            CompanyName = "Self-test company",
                            CompanyGlobalId = "selftest-company",
                            StoreName = "Self-test store",
                            StoreGlobalId = "selftest-store",
                            DeviceId = "selftest-device",
                            DeviceName = "Self-test device"
                        };
                        CloudSnapshot snapshot = new CloudSnapshotRepository().Build(identity, true);
                        Require(snapshot != null && snapshot.SchemaVersion == 2, "Cloud snapshot не сформовано у форматі v2.");
                        // Hourly buckets must number 24 and add up to the daily receipt count and,
                        // within 0.01, the daily sales total.
                        Require(snapshot.Details != null && snapshot.Details.Hourly.Count == 24, "Погодинний зріз повинен містити рівно 24 години.");
                        Require(snapshot.Details.Hourly.Sum(delegate(CloudHourlyMetric x) { return x.ReceiptCount; }) == snapshot.Daily.ReceiptCount,
                            "Кількість чеків у погодинному зрізі не збігається з денним підсумком.");
                        Require(Math.Abs(snapshot.Details.Hourly.Sum(delegate(CloudHourlyMetric x) { return x.SalesTotal; }) - snapshot.Daily.SalesTotal) < 0.01m,
                            "Сума продажів у погодинному зрізі не збігається з денним підсумком.");
                        // Detail lists are capped at 20 items each, and alerts at 100.
                        Require(snapshot.Details.TopProducts.Count <= 20 && snapshot.Details.Categories.Count <= 20
                             && snapshot.Details.DeadStock.Count <= 20 && snapshot.Details.Alerts.Count <= 100,
                            "Cloud snapshot перевищує мережеві ліміти деталізації.");
                    });

                    // Case 21A checks historical snapshots, day boundaries, hash stability and
                    // per-day sync state.
                    RunCase(report, "21A · Cloud history date/hash/outbox isolation", delegate
                    {
                        NetworkIdentitySnapshot identity = new NetworkIdentitySnapshot
                        {
                            CompanyName = "Self-test company",
                            CompanyGlobalId = "selftest-company",
                            StoreName = "Self-test store",
                            StoreGlobalId = "selftest-store",
                            DeviceId = "selftest-device",
                            DeviceName = "Self-test device"
                        };
                        DateTime historicalDate = new DateTime(2026, 9, 24);
                        // Two snapshots built separately for the same historical day must hash
                        // identically.
                        CloudSnapshot first = new CloudSnapshotRepository().BuildForDate(identity, historicalDate, true);
                        CloudSnapshot second = new CloudSnapshotRepository().BuildForDate(identity, historicalDate, true);
                        // A business day's UTC range must be 23 to 25 hours long, allowing for
                        // daylight-saving shifts.
                        Tuple<DateTime, DateTime> range = CloudSnapshotRepository.GetUtcRange(new DateTime(2026, 1, 15));
                        Require(range.Item2 > range.Item1 && (range.Item2 - range.Item1).TotalHours >= 23
                            && (range.Item2 - range.Item1).TotalHours <= 25,
                            "UTC межі business date сформовано некоректно.");
                        // When the local zone observes daylight saving, at least one of 365
                        // consecutive days must differ from 24 hours by more than 0.1 hour.
                        if (TimeZoneInfo.Local.SupportsDaylightSavingTime)
                        {
                            Require(Enumerable.Range(0, 365)
                                .Select(delegate(int offset) { return CloudSnapshotRepository.GetUtcRange(new DateTime(2026, 1, 1).AddDays(offset)); })
                                .Select(delegate(Tuple<DateTime, DateTime> candidate) { return (candidate.Item2 - candidate.Item1).TotalHours; })
                                .Any(delegate(double hours) { return Math.Abs(hours - 24) > 0.1; }),
                                "DST-aware business day test не знайшов 23/25-годинну локальну добу.");
                        }
                        // Historical snapshots must be flagged as such, carry the requested day
                        // and have a 64-character hash.
                        string hash = CloudHistoryHash.Compute(first);
                        Require(first.Historical && first.Daily.Date == historicalDate.ToString("yyyy-MM-dd")
                            && hash == CloudHistoryHash.Compute(second) && hash.Length == 64,
                            "Історичний знімок не має стабільної дати або детермінованого SHA-256.");
                        // The fixture has fixed values, including a negative fractional profit,
                        // and its hash must equal a fixed literal shared with the server side;
                        // changing field order, number formatting or the hashed fields breaks the
                        // match.
                        CloudSnapshot hashParityFixture = new CloudSnapshot
                        {
                            Identity = new NetworkIdentitySnapshot { StoreGlobalId = "store-test" },
                            Daily = new CloudDailyMetric
                            {
                                Date = "2026-09-24", SalesTotal = 101.25m, GrossProfit = -1.005m,
                                CashTotal = 51.25m, CardTotal = 50m, DebtTotal = 0m,
                                ReturnTotal = 5m, ReceiptCount = 3, PurchaseTotal = 20m,
                                DebtCreatedTotal = 0m, DebtPaidTotal = 2m
                            },
                            Details = new CloudSnapshotDetails
                            {
                                Hourly = new List<CloudHourlyMetric>
                                {
                                    new CloudHourlyMetric { Hour = 10, SalesTotal = 101.25m, GrossProfit = -1.005m, ReturnTotal = 5m, ReceiptCount = 3 }
                                },
                                TopProducts = new List<CloudProductMetric>
                                {
                                    new CloudProductMetric { ProductId = "product-1", Quantity = 2.125m, SalesTotal = 101.25m, GrossProfit = -1.005m, ReturnQuantity = 0m }
                                },
                                Categories = new List<CloudCategoryMetric>
                                {
                                    new CloudCategoryMetric { CategoryId = "category-1", Quantity = 2.125m, SalesTotal = 101.25m, GrossProfit = -1.005m }
                                }
                            }
                        };
                        string hashParityContract = CloudHistoryHash.Compute(hashParityFixture);
                        Require(hashParityContract == "40e1c219e426a764cf97050a5fc119ab418947429af707d6fb66c79af96936b3",
                            "Хеш історії несумісний між desktop-клієнтом і Cloudflare Worker.");
                        // Acknowledgement policy: matching day and hash is Exact; no acked values
                        // with the last flag true is LegacyAccepted and with false NotApplied; a
                        // different day is Invalid.
                        Require(CloudSnapshotAckPolicy.Evaluate(true, historicalDate.ToString("yyyy-MM-dd"), hash,
                                historicalDate.ToString("yyyy-MM-dd"), hash, true) == CloudSnapshotAckKind.Exact
                            && CloudSnapshotAckPolicy.Evaluate(true, null, null, historicalDate.ToString("yyyy-MM-dd"), hash, true) == CloudSnapshotAckKind.LegacyAccepted
                            && CloudSnapshotAckPolicy.Evaluate(true, null, null, historicalDate.ToString("yyyy-MM-dd"), hash, false) == CloudSnapshotAckKind.NotApplied
                            && CloudSnapshotAckPolicy.Evaluate(true, "2026-09-25", hash, historicalDate.ToString("yyyy-MM-dd"), hash, true) == CloudSnapshotAckKind.Invalid,
                            "Політика exact/legacy cloud acknowledgement працює небезпечно.");
                        // A historical snapshot must carry no current open shifts, stock value,
                        // dead stock or alerts.
                        Require(first.Operations.OpenShiftCount == 0 && first.Daily.InventoryCost == 0m
                             && first.Details.DeadStock.Count == 0 && first.Details.Alerts.Count == 0,
                            "Історичний endpoint отримав поточний оперативний стан.");

                        // Early and final snapshots of one day differ, so their hashes must differ
                        // too.
                        SyncRepository syncRepository = new SyncRepository();
                        CloudSnapshot earlySnapshot = new CloudSnapshot
                        {
                            Identity = new NetworkIdentitySnapshot { StoreGlobalId = "selftest-store" },
                            Daily = new CloudDailyMetric { Date = "2026-09-24", SalesTotal = 439.25m, ReceiptCount = 3, GrossProfit = 144.5m, CashTotal = 104m, CardTotal = 335.25m }
                        };
                        CloudSnapshot finalSnapshot = new CloudSnapshot
                        {
                            Identity = new NetworkIdentitySnapshot { StoreGlobalId = "selftest-store" },
                            Daily = new CloudDailyMetric
                            {
                                Date = "2026-09-24", SalesTotal = 6181.94m, ReceiptCount = 60,
                                GrossProfit = 1652.17m, CashTotal = 2934.54m, CardTotal = 2627.1m,
                                DebtTotal = 620.3m, ReturnTotal = 0m
                            }
                        };
                        string oldHash = CloudHistoryHash.Compute(earlySnapshot);
                        string newHash = CloudHistoryHash.Compute(finalSnapshot);
                        Require(oldHash != newHash, "Фінальний стан 24.09 помилково збігається з раннім snapshot 3 чеків.");
                        // The early hash is recorded, attempted and acknowledged, leaving the day
                        // not pending.
                        syncRepository.UpsertDayLocalHash("2026-09-24", oldHash, false);
                        syncRepository.MarkDayAttempt("2026-09-24");
                        syncRepository.MarkDaySuccess("2026-09-24", oldHash);
                        Require(!syncRepository.GetDayState("2026-09-24").IsPending,
                            "Ранній підтверджений snapshot не зберіг ack hash.");
                        // Recording a different local hash for the same day must reopen it as
                        // pending.
                        Require(syncRepository.UpsertDayLocalHash("2026-09-24", newHash, false).IsPending,
                            "57 наступних чеків не перевідкрили 24.09 для historical recovery.");

                        // A second day is given a 64-character placeholder hash; the oldest due
                        // day must be the earlier of the two.
                        syncRepository.UpsertDayLocalHash("2026-09-23", new string('a', 64), false);
                        CloudDaySyncState oldestPending = syncRepository.GetOldestDueHistoricalDay(DateTime.Today.ToString("yyyy-MM-dd"));
                        Require(oldestPending != null && oldestPending.BusinessDate == "2026-09-23",
                            "Два пропущені дні не відновлюються послідовно від найстарішого.");
                        // A failed attempt must keep the day pending with status Retry, a next
                        // attempt time in the future and no acked hash.
                        syncRepository.MarkDayAttempt("2026-09-23");
                        syncRepository.MarkDayFailure("2026-09-23", "D1 quota simulated");
                        CloudDaySyncState retry = syncRepository.GetDayState("2026-09-23");
                        Require(retry.IsPending && retry.Status == "Retry" && retry.NextAttemptAtUtc.HasValue
                            && retry.NextAttemptAtUtc.Value > DateTime.UtcNow && string.IsNullOrWhiteSpace(retry.LastAckedHash),
                            "D1/network failure втратив pending-день або не встановив backoff.");

                        // Two events are enqueued and given different business dates, the first
                        // one the historical day and the second today.
                        long yesterdayEvent = syncRepository.Enqueue("Product", Guid.NewGuid().ToString("D"), "Updated", 1, null, identity.DeviceId);
                        long todayEvent = syncRepository.Enqueue("Product", Guid.NewGuid().ToString("D"), "Updated", 1, null, identity.DeviceId);
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = @"UPDATE sync_outbox SET business_date=@yesterday WHERE id=@yesterdayId; UPDATE sync_outbox SET business_date=@today WHERE id=@todayId;";
                            command.Parameters.AddWithValue("@yesterday", historicalDate.ToString("yyyy-MM-dd"));
                            command.Parameters.AddWithValue("@today", DateTime.Today.ToString("yyyy-MM-dd"));
                            command.Parameters.AddWithValue("@yesterdayId", yesterdayEvent);
                            command.Parameters.AddWithValue("@todayId", todayEvent);
                            command.ExecuteNonQuery();
                        }
                        // Delivering today's snapshot up to the pending watermark must leave the
                        // earlier day's event Pending, so delivery is scoped by business date and
                        // not by id alone.
                        long watermark = syncRepository.GetPendingHighWatermark(DateTime.Today.ToString("yyyy-MM-dd"));
                        syncRepository.MarkSnapshotDelivered(watermark, DateTime.Today.ToString("yyyy-MM-dd"));
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = "SELECT status FROM sync_outbox WHERE id=@id;";
                            command.Parameters.AddWithValue("@id", yesterdayEvent);
                            Require(Convert.ToString(command.ExecuteScalar()) == "Pending",
                                "Підтвердження поточного дня помилково закрило події попереднього дня.");
                        }
                    });

                    // The remaining suites run against the same file, on top of everything posted
                    // so far.
                    RunCase(report, "22 · Purchase line rounding / full payment / rollback / creation time", PurchaseRoundingSelfTest.Run);

                    RunCase(report, "22A · Deferred MINI debt / allocations / protocol retry / migration", MiniT400DebtSelfTest.Run);
                    RunCase(report, "22B · MINI shift reports / acknowledged totals / final payment safety", MiniT400ShiftReportsSelfTest.Run);
                    RunCase(report, "22-payment-recovery · Lost O2 / manual cash / explicit tender review / no replay", MiniT400PaymentRecoverySelfTest.Run);

                    RunCase(report, "22B · Purchase payment prompt / atomic automatic Other settlement / no cash", PurchasePostingSettingsSelfTest.Run);
                    RunCase(report, "22C · Purchase reconciliation safety / incident / rollback / repost", PurchaseReconciliationSelfTest.Run);
                    RunCase(report, "22D · Supplier payment legacy fractions / exact kopecks / no advances", SupplierPaymentRoundingSelfTest.Run);

                    // MixedPaymentComplement returns what is left to pay and never goes below
                    // zero.
                    RunCase(report, "23 · Mixed payment complement boundaries", delegate
                    {
                        // Traced: 204 − 100 = 104, 204 − 0 = 204, 204 − 204 = 0, overpayment of
                        // 205 gives 0, and 150 − 100 = 50.
                        Require(PaymentWindow.MixedPaymentComplement(204m, 100m) == 104m
                            && PaymentWindow.MixedPaymentComplement(204m, 0m) == 204m
                            && PaymentWindow.MixedPaymentComplement(204m, 204m) == 0m
                            && PaymentWindow.MixedPaymentComplement(204m, 205m) == 0m
                            && PaymentWindow.MixedPaymentComplement(150m, 100m) == 50m,
                            "Mixed complement must cover cash/card, zero, exact, overpayment and explicit received.");
                    });

                    RunCase(report, "24 · Unicode case-insensitive customer / stock / catalog / inventory / routing searches",
                        CaseInsensitiveSearchSelfTest.Run);

                    RunCase(report, "25 · Labels: internal barcode, purchase printing snapshot, recorded/current prices and layout guards",
                        LabelPrintingSelfTest.Run);

                    RunCase(report, "26 · Analytics: full catalog, periods, returns, ABC, warehouse, dormant, Unicode, CSV",
                        AnalyticsSelfTest.Run);

                    RunCase(report, "27 · Replenishment: demand, lead, safety, packs, budget, stale snapshots, atomic drafts, retry",
                        ReplenishmentSelfTest.Run);
                    RunCase(report, "28 · Inventory: name/category/supplier/tax/status filters and safe cancellation",
                        InventoryFilteringSelfTest.Run);
                    RunCase(report, "29 · Supplier orders: draft editing, atomic partial receipts, rejection, retries and rollback",
                        SupplierOrderWorkflowSelfTest.Run);
                    RunCase(report, "30 · Inventory: reopen, historical correction vs recount, repeated cycles, legacy and rollback",
                        InventoryReopeningSelfTest.Run);
                    RunCase(report, "31 · Batch expiry: unknown dates, filters, warehouse reconciliation, purchase sources, history, retry and rollback",
                        BatchExpirySelfTest.Run);
                    RunCase(report, "32 · Promotions and loyalty: Unicode codes, caps, concurrent edits, transactional earn/spend, partial returns and rollback",
                        PromotionsLoyaltySelfTest.Run);
                    RunCase(report, "33 · Stock transfers: draft edits, permissions, partial receipts, concurrent changes, retry, rollback and ledger conservation",
                        StockTransferWorkflowSelfTest.Run);
                    RunCase(report, "34 · Director and payroll: daily thresholds, time, access, snapshots, atomic cash payout, retries and rollback",
                        DirectorPayrollSelfTest.Run);
                    RunCase(report, "34A · Accounting payroll exchange: opt-in, immutable historical preparation, cancellation, transaction rollback, retries and no duplicate cash",
                        AccountingPayrollExchangeSelfTest.Run);
                    RunCase(report, "35 · Batch FEFO: safe scope, purchase rows, sale/return partitions, history, rollback and module guides",
                        BatchFlowSelfTest.Run);
                    RunCase(report, "36 · Batch FEFO: scoped reads, exact proofs, mixed carts, inactive stock and independent global toggle",
                        BatchFlowReadScopeSelfTest.Run);
                    RunCase(report, "37 · Specific batch transfers: lineage, partial receipt, stale selection, retry, OFF policy, chained routes and atomic conservation",
                        BatchTransferSelfTest.Run);
                    RunCase(report, "38 · Specific batch write-offs: exact dates/costs, immutable partitions, cancellation, archive restoration, OFF policy, retries and rollback",
                        BatchWriteOffSelfTest.Run);
                    RunCase(report, "39 · Write-off drafts: close/resume, atomic posting, stale revisions, retries and floating quantity noise",
                        WriteOffDraftSelfTest.Run);
                }
            }
            catch (Exception ex)
            {
                // The fatal entry stores ex.ToString(), including the stack trace, while RunCase
                // keeps only the message.
                report.Cases.Add(new SelfTestCaseResult { Name = "FATAL · Self-test runner", Passed = false, Details = ex.ToString() });
            }
            finally
            {
                // Set in finally so the report has an end time even after a fatal failure.
                report.FinishedAt = DateTime.Now;
                try
                {
                    // If saving fails, ReportPath stays unset and the report is still returned
                    // with its case results.
                    report.ReportPath = SaveReport(report, reportDirectory);
                }
                catch
                {
                    // Report write failure must never mask the test result.
                }
                // Runs after the database scope is disposed and the report is saved, so the report
                // can point outside the deleted root.
                TryDeleteDirectory(root);
            }
            return report;
        }

        /// <summary>
        /// Recomputes SHA-256 over the UTF-8 bytes of each stored accounting payload and compares
        /// lowercase hex, without dashes, to the stored value; the first mismatch throws.
        /// </summary>
        private static void VerifyAccountingPayloadHashes()
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT payload_json,payload_sha256
FROM sync_outbox
WHERE contract_name='outpost.accounting-event'
ORDER BY id;";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string payload = reader.GetString(0);
                        string storedHash = reader.GetString(1);
                        // The byte buffer is cleared in finally once the hash is computed, whether
                        // or not hashing succeeded.
                        byte[] utf8 = Encoding.UTF8.GetBytes(payload);
                        string actualHash;
                        try
                        {
                            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                            {
                                actualHash = BitConverter.ToString(sha.ComputeHash(utf8)).Replace("-", string.Empty).ToLowerInvariant();
                            }
                        }
                        finally { Array.Clear(utf8, 0, utf8.Length); }
                        // Ordinal comparison, so a stored hash in uppercase would count as a
                        // mismatch.
                        Require(string.Equals(storedHash, actualHash, StringComparison.Ordinal),
                            "SHA-256 Accounting payload не збігається із збереженим JSON.");
                    }
                }
            }
        }

        /// <summary>
        /// Checks role and permission resolution on in-memory users only.
        /// </summary>
        private static void TestPermissions()
        {
            User admin = new User { Id = 1, RoleCode = "Admin", IsActive = true };
            User guest = new User { Id = 2, RoleCode = "Guest", IsActive = true, Permissions = PermissionKeys.GuestPermissions() };
            User custom = new User { Id = 3, RoleCode = "Custom", IsActive = true };
            custom.Permissions = new HashSet<string> { "sales.discount" };

            // Admin has no explicit permission set yet must still hold the restore right, so the
            // role itself grants it.
            Require(PermissionService.Has(admin, "data.transfer_restore"), "Admin не має небезпечного права.");
            Require(!PermissionService.Has(guest, "sales.discount"), "Guest отримав право ручної знижки.");
            Require(!PermissionService.Has(guest, "data.transfer_restore"), "Guest отримав право restore.");
            Require(PermissionService.Has(custom, "sales.discount"), "Custom не отримав явно видане право.");
            // Custom holds only sales.discount, yet must also pass sales.view, so an action
            // permission implies view of its module.
            Require(PermissionService.Has(custom, "sales.view"), "Action permission не відкрив module view.");
        }

        /// <summary>
        /// Stock is the sum of all movement quantities for the product in warehouse 1 only, with 0
        /// when there are none.
        /// </summary>
        private static decimal GetStock(long productId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=@id AND warehouse_id=1;";
                command.Parameters.AddWithValue("@id", productId);
                object result = command.ExecuteScalar();
                // The REAL sum is converted to decimal; most callers compare with a 0.0001
                // tolerance, while the exact comparisons use whole values.
                return Convert.ToDecimal(result, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Opens a new connection per query; no row converts to 0 through Convert.ToInt64, while a
        /// NULL value would throw.
        /// </summary>
        private static long ScalarLong(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A missing row or a NULL value becomes an empty string, so callers compare text without
        /// null checks.
        /// </summary>
        private static string ScalarText(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        /// <summary>
        /// Used for SUM expressions and stored costs; the value is converted with the invariant
        /// culture.
        /// </summary>
        private static decimal ScalarDecimal(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Records one result per case with its elapsed time; it never rethrows, so every later
        /// case still runs.
        /// </summary>
        private static void RunCase(SelfTestReport report, string name, Action action)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Passing cases store the fixed detail "OK", which SaveReport leaves out of the
                // file.
                action();
                sw.Stop();
                report.Cases.Add(new SelfTestCaseResult { Name = name, Passed = true, DurationMs = sw.ElapsedMilliseconds, Details = "OK" });
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Only the exception message is kept, which is why Require messages carry the
                // expected values.
                report.Cases.Add(new SelfTestCaseResult { Name = name, Passed = false, DurationMs = sw.ElapsedMilliseconds, Details = ex.Message });
            }
        }

        /// <summary>
        /// Counts only InvalidOperationException and UnauthorizedAccessException as the expected
        /// refusal; any other exception escapes to RunCase, and no exception at all throws with the
        /// given message.
        /// </summary>
        private static void ExpectFailure(Action action, string messageIfSucceeded)
        {
            try
            {
                action();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            throw new InvalidOperationException(messageIfSucceeded);
        }

        /// <summary>
        /// Turns a failed check into an InvalidOperationException, which RunCase records as the
        /// case failure.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Writes a plain text report to the given directory, or to the export directory when none
        /// is given, and returns its path.
        /// </summary>
        private static string SaveReport(SelfTestReport report, string reportDirectory)
        {
            string directory = string.IsNullOrWhiteSpace(reportDirectory)
                ? AppPaths.ExportDirectory
                : Path.GetFullPath(reportDirectory);
            Directory.CreateDirectory(directory);
            // The file name uses local time to the second.
            string file = Path.Combine(directory, "self-test-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("OutPOSt Automated Self-Test / Regression Suite");
            sb.AppendLine("Started: " + report.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Finished: " + report.FinishedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Application: " + report.ApplicationVersion);
            sb.AppendLine("Schema: " + (report.SchemaVersion ?? "unknown"));
            sb.AppendLine(report.ToDisplayText());
            sb.AppendLine("Isolation: temporary SQLite only; working retailpos.db and fiscal hardware were not used.");
            sb.AppendLine();
            foreach (SelfTestCaseResult item in report.Cases)
            {
                sb.AppendLine((item.Passed ? "[PASS] " : "[FAIL] ") + item.Name + " · " + item.DurationMs + " ms");
                // Details are written only for failures, with line breaks replaced so each case
                // stays on one indented line.
                if (!string.IsNullOrWhiteSpace(item.Details) && item.Details != "OK")
                {
                    sb.AppendLine("       " + item.Details.Replace(Environment.NewLine, " "));
                }
            }
            // UTF-8 is written without a byte order mark.
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
            return file;
        }

        /// <summary>
        /// Deletes the temporary root recursively and swallows any error.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                // Pooled connections can keep the database file open, which would make the
                // recursive delete fail.
                SqliteConnection.ClearAllPools();
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
                // Temp cleanup must not hide a successful/failed regression result.
            }
        }
    }
}
