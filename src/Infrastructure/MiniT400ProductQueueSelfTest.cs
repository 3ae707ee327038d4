/*
 * Runs an end-to-end self-check of the MINI-T400 product queue against a throwaway SQLite database
 * in a new temporary folder, throwing InvalidOperationException at the first failed assertion and
 * counting passed ones in AssertionCount. Run seeds settings and products, posts purchase sessions
 * through Post so that posting itself enqueues jobs, then drives MiniT400Service.ProcessProductJob
 * against the in-memory Device fake while shifting simulated time, device state and licence
 * decisions. Device counts reads and writes and can inject read failures, lost acknowledgements,
 * open receipts, monitor errors and callbacks. RunCodeMatchingScenarios runs last because it
 * builds on the products, cards and map rows the earlier steps leave behind.
 */
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OutPOSt.Infrastructure
{
    internal static class MiniT400ProductQueueSelfTest
    {
        /// <summary>
        /// Reset at the start of Run and raised by Check only after a condition passes, so after a
        /// failure it holds how many assertions passed before the throw.
        /// </summary>
        internal static int AssertionCount { get; private set; }

        /// <summary>
        /// Each step depends on the job, card and map state left by the step before it, so steps
        /// cannot be reordered or run alone; all database work must stay inside the using scopes
        /// below.
        /// </summary>
        internal static void Run()
        {
            AssertionCount = 0;
            // A GUID-named folder keeps each run apart from earlier runs and from the normal data
            // directory.
            string folder = Path.Combine(Path.GetTempPath(), "OutPOSt-MiniProducts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Captured so the finally block can put it back; restoring null removes the variable
            // again if it was unset before.
            string previous = Environment.GetEnvironmentVariable("OUTPOST_QA_DATA_DIRECTORY");
            try
            {
                Environment.SetEnvironmentVariable("OUTPOST_QA_DATA_DIRECTORY", folder);
                // Both overrides are scoped by using, so the test database and the QA licensed
                // entitlement are undone when the block exits, even when a Check throws.
                using (Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(folder, "test.db")))
                using (DesktopEntitlement.UseQaLicensed())
                {
                    // Called inside the override scope so it acts on test.db.
                    Database.Initialize();
                    // Auto-sync must be saved as enabled before any posting, because the
                    // disabled-mode step later shows that posting enqueues nothing while it is
                    // off.
                    var settings = new MiniT400Settings
                    {
                        Enabled = true, PortName = "COM_TEST",
                        AutoSyncPurchaseProducts = true, VerifyProductWrites = false
                    };
                    new MiniT400SettingsService().Save(settings);
                    // A fresh service instance reads the value back, so this proves it was
                    // persisted rather than held in memory.
                    Check(new MiniT400SettingsService().Load().AutoSyncPurchaseProducts, "Auto setting roundtrip");
                    var queue = new MiniT400ProductQueueRepository();
                    var products = new ProductRepository();
                    // Internal code 98971 is also the device card key the checks read back, so
                    // products meet cards through their internal code.
                    long first = products.Save(new Product
                    {
                        InternalCode = "98971", Name = "Вода тестова",
                        UnitName = "шт", RetailPrice = 20, IsActive = true
                    }, 1, "SelfTest");
                    long weighted = products.Save(new Product
                    {
                        InternalCode = "98972", Name = "Цукор тестовий",
                        UnitName = "кг", RetailPrice = 35, IsWeighted = true, IsActive = true
                    }, 1, "SelfTest");
                    // Both products go into one session; the count of 2 shows that posting added
                    // one job per product.
                    Post(first, weighted);
                    Check(Scalar("SELECT COUNT(*) FROM mini_t400_product_jobs") == 2, "Posting atomically queued every product");
                    // Both clocks are captured once and passed explicitly, so retry delays are
                    // simulated by adding to utcTime instead of waiting; Summary and RecoverToday
                    // only take the local time.
                    DateTime localTime = DateTime.Now, utcTime = DateTime.UtcNow;
                    // 20 is the batch limit passed to every Due call in this test.
                    var due = queue.Due(localTime, utcTime, 20);
                    Check(due.Count == 2, "Due jobs from actual posting time");
                    // Any read starting at code 98972 throws IOException, so the weighted job
                    // fails while the first one succeeds.
                    var device = new Device { FailReadCode = 98972 };
                    // The factory returns the same Device every time, so cards and counters carry
                    // over between jobs and across every service instance built here.
                    var service = new MiniT400Service(settings, endpoint => device);
                    Check(service.ProcessProductJob(due.First(x => x.ProductId == first), localTime, utcTime), "New card confirmed");
                    // One write, and the barcode equals the code: a product saved with no barcodes
                    // gets its code as the card barcode.
                    Check(device.Writes == 1 && device.Cards[98971].Barcode == 98971, "New card barcode fallback");
                    // The weighted job returns false because its read throws, yet it must stay
                    // pending rather than be dropped.
                    Check(!service.ProcessProductJob(due.First(x => x.ProductId == weighted), localTime, utcTime), "Partial failure retained");
                    Check(new MiniT400ProductQueueRepository().Summary(localTime).Pending == 1, "Queue survives repository recreation");
                    // Traced boundary: after the failure at utcTime nothing is due at +299 seconds
                    // and the job is due at +300 seconds, which pins the retry delay at exactly
                    // five minutes.
                    Check(queue.Due(localTime, utcTime.AddSeconds(299), 20).Count == 0
                          && queue.Due(localTime, utcTime.AddMinutes(5), 20).Count == 1, "Exactly five-minute retry");
                    // Zero matches no code used here, so reads stop failing.
                    device.FailReadCode = 0;
                    Check(service.ProcessProductJob(queue.Due(localTime, utcTime.AddMinutes(5), 20).Single(), localTime,
                        utcTime.AddMinutes(5)), "Weighted new product retried");
                    // Confirms that the retry wrote the weighted flag and that a confirmed job is
                    // not returned again an hour later.
                    Check(device.Cards[98972].IsWeighted && queue.Due(localTime, utcTime.AddHours(1), 20).Count == 0, "Finished queue no rescanning");

                    // Replaying the already confirmed due[0] must return false with no new device
                    // read.
                    int reads = device.Reads;
                    Check(!service.ProcessProductJob(due[0], localTime, utcTime) && device.Reads == reads,
                          "Completed job causes no device I/O");

                    // Recovery must leave confirmed jobs alone and add no rows: still two jobs,
                    // none pending.
                    queue.RecoverToday(settings, localTime);
                    Check(queue.Summary(localTime).Pending == 0
                          && Scalar("SELECT COUNT(*) FROM mini_t400_product_jobs") == 2,
                          "Startup recovery does not reopen confirmed sessions");

                    // Known catalog transition preserves unrelated RRO fields, including barcode and flags.
                    var existing = device.Cards[98971];
                    // Set directly on the stored card without counting a write, as if programmed
                    // on the till itself; the update path has to carry these values over.
                    existing.Department = 7; existing.Quantity1000 = 250;
                    existing.Barcode = 4821234567890UL; existing.Name = "Назва каси";
                    // 0x40 lies outside the 0x0F mask that UpdateExistingProductForOutpost
                    // rebuilds, so the bit survives only if the service updates the card it read
                    // instead of recreating it.
                    existing.AdditionalFlags |= 0x40;
                    var changed = products.GetById(first); changed.RetailPrice = 27;
                    products.Save(changed, 1, "SelfTest");
                    // The session id is reused much later for the rolled-back enqueue.
                    long secondSession = Post(first);
                    // Due is queried at the current time because this job is created after utcTime
                    // was captured.
                    var next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    Check(service.ProcessProductJob(next, localTime, utcTime), "New posted session restarts worker");
                    Check(device.Cards[98971].PriceUah == 27 && device.Cards[98971].Department == 7
                          && device.Cards[98971].Barcode == 4821234567890UL && device.Cards[98971].Quantity1000 == 250
                          && (device.Cards[98971].AdditionalFlags & 0x40) != 0, "Preserved RRO fields");

                    changed = products.GetById(first); changed.RetailPrice = 30;
                    products.Save(changed, 1, "SelfTest");
                    Post(first);
                    next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    // The fake stores the card and then throws TimeoutException, as if the device
                    // applied the write but the reply was lost.
                    device.LostWriteAck = true;
                    Check(!service.ProcessProductJob(next, localTime, utcTime)
                          && queue.Summary(localTime).Pending == 1, "Lost ACK remains pending");
                    int writes = device.Writes;
                    device.LostWriteAck = false;
                    // On retry the card already holds price 30, so the job must confirm while
                    // Writes stays unchanged.
                    Check(service.ProcessProductJob(next, localTime, utcTime.AddMinutes(5))
                          && device.Writes == writes, "Lost ACK reconciled without duplicate write");

                    // A price changed after decode but before final write/reconciliation cannot be confirmed.
                    changed = products.GetById(first); changed.RetailPrice = 32;
                    products.Save(changed, 1, "SelfTest");
                    Post(first);
                    next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    // Right after the device stores 32 the catalog moves to 34, so the written
                    // card no longer matches the current product and cannot be confirmed.
                    device.AfterWrite = () =>
                    {
                        var latest = products.GetById(first); latest.RetailPrice = 34;
                        products.Save(latest, 1, "SelfTest");
                    };
                    Check(!service.ProcessProductJob(next, localTime, utcTime)
                          && queue.Summary(localTime).Pending == 1, "Concurrent price change cannot confirm stale snapshot");
                    device.AfterWrite = null;
                    // The card ends at 34, so a retry rebuilds its data from the current catalog,
                    // not from the price posted with the session.
                    Check(service.ProcessProductJob(next, localTime, utcTime.AddMinutes(5))
                          && device.Cards[98971].PriceUah == 34, "Retry takes current catalog price not old session price");

                    // Open receipt and monitor failure each defer mutation.
                    Post(weighted);
                    next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    // GetStatus reports the open receipt; the job must defer with no write.
                    device.ReceiptOpen = true; writes = device.Writes;
                    Check(!service.ProcessProductJob(next, localTime, utcTime) && writes == device.Writes,
                          "No programming over open receipt");
                    // A nonzero mask from GetMonitorErrorMask is enough to defer programming here.
                    device.ReceiptOpen = false; device.Monitor = 0x8;
                    Check(!service.ProcessProductJob(next, localTime, utcTime) && writes == device.Writes,
                          "Monitor error defers programming");
                    device.Monitor = 0;
                    // Processed five minutes later, matching the retry delay checked earlier.
                    Check(service.ProcessProductJob(next, localTime, utcTime.AddMinutes(5)), "Transient status recovered");

                    // A changed physical device must not inherit another device's confirmation or write.
                    Post(first);
                    next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    // A different PortName stands for a different physical device, so the job
                    // bound to COM_TEST must go to Attention instead of running.
                    var other = new MiniT400Settings
                    {
                        Enabled = true, PortName = "OTHER", AutoSyncPurchaseProducts = true
                    };
                    Check(!new MiniT400Service(other, endpoint => device).ProcessProductJob(next, localTime, utcTime)
                          && queue.Summary(localTime).Attention == 1, "Changed device requires review");
                    // Attention jobs stay out of Due even an hour later and wait for an operator.
                    Check(queue.Due(localTime, utcTime.AddHours(1), 20).Count == 0, "Attention never endlessly retries");
                    // A Cashier with an empty permission set must get UnauthorizedAccessException;
                    // Reject fails the test on any other outcome.
                    Reject(() => queue.Retry(new[] { next.Id }, new User { Id = 2, RoleCode = "Cashier", Permissions = new HashSet<string>() }, settings),
                           "Retry role guard");
                    queue.Retry(new[] { next.Id }, new User { Id = 1, RoleCode = "Admin" }, settings);
                    // After the admin retry the original service on the original port can finish
                    // the job.
                    Check(service.ProcessProductJob(next, localTime, utcTime), "Reviewed retry");

                    // A device card with a different name and barcode is located by its code.
                    long codeMatched = products.Save(new Product
                    {
                        InternalCode = "98973", Name = "Інший тестовий", UnitName = "шт",
                        RetailPrice = 11, IsActive = true
                    }, 1, "SelfTest");
                    // Card 98973 is placed on the device after posting, with a different name and
                    // barcode and no map row, so only the code can link it to the product.
                    Post(codeMatched);
                    next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    device.Cards[98973] = new MiniT400Product
                    {
                        Code = 98973, Name = "Стара назва каси", PriceKopecks = 100,
                        Barcode = 123, AdditionalFlags = 1
                    };
                    writes = device.Writes;
                    // Exactly one extra write shows the existing card was updated rather than
                    // skipped.
                    Check(service.ProcessProductJob(next, localTime, utcTime) && device.Writes == writes + 1,
                          "Unmapped card matched by code despite different name and barcode");
                    Check(device.Cards[98973].Name == "Стара назва каси" && device.Cards[98973].Barcode == 123
                          && device.Cards[98973].PriceUah == 11,
                          "Code match updates price while preserving device name and barcode");

                    // Previous days are never polled automatically; an explicit operator retry can complete
                    // a selected obsolete job.
                    Post(weighted);
                    next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    // Moving run_day into the past turns this into an older-day job.
                    Execute("UPDATE mini_t400_product_jobs SET run_day='2001-01-01' WHERE id=" + next.Id);
                    // Even one day later Due skips it, while Summary counts it under Older.
                    Check(queue.Due(localTime, utcTime.AddDays(1), 20).Count == 0 && queue.Summary(localTime).Older == 1,
                          "Previous days not scanned automatically");
                    queue.Retry(new[] { next.Id }, new User { Id = 1, RoleCode = "Admin" }, settings);
                    // The admin retry brings the older-day job back into Due.
                    Check(queue.Due(localTime, DateTime.UtcNow, 20).Any(x => x.Id == next.Id),
                          "Old pending job can be explicitly retried");
                    Check(service.ProcessProductJob(next, localTime, utcTime), "Old reviewed job completes");

                    // A changed posting timestamp is a new idempotency generation; the stale worker cannot confirm it.
                    long regenerated = Post(weighted);
                    next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    using (var connection = Database.OpenConnection())
                    using (var transaction = Database.BeginWriteTransaction(connection))
                    {
                        // Cancelling inside a committed write transaction takes the posted session
                        // out of reach of its queued job.
                        MiniT400ProductQueueRepository.CancelSession(connection, transaction, regenerated);
                        transaction.Commit();
                    }
                    writes = device.Writes;
                    // The job fetched before cancellation must neither succeed nor write.
                    Check(!service.ProcessProductJob(next, localTime, utcTime) && writes == device.Writes,
                          "Unposted/cancelled work cannot write");
                    string utc; DateTime? committedPostedAt;
                    using (var connection = Database.OpenConnection())
                    using (var transaction = Database.BeginWriteTransaction(connection))
                    {
                        // The session's committed PostedAt is formatted as round-trip UTC and
                        // passed back to EnqueueSession as the posting stamp.
                        committedPostedAt = new PurchaseRepository().GetSessionById(regenerated).PostedAt;
                        utc = committedPostedAt.Value.ToUniversalTime()
                            .ToString("o", CultureInfo.InvariantCulture);
                        MiniT400ProductQueueRepository.EnqueueSession(
                            connection, transaction, regenerated, 1, utc, settings);
                        transaction.Commit();
                    }
                    var regeneratedJob = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    // The old job object still carries the earlier Generation, so it is refused
                    // while the regenerated one is due.
                    Check(regeneratedJob.Generation != next.Generation
                          && !service.ProcessProductJob(next, localTime, utcTime), "Repost generation rejects stale in-flight completion");
                    Check(service.ProcessProductJob(regeneratedJob, localTime, utcTime), "New generation completes");

                    // Disabled mode never enqueues.
                    long before = Scalar("SELECT COUNT(*) FROM mini_t400_product_jobs");
                    settings.AutoSyncPurchaseProducts = false; new MiniT400SettingsService().Save(settings);
                    Post(first);
                    Check(Scalar("SELECT COUNT(*) FROM mini_t400_product_jobs") == before,
                          "Disabled mode does not enqueue or bypass manual choice");
                    // Only the in-memory settings are re-enabled; RecoverToday receives them
                    // directly while the saved copy stays disabled until the save below.
                    settings.AutoSyncPurchaseProducts = true;
                    queue.RecoverToday(settings, localTime);
                    // Recovery enqueues the session posted while disabled because it is from today
                    // and has no job yet.
                    Check(queue.Due(localTime, DateTime.UtcNow, 20).Count == 1,
                          "Enabling mode recovers today's unscheduled posted session");
                    next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    using (var connection = Database.OpenConnection())
                    using (var transaction = Database.BeginWriteTransaction(connection))
                    {
                        // EnqueueSession runs in the caller's transaction; after the rollback Due
                        // still returns one job, so queue writes commit or roll back with the
                        // document.
                        MiniT400ProductQueueRepository.EnqueueSession(
                            connection, transaction, secondSession, 1, DateTime.UtcNow.ToString("o"), settings);
                        transaction.Rollback();
                    }
                    Check(queue.Due(localTime, DateTime.UtcNow, 20).Count == 1, "Queue mutation rolled back with document transaction");
                    // Row counts of business tables taken before processing and compared after it.
                    string fingerprint = Fingerprint();
                    Check(service.ProcessProductJob(next, localTime, utcTime), "Recovered session completes");
                    Check(fingerprint == Fingerprint(), "Synchronization never changes stock, purchases, cash, payments or receipt state");

                    // The paid runtime gate must be evaluated immediately before transport. Expired mode
                    // cannot open the COM port; activation of an existing licence resumes without any action.
                    new MiniT400SettingsService().Save(settings);
                    Post(first);
                    next = queue.Due(localTime, DateTime.UtcNow, 20).Single();
                    // The decision lambda below reads this variable each time it runs, so
                    // reassigning it changes what the service sees mid-job.
                    var access = new TrialAccessDecision { State = TrialAccessState.TrialExpired };
                    int factoryCalls = 0;
                    // Counts how often the service asks for a device connection.
                    var gated = new MiniT400Service(settings, endpoint => { factoryCalls++; return device; });
                    using (DesktopEntitlement.UseQaDecision(() => access))
                    {
                        reads = device.Reads; writes = device.Writes;
                        // factoryCalls stays 0, so the licence check happens before the device
                        // factory is called.
                        Check(!gated.ProcessProductJob(next, localTime, utcTime) && factoryCalls == 0
                              && device.Reads == reads && device.Writes == writes, "Expired trial never opens device");
                        Check(queue.Summary(localTime).Pending == 1, "Expired pause preserves pending job");
                        access = new TrialAccessDecision { State = TrialAccessState.TrialActive };
                        // 100 kopecks differs from the catalog price of 30, so the job needs a
                        // write.
                        device.Cards[98971].PriceKopecks = 100;
                        // Expiry is triggered after the preflight read, so only a licence check
                        // made just before writing can stop the write.
                        device.AfterRead = () => access = new TrialAccessDecision { State = TrialAccessState.TrialExpired };
                        Check(!gated.ProcessProductJob(next, localTime, utcTime) && device.Writes == writes,
                              "Expiry during slow preflight prevents programming");
                        Check(queue.Summary(localTime).Pending == 1, "Mid-preflight expiry does not discard work");
                        device.AfterRead = null;
                        access = new TrialAccessDecision { State = TrialAccessState.Licensed };
                        // Exactly one write once licensed, from the job that was kept pending
                        // through both pauses.
                        Check(gated.ProcessProductJob(next, localTime, utcTime) && device.Writes == writes + 1,
                              "Activated licence resumes preserved work");
                    }
                    // Runs after the decision override is disposed, under the outer QA licensed
                    // scope again.
                    RunCodeMatchingScenarios(products, queue, settings, service, device, localTime);
                }
            }
            finally
            {
                // Runs even when a Check throws, so the process environment is left as it was
                // found.
                Environment.SetEnvironmentVariable("OUTPOST_QA_DATA_DIRECTORY", previous);
            }
        }

        /// <summary>
        /// Continues from the state Run leaves: product 98973 with card 98973, and cards 98971 and
        /// 98972 on the device. Checks that products bind to cards by code only, that manual and
        /// background pushes build the same cards, that a code owned by another product in the map
        /// is blocked before device I/O, and which failed jobs RecoverToday reopens.
        /// </summary>
        private static void RunCodeMatchingScenarios(
            ProductRepository products, MiniT400ProductQueueRepository queue, MiniT400Settings settings,
            MiniT400Service service, Device device, DateTime local)
        {
            Product p1 = products.GetByInternalCodeExact("98973");
            p1.Name = "Виправлена назва товару";
            p1.Barcodes = new List<string> { "4820000000011", "4820000000028" };
            products.Save(p1, 1, "SelfTest");
            // Without its map row the renamed product with new barcodes must still pair with card
            // 98973 by code alone.
            Execute("DELETE FROM mini_t400_product_map WHERE product_id=" + p1.Id);
            var sync = service.BuildProductComparison(device.Cards.Values.ToList());
            Check(sync.Single(x => x.ProductId == p1.Id).Status == "Match", "Comparison ignores name and barcode differences");

            // Same name and barcode as the product but code 98999; the comparison must report the
            // product missing and this card device-only, never pairing them.
            var orphan = new MiniT400Product { Code = 98999, Name = p1.Name,
                Barcode = 4820000000011UL, PriceKopecks = 1100 };
            sync = service.BuildProductComparison(new[] { orphan });
            Check(sync.Single(x => x.ProductId == p1.Id).Status == "MissingInRro"
                  && sync.Any(x => x.Status == "OnlyRro" && x.RroCode == 98999),
                  "Same name/barcode on another code never binds a product");

            Post(p1.Id);
            var unchanged = queue.Due(local, DateTime.UtcNow, 20).Single();
            int writes = device.Writes;
            // Name and barcode edits leave the card unchanged, so the job confirms with zero
            // writes.
            Check(service.ProcessProductJob(unchanged, local, DateTime.UtcNow) && device.Writes == writes,
                  "Rename/barcode edit with unchanged sale fields confirms without write");

            // Price, unit and tax number change, so card 98973 now needs an update.
            p1 = products.GetById(p1.Id); p1.RetailPrice = 19; p1.UnitName = "кг"; p1.MiniT400TaxNumber = 3;
            products.Save(p1, 1, "SelfTest");
            long manual = products.Save(new Product { InternalCode = "98974", Name = "Новий товар для обох шляхів",
                UnitName = "шт", RetailPrice = 16, Barcodes = new List<string> { "4820000000035", "4820000000042" },
                IsActive = true }, 1, "SelfTest");
            long conflict = products.Save(new Product { InternalCode = "98975", Name = "Назва OutPOSt без запису",
                UnitName = "шт", RetailPrice = 9, IsActive = true }, 1, "SelfTest");
            // Existing card for 98975 with a different name and barcode, price 900 kopecks and tax
            // group 2.
            device.Cards[98975] = new MiniT400Product { Code = 98975, Name = "Назва MINI без запису", Barcode = 999,
                PriceKopecks = 900, AdditionalFlags = (byte)MiniT400TaxGroups.ToProtocolGroup(2) };
            // Copy of card 98973 before the manual push, restored below so the background path
            // must repeat the same update.
            var oldP1 = Device.Clone(device.Cards[98973]);
            long secondSession = Post(p1.Id, manual, conflict);
            writes = device.Writes;
            // Manual push of the three-product session; the check expects one created, one
            // updated, one unchanged card and exactly two writes.
            var manualResult = service.PushPostedPurchaseSession(secondSession, 1);
            bool sameManual =
                manualResult.Created == 1 && manualResult.Updated == 1
                && manualResult.Unchanged == 1 && device.Writes == writes + 2;
            // The message carries the actual counts so a failure shows which one differed.
            Check(sameManual,
                  "Manual shared path: created=" + manualResult.Created +
                  ", updated=" + manualResult.Updated +
                  ", unchanged=" + manualResult.Unchanged +
                  ", writes=" + (device.Writes - writes));
            // Snapshot of the three cards the manual path produced, used as the reference for the
            // background path.
            var expected = new uint[] { 98973, 98974, 98975 }.ToDictionary(
                code => code, code => Device.Clone(device.Cards[code]));

            // Card 98973 reverted, card 98974 removed and map rows deleted, putting device and
            // mappings back to their pre-push state.
            device.Cards[98973] = oldP1;
            device.Cards.Remove(98974);
            Execute("DELETE FROM mini_t400_product_map WHERE product_id IN (" + p1.Id + "," + manual + "," + conflict + ")");
            writes = device.Writes;
            // The session's jobs from posting are still due; each must confirm.
            foreach (var job in queue.Due(local, DateTime.UtcNow, 20))
                Check(service.ProcessProductJob(job, local, DateTime.UtcNow), "Background shared path confirms product " + job.ProductId);
            // Two writes again, and each card must match the write data rebuilt from the
            // manual-path snapshot, so both paths leave identical cards.
            Check(device.Writes == writes + 2 && expected.All(pair => MiniT400ProtocolClient.ProductMatchesWriteData(
                device.Cards[pair.Key], MiniT400ProtocolClient.BuildExistingProductUpdateData(
                    pair.Value, pair.Value.PriceUah, pair.Value.IsWeighted,
                    MiniT400TaxGroups.ToTaxNumber(pair.Value.TaxGroup)))),
                  "Manual and background produce identical complete device cards");
            // The new card takes the first listed barcode and no card appears at 98999.
            Check(device.Cards[98974].Barcode == 4820000000035UL && !device.Cards.ContainsKey(98999),
                  "New product with multiple barcodes creates one card by internal code");

            Execute("DELETE FROM mini_t400_product_map WHERE product_id=" + manual);
            // Code 98974 is mapped to the conflict product while the product whose internal code
            // is 98974 has no map row.
            new MiniT400Repository().UpsertProductMap(conflict, 98974, "SelfTest");
            Post(manual);
            var conflictJob = queue.Due(local, DateTime.UtcNow, 20).Single();
            writes = device.Writes; int reads = device.Reads;
            // The collision is caught from the map before any device read or write.
            Check(!service.ProcessProductJob(conflictJob, local, DateTime.UtcNow)
                  && device.Writes == writes && device.Reads == reads,
                  "Code owned by another product is blocked before device I/O");
            // The manual path signals the same collision by throwing InvalidOperationException.
            bool manualNotUi = false;
            try { service.PushPostedPurchaseSession(conflictJob.SessionId, 1); }
            catch (InvalidOperationException) { manualNotUi = true; }
            Check(manualNotUi && device.Writes == writes && device.Reads == reads,
                  "Manual path also rejects saved code collision");
            // Recovery keeps the collision in Attention rather than making it due again.
            queue.RecoverToday(settings, local);
            Check(queue.Summary(local).Attention == 1 && queue.Due(local, DateTime.UtcNow, 20).Count == 0,
                  "Recovery never reopens an actual code collision");

            Execute("DELETE FROM mini_t400_product_map WHERE product_id=" + conflict);
            // Once the colliding map row is gone, an explicit admin retry lets the job finish.
            queue.Retry(new[] { conflictJob.Id }, new User { Id = 1, RoleCode = "Admin" }, settings);
            Check(service.ProcessProductJob(conflictJob, local, DateTime.UtcNow), "Explicitly reviewed code conflict can finish");

            // Legacy name-and-barcode failures: only today's failure on the same device re-enters the queue.
            Post(p1.Id, manual, conflict);
            var current = queue.Due(local, DateTime.UtcNow, 20);
            var legacyP1 = current.Single(x => x.ProductId == p1.Id);
            var legacyOld = current.Single(x => x.ProductId == manual);
            var closedDay = current.Single(x => x.ProductId == conflict);
            // All three jobs are failed with the same message and flag; the next two updates make
            // one an older-day job and one a different-device job.
            foreach (var job in current)
                queue.Fail(job, DateTime.UtcNow, "Незіставлена картка MINI має іншу назву або штрихкод. Перевірте відповідність вручну.", true);
            Execute("UPDATE mini_t400_product_jobs SET run_day='2001-01-01' WHERE id=" + legacyOld.Id);
            Execute("UPDATE mini_t400_product_jobs SET device_key='OTHER' WHERE id=" + closedDay.Id);
            // Recovery must not change business row counts.
            string fingerprint = Fingerprint();
            queue.RecoverToday(settings, local);
            var recovered = queue.Due(local, DateTime.UtcNow, 20).Single();
            // Recovery reuses the row id but issues a new Generation, so the pre-recovery job
            // object is refused.
            Check(recovered.Id == legacyP1.Id && recovered.Generation != legacyP1.Generation
                  && !service.ProcessProductJob(legacyP1, local, DateTime.UtcNow),
                  "Today's obsolete name/barcode failure recovered with a fresh generation");
            Check(queue.Summary(local).Attention == 2 && fingerprint == Fingerprint(),
                  "Recovery leaves old days, other devices and business data unchanged");
            Check(service.ProcessProductJob(recovered, local, DateTime.UtcNow), "Recovered card confirms by code");
            // A second recovery pass must find nothing to reopen once the job is confirmed.
            queue.RecoverToday(settings, local);
            Check(queue.Due(local, DateTime.UtcNow, 20).Count == 0,
                  "Startup recovery never reopens confirmed work");
            // Explicit admin retry of the older-day and other-device jobs; both are processed,
            // leaving nothing pending or in Attention.
            queue.Retry(new[] { legacyOld.Id, closedDay.Id }, new User { Id = 1, RoleCode = "Admin" }, settings);
            foreach (var job in queue.Due(local, DateTime.UtcNow, 20)) service.ProcessProductJob(job, local, DateTime.UtcNow);
            Check(queue.Summary(local).Pending == 0 && queue.Summary(local).Attention == 0,
                  "Only explicit review resumes old days or changed devices");
        }
        /// <summary>
        /// Creates a purchase in warehouse 1 dated today, adds one line per id with quantity 1,
        /// unit cost 5 and the product's current retail price and tax number, then saves and posts
        /// it. Posting is what enqueues jobs when auto-sync is on; the returned session id is what
        /// EnqueueSession, CancelSession and PushPostedPurchaseSession take.
        /// </summary>
        private static long Post(params long[] ids)
        {
            var purchases = new PurchaseRepository();
            long purchaseId = purchases.CreatePurchase(new Purchase { WarehouseId = 1, DocumentDate = DateTime.Today }, 1);
            long sessionId = purchases.CreateDraftSession(purchaseId, 1);
            PurchaseSession session = purchases.GetSessionById(sessionId);
            foreach (long id in ids)
            {
                // Reloaded for each id so the line carries the latest saved price, not one
                // captured earlier in the test.
                Product product = new ProductRepository().GetById(id);
                session.Items.Add(new PurchaseItem
                {
                    ProductId = product.Id, InternalCode = product.InternalCode, ProductName = product.Name,
                    UnitName = product.UnitName, Quantity = 1, UnitCost = 5,
                    RetailPrice = product.RetailPrice, CurrentRetailPrice = product.RetailPrice,
                    MiniT400TaxNumber = product.MiniT400TaxNumber
                });
            }
            // The draft with its lines is saved first because PostSession takes only the session
            // id.
            purchases.SaveDraftSession(session, 1);
            purchases.PostSession(sessionId, 1, null, null);
            return sessionId;
        }

        /// <summary>
        /// Opens its own connection per call, so it reads only committed data; Convert.ToInt64
        /// turns the COUNT result into a long.
        /// </summary>
        private static long Scalar(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Runs a raw statement on a fresh connection, used to move jobs to another day or device
        /// and to delete map rows outside the repositories.
        /// </summary>
        private static void Execute(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Joins the row counts of seven business tables with a pipe; equal strings before and
        /// after a step show it added or removed no rows in them.
        /// </summary>
        private static string Fingerprint()
        {
            return string.Join("|", new[] { "stock_movements", "purchase_items", "purchase_sessions",
                "supplier_payments", "cash_movements", "sales", "mini_t400_receipts" }
                .Select(t => Scalar("SELECT COUNT(*) FROM " + t).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Throws with the message prefixed on the first false condition, which ends Run; the
        /// counter only rises for passing checks.
        /// </summary>
        private static void Check(bool success, string message)
        {
            if (!success) throw new InvalidOperationException("Mini products: " + message);
            AssertionCount++;
        }

        /// <summary>
        /// Passes only when the action throws UnauthorizedAccessException; returning normally
        /// throws InvalidOperationException with the name, and any other exception propagates.
        /// </summary>
        private static void Reject(Action action, string name)
        {
            try { action(); }
            catch (UnauthorizedAccessException) { return; }
            throw new InvalidOperationException(name);
        }

        /// <summary>
        /// In-memory device keyed by product code; Reads and Writes let checks prove whether a path
        /// touched the device at all.
        /// </summary>
        private sealed class Device : IMiniT400ProductClient, IDisposable
        {
            /// <summary>
            /// Test code edits these stored cards directly to simulate changes made on the till.
            /// </summary>
            internal readonly Dictionary<uint, MiniT400Product> Cards = new Dictionary<uint, MiniT400Product>();
            internal uint FailReadCode, Monitor;
            internal int Reads, Writes;
            internal bool LostWriteAck, ReceiptOpen;
            internal Action AfterWrite;
            internal Action AfterRead;
            /// <summary>
            /// Always reports connected; only the receipt state can be toggled.
            /// </summary>
            public MiniT400Status GetStatus() { return new MiniT400Status { Connected = true, ReceiptOpen = ReceiptOpen }; }
            public uint GetMonitorErrorMask() { return Monitor; }
            /// <summary>
            /// Looks up only the from code, so it returns at most one card whatever to is; the
            /// counter rises before the failure check, so a failing read still counts.
            /// </summary>
            public List<MiniT400Product> ReadProducts(uint from, uint to)
            {
                Reads++;
                if (from == FailReadCode) throw new IOException("Synthetic disconnected device");
                // A clone is returned so the service cannot change the stored card without a
                // counted write.
                var products = Cards.TryGetValue(from, out var product)
                    ? new List<MiniT400Product> { Clone(product) } : new List<MiniT400Product>();
                // The result list is built before the callback runs, so a callback's changes do
                // not affect this read.
                Action next = AfterRead;
                if (next == null) return products;
                next();
                return products;
            }
            /// <summary>
            /// Replaces the whole card: Department from the argument, Quantity1000 reset to 1000,
            /// flags rebuilt from the tax group plus 0x08 when weighted and 0x20 when noQuantity,
            /// dropping every other bit.
            /// </summary>
            public void UpsertProduct(uint code, string name, decimal price, ulong barcode, bool weighted,
                int tax, int department, bool noQuantity)
            {
                Writes++;
                Cards[code] = new MiniT400Product { Code = code, Name = name, Barcode = barcode,
                    PriceKopecks = MiniT400ProtocolClient.ToKopecksForProductQueue(price),
                    Department = (byte)department, Quantity1000 = 1000,
                    AdditionalFlags = (byte)(MiniT400TaxGroups.ToProtocolGroup(tax)
                        | (weighted ? 0x08 : 0)
                        | (noQuantity ? 0x20 : 0)) };
                // The card is stored before the callback and the lost-ACK throw, so a timeout
                // still leaves the write applied.
                AfterWrite?.Invoke();
                if (LostWriteAck) throw new TimeoutException("Synthetic lost ACK after commit");
            }
            /// <summary>
            /// Keeps every field of the passed card except price and flag bits 0x0F. Example: flags
            /// 0x41 with tax group g and weighted false give 0x40 | g.
            /// </summary>
            public void UpdateExistingProductForOutpost(MiniT400Product existing, decimal price,
                bool weighted, int tax)
            {
                Writes++;
                var updated = Clone(existing);
                updated.PriceKopecks = MiniT400ProtocolClient.ToKopecksForProductQueue(price);
                updated.AdditionalFlags = (byte)((existing.AdditionalFlags & ~0x0F)
                    | MiniT400TaxGroups.ToProtocolGroup(tax)
                    | (weighted ? 0x08 : 0));
                // Stored under the code of the passed card, replacing whatever was there.
                Cards[updated.Code] = updated;
                AfterWrite?.Invoke();
                if (LostWriteAck) throw new TimeoutException("Synthetic lost ACK after commit");
            }
            /// <summary>
            /// Copies the seven fields this fake keeps, so the stored card and any returned or
            /// saved copy are separate instances.
            /// </summary>
            internal static MiniT400Product Clone(MiniT400Product p)
            {
                return new MiniT400Product { Code = p.Code, Name = p.Name, Barcode = p.Barcode,
                    PriceKopecks = p.PriceKopecks, Department = p.Department, Quantity1000 = p.Quantity1000,
                    AdditionalFlags = p.AdditionalFlags };
            }
            public void Dispose() { }
        }
    }
}
