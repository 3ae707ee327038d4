/*
 * Runs an in-process self-test of the fiscal-printer integration and throws
 * InvalidOperationException on the first failed expectation. It first checks pure decisions:
 * prompt gating by settings and role, report timeouts, reply parsing and receipt-amount
 * validation. It then points the database at a throwaway file under the temp folder and drives
 * MiniT400Service against the scripted Device fake. Each Device mode scripts one printer
 * behaviour: delayed or lost replies, rounding drift, cash-rounded balances, early closure. The
 * counters the fake records (reports, opens, cancels, payments) show whether the service retried,
 * cancelled or resent anything. The scenarios share one open cash shift and one stock product, so
 * their order matters: the mismatched sale left for review is what blocks the later Z report.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Views;

namespace OutPOSt.Infrastructure
{
    internal static class MiniT400ShiftReportsSelfTest
    {
        /// <summary>
        /// Every expectation is checked in sequence, so the first failing Check or Fail stops the
        /// run with its message and skips everything after it.
        /// </summary>
        internal static void Run()
        {
            // Both prompts must default to off on a fresh settings object, so nothing is printed
            // unless an operator turns it on.
            Check(!new MiniT400Settings().AskXReportOnShiftOpen && !new MiniT400Settings().AskZReportOnShiftClose, "Shift report prompts must be opt-in.");
            var admin = new User { Id = 1, RoleCode = "Admin" };
            var settings = new MiniT400Settings { Enabled = true, AskXReportOnShiftOpen = true };
            // With only the X toggle set, the open-shift prompt (false) must be offered and the
            // close-shift prompt (true) must not.
            Check(MiniT400ShiftReportPrompt.ShouldOffer(settings, admin, false) && !MiniT400ShiftReportPrompt.ShouldOffer(settings, admin, true), "Independent X/Z toggles failed.");
            settings.AskZReportOnShiftClose = true;
            Check(MiniT400ShiftReportPrompt.ShouldOffer(settings, admin, true), "Z prompt not enabled.");
            // Only an explicit Yes leads to printing; No and Cancel both count as declining.
            Check(!MiniT400ShiftReportPrompt.ShouldPrintFromChoice(settings, admin, true, MessageBoxResult.No)
                && !MiniT400ShiftReportPrompt.ShouldPrintFromChoice(settings, admin, false, MessageBoxResult.Cancel)
                && MiniT400ShiftReportPrompt.ShouldPrintFromChoice(settings, admin, true, MessageBoxResult.Yes), "Yes/No report decision failed.");
            // A cashier holding only the cash.shift permission must not be offered a fiscal
            // report, even with both prompts enabled.
            Check(!MiniT400ShiftReportPrompt.ShouldOffer(settings, new User { RoleCode = "Cashier", Permissions = new HashSet<string> { "cash.shift" } }, true), "CashShift alone must not grant fiscal-report rights.");
            settings.Enabled = false;
            Check(!MiniT400ShiftReportPrompt.ShouldOffer(settings, admin, false), "Disabled MINI offered a report.");
            // The daily-report timeout has a floor: a configured 3000 ms is raised to 120000 ms,
            // while 150000 ms is kept as is.
            Check(MiniT400ProtocolClient.GetDailyReportResponseTimeout(3000) == 120000 && MiniT400ProtocolClient.GetDailyReportResponseTimeout(150000) == 150000, "Report timeout floor failed.");
            // The fiscal deadline counts down from the original start and a busy reply does not
            // restart it: 119999 ms elapsed of 120000 leaves 1 ms, and exactly 120000 elapsed must
            // throw.
            Check(MiniT400ProtocolClient.RemainingFiscalResponseTime(120000, 119999) == 1, "Fiscal deadline was reset by a busy response.");
            Fail(() => { MiniT400ProtocolClient.RemainingFiscalResponseTime(120000, 120000); });
            // Builds a 9-byte O1 reply: a leading status byte of 1, then the amount in kopecks as
            // an 8-byte integer, so 10001 must parse as 100.01.
            byte[] itemReply = new byte[9];
            itemReply[0] = 1;
            Buffer.BlockCopy(BitConverter.GetBytes(10001L), 0, itemReply, 1, 8);
            Check(MiniT400ProtocolClient.ParseSaleItemAmount(itemReply) == 100.01m, "O1 signed little-endian amount failed.");
            // An O2 balance is a signed kopeck count: -1 means 0.01 still owed and 200 means 2.00
            // change.
            Check(MiniT400ProtocolClient.ParsePaymentBalance(BitConverter.GetBytes(-1L)) == -0.01m, "O2 underpayment sign failed.");
            Check(MiniT400ProtocolClient.ParsePaymentBalance(BitConverter.GetBytes(200L)) == 2m, "O2 change failed.");
            // Rejected O1 replies: one byte too short, a status byte of 6 instead of 1, and a
            // negative line amount. An empty O2 reply must also be rejected.
            Fail(() => { MiniT400ProtocolClient.ParseSaleItemAmount(new byte[8]); });
            itemReply[0] = 6;
            Fail(() => { MiniT400ProtocolClient.ParseSaleItemAmount(itemReply); });
            itemReply[0] = 1;
            Buffer.BlockCopy(BitConverter.GetBytes(-1L), 0, itemReply, 1, 8);
            Fail(() => { MiniT400ProtocolClient.ParseSaleItemAmount(itemReply); });
            Fail(() => { MiniT400ProtocolClient.ParsePaymentBalance(new byte[0]); });
            // Tenders that sum exactly to matching totals pass. A short sum (99.99), amounts with
            // sub-kopeck fractions (40.005 + 59.995), or differing totals must all throw.
            MiniT400Service.ValidateReceiptAmounts(100m, 100m, new[] { 40m, 60m });
            Fail(() => MiniT400Service.ValidateReceiptAmounts(100m, 100m, new[] { 99.99m }));
            Fail(() => MiniT400Service.ValidateReceiptAmounts(100m, 100m, new[] { 40.005m, 59.995m }));
            Fail(() => MiniT400Service.ValidateReceiptAmounts(100m, 99.99m, new[] { 100m }));
            // A unique folder per run keeps the database file apart from any earlier run.
            string root = Path.Combine(Path.GetTempPath(), "OutPOSt-MiniShiftReports-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Disposing the returned scope ends the redirection to the test database once the
            // block exits.
            using (Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(root, "test.db")))
            {
                Database.Initialize();
                var x = new Device();
                Check(Service(x).PrintReport(false).Success && x.Reports == 1, "X report failed.");
                var z = new Device();
                var hub = Service(z);
                // A Z report must print once and leave the device shift closed.
                Check(hub.PrintReport(true).Success && z.Reports == 1 && !z.ShiftOpen, "Z report failed.");
                // Reusing the same service and device, a second Z must see the closed shift and
                // report AlreadyClosed without printing again.
                Check(hub.PrintReport(true).AlreadyClosed && z.Reports == 1, "Already-closed shift received a duplicate Z.");
                var delayed = new Device { Mode = "DelayedZ" };
                // DelayedZ keeps the shift open until the third status poll after printing, so the
                // service must keep polling rather than call the report failed.
                Check(Service(delayed).PrintReport(true).Success && delayed.Reports == 1, "Delayed Z status was treated as failure.");
                var reconciled = new Device { Mode = "LostZ" };
                // LostZ closes the shift but then loses the reply; the service must reconcile
                // through the device status and not send the report again.
                Check(Service(reconciled).PrintReport(true).Success && reconciled.Reports == 1, "Lost Z acknowledgement was resent or not reconciled.");
                var unknownX = new Device { Mode = "LostX" };
                // A lost X reply cannot be confirmed through shift state, so the result must be
                // NeedsReview with exactly one print attempt.
                Check(Service(unknownX).PrintReport(false).NeedsReview && unknownX.Reports == 1, "Unknown X must not be called successful or retried.");
                var unknownZ = new Device { Mode = "UnknownZ" };
                // UnknownZ makes every status read after printing time out, so the outcome stays
                // unknown and must not be resent.
                Check(Service(unknownZ).PrintReport(true).NeedsReview && unknownZ.Reports == 1, "Unknown Z was resent or treated as complete.");
                var rejected = new Device { Mode = "Rejected" };
                // A rejected report must throw and must not be retried; Reports counts the one
                // attempt.
                Fail(() => Service(rejected).PrintReport(true));
                Check(rejected.Reports == 1, "Rejected Z was repeated.");
                var receiptOpen = new Device { ReceiptOpen = true };
                // An open receipt or a nonzero monitor error mask must stop the report before any
                // print attempt.
                Fail(() => Service(receiptOpen).PrintReport(true));
                Check(receiptOpen.Reports == 0, "Z ran over an open receipt.");
                var monitor = new Device { Monitor = 8 };
                Fail(() => Service(monitor).PrintReport(false));
                Check(monitor.Reports == 0, "Report ignored a monitor error.");
                // For each outcome, a local shift is closed while the background print is still
                // blocked on finish. This shows the local close does not wait on the printer, and
                // that none of the three outcomes reopens the shift.
                string[] outcomes = new[] { "Success", "Uncertain", "Failure" };
                for (int oi = 0; oi < outcomes.Length; oi++)
                {
                    string outcome = outcomes[oi];
                    var cashRepo = new CashRepository();
                    cashRepo.OpenShift(1, 10000m, 1);
                    using (var started = new ManualResetEventSlim())
                    using (var finish = new ManualResetEventSlim())
                    {
                        // The delegate signals started and then waits for finish. The 10-second
                        // limit makes the print end by itself if the test never releases it.
                        Task<MiniT400ReportResult> printing = MiniT400ShiftReportPrompt.PrintInBackgroundAsync(delegate
                        {
                            started.Set();
                            if (!finish.Wait(TimeSpan.FromSeconds(10)))
                            {
                                throw new TimeoutException("Synthetic printer release timeout");
                            }
                            if (outcome == "Failure")
                            {
                                throw new IOException("Synthetic printer failure after local shift close");
                            }
                            return new MiniT400ReportResult { Success = outcome == "Success", NeedsReview = outcome == "Uncertain" };
                        });
                        try
                        {
                            Check(started.Wait(TimeSpan.FromSeconds(5)), "Background printer did not start.");
                            // printing must still be incomplete here, because finish has not been
                            // set yet.
                            Check(!printing.IsCompleted && cashRepo.CloseShift(1, 10000m, 1).Status == "Closed" && cashRepo.GetOpenShift(1) == null, "Local cash shift waited for or depended on the MINI report.");
                        }
                        finally
                        {
                            // Releasing in finally lets the background task end even when a Check
                            // above throws.
                            finish.Set();
                        }
                        if (outcome == "Failure")
                        {
                            // A printer exception thrown after the local close must surface
                            // through the task's result.
                            Fail(() => printing.GetAwaiter().GetResult());
                        }
                        else
                        {
                            Check(printing.GetAwaiter().GetResult().Success == (outcome == "Success"), "Background report result changed.");
                        }
                        Check(cashRepo.GetOpenShift(1) == null, "Report outcome reopened the local shift.");
                    }
                }

                // The fixture's code 98234 matches the code the fake prints at 100.00, and the
                // opening movement gives 100 units of stock for every sale that follows.
                long product = new ProductRepository().Save(new Product { InternalCode = "98234", Name = "Synthetic MINI report/payment fixture", UnitName = "шт", RetailPrice = 100m, PurchasePrice = 10m, IsActive = true }, 1L, "SelfTest");
                Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + product + ",1,'Opening',100,10,1,'2026-10-08T00:00:00Z')");
                // This shift stays open for all the sale and return scenarios below.
                new CashRepository().OpenShift(1, 10000m, 1);
                Sale sale = null;
                // Each drift value makes the device price the 100.00 line one kopeck off. The
                // service must apply one opposite adjustment, bringing the device total back to
                // 100.00, before paying the original 40 + 60 in one receipt.
                foreach (decimal drift in new[] { 0.01m, -0.01m })
                {
                    Sale repairableInDevice = Sale(product, 40m, 60m);
                    var repaired = new Device { LineDrift = drift };
                    // The baselines are read after the sale is posted, so they only catch changes
                    // caused by the hardware correction itself.
                    decimal cashBeforeRepair = new CashRepository().GetExpectedBalance(1);
                    decimal stockBeforeRepair = new ProductRepository().GetById(product).StockQuantity;
                    Check(Service(repaired).FiscalizeSale(repairableInDevice.Id, true).Success && repaired.Payments.SequenceEqual(new[] { 40m, 60m }) && repaired.Counter == 1 && repaired.Cancels == 0, "Device rounding drift did not close one receipt with the original tenders.");
                    Check(repaired.Adjustments.Single() == -drift && repaired.Total == 100m, "O1 acknowledged amount was not corrected to the local line total.");
                    Check(new CashRepository().GetExpectedBalance(1) == cashBeforeRepair && new ProductRepository().GetById(product).StockQuantity == stockBeforeRepair, "Hardware correction changed local cash or stock.");
                    sale = repairableInDevice;
                }
                var returns = new ReturnRepository();
                var line = returns.GetReturnableItems(sale.Id).Single();
                line.Quantity = 1m;
                // Returns one unit of the last drift-repaired sale for 100 in cash; the device
                // drifts again and the return must still pay exactly 100.
                long saleReturn = returns.PostReturn(new SaleReturn { SaleId = sale.Id, Items = new List<SaleReturnItem> { line }, Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = 100m } } }, 1, false, true);
                var returnRepaired = new Device { LineDrift = 0.01m };
                Check(Service(returnRepaired).FiscalizeReturn(saleReturn).Success && returnRepaired.Counter == 1 && returnRepaired.Payments.Single() == 100m, "Return did not use acknowledged O1 totals.");
                long fractionalProduct = new ProductRepository().Save(new Product { InternalCode = "98235", Name = "Synthetic weighted rounding fixture", UnitName = "кг", RetailPrice = 416.11m, PurchasePrice = 10m, IsWeighted = true, IsActive = true }, 1L, "SelfTest");
                Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + fractionalProduct + ",1,'Opening',10,10,1,'2026-10-08T00:00:00Z')");
                // 0.27 kg at 416.11 is 112.3497, rounded to 112.35. The fake prices the line at
                // 112.35 + 0.01 drift, so one -0.01 adjustment must restore 112.35.
                var fractionalSale = new Sale { WarehouseId = 1, CashRegisterId = 1, Items = new List<SaleItem> { new SaleItem { ProductId = fractionalProduct, InternalCode = "98235", ProductName = "Synthetic weighted fixture", UnitName = "кг", Quantity = .27m, UnitPrice = 416.11m } }, Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 112.35m } } };
                new SaleRepository().PostSale(fractionalSale, 1, false, true, null, false);
                var weighted = new Device { LineDrift = .01m };
                Check(Service(weighted).FiscalizeSale(fractionalSale.Id, true).Success && weighted.Counter == 1 && weighted.WeightedItems == 1 && weighted.Payments.Single() == 112.35m && weighted.Total == 112.35m && weighted.Adjustments.Single() == -.01m, "Fractional weighted receipt did not reconcile a one-kopeck device drift.");
                var early = Sale(product, 40m, 60m);
                // EarlyClose closes the receipt on the first O2 with a zero balance even though 60
                // is still unpaid. The service must stop after one payment and flag the sale for
                // review.
                var earlyClose = new Device { Mode = "EarlyClose" };
                Check(Service(earlyClose).FiscalizeSale(early.Id, true).NeedsReview && earlyClose.Payments.Count == 1 && earlyClose.Cancels == 0 && earlyClose.Counter == 1, "Unexpected early O2 closure sent another payment, cancelled, or silently marked Done.");
                var mismatch = Sale(product, 100m, 0m);
                // Lowering the stored payment to 99.99 makes the tenders disagree with the 100.00
                // total, so the service must refuse before opening a receipt.
                Exec("UPDATE payments SET amount=99.99 WHERE sale_id=" + mismatch.Id.ToString());
                var device = new Device();
                Check(Service(device).FiscalizeSale(mismatch.Id, true).NeedsReview && device.Opens == 0 && device.Payments.Count == 0, "Payment mismatch reached receipt opening.");
                var guarded = new Device();
                // The mismatched sale left in review must block a Z report, so this device is
                // never asked to print.
                Fail(() => Service(guarded).PrintReport(true));
                Check(guarded.Reports == 0, "Unresolved receipt did not block Z.");
                var underpayment = Sale(product, 100m, 0m);
                // Underpaid answers every O2 with -0.01, so the only 100 tender leaves a balance
                // that must go to review without a retry or a cancel.
                var underpaid = new Device { Mode = "Underpaid" };
                Check(Service(underpaid).FiscalizeSale(underpayment.Id, true).NeedsReview && underpaid.Payments.Count == 1 && underpaid.Cancels == 0 && underpaid.Opens == 1, "A negative final O2 balance was silently retried, cancelled, or confirmed.");
                // Each triple is total, cash, card. In the first, 8.58 cash returns 8.58 - 275.6 =
                // -267.02 because the fake rounds the total to 0.1 for cash. The card payment must
                // still be the original 267, giving payment types 0 then 2.
                foreach (decimal[] interim in new[] { new[] { 275.58m, 8.58m, 267m }, new[] { 267.92m, 250m, 17.92m } })
                {
                    var mixed = Sale(product, interim[1], interim[2], interim[0]);
                    var interimRounding = new Device { Mode = "CashRoundInterim" };
                    decimal cashBefore = new CashRepository().GetExpectedBalance(1);
                    decimal stockBefore = new ProductRepository().GetById(product).StockQuantity;
                    Check(Service(interimRounding).FiscalizeSale(mixed.Id, true).Success && interimRounding.Counter == 1 && interimRounding.Opens == 1 && interimRounding.Cancels == 0 && interimRounding.Payments.SequenceEqual(new[] { interim[1], interim[2] }) && interimRounding.PaymentTypes.SequenceEqual(new[] { 0, 2 }), "Cash-rounded intermediate O2 stopped the original mixed tenders.");
                    Check(new CashRepository().GetExpectedBalance(1) == cashBefore && new ProductRepository().GetById(product).StockQuantity == stockBefore, "Intermediate cash rounding changed local cash or stock.");
                    var mixedReturnLine = returns.GetReturnableItems(mixed.Id).Single();
                    mixedReturnLine.Quantity = 1m;
                    long mixedReturn = returns.PostReturn(new SaleReturn { SaleId = mixed.Id, Items = new List<SaleReturnItem> { mixedReturnLine }, Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = interim[1] }, new ReturnPayment { PaymentType = "Card", Amount = interim[2] } } }, 1, false, true);
                    // The mixed return must keep the same two tenders through the same
                    // cash-rounded interim balance.
                    var mixedReturnDevice = new Device { Mode = "CashRoundInterim" };
                    Check(Service(mixedReturnDevice).FiscalizeReturn(mixedReturn).Success && mixedReturnDevice.Cancels == 0 && mixedReturnDevice.Counter == 1 && mixedReturnDevice.Payments.SequenceEqual(new[] { interim[1], interim[2] }) && mixedReturnDevice.PaymentTypes.SequenceEqual(new[] { 0, 2 }), "Mixed return did not preserve tenders through an intermediate cash-rounded balance.");
                    var finalMismatch = Sale(product, interim[1], interim[2], interim[0]);
                    // CashRoundStays also rounds the final balance. 275.58 paid against 275.6
                    // leaves -0.02, and 267.92 against 267.9 closes with +0.02. Either nonzero
                    // final balance must go to review.
                    var badRounding = new Device { Mode = "CashRoundStays" };
                    Check(Service(badRounding).FiscalizeSale(finalMismatch.Id, true).NeedsReview && badRounding.Cancels == 0 && badRounding.Payments.Count == 2 && badRounding.Payments.SequenceEqual(new[] { interim[1], interim[2] }), "Nonzero final O2 was accepted as rounding or changed a tender.");
                }
                // BadPartial answers the first O2 with a balance of -1 that does not fit the 8.58
                // just paid; LostPartial loses that reply. In both cases the card tender must
                // never be sent.
                foreach (string mode in new[] { "BadPartial", "LostPartial" })
                {
                    var partial = Sale(product, 8.58m, 267m, 275.58m);
                    var inconsistent = new Device { Mode = mode };
                    Check(Service(inconsistent).FiscalizeSale(partial.Id, true).NeedsReview && inconsistent.Payments.Count == 1 && inconsistent.Cancels == 0 && inconsistent.Opens == 1, "Failed partial O2 was cancelled, followed by another tender, or silently retried.");
                }
            }
        }
        /// <summary>
        /// The factory delegate returns the same device every time, so counters add up across every
        /// call the service makes.
        /// </summary>
        private static MiniT400Service Service(Device device)
        {
            return new MiniT400Service(new MiniT400Settings { Enabled = true, FiscalizeSales = true }, delegate { return device; }, delegate { });
        }
        /// <summary>
        /// Posts a one-line sale of a single unit priced at total and adds only the nonzero
        /// tenders. Every sale here uses internal code 98234, whatever product id is passed.
        /// </summary>
        private static Sale Sale(long product, decimal cash, decimal card, decimal total = 100m)
        {
            var sale = new Sale { WarehouseId = 1, CashRegisterId = 1, Items = new List<SaleItem> { new SaleItem { ProductId = product, InternalCode = "98234", ProductName = "Synthetic MINI fixture", UnitName = "шт", Quantity = 1m, UnitPrice = total } }, Payments = new List<Payment>() };
            if (cash > 0) sale.Payments.Add(new Payment { PaymentType = "Cash", Amount = cash });
            if (card > 0) sale.Payments.Add(new Payment { PaymentType = "Card", Amount = card });
            new SaleRepository().PostSale(sale, 1, false, true, null, false);
            return sale;
        }
        /// <summary>
        /// Runs raw SQL against the active test database to set up states that the repositories
        /// cannot produce.
        /// </summary>
        private static void Exec(string sql)
        {
            using (var cn = Database.OpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
        /// <summary>
        /// Any exception type counts as the expected rejection; completing normally is the failure.
        /// </summary>
        private static void Fail(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
                return;
            }
            throw new InvalidOperationException("Unsafe operation was accepted.");
        }
        /// <summary>
        /// Scripted fake printer. Mode picks a failure script, and the public counters let tests
        /// check what the service sent.
        /// </summary>
        private sealed class Device : IMiniT400FiscalClient, IDisposable
        {
            internal bool ReceiptOpen;
            internal int Reports;
            internal int Opens;
            internal int Cancels;
            internal int Polls;
            internal int WeightedItems;
            internal uint Monitor;
            internal uint Counter;
            internal decimal LineDrift;
            internal decimal Total;
            internal decimal Paid;
            public MiniT400Status GetStatus()
            {
                // Both branches only apply after a report has been printed, so status checks made
                // before printing are unaffected.
                if (Reports > 0 && Mode == "UnknownZ")
                {
                    throw new TimeoutException("Synthetic report read timeout");
                }
                if (Reports > 0 && Mode == "DelayedZ")
                {
                    Polls++;
                    if (Polls >= 3)
                    {
                        ShiftOpen = false;
                    }
                }
                // Counter serves as the last closed receipt number, so each receipt the fake
                // closes moves it forward by one.
                return new MiniT400Status { ShiftOpen = ShiftOpen, ReceiptOpen = ReceiptOpen, LastClosedReceiptNumber = Counter };
            }
            public uint GetMonitorErrorMask()
            {
                return Monitor;
            }
            public List<MiniT400Product> ReadProducts(uint fromCode, uint toCode)
            {
                // Returns only the starting code of the requested range: code 98235 gets 41611
                // kopecks with flags 9, and any other code gets 10000 with flags 1.
                return new List<MiniT400Product> { new MiniT400Product { Code = fromCode, PriceKopecks = fromCode == 98235 ? 41611u : 10000u, AdditionalFlags = fromCode == 98235 ? (byte)9 : (byte)1 } };
            }
            public void RegisterCashier(int cashierNumber, uint password) { }
            public void OpenSaleReceipt(bool isReturn)
            {
                Opens++;
                ReceiptOpen = true;
                Total = Paid = 0m;
            }
            public decimal AddSaleItem(uint code, decimal quantity, bool weighted)
            {
                if (weighted) WeightedItems++;
                // The line is rounded to kopecks away from zero before LineDrift is added, e.g.
                // 0.27 × 416.11 = 112.3497 → 112.35, plus 0.01 → 112.36.
                decimal amount = Decimal.Round(quantity * (code == 98235 ? 416.11m : 100m), 2, MidpointRounding.AwayFromZero) + LineDrift;
                Total += amount;
                return amount;
            }
            public void ApplyPositionAdjustment(decimal amountUah, bool discount)
            {
                decimal signed = discount ? -amountUah : amountUah;
                Total += signed;
                Adjustments.Add(signed);
            }
            /// <summary>
            /// Returns the balance as Paid minus Total: negative while money is owed, positive as
            /// change. Payments and types are recorded before any scripted failure, so lost or bad
            /// replies still count as sent.
            /// </summary>
            public decimal Pay(int paymentType, decimal amountUah)
            {
                Payments.Add(amountUah);
                Paid += amountUah;
                PaymentTypes.Add(paymentType);
                if (Mode == "LostPartial") throw new MiniT400ResponseTimeoutException("Synthetic partial O2 response lost", "O2", 0, null);
                if (Mode == "BadPartial") return -1m;
                if (Mode == "CashRoundInterim" || Mode == "CashRoundStays")
                {
                    // Cash (type 0) that leaves the receipt short is measured against the total
                    // rounded to 0.1, as in 275.58 → 275.6.
                    if (paymentType == 0 && Paid < Total) return Paid - Decimal.Round(Total, 1, MidpointRounding.AwayFromZero);
                }
                if (Mode == "CashRoundStays")
                {
                    decimal roundedTotal = Decimal.Round(Total, 1, MidpointRounding.AwayFromZero);
                    if (Paid >= roundedTotal)
                    {
                        ReceiptOpen = false;
                        Counter++;
                    }
                    return Paid - roundedTotal;
                }
                if (Mode == "Underpaid") return -.01m;
                if (Mode == "EarlyClose")
                {
                    ReceiptOpen = false;
                    Counter++;
                    return 0m;
                }
                // By default the receipt closes only on an exact match; overpayment returns
                // positive change but leaves it open.
                if (Paid == Total)
                {
                    ReceiptOpen = false;
                    Counter++;
                }
                return Paid - Total;
            }
            public void PrintDailyReport(bool zReport, uint reportPassword)
            {
                // The attempt is counted before any scripted rejection or lost reply, so tests can
                // tell one attempt from a resend.
                Reports++;
                if (Mode == "Rejected")
                {
                    throw new MiniT400ProtocolException("Synthetic rejected OC", false, true);
                }
                // DelayedZ and UnknownZ leave the shift open here; DelayedZ closes it later during
                // status polling.
                if (zReport && Mode != "DelayedZ" && Mode != "UnknownZ")
                {
                    ShiftOpen = false;
                }
                // The lost-reply modes throw after the Z shift state has already changed, so the
                // device did act even though no reply came back.
                if (Mode == "LostZ" || Mode == "LostX" || Mode == "UnknownZ")
                {
                    throw new MiniT400ResponseTimeoutException("Synthetic lost OC reply", "OC", 0, null);
                }
            }
            public void CancelReceipt()
            {
                Cancels++;
                ReceiptOpen = false;
            }
            public void Dispose() { }
            internal bool ShiftOpen = true;
            internal string Mode = "Normal";
            internal readonly List<decimal> Adjustments = new List<decimal>();
            internal readonly List<decimal> Payments = new List<decimal>();
            internal readonly List<int> PaymentTypes = new List<int>();
        }
    }
}
