/*
 * Runs two self-contained checks of the MiniT400 fiscal queue against a throwaway SQLite database
 * in a fresh temp directory. One check covers behaviour after the trial expires; the other covers
 * deferred debt sales, retries, recovery and schema migration. Each scenario posts sales, returns
 * and debt payments through the repositories, then drives MiniT400Service with a FakeClient. That
 * client's shared FakeState scripts device failures and records every call. Checks read the
 * database through per-statement connections (Exec, Text, Scalar) and throw
 * InvalidOperationException at the first broken expectation, so a run either completes or stops
 * with that message. Scenarios in one run share the database, shift and product, so their order
 * matters.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Holds the two self-test runs and their fixture helpers; all test state lives in the temp
    /// database and in the FakeState instances each scenario creates.
    /// </summary>
    internal static class MiniT400DebtSelfTest
    {
        /// <summary>
        /// Number of assertions evaluated by the latest RunExpiryCompletion. It is reset at the
        /// start and incremented before each check, so after a failure it also counts the assertion
        /// that threw.
        /// </summary>
        internal static int ExpiryAssertionCount { get; private set; }

        /// <summary>
        /// Builds fixtures while the trial is active, takes a fingerprint of the business tables,
        /// then flips the trial to expired. It then requires that jobs already begun on the device
        /// settle only into NeedsReview or Done, that nothing new is queued or sent, and that the
        /// fiscal completion connection cannot touch business rows.
        /// </summary>
        internal static void RunExpiryCompletion()
        {
            ExpiryAssertionCount = 0;
            // Wraps Check so every assertion in this run is counted before it is evaluated.
            Action<bool, string> Assert = delegate(bool ok, string reason)
            {
                ExpiryAssertionCount++;
                Check(ok, reason);
            };
            // A unique directory per run keeps databases from earlier runs out of the way.
            string directory = Path.Combine(Path.GetTempPath(),
                "OutPOSt-TrialMiniCompletion-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Saved so the finally block can restore it; passing null there removes the variable
            // if it was unset before.
            string previousQa = Environment.GetEnvironmentVariable("OUTPOST_QA_DATA_DIRECTORY");
            try
            {
                // Set first so it is already in effect when the test database is initialized just
                // below.
                Environment.SetEnvironmentVariable("OUTPOST_QA_DATA_DIRECTORY", directory);
                using (Database.InitializeAutomatedTestDatabaseForCurrentContext(
                    Path.Combine(directory, "test.db")))
                {
                    // The delegate given to UseQaDecision returns this captured local. Reassigning
                    // decision later therefore changes what every later entitlement check sees,
                    // without reinstalling the scope.
                    TrialAccessDecision decision = new TrialAccessDecision
                    { State = TrialAccessState.TrialActive };
                    using (DesktopEntitlement.UseQaDecision(delegate { return decision; }))
                    {
                        ProductRepository productRepository = new ProductRepository();
                        // Priced at 100, so a sale of total T is T/100 units, and the FakeState
                        // totals below match one-unit receipts.
                        long productId = productRepository.Save(new Product
                        {
                            InternalCode = "98910", Name = "Trial MINI completion fixture",
                            UnitName = "шт", RetailPrice = 100M, IsActive = true
                        }, 1, "SelfTest");
                        // Opening stock of 50 units covers the six units sold in this run.
                        Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,user_id,created_at) VALUES(" + productId
                             + ",1,'Opening',50,1,'2026-10-09T00:00:00Z')");
                        new CashRepository().OpenShift(1, 10000M, 1);
                        MiniT400Repository fiscal = new MiniT400Repository();

                        // Paid in cash and queued but never sent; after expiry it becomes the
                        // lost-acknowledgement case.
                        Sale paidSale = Sale(productId, null, 100M, 100M, 0M, true);
                        // Posted with hardware false, so no queue row exists; after expiry nothing
                        // may create one.
                        Sale unpaidSale = Sale(productId, null, 100M, 100M, 0M, false);
                        Sale safeCompletion = Sale(productId, null, 200M, 200M, 0M, true);
                        // BeginSale then MarkDone take this sale through the device before expiry.
                        // The one-unit cash return posted next is then queued as an existing
                        // return job.
                        fiscal.BeginSale(safeCompletion.Id, 501);
                        fiscal.MarkDone(safeCompletion.Id, 502);
                        long safeReturnId = Return(safeCompletion.Id, "Cash", true);
                        Sale restoredSale = Sale(productId, null, 100M, 100M, 0M, true);
                        // Begun but never marked done, which leaves a job mid-send; restart
                        // recovery must later count it as the only interrupted sale.
                        fiscal.BeginSale(restoredSale.Id, 502);
                        long debtCustomer = Customer();
                        // A pure debt sale, with no cash or card, fully repaid before expiry, so
                        // its deferred receipt is settled while the trial is still active.
                        Sale expiredDebt = Sale(productId, debtCustomer, 100M, 0M, 0M, true);
                        new CustomerRepository().RecordDebtPayment(debtCustomer, 100M, "Cash", "paid before expiry", 1);
                        // Snapshot taken before any expired-mode action; the final assertion
                        // compares against it.
                        string postExpiryBusinessRows = ExpiryFingerprint();
                        // From here on every entitlement check sees an expired trial.
                        decision = new TrialAccessDecision { State = TrialAccessState.TrialExpired };
                        // In LostPayAck mode, Pay closes the receipt and moves Counter from 500 to
                        // 501 and only then throws. The device has printed a receipt whose
                        // acknowledgement never arrived.
                        FakeState expiredFake = new FakeState { ExpectedTotal = 100M, Counter = 500U, Mode = "LostPayAck" };
                        MiniT400Service expiredService = Service(delegate(MiniT400Settings s)
                        {
                            return new FakeClient(expiredFake);
                        });
                        // For a receipt that may have printed, neither the result nor the stored
                        // job may claim success or failure; both must be NeedsReview.
                        Assert(expiredService.FiscalizeSale(paidSale.Id, true).NeedsReview
                               && fiscal.GetForSale(paidSale.Id).Status == "NeedsReview",
                            "Expired ambiguous payment must require tender review");
                        Assert(expiredFake.Counter == 501 && expiredFake.OpenCalls == 1, "Lost ACK creates duplicate receipt after expiry");
                        // A second attempt must find the NeedsReview job and leave OpenCalls at 1,
                        // so the printed receipt is not repeated.
                        Assert(expiredService.FiscalizeSale(paidSale.Id, true).NeedsReview && expiredFake.OpenCalls == 1,
                            "Ambiguous receipt resent after expiry");
                        int opened = 0;
                        // This factory counts calls and then throws, so any attempt to reach a
                        // device shows up as opened above zero.
                        MiniT400Service expiredService2 = Service(delegate(MiniT400Settings s)
                        {
                            opened++;
                            throw new InvalidOperationException("Must never open device");
                        });
                        Assert(expiredService2.FiscalizeSale(unpaidSale.Id, true).Blocked
                               && opened == 0 && fiscal.GetForSale(unpaidSale.Id) == null,
                            "Expired manual enqueue reaches hardware");
                        bool sharedQueueMintedJob = false;
                        // Only InvalidOperationException counts here; any other exception type
                        // escapes and ends the run.
                        try { fiscal.EnsureSalePending(unpaidSale.Id); }
                        catch (InvalidOperationException) { sharedQueueMintedJob = true; }
                        Assert(sharedQueueMintedJob && fiscal.GetForSale(unpaidSale.Id) == null,
                            "Expired repository creates a new fiscal job");
                        // Restart recovery must still run after expiry and quarantine
                        // restoredSale, the one job left mid-send.
                        MiniT400RecoverySummary recovery = fiscal.RecoverAfterProcessRestart();
                        Assert(recovery.InterruptedSales == 1 && fiscal.GetForSale(restoredSale.Id).Status == "NeedsReview",
                            "Expired startup cannot quarantine Sending");
                        // With the job now NeedsReview, the service must report that state without
                        // opening the device.
                        Assert(expiredService2.FiscalizeSale(restoredSale.Id, true).NeedsReview && opened == 0,
                            "Ambiguous Sending automatically replays after expiry");

                        // Starting at 502, the one-unit return's Pay moves the counter to 503
                        // before the lost acknowledgement is thrown.
                        expiredFake = new FakeState { ExpectedTotal = 100M, Counter = 502U, Mode = "LostPayAck" };
                        expiredService = Service(delegate(MiniT400Settings s) { return new FakeClient(expiredFake); });
                        Assert(expiredService.FiscalizeReturn(safeReturnId).NeedsReview
                               && fiscal.GetForReturn(safeReturnId).Status == "NeedsReview"
                               && expiredFake.Counter == 503,
                            "Existing return cannot complete after expiry");
                        // The return job is now NeedsReview, so a second call must not open
                        // another receipt.
                        Assert(expiredService.FiscalizeReturn(safeReturnId).NeedsReview
                               && expiredFake.OpenCalls == 1,
                            "Completed return replayed after expiry");

                        // An existing debt receipt that was settled before
                        // expiry may still complete and projects Done.
                        FakeState remainingFake = new FakeState { ExpectedTotal = 100M, Counter = 503U };
                        // In Safe mode with ExpectedTotal 100, Pay brings Paid to 100, closes the
                        // receipt and moves Counter from 503 to 504. Success must also mark the
                        // deferred debt row Done.
                        Assert(Service(delegate(MiniT400Settings s) { return new FakeClient(remainingFake); })
                               .FiscalizeSale(expiredDebt.Id, true).Success
                               && Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + expiredDebt.Id)
                               == "Done",
                            "Immutable settled debt receipt cannot project completion");
                        // Each statement below reaches outside what fiscal completion needs, such
                        // as new or deleted queue rows, key and timestamp edits, deferred status,
                        // prices and sale totals. Each must raise SqliteException on this
                        // connection.
                        using (SqliteConnection fiscalConnection = Database.OpenMiniFiscalCompletionConnection())
                        using (SqliteCommand cmd = fiscalConnection.CreateCommand())
                        {
                            foreach (string forbidden in new[] {
                                "INSERT INTO mini_t400_receipts(sale_id,status,created_at,updated_at) VALUES(" + unpaidSale.Id + ",'Pending','2026-10-09','2026-10-09');",
                                "DELETE FROM mini_t400_receipts;",
                                "UPDATE mini_t400_receipts SET sale_id=sale_id;",
                                "UPDATE mini_t400_receipts SET created_at='2000-01-01';",
                                "UPDATE mini_t400_deferred_debt_sales SET status='Done';",
                                "UPDATE products SET retail_price=1;",
                                "UPDATE sales SET total_amount=1;" })
                            {
                                // The command object is reused, so only CommandText changes
                                // between statements.
                                bool rejected = false; cmd.CommandText = forbidden;
                                // Only SqliteException counts as a rejection; any other exception
                                // escapes and ends the run.
                                try { cmd.ExecuteNonQuery(); } catch (SqliteException) { rejected = true; }
                                Assert(rejected, "Fiscal completion scope too broad: " + forbidden);
                            }
                        }
                        // Equal fingerprints mean no expired-mode step added or removed sales,
                        // returns, stock, cash or payment rows, or moved the expected cash
                        // balance.
                        Assert(postExpiryBusinessRows == ExpiryFingerprint(),
                            "Fiscal completion changes cash, stock or source documents");
                    }
                }
            }
            finally { Environment.SetEnvironmentVariable("OUTPOST_QA_DATA_DIRECTORY", previousQa); }
        }

        /// <summary>
        /// Joins the row counts of six business tables with | and appends GetExpectedBalance(1).
        /// Comparing two such strings detects any added or removed row in those tables, or any
        /// change in that balance.
        /// </summary>
        private static string ExpiryFingerprint()
        {
            return string.Join("|",
                new[] { "sales", "sale_returns", "stock_movements", "cash_movements", "payments", "sale_return_payments" }
                    .Select(delegate(string table) { return Text("SELECT COUNT(*) FROM " + table); }))
                + "|" + new CashRepository().GetExpectedBalance(1).ToString();
        }

        /// <summary>
        /// Runs the deferred debt path end to end. Debt sales stay out of the device queue until
        /// fully repaid by tender, and repayments keep their tender composition. Only safe failures
        /// are retried, while concurrent and shutdown cases keep a single receipt. Legacy queue
        /// rows recover conservatively, and a repeated migration keeps data and makes one backup.
        /// </summary>
        internal static void Run()
        {
            string directory = Path.Combine(Path.GetTempPath(), "OutPOSt-MiniDebt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            using (Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(directory, "test.db")))
            {
                // Initialize is called explicitly inside the scope; it is called twice more at the
                // end to exercise the migration.
                Database.Initialize();
                ProductRepository productRepository = new ProductRepository();
                long productId = productRepository.Save(new Product
                {
                    InternalCode = "98910", Name = "MINI debt fixture", UnitName = "шт",
                    RetailPrice = 100M, PurchasePrice = 10M, IsActive = true
                }, 1, "SelfTest");
                // Opening stock of 1000 units at cost 10 covers every sale in this run, at one
                // unit per 100 of total.
                Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES("
                     + productId + ",1,'Opening',1000,10,1,'2026-09-01T00:00:00Z')");
                new CashRepository().OpenShift(1, 10000M, 1);
                CustomerRepository customers = new CustomerRepository();
                MiniT400DebtRepository debtRepository = new MiniT400DebtRepository();
                MiniT400Repository fiscal = new MiniT400Repository();

                // 1. Mixed debt is quarantined. No queue row or hardware request.
                long customer = Customer();
                // A total of 500 with cash 100 leaves a Debt payment of 400 (see Sale).
                Sale sale = Sale(productId, customer, 500M, 100M, 0M);
                Check(Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + sale.Id) == "Deferred", "Mixed debt must be deferred.");
                Check(fiscal.GetForSale(sale.Id) == null, "Debt sale created a hardware Pending.");
                // The factory throws if ever called, so a Blocked result shows the service stopped
                // before asking for a device.
                Check(Service(delegate(MiniT400Settings s) { throw new Exception("Unpaid debt reached COM factory"); })
                      .FiscalizeSale(sale.Id, true).Blocked, "Unpaid direct service call was allowed.");
                MustFail(delegate { fiscal.EnsureSalePending(sale.Id); });
                // Switching the sale to a single payment type must also be refused while it is
                // deferred.
                MustFail(delegate { new SaleRepository().ChangeSinglePaymentType(sale.Id, "Cash", 1); });

                // 2. Partial repayment does not queue or duplicate anything.
                decimal stockRowsBefore = Scalar("SELECT COUNT(*) FROM stock_movements");
                decimal salesBefore = Scalar("SELECT COUNT(*) FROM sales");
                // Card 150 against the 400 debt leaves 250 outstanding.
                customers.RecordDebtPayment(customer, 150M, "Card", "partial", 1);
                Check(fiscal.GetForSale(sale.Id) == null && debtRepository.GetOutstanding(customer).Single().Remaining == 250M, "Partial payment must stay deferred.");

                // 3. The exactly original payment composition is enqueued once.
                Check(customers.RecordDebtPaymentAllocated(customer, 250M, "Card", "settled", 1).SequenceEqual(new[] { sale.Id })
                      && fiscal.GetForSale(sale.Id).Status == "Pending", "Full repayment did not enqueue exactly the original sale.");
                var payments = debtRepository.GetResolvedPayments(sale.Id);
                // Original cash 100 plus card payments of 150 and 250 must resolve to Cash 100 and
                // Card 400.
                Check(payments.Single(p => p.PaymentType == "Cash").Amount == 100M && payments.Single(p => p.PaymentType == "Card").Amount == 400M, "Cash100 + Card400 snapshot wrong.");
                // The stored snapshot and the allocation amounts must reject direct updates.
                MustFail(delegate { Exec("UPDATE mini_t400_deferred_debt_sales SET cash_kopecks=1 WHERE sale_id=" + sale.Id); });
                MustFail(delegate { Exec("UPDATE debt_payment_allocations SET amount_kopecks=1 WHERE source_sale_id=" + sale.Id); });

                // 4. Successful fiscalization is exactly one receipt per sale.
                FakeState fake = new FakeState { ExpectedTotal = 500M, Failures = 1 };
                MiniT400Service service = Service(delegate(MiniT400Settings s) { return new FakeClient(fake); });
                // Captured after the repayment, so the repayment's own cash row is excluded;
                // fiscalizing must add none.
                decimal cashRowsBefore = Scalar("SELECT COUNT(*) FROM cash_movements");
                MiniT400FiscalizationResult result = service.FiscalizeSale(sale.Id, true);
                Check(result.Success && result.AttemptCount == 2 && fake.Counter == 1 && fake.OpenCalls == 2, "Deferred safe retry must create exactly one receipt.");
                // Pay records type:amount, and the check expects cash sent as 0 and card as 2. The
                // five units go as one AddSaleItem call, so Items is 1.
                Check(fake.Payments.SequenceEqual(new[] { "0:100", "2:400" }) && fake.Items == 1, "Original goods/resolved payment composition changed.");
                // A Done job must come back as success without reopening, so OpenCalls stays 2.
                Check(service.FiscalizeSale(sale.Id, true).Success && fake.OpenCalls == 2, "Done sale resent.");
                Check(Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + sale.Id) == "Done", "Deferred Done state not synchronized.");
                Check(Scalar("SELECT COUNT(*) FROM stock_movements") == stockRowsBefore && Scalar("SELECT COUNT(*) FROM sales") == salesBefore && Scalar("SELECT COUNT(*) FROM cash_movements") == cashRowsBefore, "Fiscalizing repayment duplicated local accounting.");

                // 5. An explicit allocation may settle a newer sale first. The
                //    older sale stays outstanding and is not queued.
                customer = Customer();
                // Two pure debt sales, 100 then 200, for one customer.
                Sale older = Sale(productId, customer, 100M);
                Sale younger = Sale(productId, customer, 200M);
                List<DebtPaymentAllocation> lots = debtRepository.GetOutstanding(customer);
                // Points the full 200 explicitly at the younger sale.
                lots.Single(x => x.SourceSaleId == younger.Id).Amount = 200M;
                decimal txBefore = Scalar("SELECT COUNT(*) FROM customer_debt_transactions");
                decimal cashBefore = Scalar("SELECT COUNT(*) FROM cash_movements");
                // The later checks expect the first lot to be the older sale. With 1 there plus
                // 200 on the younger sale, the split is 201 against a 200 payment. It must fail
                // and roll back both the debt transaction and the cash row.
                lots[0].Amount = 1M;
                MustFail(delegate { customers.RecordDebtPaymentAllocated(customer, 200M, "Cash", "invalid split", 1, lots); });
                Check(Scalar("SELECT COUNT(*) FROM customer_debt_transactions") == txBefore && Scalar("SELECT COUNT(*) FROM cash_movements") == cashBefore, "Invalid allocations did not roll back all effects.");
                // With the older lot at 0, the split matches the payment and settles only the
                // younger sale.
                lots[0].Amount = 0M;
                List<long> end = customers.RecordDebtPaymentAllocated(customer, 200M, "Cash", "explicit younger", 1, lots);
                // Exactly one new cash row for the 200 repayment.
                Check(Scalar("SELECT COUNT(*) FROM cash_movements") == cashBefore + 1, "Cash repayment was not booked exactly once.");
                Check(end.SequenceEqual(new[] { younger.Id }) && debtRepository.GetOutstanding(customer).Single().SourceSaleId == older.Id, "Explicit allocation paid the wrong sale.");
                // A sale that is already paid has no debt left for a return to reduce.
                Check(new ReturnRepository().GetDebtReturnLimit(younger.Id) == 0M, "Already paid sale can reduce another sale's debt.");
                // The same lots still direct 200 at the younger sale, which is now settled, so the
                // payment must be refused.
                MustFail(delegate { customers.RecordDebtPaymentAllocated(customer, 100M, "Cash", "stale split", 1, lots); });
                // A write-off clears the debt without any tender, so the older sale must go to
                // NeedsManualFiscalization rather than the queue.
                customers.WriteOffDebt(customer, 100M, "write-off is not payment", 1);
                Check(fiscal.GetForSale(older.Id) == null && Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + older.Id) == "NeedsManualFiscalization", "Write-off auto-fiscalized sale.");

                // 6. An Other tender is never guessed as a protocol payment type.
                customer = Customer(); Sale other = Sale(productId, customer, 100M);
                // The test requires an Other repayment to send the sale to manual handling instead
                // of queueing it.
                customers.RecordDebtPayment(customer, 100M, "Other", "unmapped tender", 1);
                Check(fiscal.GetForSale(other.Id) == null && Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + other.Id) == "NeedsManualFiscalization", "Other guessed a protocol payment type.");

                // 7. A payment may span lots. FIFO settles the oldest lot first,
                //    and each lot keeps the tenders that settled it.
                customer = Customer();
                Sale oldLot = Sale(productId, customer, 100M), youngLot = Sale(productId, customer, 100M);
                // FIFO trace: card 150 fully settles the older 100, which is returned as the only
                // settled id, and puts 50 on the younger lot, leaving 50 outstanding.
                Check(customers.RecordDebtPaymentAllocated(customer, 150M, "Card", "two lots", 1).SequenceEqual(new[] { oldLot.Id })
                    && debtRepository.GetOutstanding(customer).Single().Remaining == 50M, "Payment across two lots was not allocated FIFO.");
                customers.RecordDebtPayment(customer, 50M, "Cash", "finish second lot", 1);
                // The younger lot was settled by card 50 and then cash 50, so every resolved
                // payment must be 50.
                Check(debtRepository.GetResolvedPayments(youngLot.Id).All(x => x.Amount == 50M), "Mixed repayment composition across lots is wrong.");

                // 8. Mixed and pure immediate debt do not enqueue before repayment.
                foreach ((decimal cash, decimal card) in new[] { (0M, 100M), (100M, 100M), (0M, 0M) })
                {
                    customer = Customer(); Sale immediate = Sale(productId, customer, 500M, cash, card);
                    Check(fiscal.GetForSale(immediate.Id) == null, "Mixed/pure debt enqueued before repayment.");
                    customers.RecordDebtPayment(customer, 500M - cash - card, "Cash", "mixed source", 1);
                    // The immediate card amount must appear unchanged in the resolved composition.
                    Check(debtRepository.GetResolvedPayments(immediate.Id).Single(x => x.PaymentType == "Card").Amount == card, "Original immediate card payment lost.");
                }

                // 9. Enqueue failure rolls back cash, allocation and debt.
                customer = Customer(); Sale failure = Sale(productId, customer, 100M);
                cashBefore = Scalar("SELECT COUNT(*) FROM cash_movements");
                // The trigger aborts only inserts of this sale's queue row, so the payment gets as
                // far as enqueueing and then fails there.
                Exec("CREATE TRIGGER qa_queue_failure BEFORE INSERT ON mini_t400_receipts WHEN NEW.sale_id=" + failure.Id + " BEGIN SELECT RAISE(ABORT,'injected enqueue failure'); END");
                MustFail(delegate { customers.RecordDebtPayment(customer, 100M, "Cash", "atomic failure", 1); });
                // Everything must be as before the payment: debt 100, no job, status Deferred, no
                // allocation and no new cash row.
                Check(customers.GetDebt(customer) == 100M && fiscal.GetForSale(failure.Id) == null && Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + failure.Id) == "Deferred" && Scalar("SELECT COUNT(*) FROM debt_payment_allocations WHERE source_sale_id=" + failure.Id) == 0 && Scalar("SELECT COUNT(*) FROM cash_movements") == cashBefore, "Enqueue failure partially committed payment/snapshot/cash.");
                // Dropped before retrying; while it exists the same payment would abort again.
                Exec("DROP TRIGGER qa_queue_failure");
                customers.RecordDebtPayment(customer, 100M, "Cash", "atomic success", 1);

                // 10. A sale partly settled by a return is defensively quarantined.
                customer = Customer(); Sale returned = Sale(productId, customer, 200M);
                // Returns one unit, or 100, against the debt, leaving 100 that the card payment
                // then clears.
                Return(returned.Id, "Debt", false);
                customers.RecordDebtPayment(customer, 100M, "Card", "remaining after return", 1);
                // Part of this sale was settled by a return rather than tender, so no queue row
                // may appear even though the debt is now 0.
                Check(fiscal.GetForSale(returned.Id) == null && customers.GetDebt(customer) == 0M, "Return counted as receipt funding.");

                // 11. Legacy opening balance with no source sale. It is never invented.
                customer = Customer();
                // A debt row with no source sale, inserted directly.
                Exec("INSERT INTO customer_debt_transactions(customer_id,transaction_type,amount,payment_type,user_id,created_at) VALUES(" + customer + ",'OpeningDebt',100,'Debt',1,'2026-09-01T00:00:00Z')");
                customers.RecordDebtPayment(customer, 100M, "Cash", "legacy opening", 1);
                // The payment must be recorded as a LegacyOpeningDebt allocation with a null
                // source sale.
                Check(Scalar("SELECT COUNT(*) FROM debt_payment_allocations WHERE allocation_kind='LegacyOpeningDebt' AND source_sale_id IS NULL") == 1, "Legacy payment invented a source sale.");
                Check(customers.GetDebt(customer) == 0M, "Legacy balance not paid.");
                // Every DEBT_PAYMENT_ALLOCATED audit row must point at an existing
                // CustomerDebtTransaction.
                Check(Scalar("SELECT COUNT(*) FROM audit_log WHERE action='DEBT_PAYMENT_ALLOCATED' AND (entity_type<>'CustomerDebtTransaction' OR entity_id NOT IN (SELECT id FROM customer_debt_transactions))") == 0, "Allocation audit lost its payment reference.");

                // 12. Retry ambiguity: only these failures may retry.
                foreach (int failures in new[] { 1, 2, 3 })
                {
                    long testSale = Sale(productId, null, 100M, 100M, 0M).Id;
                    fake = new FakeState { ExpectedTotal = 100M, Failures = failures };
                    result = Service(delegate(MiniT400Settings s) { return new FakeClient(fake); })
                        .FiscalizeSale(testSale, true);
                    Check(result.AttemptCount == Math.Min(failures + 1, 3) && fake.OpenCalls == result.AttemptCount, "Retry limit wrong.");
                    Check(failures == 3 ? !result.Success && fiscal.GetForSale(testSale).Status == "Pending" && fake.Counter == 0 : result.Success && fake.Counter == 1, "Safe retry result wrong.");
                }
                // Each mode leaves a different ambiguity after one failed open. Partial passes 1
                // as the timeout's last argument, Open leaves ReceiptOpen true, Advanced moves
                // Counter, and Unknown makes GetStatus time out. None may be retried or reported
                // as success.
                foreach (string mode in new[] { "Partial", "Open", "Advanced", "Unknown" })
                {
                    long testSale = Sale(productId, null, 100M, 100M, 0M).Id;
                    fake = new FakeState { ExpectedTotal = 100M, Failures = 1, Mode = mode };
                    result = Service(delegate(MiniT400Settings s) { return new FakeClient(fake); }).FiscalizeSale(testSale, true);
                    Check(fake.OpenCalls == 1 && result.AttemptCount == 1 && result.NeedsReview && !result.Success, "Ambiguous " + mode + " was retried or incorrectly confirmed.");
                }

                // Read-only GS recovery is not a fiscal command and never resends OB.
                long statusSale = Sale(productId, null, 100M, 100M, 0M).Id;
                // GetStatus times out on its first two calls and then answers; the sale must still
                // succeed with a single open.
                fake = new FakeState { ExpectedTotal = 100M, StatusFailures = 2 };
                Check(Service(delegate(MiniT400Settings s) { return new FakeClient(fake); }).FiscalizeSale(statusSale, true).Success
                      && fake.OpenCalls == 1, "Read-only status recovery failed.");

                // A failure inside O2 is payment ambiguity, not a safe retry,
                // and the receipt is never cancelled.
                foreach (string mode in new[] { "LostPayAck", "PartialPay" })
                {
                    // LostPayAck throws after the receipt closed and PartialPay before it did;
                    // both must end in NeedsReview with no CancelReceipt call.
                    long testSale = Sale(productId, null, 100M, 100M, 0M).Id;
                    fake = new FakeState { ExpectedTotal = 100M, Mode = mode };
                    result = Service(delegate(MiniT400Settings s) { return new FakeClient(fake); }).FiscalizeSale(testSale, true);
                    Check(fake.OpenCalls == 1 && fake.CancelCalls == 0 && result.NeedsReview
                        && !result.Success, "Payment response ambiguity was handled unsafely or O4 raced final O2: " + mode);
                }
                // A queued one-unit cash return (100) against the status-recovery sale.
                long saleRefund = Return(statusSale, "Cash", true);

                // Safe open failures on a return are retried and close exactly
                // one return without touching the local document.
                long returnId = saleRefund;
                // Two open failures and then success give AttemptCount 3, which is the maximum,
                // and one closed return.
                fake = new FakeState { ExpectedTotal = 100M, Failures = 2 };
                result = Service(delegate(MiniT400Settings s) { return new FakeClient(fake); }).FiscalizeReturn(returnId);
                Check(result.Success && result.AttemptCount == 3 && fake.Counter == 1, "Return retry did not close exactly one return.");
                // Device retries must leave the local return Posted.
                Check(new ReturnRepository().GetById(returnId).Status == "Posted", "Hardware retry changed local return.");

                // Concurrent cashier/history completion must wait inside the
                // shared lease and leave exactly one fiscal counter movement.
                long concurrentSale = Sale(productId, null, 100M, 100M, 0M).Id;
                // Both tasks use the same FakeState, whose one scripted failure is consumed once.
                // Two opens in total and Counter 1 show that the tasks did not each print a
                // receipt.
                fake = new FakeState { ExpectedTotal = 100M, Failures = 1 };
                MiniT400Service concurrentService = Service(delegate(MiniT400Settings s) { return new FakeClient(fake); });
                Task<MiniT400FiscalizationResult> first = Task.Run<MiniT400FiscalizationResult>(
                    delegate { return concurrentService.FiscalizeSale(concurrentSale, true); });
                Task<MiniT400FiscalizationResult> second = Task.Run<MiniT400FiscalizationResult>(
                    delegate { return concurrentService.FiscalizeSale(concurrentSale, true); });
                // WaitAll returns false after 10 seconds, so a deadlock fails this check instead
                // of hanging.
                Check(Task.WaitAll(new Task[] { first, second }, 10000)
                      && first.Result.Success && second.Result.Success
                      && fake.Counter == 1 && fake.OpenCalls == 2, "Concurrent cashier/history actions created duplicate receipt or deadlock.");

                // A shutdown requested during a retry delay must get the device
                // lease, stop further retries and block the service afterwards.
                long hardwareTimeoutSale = Sale(productId, null, 100M, 100M, 0M).Id;
                fake = new FakeState { ExpectedTotal = 100M, Failures = 2 };
                // Assigned only inside the delay callback, so it stays null unless the service
                // reached a retry delay.
                Task<bool> activeQuiesce = null;
                // The finally cancels the static shutdown quiesce so later scenarios can reach the
                // service again.
                try
                {
                    // The third argument is the delay run between attempts. Here it starts a
                    // shutdown quiesce instead of waiting, so shutdown begins during the first
                    // retry delay.
                    MiniT400Service blockedService = new MiniT400Service(
                        new MiniT400Settings { Enabled = true, FiscalizeSales = true },
                        delegate(MiniT400Settings s) { return new FakeClient(fake); },
                        delegate(int ms) { activeQuiesce = MiniT400Service.BeginShutdownQuiesceAsync(TimeSpan.FromSeconds(5)); });
                    result = blockedService.FiscalizeSale(hardwareTimeoutSale, true);
                    // The quiesce task must complete within 10 seconds and report true.
                    Check(activeQuiesce != null && activeQuiesce.Wait(10000) && activeQuiesce.Result,
                        "Shutdown did not release the device lease.");
                    // No second open may follow the quiesce, leaving the sale Pending after a
                    // single open.
                    Check(result.AttemptCount == 1 && fake.OpenCalls == 1
                          && fiscal.GetForSale(hardwareTimeoutSale).Status == "Pending",
                        "Shutdown allowed another fiscal retry.");
                    Check(blockedService.FiscalizeSale(hardwareTimeoutSale, true).Blocked && fake.OpenCalls == 1,
                        "Quiesced service accessed hardware.");
                }
                finally { MiniT400Service.CancelShutdownQuiesce(); }

                // Legacy queue rows of debt sales without a deferred record are
                // never regressed or sent to hardware.
                foreach (string status in new[] { "Pending", "Sending", "NeedsReview", "Done", "Dismissed" })
                {
                    // A debt sale whose deferred record is then deleted, leaving only a queue row
                    // in the given status.
                    Sale legacy = Sale(productId, Customer(), 100M);
                    Exec("DELETE FROM mini_t400_deferred_debt_sales WHERE sale_id=" + legacy.Id);
                    // Pending rows get no receipt numbers; the other rows carry equal before and
                    // after numbers plus an error text.
                    Exec("INSERT INTO mini_t400_receipts(sale_id,status,receipt_before,receipt_after,last_error,created_at,updated_at) VALUES("
                         + legacy.Id + ",'" + status + "',"
                         + (status == "Pending" ? "NULL,NULL" : "3181,3181")
                         + ",'legacy evidence','2026-09-06T00:00:00Z','2026-09-06T00:00:00Z')");
                    fiscal.RecoverAfterProcessRestart();
                    // Restart recovery must dismiss Pending, move Sending to NeedsReview and leave
                    // every other status as it was.
                    string expected = status == "Pending" ? "Dismissed" : status == "Sending" ? "NeedsReview" : status;
                    Check(fiscal.GetForSale(legacy.Id).Status == expected, "Unsafe legacy recovery: " + status);
                    // The factory throws if called, and the result must still be success, Blocked
                    // or NeedsReview.
                    MiniT400FiscalizationResult legacyResult = Service(delegate(MiniT400Settings s) { throw new Exception("Legacy debt reached hardware"); }).FiscalizeSale(legacy.Id, true);
                    Check(legacyResult.Success || legacyResult.Blocked || legacyResult.NeedsReview, "Legacy debt not blocked.");
                }

                VerifyReturnStockFixture();
                decimal salesBeforeMigration = Scalar("SELECT COUNT(*) FROM sales");
                // Removing the schema version key makes the next Initialize run the debt migration
                // again. Running Initialize twice must still leave exactly one pre-migration
                // backup.
                Exec("DELETE FROM app_meta WHERE key='mini_t400_debt_schema_version'");
                Database.Initialize();
                Database.Initialize();
                Check(Directory.GetFiles(Path.Combine(directory, "MigrationBackups"), "OutPOSt_before-mini-debt_*.db").Length == 1, "Pre-migration backup not idempotent.");
                Check(Scalar("SELECT COUNT(*) FROM sales") == salesBeforeMigration, "Migration changed historical sales.");
                using (SqliteConnection c = Database.OpenConnection())
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    // integrity_check returns the single row ok when the database file is
                    // consistent.
                    cmd.CommandText = "PRAGMA integrity_check"; Check(Convert.ToString(cmd.ExecuteScalar()) == "ok", "Integrity failed.");
                    cmd.CommandText = "PRAGMA foreign_key_check";
                    // foreign_key_check returns one row per violation, so an empty reader means
                    // none.
                    using (DbDataReader r = cmd.ExecuteReader()) Check(!r.Read(), "Foreign keys failed.");
                }
            }
        }

        /// <summary>
        /// Creates an active customer allowed credit up to 10000; the Guid in the name keeps each
        /// fixture customer distinct.
        /// </summary>
        private static long Customer()
        {
            return new CustomerRepository().Save(new Customer { Name = "Debt fixture " + Guid.NewGuid().ToString(), CreditAllowed = true, CreditLimit = 10000M, IsActive = true }, 1);
        }

        /// <summary>
        /// Posts a cash return against a sale already completed on the device, and has the device
        /// reject that return. Dismissing the rejected job must leave stock, cash and the posted
        /// return unchanged, while the job keeps its receipt numbers and error text.
        /// </summary>
        private static void VerifyReturnStockFixture()
        {
            long productId = new ProductRepository().Save(
                new Product { InternalCode = "12081", Name = "Банка 0,5л — synthetic fixture", UnitName = "шт", RetailPrice = 13M, IsActive = true }, 1, "SelfTest");
            Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,user_id,created_at) VALUES("
                 + productId + ",1,'ClientShopSync',20,1,'2026-08-21T00:00:00Z')");
            // Two cash sales of 15 from a stock of 20; only the second one is
            // queued for hardware fiscalization.
            Sale sale = null;
            for (int move = 0; move < 2; move++)
            {
                sale = new Sale
                {
                    WarehouseId = 1,
                    CashRegisterId = 1,
                    Items = new List<SaleItem> { new SaleItem { ProductId = productId, InternalCode = "12081", ProductName = "Банка 0,5л", UnitName = "шт", Quantity = 15M, UnitPrice = 13M } },
                    Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 195M } }
                };
                // After the loop, sale refers to the second, queued sale, and the queue calls
                // below act on it.
                new SaleRepository().PostSale(sale, 1, false, enqueueMiniT400Receipt: move == 1);
            }
            MiniT400Repository queue = new MiniT400Repository();
            queue.BeginSale(sale.Id, 3142);
            queue.MarkDone(sale.Id, 3143);
            ReturnRepository returns = new ReturnRepository();
            // The sale has one line; all 15 units are returned at 13 each, which is the 195 paid
            // back.
            SaleReturnItem item = returns.GetReturnableItems(sale.Id).Single();
            item.Quantity = 15M;
            // Expected cash before the return, so the check can show that 195 is paid out exactly
            // once.
            decimal cashBefore = new CashRepository().GetExpectedBalance(1);
            long returnId = returns.PostReturn(new SaleReturn
                {
                    SaleId = sale.Id, Items = new List<SaleReturnItem> { item },
                    Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = 195M } }
                }, 1, false, enqueueMiniT400Return: true);
            // The return is already committed here; the device rejection only
            // puts its fiscal job into review.
            queue.BeginReturn(returnId, 3181);
            queue.MarkReturnNeedsReview(returnId, "MINI-T400ME відхилив команду (NAC1): O2, код 16", 3181);
            decimal stock = new ProductRepository().GetById(productId).StockQuantity;
            Check(stock == 5M, "20 -15 -15 +15 must be 5.");
            Check(new CashRepository().GetExpectedBalance(1) == cashBefore - 195M, "Local return must pay out 195 once.");
            // This operator action must never alter the already-posted document.
            new MiniT400Service().DismissReturnNeedsReview(returnId, 1, "Synthetic RET-000005 manual reconciliation");
            Check(new ProductRepository().GetById(productId).StockQuantity == stock && new CashRepository().GetExpectedBalance(1) == cashBefore - 195M && returns.GetById(returnId).Status == "Posted", "Dismiss changed local return accounting.");
            var receipt = queue.GetForReturn(returnId);
            // The dismissed job must keep the numbers from BeginReturn and the device error text.
            Check(receipt.Status == "Dismissed" && receipt.ReceiptBefore == 3181 && receipt.ReceiptAfter == 3181 && receipt.Error.Contains("код 16"), "Return evidence lost.");
        }

        /// <summary>
        /// Builds a one-line sale of total/100 units at 100 and adds Cash and Card only when
        /// positive, then Debt for any rest. For example, (500, 100, 0) gives Cash 100 and Debt
        /// 400, and (100, 100, 0) gives Cash 100 only. hardware is passed on as the enqueue flag.
        /// </summary>
        private static Sale Sale(long product, long? customer, decimal total, decimal cash = 0M, decimal card = 0M, bool hardware = true)
        {
            Sale sale = new Sale { WarehouseId = 1, CashRegisterId = 1, CustomerId = customer,
                Items = new List<SaleItem> { new SaleItem { ProductId = product, InternalCode = "98910", ProductName = "MINI debt fixture", UnitName = "шт", Quantity = total / 100M, UnitPrice = 100M } },
                Payments = new List<Payment>() };
            if (cash > 0) sale.Payments.Add(new Payment { PaymentType = "Cash", Amount = cash });
            if (card > 0) sale.Payments.Add(new Payment { PaymentType = "Card", Amount = card });
            if (total > cash + card) sale.Payments.Add(new Payment { PaymentType = "Debt", Amount = total - cash - card });
            new SaleRepository().PostSale(sale, 1, false, enqueueMiniT400Receipt: hardware);
            return sale;
        }

        /// <summary>
        /// Returns one unit of the sale's only returnable line, since Single throws unless there is
        /// exactly one. It uses a single payment of 100 of the given type, matching the 100 unit
        /// price of the debt fixtures.
        /// </summary>
        private static long Return(long saleId, string type, bool hardware)
        {
            ReturnRepository returns = new ReturnRepository();
            SaleReturnItem item = returns.GetReturnableItems(saleId).Single();
            item.Quantity = 1;
            return returns.PostReturn(new SaleReturn { SaleId = saleId, Items = new List<SaleReturnItem> { item }, Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = type, Amount = 100M } } }, 1, false, enqueueMiniT400Return: hardware);
        }

        private static MiniT400Service Service(Func<MiniT400Settings, IMiniT400FiscalClient> factory)
        {
            // The delay callback is a no-op, so retries run back to back.
            return new MiniT400Service(new MiniT400Settings { Enabled = true, FiscalizeSales = true }, factory, delegate(int ms) { });
        }

        /// <summary>
        /// Each helper opens its own connection per statement, so no transaction spans two calls.
        /// </summary>
        private static void Exec(string sql) { using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand cmd = c.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); } }
        private static string Text(string sql) { using (SqliteConnection c = Database.OpenConnection()) using (SqliteCommand cmd = c.CreateCommand()) { cmd.CommandText = sql; return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Parses with the invariant culture, matching how Text formats the scalar.
        /// </summary>
        private static decimal Scalar(string sql) { return decimal.Parse(Text(sql), CultureInfo.InvariantCulture); }
        private static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// Any exception counts as the expected failure; the error for an accepted call is thrown
        /// after the try, so the catch cannot swallow it.
        /// </summary>
        private static void MustFail(Action action) { try { action(); } catch { return; } throw new InvalidOperationException("Unsafe operation was accepted."); }

        /// <summary>
        /// Device state shared by one scenario's clients. Failures and StatusFailures count
        /// scripted timeouts down, and Counter is reported as the last closed receipt number. Paid
        /// reaching ExpectedTotal closes the receipt, and Mode picks the failure shape. The call
        /// counters and lists let checks see what the service sent.
        /// </summary>
        private sealed class FakeState { internal int Failures, OpenCalls, CancelCalls, StatusFailures, Items; internal uint Counter; internal bool ReceiptOpen, OpenFailed; internal decimal ExpectedTotal, Paid; internal uint ProductPriceKopecks = 10000; internal byte ProductFlags = 1; internal List<string> Payments = new List<string>(); internal List<string> Adjustments = new List<string>(); internal string Mode = "Safe"; }
        /// <summary>
        /// Implements IMiniT400FiscalClient over a FakeState; every client a factory creates shares
        /// that state, so counts carry across attempts.
        /// </summary>
        private sealed class FakeClient : IMiniT400FiscalClient
        {
            private readonly FakeState state;
            internal FakeClient(FakeState value) { state = value; }
            /// <summary>
            /// StatusFailures is decremented on every call, so it throws for the first N calls; it
            /// also throws after a failed open in Unknown mode.
            /// </summary>
            public MiniT400Status GetStatus() { if (state.StatusFailures-- > 0 || state.OpenFailed && state.Mode == "Unknown") throw new TimeoutException("Fake GS timeout"); return new MiniT400Status { LastClosedReceiptNumber = state.Counter, ReceiptOpen = state.ReceiptOpen }; }
            public uint GetMonitorErrorMask() { return 0U; }
            /// <summary>
            /// Always returns one product carrying the requested start code and the scripted price
            /// and flags.
            /// </summary>
            public List<MiniT400Product> ReadProducts(uint from, uint to)
            {
                return new List<MiniT400Product> { new MiniT400Product
                {
                    Code = from, PriceKopecks = state.ProductPriceKopecks,
                    AdditionalFlags = state.ProductFlags
                } };
            }
            public void RegisterCashier(int cashierNumber, uint password) { }
            /// <summary>
            /// Failures is tested and then decremented, so Failures = 2 fails the first two opens
            /// and lets the third through. A failure sets OpenFailed and, for Open or Advanced,
            /// leaves a receipt open or moves Counter before throwing. Partial passes 1 as the
            /// exception's last argument; other modes pass 0.
            /// </summary>
            public void OpenSaleReceipt(bool isReturn)
            {
                state.OpenCalls++;
                if (state.Failures-- > 0)
                {
                    state.OpenFailed = true;
                    if (state.Mode == "Open") state.ReceiptOpen = true;
                    if (state.Mode == "Advanced") state.Counter++;
                    throw new MiniT400ResponseTimeoutException("Fake OB timeout", "OB", state.Mode == "Partial" ? 1 : 0);
                }
                state.OpenFailed = false; state.ReceiptOpen = true;
            }
            /// <summary>
            /// Returns quantity × 100 rounded to cents; for example, 5 units gives 500, matching
            /// the fixture price.
            /// </summary>
            public decimal AddSaleItem(uint code, decimal quantity, bool weighted) { state.Items++; return decimal.Round(quantity * 100M, 2, MidpointRounding.AwayFromZero); }
            public void ApplyPositionAdjustment(decimal amountUah, bool discount)
            {
                state.Adjustments.Add((discount ? "-" : "+") + amountUah.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
            /// <summary>
            /// Records type:amount using G29, so 100M prints as 100. PartialPay throws before the
            /// total check, so Counter does not move. Otherwise reaching ExpectedTotal closes the
            /// receipt and increments Counter, and LostPayAck throws only after that. Returns the
            /// change, Paid minus ExpectedTotal.
            /// </summary>
            public decimal Pay(int paymentType, decimal amountUah)
            { state.Payments.Add(paymentType.ToString() + ":" + amountUah.ToString("G29", System.Globalization.CultureInfo.InvariantCulture)); state.Paid += amountUah; if (state.Mode == "PartialPay") throw new MiniT400ResponseTimeoutException("Fake partial payment response", "O2", 1); if (state.Paid == state.ExpectedTotal) { state.ReceiptOpen = false; state.Counter++; } if (state.Mode == "LostPayAck") throw new MiniT400ResponseTimeoutException("Fake lost final payment ACK", "O2", 0); return state.Paid - state.ExpectedTotal; }
            /// <summary>
            /// Throws so that any report request during these scenarios ends the run.
            /// </summary>
            public void PrintDailyReport(bool zReport, uint reportPassword) { throw new InvalidOperationException("Debt fixture must not print reports."); }
            /// <summary>
            /// Counted so the payment-ambiguity scenarios can require that no receipt was
            /// cancelled.
            /// </summary>
            public void CancelReceipt() { state.CancelCalls++; state.ReceiptOpen = false; }
            public void Dispose() { }
        }
    }
}
