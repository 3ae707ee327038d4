/*
 * Connects the store database to a fiscal cash register (RRO) through a serial protocol client. It
 * pushes product cards to the register, prints sale and return receipts, probes serial ports, and
 * prints reports or copies. Every hardware call runs under the static DeviceGate semaphore.
 * Foreground callers enter through EnterDeviceOperation. The background product-queue job takes
 * the gate only without waiting, and gives way to foreground waiters, pending receipts and
 * shutdown. Receipt printing records Pending, Sending, Done or NeedsReview in the repository
 * around the serial steps. An unconfirmed document is then settled by re-reading the register's
 * closed-receipt counter, not by sending it again. InspectNeedsReview and the reset, confirm and
 * dismiss methods work through that NeedsReview state later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Instance fields hold repositories and optional test overrides. The gate, the shutdown flag
    /// and the waiter count are static, so every instance, foreground or background, shares one
    /// view of the single serial device.
    /// </summary>
    public sealed class MiniT400Service
    {
        /// <summary>
        /// Set only by the product-queue test constructor. When it is non-null, ProcessProductJob
        /// and PushPostedPurchaseSession use it instead of loading settings from the settings
        /// service.
        /// </summary>
        private readonly MiniT400Settings _testProductSettings;
        /// <summary>
        /// Holds 0 or 1 and is only touched through Interlocked. While it is 1,
        /// EnterDeviceOperation refuses new device work, the fiscal retry loop stops retrying and
        /// background product jobs give way.
        /// </summary>
        private static int _shutdownQuiescing;
        /// <summary>
        /// Counts threads inside EnterDeviceOperation that are waiting for or about to take
        /// DeviceGate. ProcessProductJob reads it so that a background card transfer does not start
        /// while a foreground document is queued for the device.
        /// </summary>
        private static int _foregroundDeviceWaiters;

        /// <summary>
        /// Wraps client.Pay with a diagnostic entry before the command and one after the reply, so
        /// that a lost confirmation can later be told apart from a rejected payment. The expected
        /// balance is cumulative paid minus total: for a 150.00 sale paid 100.00 cash then 50.00
        /// card, the first call logs -50 and the second logs 0. Any exception is logged and
        /// rethrown unchanged, so the caller's progress flags still describe the failure.
        /// </summary>
        private static decimal PayWithDiagnostics(IMiniT400FiscalClient client, string type, long id, int index, int paymentType, decimal amount, decimal expected)
        {
            string context = "document=" + type + "; localId=" + id
                + "; payment=" + index + "; type=" + paymentType
                + "; amount=" + amount.ToString(CultureInfo.InvariantCulture);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            MiniT400PaymentDiagnostics.Write("payment-send", context
                + "; expectedBalance=" + expected.ToString(CultureInfo.InvariantCulture));
            try
            {
                decimal balance = client.Pay(paymentType, amount);
                MiniT400PaymentDiagnostics.Write("payment-reply", context
                    + "; elapsedMs=" + sw.ElapsedMilliseconds
                    + "; balance=" + balance.ToString(CultureInfo.InvariantCulture));
                return balance;
            }
            catch (Exception ex)
            {
                // Only a response timeout carries a received-byte count. Every other exception
                // type is logged as "unknown", so the log can tell whether the register answered
                // anything at all.
                var timeout = ex as MiniT400ResponseTimeoutException;
                MiniT400PaymentDiagnostics.Write("payment-no-confirmation", context
                    + "; elapsedMs=" + sw.ElapsedMilliseconds
                    + "; receivedBytes=" + (timeout == null ? "unknown" : timeout.ReceivedBytes.ToString(CultureInfo.InvariantCulture))
                    + "; error=" + ex.GetType().Name);
                throw;
            }
        }

        /// <summary>
        /// Called only after a payment command has been issued and then failed. It works only when
        /// the client also implements IMiniT400PaymentErrorReader. Read failures are logged and
        /// swallowed so that the caller's recovery path keeps running.
        /// </summary>
        private static void ReadPaymentErrorForDiagnostics(IMiniT400FiscalClient client)
        {
            var reader = client as IMiniT400PaymentErrorReader;
            if (reader == null) return;
            // Diagnostics must never clear the device state being investigated.
            try
            {
                MiniT400CommandErrorState state = reader.GetCommandErrorState(false);
                MiniT400PaymentDiagnostics.Write("payment-error-state", "OA reset=False; code=" + state.ErrorNumber);
            }
            catch (Exception ex)
            {
                MiniT400PaymentDiagnostics.Write("payment-error-state-unavailable", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Builds the NeedsReview text for a receipt whose payment reply never arrived. The fixed
        /// leading marker stays at the start of the text. A sentence with the last closed receipt
        /// number is added only when a recovery status exists and shows no open receipt; a null
        /// status leaves that sentence out. The device error text comes last.
        /// </summary>
        private static string UnconfirmedPaymentMessage(string original, MiniT400Status state)
        {
            string closed = state != null && !state.ReceiptOpen
                ? " РРО показує закритий чек №" + state.LastClosedReceiptNumber + ", але його оплати не підтверджені."
                : string.Empty;
            return "MINI_PAYMENT_UNCONFIRMED: Немає підтвердження фактичної оплати."
                + closed + " Звірте готівку й картку з чеком. Не натискайте ОПЛ для завершення карткової оплати; автоматичний повтор заблоковано. "
                + original;
        }
        /// <summary>
        /// Product-queue test constructor. It refuses to run outside an automated test database, so
        /// a fake product client can never write against real data. The fiscal overrides stay null
        /// and the fiscal factory keeps its default.
        /// </summary>
        internal MiniT400Service(MiniT400Settings settings, Func<MiniT400Settings, IMiniT400ProductClient> productClientFactory)
        {
            if (!Database.IsAutomatedTestContext)
                throw new InvalidOperationException("Fake MINI requires an automated isolated database.");
            _testProductSettings = settings;
            _productClientFactory = productClientFactory;
        }

        /// <summary>
        /// Transfers one queued product card to the register and returns true only when the queue
        /// confirms the job. Each exit either leaves the job as it is or calls queue.Fail. The last
        /// Fail argument is true for conditions the code routes to a person: attention exceptions,
        /// device key changes, argument errors and SQLite constraint errors. It is false where the
        /// message promises an automatic retry. Product data, mapping and queue state are
        /// re-checked after every slow step, so the card written is the one still current.
        /// </summary>
        internal bool ProcessProductJob(MiniT400ProductJob job, DateTime localNow, DateTime utcNow)
        {
            // Without business-write entitlement the job is left untouched and no failure is
            // recorded.
            if (!DesktopEntitlement.CanBusinessWrite()) return false;
            var queue = new MiniT400ProductQueueRepository();
            var settings = _testProductSettings ?? _settingsService.Load();
            // A disabled integration, disabled auto-sync or a job the queue no longer treats as
            // current all return false without recording a failure.
            if (!settings.Enabled || !settings.AutoSyncPurchaseProducts || !queue.IsCurrent(job)) return false;
            // The job stores a key for the connection it was queued against. If the settings now
            // produce a different key, the job is failed with the manual flag instead of writing
            // to a possibly different device.
            if (job.DeviceKey != MiniT400ProductQueueRepository.DeviceKey(settings))
            {
                queue.Fail(job, utcNow, "Змінено підключення MINI. Перевірте апарат і повторіть передавання вручну.", true);
                return false;
            }
            // Short-circuit order matters here. The non-blocking Wait(0) is evaluated only when
            // shutdown, foreground waiters and pending receipts are all clear, so the gate is
            // taken only in that case. The try/finally that releases it starts only after it has
            // been taken.
            if (IsShutdownQuiescing || Volatile.Read(ref _foregroundDeviceWaiters) > 0
                || _repository.GetRecoverySummary().PendingTotal > 0 || !DeviceGate.Wait(0))
            {
                queue.Fail(job, utcNow, "Апарат зайнятий друком чеків. Автоповтор через 5 хвилин.", false);
                return false;
            }
            try
            {
                // Checked again after the gate is held, because a foreground operation may have
                // started waiting, or a receipt may have been queued, between the first check and
                // Wait(0).
                if (IsShutdownQuiescing || Volatile.Read(ref _foregroundDeviceWaiters) > 0
                    || _repository.GetRecoverySummary().PendingTotal > 0)
                {
                    queue.Fail(job, utcNow, "Пріоритет надано друку чеків. Автоповтор через 5 хвилин.", false);
                    return false;
                }
                // The product stamp is read before the product itself. It is compared again after
                // loading and after the device read, so an edit made during preparation makes the
                // job retry with fresh data.
                var stamp = queue.ProductStamp(job.ProductId);
                var product = _products.GetById(job.ProductId);
                if (product == null || !product.IsActive || product.RetailPrice <= 0
                    || !MiniT400TaxGroups.IsValidTaxNumber(product.MiniT400TaxNumber))
                    throw new ProductQueueAttentionException("Перевірте товар: він має бути активним, із додатною ціною та правильною податковою групою.");
                if (stamp != queue.ProductStamp(job.ProductId))
                    throw new IOException("Товар змінено під час підготовки. Наступна спроба використає актуальні дані.");
                // A saved mapping takes priority over the internal code. The owner check then
                // rejects a code that the map assigns to a different product, before any device
                // I/O.
                uint? savedMapping = queue.Mapping(product.Id);
                uint code = ResolvePurchaseProductCode(product, savedMapping);
                long? existingOwner = queue.CodeOwner(code);
                if (existingOwner.HasValue && existingOwner.Value != product.Id)
                    throw new ProductQueueAttentionException("Код MINI уже прив’язаний до іншого товару. Автоматичне перезаписування заборонено.");
                using (var client = _productClientFactory(settings))
                {
                    // Card programming is refused while a receipt is open, the shift has run over
                    // 24 hours, or the monitor reports any error bit. This uses an IOException, so
                    // the job is failed as retryable.
                    MiniT400Status status = client.GetStatus();
                    if (status.ReceiptOpen || status.ShiftOver24Hours || client.GetMonitorErrorMask() != 0)
                        throw new IOException("MINI не готовий до оновлення карток: відкритий чек, прострочена зміна або помилка апарата.");
                    // Reads the existing card and builds the expected write data, but writes
                    // nothing yet.
                    PurchaseProductTransfer prepared = PreparePurchaseProductTransfer(client, product, code, settings);
                    // The device read can take a while. The queue session, the product stamp and
                    // the saved mapping are compared again so that stale data is never written.
                    if (!queue.IsCurrent(job) || stamp != queue.ProductStamp(job.ProductId)
                        || queue.Mapping(product.Id) != savedMapping)
                        throw new IOException("Сесію, товар або зіставлення змінено. Запис відкладено.");
                    // Code ownership is read again for the same reason. A mapping saved during the
                    // device read must win over this job.
                    existingOwner = queue.CodeOwner(code);
                    if (existingOwner.HasValue && existingOwner.Value != product.Id)
                        throw new ProductQueueAttentionException("Код MINI призначено іншому товару під час перевірки.");
                    // Entitlement is checked again only when a write would happen. In that case
                    // the method returns false and the job stays as it is. An unchanged card skips
                    // this check and goes straight to confirmation.
                    if (prepared.Changed && !DesktopEntitlement.CanBusinessWrite()) return false;
                    ApplyPurchaseProductTransfer(client, product, settings, prepared);
                    // Confirm receives the stamp captured at the start. If it reports false, the
                    // product or job changed after the write, and the job is failed as retryable
                    // so the next attempt re-reads the card.
                    if (!queue.Confirm(job, stamp, code, utcNow))
                    {
                        queue.Fail(job, utcNow, "Дані змінилися під час передавання. Потрібна перевірка актуальної картки.", false);
                        return false;
                    }
                    // The previous price is null when the card was created. The detail text
                    // separates created, updated and already-matching cards.
                    _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "PurchaseQueueToRro",
                        prepared.Existing == null ? default(decimal?) : prepared.Existing.PriceUah, product.RetailPrice, "Done",
                        "Сесія " + job.SessionNumber + ": "
                        + (prepared.Created ? "нову картку підтверджено" : prepared.Changed ? "оновлення підтверджено"
                            : "картка вже відповідає; повторного запису немає"), job.UserId);
                    return true;
                }
            }
            catch (ProductQueueAttentionException ex) { queue.Fail(job, utcNow, ex.Message, true); return false; }
            catch (Exception ex)
            {
                // SQLite result code 19 is the constraint-violation code. Such failures and
                // ArgumentException are failed with the manual flag; other exceptions are
                // retryable. All of them also go to the operational log.
                queue.Fail(job, utcNow, ex.Message, ex is ArgumentException || ex is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 19 });
                DiagnosticsService.WriteOperationalLog("mini-product-queue", ex); return false;
            }
            finally { DeviceGate.Release(); }
        }
        /// <summary>
        /// Picks the register code for a product: the saved mapping if present, otherwise the
        /// internal code parsed as an unsigned number. Either way the result must lie in 1..999999.
        /// For example, internal code "000123" gives 123, while "12A", "0" or "1000000" throw an
        /// attention exception that asks for manual mapping.
        /// </summary>
        private static uint ResolvePurchaseProductCode(Product product, uint? savedMapping)
        {
            uint code;
            if (savedMapping.HasValue) code = savedMapping.Value;
            else if (!uint.TryParse(product.InternalCode, out code))
                throw new ProductQueueAttentionException("Код товару не підтримується MINI. Потрібне ручне зіставлення.");
            if (code < 1 || code > 999999)
                throw new ProductQueueAttentionException("Код товару не підтримується MINI. Потрібне ручне зіставлення.");
            return code;
        }
        /// <summary>
        /// Reads exactly the one code from the register. An empty list means the card is new; more
        /// than one card, or a card with another code, is treated as a corrupt reply. Changed is
        /// true when the card is missing or its price, weight flag or tax group differ. Expected
        /// holds the bytes the card should contain after writing, and ApplyPurchaseProductTransfer
        /// compares the read-back against them.
        /// </summary>
        private static PurchaseProductTransfer PreparePurchaseProductTransfer(IMiniT400ProductClient client, Product product, uint code, MiniT400Settings settings)
        {
            List<MiniT400Product> products = client.ReadProducts(code, code);
            if (products.Count > 1 || products.Any(x => x.Code != code))
                throw new InvalidDataException("Неправильна відповідь MINI для коду товару.");
            MiniT400Product existing = products.SingleOrDefault();
            return new PurchaseProductTransfer
            {
                Code = code,
                Existing = existing,
                Changed = existing == null || !SaleFieldsMatch(existing, product),
                Expected = existing == null
                    ? MiniT400ProtocolClient.BuildNewProductWriteData(
                        code,
                        product.Name,
                        product.RetailPrice,
                        ToRroBarcode(product.PrimaryBarcode, code),
                        product.IsWeighted,
                        product.MiniT400TaxNumber,
                        settings.Department,
                        settings.DisableRroQuantityAccounting)
                    : MiniT400ProtocolClient.BuildExistingProductUpdateData(
                        existing,
                        product.RetailPrice,
                        product.IsWeighted,
                        product.MiniT400TaxNumber)
            };
        }

        /// <summary>
        /// Writes nothing for an unchanged card. Otherwise it demands entitlement, then creates the
        /// card from store data or updates the existing card with price, weight flag and tax
        /// number. It then reads the code back and compares the whole card with the expected bytes.
        /// On a mismatch it throws, and nothing already written to the device is undone.
        /// </summary>
        private static void ApplyPurchaseProductTransfer(
            IMiniT400ProductClient client,
            Product product,
            MiniT400Settings settings,
            PurchaseProductTransfer transfer)
        {
            if (!transfer.Changed) return;
            DesktopEntitlement.DemandBusinessWrite();
            if (transfer.Created)
            {
                client.UpsertProduct(
                    transfer.Code,
                    product.Name,
                    product.RetailPrice,
                    ToRroBarcode(product.PrimaryBarcode, transfer.Code),
                    product.IsWeighted,
                    product.MiniT400TaxNumber,
                    settings.Department,
                    settings.DisableRroQuantityAccounting);
            }
            else
            {
                client.UpdateExistingProductForOutpost(
                    transfer.Existing,
                    product.RetailPrice,
                    product.IsWeighted,
                    product.MiniT400TaxNumber);
            }

            List<MiniT400Product> verified = client.ReadProducts(transfer.Code, transfer.Code);
            if (verified.Count != 1 || !MiniT400ProtocolClient.ProductMatchesWriteData(verified[0], transfer.Expected))
            {
                throw new InvalidDataException(
                    "Контрольне зчитування MINI не підтвердило всю записану картку.");
            }
        }

        /// <summary>
        /// Only price in kopecks, weight flag and tax group are compared. Name, barcode, department
        /// and other card fields may differ without causing a write.
        /// </summary>
        private static bool SaleFieldsMatch(MiniT400Product card, Product product)
            => card != null
               && card.PriceKopecks == MiniT400ProtocolClient.ToKopecksForProductQueue(product.RetailPrice)
               && card.IsWeighted == product.IsWeighted
               && card.TaxGroup == MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber);
        /// <summary>
        /// Default factories are replaced by the test constructors. Field initializers run before
        /// constructor bodies, so the assignments in those constructors win.
        /// </summary>
        private readonly Func<MiniT400Settings, IMiniT400ProductClient> _productClientFactory =
            settings => new MiniT400ProtocolClient(settings);
        /// <summary>
        /// Each service instance creates its own settings service and repositories with their
        /// default constructors.
        /// </summary>
        private readonly MiniT400SettingsService _settingsService = new MiniT400SettingsService();
        private readonly ProductRepository _products = new ProductRepository();
        private readonly PurchaseRepository _purchases = new PurchaseRepository();
        private readonly SaleRepository _sales = new SaleRepository();
        private readonly ReturnRepository _returns = new ReturnRepository();
        private readonly MiniT400Repository _repository = new MiniT400Repository();
        /// <summary>
        /// Set only by the fiscal test constructor. When they are null, fiscal methods load
        /// settings and secrets again on each call.
        /// </summary>
        private readonly MiniT400Settings _testFiscalSettings;
        private readonly MiniT400Secrets _testFiscalSecrets;
        private readonly Func<MiniT400Settings, IMiniT400FiscalClient> _fiscalClientFactory =
            settings => new MiniT400ProtocolClient(settings);
        /// <summary>
        /// Used as the pause before fiscal retries, final-payment status polls and Z-report
        /// confirmation polls. Tests replace it to run without real waiting. GetPreflightStatus and
        /// RecoverCommandErrorManually call Thread.Sleep directly and ignore it.
        /// </summary>
        private readonly Action<int> _retryDelay = Thread.Sleep;

        public MiniT400Service()
        {
        }

        /// <summary>
        /// Fiscal test constructor. It requires an overridden database path and uses an empty
        /// secrets object, so cashier and report passwords come from that object's defaults.
        /// </summary>
        internal MiniT400Service(MiniT400Settings settings,
            Func<MiniT400Settings, IMiniT400FiscalClient> clientFactory,
            Action<int> delay)
        {
            if (!Database.IsDatabasePathOverridden)
                throw new InvalidOperationException("Fake MINI requires an isolated database.");
            _testFiscalSettings = settings;
            _testFiscalSecrets = new MiniT400Secrets();
            _fiscalClientFactory = clientFactory;
            _retryDelay = delay;
        }

        /// <summary>
        /// Outside automated tests, the attempts are bracketed by the shared background queue's
        /// progress calls. EndFiscalProgress receives the final result, or null when the core
        /// threw. Tests skip the queue entirely.
        /// </summary>
        private MiniT400FiscalizationResult RunFiscalAttempts(Func<MiniT400FiscalizationResult> execute, bool isReturn, long localId)
        {
            if (Database.IsAutomatedTestContext)
                return RunFiscalAttemptsCore(execute, isReturn, localId);
            MiniT400FiscalizationResult finalResult = null;
            MiniT400BackgroundQueue.Shared.BeginFiscalProgress(isReturn, localId);
            try { return finalResult = RunFiscalAttemptsCore(execute, isReturn, localId); }
            finally { MiniT400BackgroundQueue.Shared.EndFiscalProgress(isReturn, localId, finalResult); }
        }

        /// <summary>
        /// Runs one document attempt up to three times while holding a single device lease, so no
        /// other operation can reach the register between retries. A retry happens only for a
        /// result that is not successful, not under review and marked SafeAutoRetry, and only while
        /// shutdown is not in progress.
        /// </summary>
        private MiniT400FiscalizationResult RunFiscalAttemptsCore(Func<MiniT400FiscalizationResult> execute, bool isReturn, long localId)
        {
            try
            {
                using (EnterDeviceOperation())
                {
                    int attempt = 1;
                    while (true)
                    {
                        MiniT400FiscalizationResult result = execute();
                        result.AttemptCount = attempt;
                        // Stop conditions are checked in order: success, review, not retryable,
                        // third attempt reached, or shutdown started. Only a retryable failure
                        // continues.
                        if (result.Success || result.NeedsReview || !result.SafeAutoRetry || attempt >= 3 || IsShutdownQuiescing)
                        {
                            // The prefix is added only when the third attempt still returned a
                            // retryable failure. A loop cut short by shutdown at attempt 1 or 2
                            // keeps the plain message.
                            if (!result.Success && result.SafeAutoRetry && attempt == 3)
                                result.Message = "MINI-T400ME: виконано 3 безпечні спроби. Документ залишається в черзі «Очікує».\n\n" + result.Message;
                            return result;
                        }
                        // One audit row is written per retry, before the pause. It records which
                        // attempt failed and the receipt counters seen, so repeated device traffic
                        // can be traced afterwards.
                        using (SqliteConnection connection = Database.OpenConnection())
                        using (SqliteCommand audit = connection.CreateCommand())
                        {
                            audit.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) "
                                                + "VALUES(NULL,'MINI_T400_SAFE_AUTO_RETRY',@type,@id,@details,@now)";
                            audit.Parameters.AddWithValue("@type", isReturn ? "SaleReturn" : "Sale");
                            audit.Parameters.AddWithValue("@id", localId);
                            audit.Parameters.AddWithValue("@details", "attempt=" + attempt + "; next=" + (attempt + 1) + "; before=" + result.ReceiptNumberBefore + "; after=" + result.ReceiptNumberAfter + "; " + result.Message);
                            audit.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o")); audit.ExecuteNonQuery();
                        }
                        // The pause is 350 ms before the second attempt and 750 ms before the
                        // third.
                        _retryDelay(attempt == 1 ? 350 : 750);
                        // Shutdown may start during the pause. In that case the last result is
                        // returned and no further device command is sent.
                        if (IsShutdownQuiescing) return result;
                        attempt++;
                    }
                }
            }
            catch (MiniT400QuiescingException)
            {
                // Reached when EnterDeviceOperation refuses the lease. The document record is not
                // touched, so it stays in whatever queue state it already had.
                return new MiniT400FiscalizationResult { SaleId = isReturn ? 0 : localId, ReturnId = isReturn ? localId : 0, Blocked = true,
                    Message = "OutPOSt завершує роботу. Документ залишено в черзі MINI." };
            }
        }

        /// <summary>
        /// Sets the shutdown flag first, so new operations are refused. It then waits up to the
        /// timeout for the gate, which proves that any running operation has finished, and releases
        /// the gate at once. On success the flag stays set. On timeout the flag is cleared and
        /// false is returned, so the application can keep working.
        /// </summary>
        public static async Task<bool> BeginShutdownQuiesceAsync(TimeSpan timeout)
        {
            Interlocked.Exchange(ref _shutdownQuiescing, 1);
            if (!await DeviceGate.WaitAsync(timeout).ConfigureAwait(false))
            {
                Interlocked.Exchange(ref _shutdownQuiescing, 0);
                return false;
            }
            DeviceGate.Release();
            return true;
        }

        /// <summary>
        /// Clears the flag set by BeginShutdownQuiesceAsync, so device operations can start again.
        /// </summary>
        public static void CancelShutdownQuiesce() => Interlocked.Exchange(ref _shutdownQuiescing, 0);
        /// <summary>
        /// CompareExchange with equal values is used only as an atomic read of the flag.
        /// </summary>
        private static bool IsShutdownQuiescing => Interlocked.CompareExchange(ref _shutdownQuiescing, 0, 0) != 0;

        /// <summary>
        /// Refuses to start during shutdown. It raises the waiter count while blocking on the gate,
        /// so background jobs can see a foreground caller is queued. The count is lowered in
        /// finally even if Wait throws. The flag is checked again after the gate is taken, and if
        /// shutdown started meanwhile the gate is handed back before throwing.
        /// </summary>
        private static IDisposable EnterDeviceOperation()
        {
            if (IsShutdownQuiescing) throw new MiniT400QuiescingException();
            Interlocked.Increment(ref _foregroundDeviceWaiters);
            try { DeviceGate.Wait(); }
            finally { Interlocked.Decrement(ref _foregroundDeviceWaiters); }
            if (IsShutdownQuiescing) { DeviceGate.Release(); throw new MiniT400QuiescingException(); }
            return new DeviceLease();
        }

        /// <summary>
        /// Requires the integration to be enabled. The reported time covers the status, signature
        /// and monitor reads together. The message describes only the monitor mask.
        /// </summary>
        public MiniT400Status TestConnection()
        {
            MiniT400Settings settings = _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено в налаштуваннях.");

            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                MiniT400Status status = client.GetStatus();
                status.Signature = client.GetSignature();
                status.MonitorErrorMask = client.GetMonitorErrorMask();
                watch.Stop();
                status.ResponseTimeMs = watch.ElapsedMilliseconds;
                status.Message = DescribeMonitor(status.MonitorErrorMask);
                return status;
            }
        }

        /// <summary>
        /// Tries port, baud and framing combinations and returns one result per port. Ports come
        /// from the system list, optionally limited to requested names; requested names not present
        /// on the system are ignored. For each port the candidates are tried in order until one
        /// answers. A busy port stops at once and is reported with failure kind "Busy".
        /// </summary>
        public List<MiniT400PortProbeResult> ProbePorts(bool exhaustive = false, IEnumerable<string> requestedPorts = null)
        {
            MiniT400Settings baseSettings = _settingsService.Load();
            string[] detectedPorts = MiniT400ProtocolClient.GetPortNames();
            // Requested names are trimmed, blanks are dropped, and duplicates are removed ignoring
            // case.
            string[] requested = (requestedPorts ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The configured port is tried first, then the rest in name order. For example,
            // detected COM7, COM1 and COM3 with COM3 configured are probed as COM3, COM1, COM7.
            string[] ports = detectedPorts
                .Where(x => requested.Length == 0 || requested.Contains(x, StringComparer.OrdinalIgnoreCase))
                .OrderBy(x => string.Equals(x, baseSettings.PortName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var results = new List<MiniT400PortProbeResult>();
            // Returns before taking the device lease when no port qualifies.
            if (ports.Length == 0) return results;

            // The configured baud rate leads the list, followed by the supported rates, with
            // duplicates removed.
            int[] baudRates = new[] { baseSettings.BaudRate }
                .Concat(MiniT400SettingsService.GetSupportedBaudRates())
                .Distinct()
                .ToArray();

            // The configured framing leads: its parity is normalized, and any stop-bit value other
            // than 2 becomes 1. Then come the three common parities with one stop bit.
            var serialProfiles = new List<ProbeSerialProfile>
            {
                new ProbeSerialProfile(MiniT400SettingsService.NormalizeParity(baseSettings.Parity), baseSettings.StopBits == 2 ? 2 : 1),
                new ProbeSerialProfile("None", 1),
                new ProbeSerialProfile("Even", 1),
                new ProbeSerialProfile("Odd", 1)
            };

            // Exhaustive mode appends all ten combinations of five parities and one or two stop
            // bits.
            if (exhaustive)
            {
                foreach (string parity in new[] { "None", "Even", "Odd", "Mark", "Space" })
                foreach (int stopBits in new[] { 1, 2 })
                    serialProfiles.Add(new ProbeSerialProfile(parity, stopBits));
            }

            // Grouping keeps the first profile of each parity and stop-bit pair, ignoring case, so
            // the configured profile keeps its leading place.
            serialProfiles = serialProfiles
                .GroupBy(x => x.Parity + "/" + x.StopBits, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            List<ProbeCandidate> candidates = BuildProbeCandidates(baseSettings, baudRates, serialProfiles);

            // One lease covers the whole scan, so no receipt can start while ports are being
            // switched and reopened.
            using (EnterDeviceOperation())
            foreach (string port in ports)
            {
                bool found = false;
                Exception lastError = null;
                string failureKind = "Timeout";
                int attempts = 0;
                // The last-tried values start from the final candidate, so a failure row always
                // has values. The finally block below overwrites them on each attempt.
                int lastBaud = candidates[candidates.Count - 1].BaudRate;
                string lastParity = candidates[candidates.Count - 1].Parity;
                int lastStopBits = candidates[candidates.Count - 1].StopBits;
                long lastElapsed = 0;

                foreach (ProbeCandidate candidate in candidates)
                {
                    attempts++;
                    // Each attempt works on a copy of the settings, so the stored configuration
                    // never changes. The read and write timeouts are scaled to the baud rate.
                    MiniT400Settings attemptSettings = CloneSettings(baseSettings);
                    attemptSettings.Enabled = true;
                    attemptSettings.PortName = port;
                    attemptSettings.BaudRate = candidate.BaudRate;
                    attemptSettings.Parity = candidate.Parity;
                    attemptSettings.StopBits = candidate.StopBits;
                    attemptSettings.ReadTimeoutMs = ProbeTimeoutMs(candidate.BaudRate);
                    attemptSettings.WriteTimeoutMs = attemptSettings.ReadTimeoutMs;

                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    bool portOpened = false;
                    try
                    {
                        // Success requires the port to open and both the signature and the status
                        // to be read. The first success for a port ends that port's scan.
                        using (var client = new MiniT400ProtocolClient(attemptSettings))
                        {
                            client.Open();
                            portOpened = true;
                            string signature = client.GetSignature();
                            MiniT400Status status = client.GetStatus();
                            stopwatch.Stop();
                            results.Add(new MiniT400PortProbeResult
                            {
                                PortName = port,
                                BaudRate = candidate.BaudRate,
                                Parity = candidate.Parity,
                                StopBits = candidate.StopBits,
                                Success = true,
                                Signature = signature,
                                LastReceiptNumber = status.LastClosedReceiptNumber,
                                ElapsedMs = stopwatch.ElapsedMilliseconds,
                                AttemptCount = attempts
                            });
                        }
                        found = true;
                        break;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        lastError = ex;
                        failureKind = "Busy";
                        break;
                    }
                    catch (IOException ex) when (!portOpened)
                    {
                        lastError = ex;
                        failureKind = "Busy";
                        break;
                    }
                    catch (TimeoutException ex)
                    {
                        lastError = ex;
                        failureKind = "Timeout";
                    }
                    catch (MiniT400ProtocolException ex)
                    {
                        lastError = ex;
                        failureKind = "Protocol";
                    }
                    catch (InvalidDataException ex)
                    {
                        lastError = ex;
                        failureKind = "Protocol";
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        failureKind = "Error";
                    }
                    finally
                    {
                        stopwatch.Stop();
                        lastBaud = candidate.BaudRate;
                        lastParity = candidate.Parity;
                        lastStopBits = candidate.StopBits;
                        lastElapsed = stopwatch.ElapsedMilliseconds;
                    }
                }

                // When no candidate answered, one failure row is added with the settings, elapsed
                // time and error of the final attempt, plus the total attempt count.
                if (!found)
                {
                    results.Add(new MiniT400PortProbeResult
                    {
                        PortName = port,
                        BaudRate = lastBaud,
                        Parity = lastParity,
                        StopBits = lastStopBits,
                        Success = false,
                        Error = lastError == null ? "Пристрій не відповів." : lastError.Message,
                        ElapsedMs = lastElapsed,
                        AttemptCount = attempts,
                        FailureKind = failureKind
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// One parity and stop-bit pair that probing may try.
        /// </summary>
        private sealed class ProbeSerialProfile
        {
            public ProbeSerialProfile(string parity, int stopBits)
            {
                Parity = parity;
                StopBits = stopBits;
            }

            public string Parity { get; }
            public int StopBits { get; }
        }

        /// <summary>
        /// One full serial combination tried against a port.
        /// </summary>
        private sealed class ProbeCandidate
        {
            public ProbeCandidate(int baudRate, string parity, int stopBits)
            {
                BaudRate = baudRate;
                Parity = parity;
                StopBits = stopBits;
            }

            public int BaudRate { get; }
            public string Parity { get; }
            public int StopBits { get; }
        }

        /// <summary>
        /// Orders the candidates so that the likeliest ones come first, dropping repeats by a
        /// baud/parity/stop-bits key. The configured combination comes first, then every baud rate
        /// with the configured framing, then every framing at the configured baud rate, then all
        /// remaining pairs. With rates 9600, 4800, 19200, profiles Even/1, None/1, Odd/1 and 9600
        /// Even/1 configured, the order is 9600E, 4800E, 19200E, 9600N, 9600O, 4800N, 19200N,
        /// 4800O, 19200O.
        /// </summary>
        private static List<ProbeCandidate> BuildProbeCandidates(
            MiniT400Settings baseSettings,
            IEnumerable<int> baudRates,
            IEnumerable<ProbeSerialProfile> serialProfiles)
        {
            var result = new List<ProbeCandidate>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<int, ProbeSerialProfile> add = delegate(int baud, ProbeSerialProfile serial)
            {
                string key = baud + "/" + serial.Parity + "/" + serial.StopBits;
                if (seen.Add(key))
                    result.Add(new ProbeCandidate(baud, serial.Parity, serial.StopBits));
            };

            ProbeSerialProfile current = new ProbeSerialProfile(
                MiniT400SettingsService.NormalizeParity(baseSettings.Parity),
                baseSettings.StopBits == 2 ? 2 : 1);
            add(baseSettings.BaudRate, current);

            foreach (int baud in baudRates)
                add(baud, current);

            foreach (ProbeSerialProfile serial in serialProfiles)
                add(baseSettings.BaudRate, serial);

            foreach (ProbeSerialProfile serial in serialProfiles)
            foreach (int baud in baudRates)
                add(baud, serial);

            return result;
        }

        /// <summary>
        /// Allows for transfer time plus a fixed 250 ms, clamped to 400–1800 ms. Rates below 600
        /// are treated as 600. For 1200 baud: ceil(650000/1200) = 542, plus 250 gives 792. For 600
        /// baud: 1084 + 250 = 1334. For 9600 baud: 68 + 250 = 318, raised to the 400 floor.
        /// </summary>
        private static int ProbeTimeoutMs(int baudRate)
        {
            int byteTimeAndProcessing = (int)Math.Ceiling(650000.0 / Math.Max(600, baudRate)) + 250;
            return Math.Max(400, Math.Min(1800, byteTimeAndProcessing));
        }

        /// <summary>
        /// Reads every card from 1 to 999999 under the device lease, then releases the device
        /// before the database-only comparison runs.
        /// </summary>
        public List<MiniT400SyncRow> BuildProductComparison()
        {
            MiniT400Settings settings = _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("Спочатку увімкніть MINI-T400ME в налаштуваннях.");

            List<MiniT400Product> rro;
            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
                rro = client.ReadProducts(1, 999999);

            return BuildProductComparison(rro);
        }

        /// <summary>
        /// Builds the comparison rows without device access. Each active product gets one row,
        /// either matched to a card or MissingInRro. Each card not matched by any product gets an
        /// OnlyRro row.
        /// </summary>
        internal List<MiniT400SyncRow> BuildProductComparison(IReadOnlyList<MiniT400Product> rro)
        {
            // If the register returned a code twice, only the first card for that code is used.
            var rroMap = rro.GroupBy(x => x.Code).ToDictionary(g => g.Key, g => g.First());
            var productMap = _repository.GetProductMap();
            // Reverse lookup from register code to the first product saved for it. It stops the
            // internal-code fallback from claiming a code that is mapped to a different product.
            var mappedStoreByRroCode = productMap.GroupBy(x => x.Value).ToDictionary(g => g.Key, g => g.First().Key);
            var matchedRroCodes = new HashSet<uint>();
            // Loads at most 20000 products through the search, services included, then keeps only
            // active ones.
            List<Product> activeProducts = _products.SearchAdvanced(new ProductSearchCriteria { IncludeServices = true }, 20000)
                .Where(x => x.IsActive)
                .ToList();
            var rows = new List<MiniT400SyncRow>();

            foreach (Product product in activeProducts)
            {
                MiniT400Product match = null;
                uint code = 0;
                string basis = string.Empty;
                bool hasStoredMapping = productMap.TryGetValue(product.Id, out code);
                if (hasStoredMapping)
                {
                    // The saved per-product mapping is authoritative. Do not promote
                    // an internal code to another RRO product or to Only in RRO.
                    if (rroMap.TryGetValue(code, out match)) basis = "Map";
                    else basis = "MapMissing";
                }
                else
                {
                    // Without a saved mapping, a numeric internal code matches a card only when no
                    // other product has that code saved.
                    uint directCode;
                    if (uint.TryParse(product.InternalCode, out directCode))
                    {
                        long directOwner;
                        if ((!mappedStoreByRroCode.TryGetValue(directCode, out directOwner)
                             || directOwner == product.Id)
                            && rroMap.TryGetValue(directCode, out match))
                        {
                            code = directCode;
                            basis = "Code";
                        }
                    }
                }

                // The RroCode column is filled for an unmatched product only when a saved mapping
                // exists, so the user can see which mapped code is missing.
                if (match == null)
                    rows.Add(new MiniT400SyncRow
                    {
                        ProductId = product.Id,
                        InternalCode = product.InternalCode,
                        RroCode = hasStoredMapping ? (uint?)code : null,
                        ProductName = product.Name,
                        OutpostPrice = product.RetailPrice,
                        OutpostTaxNumber = product.MiniT400TaxNumber,
                        Barcode = product.PrimaryBarcode,
                        Status = "MissingInRro",
                        IsSelected = true
                    });
                else
                {
                    matchedRroCodes.Add(match.Code);
                    // Prices are treated as equal when they differ by less than half a kopeck.
                    bool priceMatch = Math.Abs(product.RetailPrice - match.PriceUah) < 0.005m;
                    bool weightMatch = product.IsWeighted == match.IsWeighted;
                    bool taxMatch = MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber) == match.TaxGroup;
                    uint productCode;
                    // Mapped is chosen only for a saved mapping whose code differs from the
                    // internal code, with all three fields matching. A product reached through an
                    // equal internal code shows as Match.
                    bool preservedMapping = uint.TryParse(product.InternalCode, out productCode) && productCode == match.Code;
                    // Each combination of differing fields gets its own status. For example, a
                    // price and a tax group that differ with the weight flag equal give
                    // PriceTaxDiff.
                    string status = !preservedMapping && basis == "Map" && priceMatch && weightMatch && taxMatch
                        ? "Mapped"
                        : !priceMatch && !weightMatch && !taxMatch ? "PriceWeightTaxDiff"
                        : !priceMatch && !weightMatch ? "PriceWeightDiff"
                        : !priceMatch && !taxMatch ? "PriceTaxDiff"
                        : !weightMatch && !taxMatch ? "WeightTaxDiff"
                        : !priceMatch ? "PriceDiff"
                        : !weightMatch ? "WeightDiff"
                        : !taxMatch ? "TaxDiff"
                        : "Match";
                    rows.Add(new MiniT400SyncRow
                    {
                        ProductId = product.Id,
                        InternalCode = product.InternalCode,
                        RroCode = match.Code,
                        ProductName = product.Name,
                        OutpostPrice = product.RetailPrice,
                        RroPrice = match.PriceUah,
                        OutpostTaxNumber = product.MiniT400TaxNumber,
                        RroTaxNumber = match.TaxGroup <= 4 ? (int?)MiniT400TaxGroups.ToTaxNumber(match.TaxGroup) : null,
                        RroName = match.Name,
                        Barcode = product.PrimaryBarcode,
                        RroAdditionalFlags = match.AdditionalFlags,
                        RroDepartment = match.Department,
                        RroBarcode = match.Barcode,
                        RroQuantity1000 = match.Quantity1000,
                        Status = status,
                        IsSelected = status == "MissingInRro" || status == "PriceDiff" || status == "WeightDiff" || status == "PriceWeightDiff" || status == "TaxDiff" || status == "PriceTaxDiff" || status == "WeightTaxDiff" || status == "PriceWeightTaxDiff" || status == "CodeDiff"
                    });
                }
            }

            // Cards that no product claimed are listed in code order. They are not selected,
            // because there is no store product to push.
            foreach (MiniT400Product r in rro.Where(x => !matchedRroCodes.Contains(x.Code)).OrderBy(x => x.Code))
            {
                rows.Add(new MiniT400SyncRow
                {
                    RroCode = r.Code,
                    InternalCode = string.Empty,
                    RroPrice = r.PriceUah,
                    RroTaxNumber = r.TaxGroup <= 4 ? (int?)MiniT400TaxGroups.ToTaxNumber(r.TaxGroup) : null,
                    RroName = r.Name,
                    ProductName = "—",
                    Status = "OnlyRro",
                    IsSelected = false
                });
            }

            // Rows without a register code sort by their internal code. A non-numeric internal
            // code becomes int.MaxValue and sorts last; rows with the same key are then ordered by
            // product name.
            return rows.OrderBy(x => x.RroCode ?? (uint)ParseCode(x.InternalCode)).ThenBy(x => x.ProductName).ToList();
        }

        /// <summary>
        /// Writes the selected rows to the register one by one inside one lease. It stops at the
        /// first failure, leaving the earlier rows written, mapped and logged. It returns how many
        /// rows were written. Inactive or deleted products are skipped silently.
        /// </summary>
        public int PushProducts(IEnumerable<MiniT400SyncRow> rows, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            MiniT400Settings settings = _settingsService.Load();
            // Only selected rows with a store product are pushed. Unselected rows and OnlyRro rows
            // are dropped. An empty selection returns 0 without opening the device.
            var selectedRows = (rows ?? Enumerable.Empty<MiniT400SyncRow>())
                .Where(x => x.IsSelected && x.ProductId.HasValue)
                .ToList();
            if (selectedRows.Count == 0)
                return 0;

            int count = 0;
            // Maps each register code to the first product saved for it. It is updated as rows
            // succeed, so two rows aimed at the same code for different products are caught.
            var storeOwnerByRroCode = _repository.GetProductMap()
                .GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.First().Key);

            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
            {
                // Receipt and shift state are checked once for the whole batch, before any card is
                // written.
                EnsureProductProgrammingState(client);
                foreach (MiniT400SyncRow row in selectedRows)
                {
                    Product product = _products.GetById(row.ProductId.Value);
                    if (product == null || !product.IsActive)
                        continue;

                    // Uses the code shown in the row when there is one. Otherwise the internal
                    // code must parse into 1..999999, or the batch stops before this row is
                    // written.
                    uint code;
                    if (row.RroCode.HasValue) code = row.RroCode.Value;
                    else if (!uint.TryParse(product.InternalCode, out code) || code < 1 || code > 999999)
                        throw new InvalidOperationException("Код товару «" + product.Name + "» не підтримується MINI-T400ME: " + product.InternalCode + ".");

                    long ownerProductId;
                    if (storeOwnerByRroCode.TryGetValue(code, out ownerProductId) && ownerProductId != product.Id)
                        throw new InvalidOperationException("Код MINI-T400ME " + code + " уже збережено за іншим товаром OutPOSt. Спочатку виправте зіставлення кодів; запис у РРО не виконувався.");

                    ulong rroBarcode = ToRroBarcode(product.PrimaryBarcode, code);
                    try
                    {
                        // The update path is used only when the comparison row carried the card's
                        // flags, department and quantity. The card passed to the update is rebuilt
                        // from those row values, not read again from the device. Rows without them
                        // create a full card from store data instead.
                        if (row.RroCode.HasValue && row.RroAdditionalFlags.HasValue
                            && row.RroDepartment.HasValue && row.RroQuantity1000.HasValue)
                        {
                            client.UpdateExistingProductForOutpost(
                                new MiniT400Product
                                {
                                    Code = code,
                                    AdditionalFlags = row.RroAdditionalFlags.Value,
                                    Department = row.RroDepartment.Value,
                                    Barcode = row.RroBarcode.GetValueOrDefault(),
                                    Name = row.RroName,
                                    Quantity1000 = row.RroQuantity1000.Value
                                },
                                product.RetailPrice,
                                product.IsWeighted,
                                product.MiniT400TaxNumber);
                            if (settings.VerifyProductWrites)
                                VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted, MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                            _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "OutPOStToRro", row.RroPrice, product.RetailPrice, "Done", "Оновлено ціну, ознаку вагового товару та податкову групу №" + product.MiniT400TaxNumber + "; відділ/інші прапорці/назва/штрихкод/кількість РРО збережені; " + (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено; " : string.Empty) + "зіставлення коду збережено", userId);
                        }
                        else
                        {
                            client.UpsertProduct(code, product.Name, product.RetailPrice, rroBarcode, product.IsWeighted, product.MiniT400TaxNumber, settings.Department, settings.DisableRroQuantityAccounting);
                            if (settings.VerifyProductWrites)
                                VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted, MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                            _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "OutPOStToRro", row.RroPrice, product.RetailPrice, "Done", "Новий товар записано в MINI-T400ME з податковою групою №" + product.MiniT400TaxNumber + "; " + (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено; " : string.Empty) + "зіставлення коду збережено", userId);
                        }

                        // The source is RroCodePreserved when the row's code differs from the
                        // internal code. ParseCodeUInt turns a non-numeric internal code into 0,
                        // which never equals a valid code.
                        _repository.UpsertProductMap(product.Id, code, row.RroCode.HasValue && code != ParseCodeUInt(product.InternalCode) ? "RroCodePreserved" : "OutPOStCode");
                        // Records the new owner so later rows in this batch respect it.
                        storeOwnerByRroCode[code] = product.Id;
                        count++;
                    }
                    catch (Exception ex)
                    {
                        // The failure log uses the internal code rather than the register code.
                        // The rethrow ends the whole batch.
                        _repository.LogSync(product.Id, product.InternalCode, "OutPOStToRro", row.RroPrice, product.RetailPrice, "Error", ex.Message, userId);
                        throw;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Pushes one product after a manual price change. Missing, inactive and zero-price
        /// products are rejected before the device is touched. The card is read fresh from the
        /// register, then updated if present or created if absent. Verification is optional, and
        /// the mapping is saved on success.
        /// </summary>
        public string PushSingleProduct(long productId, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            MiniT400Settings settings = _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("MINI-T400ME вимкнено в налаштуваннях.");

            Product product = _products.GetById(productId);
            if (product == null)
                throw new InvalidOperationException("Товар більше не існує в OutPOSt.");
            if (!product.IsActive)
                throw new InvalidOperationException("Неактивний товар не можна записати в MINI-T400ME.");
            if (product.RetailPrice <= 0)
                throw new InvalidOperationException("Для запису в MINI-T400ME роздрібна ціна повинна бути більшою за нуль.");

            Dictionary<long, uint> productMap = _repository.GetProductMap();
            uint code;
            bool hasStoredMapping = productMap.TryGetValue(product.Id, out code);
            if (!hasStoredMapping)
            {
                // Compatibility path for databases that predate the explicit
                // store-to-RRO map: preserve the technical in-stock code.
                if (!uint.TryParse(product.InternalCode, out code) || code < 1 || code > 999999)
                    throw new InvalidOperationException("Код товару «" + product.Name + "» не підтримується MINI-T400ME: " + product.InternalCode + ".");
            }
            // Refuses a code that the saved map assigns to any other product, whether it came from
            // the map or from the internal code.
            if (productMap.Any(x => x.Key != product.Id && x.Value == code))
                throw new InvalidOperationException("Код MINI-T400ME " + code + " уже прив’язаний до іншого товару OutPOSt.");

            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
            {
                EnsureProductProgrammingState(client);
                // Only a card whose code matches exactly counts as existing. Any other reply leads
                // to creating the card.
                MiniT400Product rroProduct = client.ReadProducts(code, code).FirstOrDefault(x => x.Code == code);
                try
                {
                    if (rroProduct != null)
                    {
                        client.UpdateExistingProductForOutpost(rroProduct, product.RetailPrice, product.IsWeighted, product.MiniT400TaxNumber);
                        if (settings.VerifyProductWrites)
                            VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted, MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                        _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "OutPOStToRro", rroProduct.PriceUah, product.RetailPrice, "Done", "Ціну вручну змінено в картці OutPOSt; картку MINI-T400ME оновлено" + (settings.VerifyProductWrites ? " і повторно перевірено" : string.Empty), userId);
                    }
                    else
                    {
                        client.UpsertProduct(code, product.Name, product.RetailPrice, ToRroBarcode(product.PrimaryBarcode, code), product.IsWeighted, product.MiniT400TaxNumber, settings.Department, settings.DisableRroQuantityAccounting);
                        if (settings.VerifyProductWrites)
                            VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted, MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                        _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "OutPOStToRro", null, product.RetailPrice, "Done", "Після ручної зміни ціни створено відсутню картку MINI-T400ME" + (settings.VerifyProductWrites ? " і повторно перевірено" : string.Empty), userId);
                    }

                    // The source is RroCodePreserved only for a saved mapping that differs from
                    // the internal code. An internal-code fallback is recorded as OutPOStCode.
                    _repository.UpsertProductMap(product.Id, code, hasStoredMapping && code != ParseCodeUInt(product.InternalCode) ? "RroCodePreserved" : "OutPOStCode");
                    return rroProduct != null
                        ? "Ціну товару в MINI-T400ME успішно оновлено до " + product.RetailPrice.ToString("N2") + " грн."
                        : "Товар був відсутній у MINI-T400ME, тому його картку створено з ціною " + product.RetailPrice.ToString("N2") + " грн.";
                }
                catch (Exception ex)
                {
                    _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "OutPOStToRro", rroProduct == null ? (decimal?)null : rroProduct.PriceUah, product.RetailPrice, "Error", ex.Message, userId);
                    throw;
                }
            }
        }

        /// <summary>
        /// Counts what PushPostedPurchaseSession would do, without writing. It uses the same code
        /// resolution and ownership checks, and throws on the first product that the push would
        /// also reject. A product is counted as missing, changed or unchanged. A changed product
        /// can add to more than one difference counter.
        /// </summary>
        public MiniT400PurchaseSessionPreviewResult PreviewPostedPurchaseSession(long sessionId)
        {
            PurchaseSession session = _purchases.GetSessionById(sessionId);
            IReadOnlyList<long> productIds = GetPostedSessionProductIds(session);
            MiniT400Settings settings = _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("Спочатку увімкніть MINI-T400ME в налаштуваннях.");

            var preview = new MiniT400PurchaseSessionPreviewResult { SessionNumber = session.Number, Total = productIds.Count };
            // A saved product-to-register mapping is authoritative and must also
            // cover pre-synchronization products whose store code does not match
            // the register code. Never consume sales codes or promote one saved
            // code to a different store product.
            var storedProductMap = _repository.GetProductMap();
            var storedProductIdsByCode = storedProductMap.GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Key).Distinct().ToList());
            // Despite its name, this maps each register code to the session product that claimed
            // it. It catches two products of the same session that resolve to the same code.
            var plannedCodesByProduct = new Dictionary<uint, long>();

            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
            {
                EnsureProductProgrammingState(client);
                foreach (long productId in productIds)
                {
                    Product product = _products.GetById(productId);
                    if (product == null || !product.IsActive)
                        throw new InvalidOperationException("Товар OutPOSt з ID " + productId + " не знайдено або він неактивний.");
                    if (product.RetailPrice <= 0)
                        throw new InvalidOperationException("Товар «" + product.Name + "» має нульову роздрібну ціну. Перед передаванням у MINI-T400ME вкажіть ціну більше нуля.");
                    uint code;
                    if (!storedProductMap.TryGetValue(product.Id, out code))
                    {
                        if (!uint.TryParse(product.InternalCode, out code) || code < 1 || code > 999999)
                            throw new InvalidOperationException("Код товару «" + product.Name + "» не підтримується MINI-T400ME: " + product.InternalCode + ".");
                    }
                    List<long> owners;
                    if (storedProductIdsByCode.TryGetValue(code, out owners) && owners.Any(x => x != product.Id))
                        throw new InvalidOperationException("Код MINI-T400ME " + code + " уже збережено за іншим товаром OutPOSt.");
                    long plannedOwner;
                    if (plannedCodesByProduct.TryGetValue(code, out plannedOwner) && plannedOwner != product.Id)
                        throw new InvalidOperationException("Код MINI-T400ME " + code + " відповідає кільком товарам цієї сесії.");
                    plannedCodesByProduct[code] = product.Id;

                    // A missing card only raises MissingInRro. Any reply other than exactly this
                    // one code is treated as corrupt.
                    List<MiniT400Product> rroProduct = client.ReadProducts(code, code);
                    if (rroProduct.Count == 0)
                    {
                        preview.MissingInRro++;
                        continue;
                    }
                    if (rroProduct.Count != 1 || rroProduct[0].Code != code)
                        throw new InvalidDataException("MINI-T400ME повернув неочікувану відповідь для товару з кодом " + code + ".");

                    bool priceChanged = Math.Abs(rroProduct[0].PriceUah - product.RetailPrice) >= 0.005m;
                    bool weightChanged = rroProduct[0].IsWeighted != product.IsWeighted;
                    bool taxChanged = rroProduct[0].TaxGroup != MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber);
                    if (priceChanged) preview.PriceDifferences++;
                    if (weightChanged) preview.WeightDifferences++;
                    if (taxChanged) preview.TaxDifferences++;
                    if (priceChanged || weightChanged || taxChanged) preview.Changed++; else preview.Unchanged++;
                }
            }
            return preview;
        }

        /// <summary>
        /// Creates or updates the register card for every product of a posted purchase session, in
        /// order, inside one lease, and counts them as created, updated or unchanged. The first
        /// failure stops the session. Earlier products remain written and mapped, and the error
        /// reports how far it got. Settings and client come from the product test overrides when
        /// they are set.
        /// </summary>
        public MiniT400PurchaseSessionSyncResult PushPostedPurchaseSession(long sessionId, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            PurchaseSession session = _purchases.GetSessionById(sessionId);
            IReadOnlyList<long> productIds = GetPostedSessionProductIds(session);
            MiniT400Settings settings = _testProductSettings ?? _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("Спочатку увімкніть MINI-T400ME в налаштуваннях.");

            var result = new MiniT400PurchaseSessionSyncResult { SessionNumber = session.Number, Total = productIds.Count };
            var storedProductMap = _repository.GetProductMap();
            var storedProductIdsByCode = storedProductMap.GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Key).Distinct().ToList());
            var plannedCodesByProduct = new Dictionary<uint, long>();

            using (EnterDeviceOperation())
            using (IMiniT400ProductClient client = _productClientFactory(settings))
            {
                EnsureProductProgrammingState(client);
                foreach (long productId in productIds)
                {
                    Product product = _products.GetById(productId);
                    if (product == null || !product.IsActive)
                        throw new InvalidOperationException("Передачу сесії " + session.Number + " зупинено: товар OutPOSt з ID " + productId + " не знайдено або він неактивний. Уже оброблено " + result.Processed + " з " + result.Total + ".");
                    if (product.RetailPrice <= 0)
                        throw new InvalidOperationException("Передачу сесії " + session.Number + " зупинено: товар «" + product.Name + "» має нульову роздрібну ціну. Уже оброблено " + result.Processed + " з " + result.Total + ".");
                    uint code;
                    bool hasStoredMapping = storedProductMap.TryGetValue(product.Id, out code);
                    // Uses the saved mapping when present, otherwise the internal code, limited to
                    // 1..999999. An invalid code throws before the per-product try block, so it is
                    // not logged or wrapped.
                    uint productCode = ResolvePurchaseProductCode(product, hasStoredMapping ? (uint?)code : null);
                    List<long> owners;
                    if (storedProductIdsByCode.TryGetValue(productCode, out owners) && owners.Any(x => x != product.Id))
                        throw new InvalidOperationException("Передачу сесії " + session.Number + " зупинено: код MINI-T400ME " + productCode + " уже збережено за іншим товаром OutPOSt. Уже оброблено " + result.Processed + " з " + result.Total + ".");
                    long plannedOwner;
                    if (plannedCodesByProduct.TryGetValue(productCode, out plannedOwner) && plannedOwner != product.Id)
                        throw new InvalidOperationException("Передачу сесії " + session.Number + " зупинено: код MINI-T400ME " + productCode + " відповідає кільком товарам цієї сесії. Уже оброблено " + result.Processed + " з " + result.Total + ".");
                    plannedCodesByProduct[productCode] = product.Id;

                    // Holds the card's previous price once it is known, so a failure during the
                    // write is logged with it.
                    decimal? previousPrice = null;
                    try
                    {
                        PurchaseProductTransfer transfer = PreparePurchaseProductTransfer(client, product, productCode, settings);
                        previousPrice = transfer.Existing == null ? (decimal?)null : transfer.Existing.PriceUah;
                        ApplyPurchaseProductTransfer(client, product, settings, transfer);

                        if (transfer.Created) result.Created++;
                        else if (transfer.Changed) result.Updated++;
                        else result.Unchanged++;
                        _repository.LogSync(product.Id, productCode.ToString(CultureInfo.InvariantCulture), "PurchaseSessionToRro", previousPrice, product.RetailPrice,
                            "Done", "Сесія " + session.Number + ": зіставлення за кодом; " + (transfer.Created ? "нову картку записано й перевірено" : transfer.Changed ? "ціну, вагову ознаку й податок оновлено та перевірено; інші поля картки РРО збережено" : "картка вже відповідає; повторного запису немає"), userId);
                        _repository.UpsertProductMap(product.Id, productCode, hasStoredMapping && productCode != ParseCodeUInt(product.InternalCode) ? "RroCodePreserved" : "OutPOStCode");
                        // Replaces the owner list for this code, so a later session product that
                        // resolves to the same code is refused.
                        storedProductIdsByCode[productCode] = new List<long> { product.Id };
                    }
                    catch (Exception ex)
                    {
                        // Logs the failure, then wraps it with the session number and progress.
                        // The original exception is kept as the inner exception.
                        _repository.LogSync(product.Id, productCode.ToString(CultureInfo.InvariantCulture), "PurchaseSessionToRro", previousPrice, product.RetailPrice, "Error", "Сесія " + session.Number + ": передачу зупинено після " + result.Processed + " з " + result.Total + " товарів: " + ex.Message, userId);
                        throw new InvalidOperationException("Передачу сесії " + session.Number + " зупинено на товарі «" + product.Name + "». Уже оброблено " + result.Processed + " з " + result.Total + ".\n\n" + ex.Message, ex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the distinct positive product ids of a posted session. Null or blank items are
        /// skipped. A missing session, a draft session or a session with no products throws
        /// instead.
        /// </summary>
        internal static IReadOnlyList<long> GetPostedSessionProductIds(PurchaseSession session)
        {
            if (session == null)
                throw new InvalidOperationException("Закупівельну сесію не знайдено.");
            if (!string.Equals(session.Status, "Posted", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Передавати товари в MINI-T400ME можна лише з проведеної сесії. Чернетку спочатку потрібно провести.");

            List<long> productIds = (session.Items ?? new List<PurchaseItem>())
                .Where(x => x != null && x.ProductId > 0)
                .Select(x => x.ProductId)
                .Distinct()
                .ToList();
            if (productIds.Count == 0)
                throw new InvalidOperationException("У проведеній сесії немає товарів для передачі в MINI-T400ME.");
            return productIds;
        }

        /// <summary>
        /// Result of PreparePurchaseProductTransfer. Existing is null for a new card, which is what
        /// makes Created true. Expected is the full card that the read-back must match.
        /// </summary>
        private sealed class PurchaseProductTransfer
        {
            internal uint Code;
            internal MiniT400Product Existing;
            internal bool Changed;
            internal byte[] Expected;
            internal bool Created { get { return Existing == null; } }
        }
        /// <summary>
        /// Marks product-queue failures that need a person. ProcessProductJob fails them with the
        /// manual flag. Elsewhere they surface as ordinary InvalidOperationException.
        /// </summary>
        private sealed class ProductQueueAttentionException : InvalidOperationException
        {
            internal ProductQueueAttentionException(string text) : base(text) { }
        }

        /// <summary>
        /// Saves a user-chosen register code for an active product and logs it. No device access
        /// takes place, and the code is not checked against other products' mappings.
        /// </summary>
        public void SaveManualMapping(long productId, uint rroCode, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            if (rroCode < 1 || rroCode > 999999)
                throw new ArgumentOutOfRangeException("rroCode");

            Product product = _products.GetById(productId);
            if (product == null || !product.IsActive)
                throw new InvalidOperationException("Вибраний товар OutPOSt не знайдено або він неактивний.");

            _repository.UpsertProductMap(productId, rroCode, "ManualPicker");
            _repository.LogSync(productId, rroCode.ToString(CultureInfo.InvariantCulture), "CodeMap", product.RetailPrice, null, "Done", "Ручне зіставлення коду MINI-T400ME з товаром OutPOSt; внутрішній код OutPOSt не змінювався", userId);
        }

        /// <summary>
        /// Saves a mapping for each selected row that has both a product and a register code, then
        /// returns the count. No device access or ownership check takes place.
        /// </summary>
        public int SaveMappings(IEnumerable<MiniT400SyncRow> rows, long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            List<MiniT400SyncRow> selected = (rows ?? Enumerable.Empty<MiniT400SyncRow>())
                .Where(x => x.IsSelected && x.ProductId.HasValue && x.RroCode.HasValue)
                .ToList();

            int count = 0;
            foreach (MiniT400SyncRow row in selected)
            {
                _repository.UpsertProductMap(row.ProductId.Value, row.RroCode.Value, "ManualSync");
                _repository.LogSync(row.ProductId.Value, row.RroCode.Value.ToString(CultureInfo.InvariantCulture), "CodeMap", row.OutpostPrice, row.RroPrice, "Done", "Збережено зіставлення внутрішнього коду OutPOSt з існуючим кодом MINI-T400ME; сам код товару OutPOSt не змінювався", userId);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Compares each active product with its register card and rewrites only cards whose price,
        /// weight flag or tax group differ. Cards that already match still get their mapping saved.
        /// It counts checked, updated, missing and per-field differences. The first device or write
        /// error stops the run and is rethrown.
        /// </summary>
        public MiniT400PriceReconcileResult ReconcilePricesFromOutpost(long userId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            MiniT400Settings settings = _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("Спочатку увімкніть MINI-T400ME в налаштуваннях.");

            var productMap = _repository.GetProductMap();
            var storedRegisterCodes = productMap.GroupBy(x => x.Value)
                .ToDictionary(g => g.Key, g => g.First().Key);
            var plannedCodesByProduct = new Dictionary<uint, long>();
            List<Product> activeProducts = _products.SearchAdvanced(new ProductSearchCriteria { IncludeServices = true }, 20000)
                .Where(x => x.IsActive)
                .ToList();
            var result = new MiniT400PriceReconcileResult();

            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
            {
                EnsureProductProgrammingState(client);
                foreach (Product product in activeProducts)
                {
                    uint code;
                    bool hasStoredMapping = productMap.TryGetValue(product.Id, out code);
                    // A product with no saved mapping is counted as missing, not as an error, when
                    // its internal code is non-numeric, out of range, or saved for another
                    // product.
                    if (!hasStoredMapping)
                    {
                        // Legacy compatibility: a technical in-stock code identifies
                        // the register card. Never promote a sales code to another
                        // store product.
                        if (!uint.TryParse(product.InternalCode, out code)
                            || code < 1 || code > 999999
                            || (storedRegisterCodes.ContainsKey(code) && storedRegisterCodes[code] != product.Id))
                        {
                            result.MissingInRro++;
                            continue;
                        }
                    }
                    // Two products resolving to the same code in one run stop the whole
                    // reconciliation before that card is touched.
                    long plannedOwner;
                    if (plannedCodesByProduct.TryGetValue(code, out plannedOwner) && plannedOwner != product.Id)
                        throw new InvalidOperationException("Код MINI-T400ME " + code + " відповідає кільком товарам OutPOSt. Виправте внутрішні коди або збережені зіставлення перед звіренням цін.");
                    plannedCodesByProduct[code] = product.Id;

                    try
                    {
                        List<MiniT400Product> rroProducts = client.ReadProducts(code, code);
                        if (rroProducts.Count == 0)
                        {
                            result.MissingInRro++;
                            continue;
                        }
                        if (rroProducts.Count != 1 || rroProducts[0].Code != code)
                            throw new InvalidDataException("MINI-T400ME повернув неочікувану відповідь для товару з кодом " + code + ".");
                        MiniT400Product rroProduct = rroProducts[0];
                        result.Checked++;

                        bool priceChanged = Math.Abs(rroProduct.PriceUah - product.RetailPrice) >= 0.005m;
                        bool weightChanged = rroProduct.IsWeighted != product.IsWeighted;
                        bool taxChanged = rroProduct.TaxGroup != MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber);
                        if (priceChanged) result.PriceDifferences++;
                        if (weightChanged) result.WeightDifferences++;
                        if (taxChanged) result.TaxDifferences++;
                        if (priceChanged || weightChanged || taxChanged)
                        {
                            // A zero price stops the run only when a write would be needed. A
                            // zero-priced product whose card already matches passes.
                            if (product.RetailPrice <= 0)
                                throw new InvalidOperationException("Товар «" + product.Name + "» має нульову роздрібну ціну. Перед записом у MINI-T400ME вкажіть ціну більше нуля.");
                            client.UpdateExistingProductForOutpost(rroProduct, product.RetailPrice, product.IsWeighted, product.MiniT400TaxNumber);
                            if (settings.VerifyProductWrites)
                                VerifyProductForSale(client, code, product.RetailPrice, product.IsWeighted, MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber));
                            _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "OutPOStToRro", rroProduct.PriceUah, product.RetailPrice, "Done", "Поштучна автоматична звірка: оновлено ціну, ознаку вагового товару та/або податкову групу №" + product.MiniT400TaxNumber + "; інші атрибути картки РРО збережені; " + (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено" : "контрольне читання вимкнено в налаштуваннях"), userId);
                            result.Updated++;
                        }
                        // Saves the mapping even for unchanged cards, so every checked product
                        // ends up in the saved map.
                        _repository.UpsertProductMap(product.Id, code, hasStoredMapping && code != ParseCodeUInt(product.InternalCode) ? "RroCodePreserved" : "OutPOStCode");
                        // Claims this code for this product, so a later product can no longer
                        // reach it through its internal code.
                        storedRegisterCodes[code] = product.Id;
                    }
                    catch (Exception ex)
                    {
                        _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "OutPOStToRro", null, product.RetailPrice, "Error", "Поштучна автоматична звірка перервана: " + ex.Message, userId);
                        throw;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// With force true, the attempt runs even when automatic fiscalization of sales is switched
        /// off in settings. ProcessPendingDocuments relies on this.
        /// </summary>
        public MiniT400FiscalizationResult FiscalizeSale(long saleId, bool force = false)
        {
            return RunFiscalAttempts(() => FiscalizeSaleAttempt(saleId, force), false, saleId);
        }

        /// <summary>
        /// Prints one sale receipt, or decides why it must not be printed. Terminal or in-progress
        /// queue states return at once without device access. Every failure after BeginSale ends as
        /// Done, or Pending with proof that the counter did not move, or NeedsReview, so a receipt
        /// is never printed twice.
        /// </summary>
        private MiniT400FiscalizationResult FiscalizeSaleAttempt(long saleId, bool force = false)
        {
            MiniT400ReceiptRecord existing = _repository.GetForSale(saleId);
            if (existing != null && string.Equals(existing.Status, "Done", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { Success = true, SaleId = saleId, ReceiptNumberAfter = existing.ReceiptAfter.HasValue ? (uint?)existing.ReceiptAfter.Value : null, Message = "Чек MINI-T400ME вже був успішно закритий." };
            if (existing != null && string.Equals(existing.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { NeedsReview = true, SaleId = saleId, Message = "Попередня спроба MINI-T400ME має невизначений результат. Автоматичний повтор заблоковано, щоб не створити дубль." };
            if (existing != null && string.Equals(existing.Status, "Dismissed", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { Blocked = true, SaleId = saleId, Message = "Цей продаж було виключено адміністратором з черги MINI-T400ME. Автоматичне або ручне повторення заблоковано." };
            // Sending means an earlier attempt passed BeginSale and never finished. The outcome is
            // unknown, so it is sent to review instead of being retried. This status is compared
            // exactly, unlike the three above.
            if (existing != null && existing.Status == "Sending")
                return new MiniT400FiscalizationResult { SaleId = saleId, NeedsReview = true, Message = "Попередня передача MINI не завершена. Потрібна звірка." };
            // Missing entitlement blocks only new documents. A sale already in the queue can still
            // be completed.
            if (existing == null && !DesktopEntitlement.CanBusinessWrite())
                return new MiniT400FiscalizationResult { SaleId = saleId, Blocked = true, Message = "Після завершення доступу можна завершити лише чек, уже збережений у фіскальній черзі. Новий апаратний чек не розпочато." };
            MiniT400Settings settings = _testFiscalSettings ?? _settingsService.Load();
            MiniT400Secrets secrets = _testFiscalSecrets ?? _settingsService.LoadSecrets();
            // Force bypasses the sales toggle but not the integration switch. The return here
            // carries no flags, so ShouldStopPendingQueue does not stop on it.
            if (!settings.Enabled || (!settings.FiscalizeSales && !force))
                return new MiniT400FiscalizationResult { SaleId = saleId, Message = "Автофіскалізацію MINI-T400ME вимкнено." };

            Sale sale = _sales.GetById(saleId) ?? throw new InvalidOperationException("Локальний продаж не знайдено.");
            // Debt amounts are replaced by the payments they were resolved into. If they cannot be
            // resolved, only this document is blocked.
            if (sale.Payments.Any(x => x.PaymentType == "Debt" && x.Amount > 0))
            {
                try { sale.Payments = new MiniT400DebtRepository().GetResolvedPayments(saleId); }
                catch (InvalidOperationException ex) { return new MiniT400FiscalizationResult { SaleId = saleId, Blocked = true, FailureScope = MiniT400FailureScope.Document, Message = ex.Message }; }
            }
            // The queue record is created before any device access, so later failures have a row
            // to be marked on.
            if (existing == null)
            {
                _repository.EnsureSalePending(saleId);
                existing = _repository.GetForSale(saleId);
            }

            // An unsupported payment type is sent to review before the device is opened.
            if (MiniT400FiscalizationPolicy.HasUnsupportedPayment(sale.Payments))
            {
                _repository.MarkNeedsReview(saleId, "MINI-T400ME не має перевіреного автоматичного зіставлення для одного з типів оплати цього продажу.");
                return new MiniT400FiscalizationResult
                {
                    SaleId = saleId,
                    NeedsReview = true,
                    FailureScope = MiniT400FailureScope.Document,
                    Message = "Локальний продаж збережено, але вибраний тип оплати не можна безпечно передати в MINI-T400ME."
                };
            }

            // These flags record how far the device conversation got. The catch block below uses
            // them alone to choose between Pending, Done through recovery, and NeedsReview.
            uint? receiptBefore = null;
            bool saleStarted = false;
            bool receiptOpenedOnDevice = false;
            bool finalPaymentIssued = false;
            bool paymentCommandIssued = false;
            bool paymentMismatch = false;
            bool paymentCompleted = false;
            try
            {
                using (IMiniT400FiscalClient client = _fiscalClientFactory(settings))
                {
                    try
                    {
                        // Validation failures throw MiniT400DocumentValidationException before
                        // BeginSale. The catch maps them to a Document-scope review, so the queue
                        // can move on to other documents.
                        ValidateReceiptAmounts(
                            sale.TotalAmount,
                            sale.Items.Sum(x => x.LineTotal),
                            sale.Payments.Select(x => x.Amount));
                        MiniT400Status before = GetPreflightStatus(client);
                        receiptBefore = before.LastClosedReceiptNumber;
                        before.MonitorErrorMask = client.GetMonitorErrorMask();
                        // Register-wide conditions return without changing the record, which stays
                        // Pending. The DeviceGlobal scope makes the pending queue stop.
                        if (before.MonitorErrorMask != 0)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = receiptBefore,
                                Message = "MINI-T400ME тимчасово не готовий до чека: " + DescribeMonitor(before.MonitorErrorMask) + " Документ лишився у стані «Очікує»."
                            };
                        }
                        if (before.ShiftOver24Hours)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = receiptBefore,
                                Message = "Зміна MINI-T400ME перевищила 24 години. Спочатку виконайте Z-звіт. Документ лишився у стані «Очікує»."
                            };
                        }
                        if (before.ReceiptOpen)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = receiptBefore,
                                Message = "На РРО вже відкритий чек. OutPOSt не втручається в нього; поточний документ лишився у стані «Очікує»."
                            };
                        }
                        // Checks every card's weight flag and tax group read-only before the first
                        // mutating command. The returned prices are not used further in this
                        // method.
                        Dictionary<uint, decimal> rroPriceByCode = ReadAndValidateRegisteredProductCards(
                            client,
                            sale.Items.Select(item => new KeyValuePair<uint, long>(
                                _repository.ResolveRroCode(item.ProductId, item.InternalCode),
                                item.ProductId)));

                        // Commit PENDING to SENDING before the first mutating serial
                        // command. This serializes crash recovery with SQLite writes.
                        client.RegisterCashier(settings.CashierNumber, secrets.CashierPassword);
                        // From here on saleStarted is true. No failure can return to the plain
                        // Pending path; only counter evidence decides the outcome.
                        _repository.BeginSale(saleId, receiptBefore);
                        saleStarted = true;
                        // The flag is set only after the open command returns, so a failure inside
                        // that command is handled as not having opened a receipt.
                        client.OpenSaleReceipt(false);
                        receiptOpenedOnDevice = true;
                        foreach (SaleItem item in sale.Items)
                        {
                            // AddSaleItem returns the register's own amount for the line.
                            // ApplyLineDelta then corrects that line to the store's line total.
                            uint code = _repository.ResolveRroCode(item.ProductId, item.InternalCode);
                            Product product = _products.GetById(item.ProductId) ?? throw new InvalidOperationException("Товар OutPOSt для коду MINI-T400ME " + code + " не знайдено.");
                            decimal lineOwned = client.AddSaleItem(code, item.Quantity, product.IsWeighted);
                            ApplyLineDelta(client, lineOwned, item.LineTotal);
                        }

                        decimal paid = 0;
                        int paymentIndex = 0;
                        // Payment lines of 0.004 or less are not sent to the register.
                        foreach (Payment payment in sale.Payments.Where(x => x.Amount > 0.004m))
                        {
                            // Marks the payment that should complete the receipt. For a 150.00
                            // sale paid 100.00 then 50.00, only the second line sets it by sum.
                            finalPaymentIssued = paid + payment.Amount == sale.TotalAmount;
                            int paymentType = MiniT400FiscalizationPolicy.ToProtocolPaymentType(payment.PaymentType, settings);
                            paymentCommandIssued = true;
                            // A partial payment that throws leaves paymentCommandIssued true and
                            // paymentCompleted false. That pair leads to the unconfirmed-payment
                            // message in the catch.
                            decimal balance = PayWithDiagnostics(client, "SALE", saleId, ++paymentIndex, paymentType, payment.Amount, paid + payment.Amount - sale.TotalAmount);
                            paid += payment.Amount;
                            // A remaining positive intermediate amount is explicit insufficiency.
                            // A zero balance on an intermediate line is the fiscal device's own
                            // rounding convention (for example, 0.03 at 1 UAH display rounding),
                            // not evidence that the caller supplied equal rounded/unrounded lines.
                            // The authoritative final document total and printer state decide the sale.
                            if (balance >= 0) finalPaymentIssued = true;
                            // Payment type 0 is treated as cash, the only type for which the
                            // rounded-total complement is accepted.
                            paymentMismatch = !IsExpectedPaymentBalance(
                                sale.TotalAmount,
                                paid,
                                balance,
                                paymentType == 0);
                            if (paymentMismatch)
                                throw new InvalidDataException("Залишок оплати MINI-T400ME не збігається з продажем: " + balance.ToString("N2") + " грн. Не повторюйте оплату без звірки.");
                            // A balance that differs from the exact arithmetic but was accepted
                            // above is only logged.
                            if (balance != paid - sale.TotalAmount)
                                Log("sale-intermediate-cash-rounding", "saleId=" + saleId + "; expected=" + (paid - sale.TotalAmount).ToString(CultureInfo.InvariantCulture) + "; actual=" + balance.ToString(CultureInfo.InvariantCulture));
                        }
                        paymentCompleted = true;

                        MiniT400Status status = client.GetStatus();
                        if (status.ReceiptOpen)
                            throw new InvalidOperationException("MINI-T400ME не закрив чек після оплати.");
                        uint receiptNumber = status.LastClosedReceiptNumber;
                        uint confirmedReceiptNumber;
                        // The same counter is passed as both after and current, so only exactly
                        // before+1 confirms the receipt. A jump of two or more throws and ends in
                        // review.
                        if (!TryResolveConfirmedReceipt(
                            receiptBefore.HasValue ? (long?)receiptBefore.Value : null,
                            (long)receiptNumber,
                            receiptNumber,
                            false,
                            out confirmedReceiptNumber))
                        {
                            throw new InvalidOperationException("Лічильник MINI не підтверджує рівно один завершений чек.");
                        }
                        receiptNumber = confirmedReceiptNumber;
                        _repository.MarkDone(saleId, receiptNumber);
                        Log("sale-done", sale.Number + "; before=" + receiptBefore + "; after=" + receiptNumber);
                        return new MiniT400FiscalizationResult { Success = true, SaleId = saleId, ReceiptNumberBefore = receiptBefore, ReceiptNumberAfter = receiptNumber, Message = "MINI-T400ME: чек №" + receiptNumber + " надруковано." };
                    }
                    catch (Exception ex)
                    {
                        // Nothing mutating was sent, so the record goes back to, or stays in,
                        // Pending.
                        if (!saleStarted)
                        {
                            // Preflight/environment failures do not prove that fiscal state
                            // may have changed. Keep the local sale explicitly Pending;
                            // manual reconciliation has no safety meaning for PENDING.
                            if (ex is MiniT400DocumentValidationException)
                            {
                                _repository.MarkNeedsReview(saleId, ex.Message);
                                Log("sale-document-blocked", "saleId=" + saleId + "; " + ex.Message);
                                return new MiniT400FiscalizationResult
                                {
                                    SaleId = saleId,
                                    NeedsReview = true,
                                    FailureScope = MiniT400FailureScope.Document,
                                    ReceiptNumberBefore = receiptBefore,
                                    Message = "Цей продаж не передано до MINI-T400ME через невідповідність товарної картки. Інші документи черги можна обробляти.\n\n" + ex.Message
                                };
                            }
                            // Timeouts and I/O errors before the receipt started are marked
                            // SafeAutoRetry, so RunFiscalAttemptsCore may try again. Other
                            // preflight errors are left to the next queue run.
                            string pendingMessage = "Апаратний чек не починався. Операція лишилася у стані «Очікує». Причина: " + ex.Message;
                            _repository.KeepSalePendingAfterPreflightFailure(saleId, pendingMessage);
                            Log("sale-preflight-pending", "saleId=" + saleId + "; " + ex);
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                SafeAutoRetry = ex is TimeoutException || ex is IOException,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = receiptBefore,
                                Message = "Локальний продаж збережено. Апаратний чек MINI-T400ME не починався, тому документ безпечно лишився у стані «Очікує».\n\n" + ex.Message
                            };
                        }
                        // The receipt command can fail while the sale-item stream is
                        // still open. Discard only the unpaid draft; never discard a
                        // partially paid receipt because a final confirmation was lost.
                        if (receiptOpenedOnDevice && !paymentCommandIssued)
                        {
                            try { client.CancelReceipt(); }
                            catch { }
                        }
                        // Reads the register's command error without resetting it, for the
                        // diagnostic log only.
                        if (paymentCommandIssued)
                            ReadPaymentErrorForDiagnostics(client);
                        // After a final or self-completing payment, the status is polled for up to
                        // about a minute. Otherwise one status read is tried, and it yields null
                        // if it fails.
                        MiniT400Status recovery = finalPaymentIssued && !paymentMismatch
                            ? RecoverFinalPaymentState(client, receiptBefore, "sale", saleId)
                            : TryReadRecoveryStatus(client);
                        uint? receiptAfter = recovery != null ? (uint?)recovery.LastClosedReceiptNumber : null;
                        // Automatic completion needs every payment command to have returned, the
                        // final one to have been issued, and no balance mismatch. Only a clean
                        // counter step of exactly one then marks the sale Done.
                        if (paymentCompleted && finalPaymentIssued && !paymentMismatch && recovery != null)
                        {
                            uint recoveredReceipt;
                            if (TryResolveConfirmedReceipt(
                                receiptBefore.HasValue ? (long?)receiptBefore.Value : null,
                                (long?)receiptAfter,
                                recovery.LastClosedReceiptNumber,
                                recovery.ReceiptOpen,
                                out recoveredReceipt))
                            {
                                _repository.MarkDone(saleId, recoveredReceipt);
                                Log("sale-done-after-status-recovery", "saleId=" + saleId + "; before=" + receiptBefore + "; after=" + recoveredReceipt + "; originalError=" + ex.Message);
                                return new MiniT400FiscalizationResult
                                {
                                    Success = true,
                                    SaleId = saleId,
                                    ReceiptNumberBefore = receiptBefore,
                                    ReceiptNumberAfter = recoveredReceipt,
                                    Message = "MINI-T400ME: чек №" + recoveredReceipt + " успішно закрито. Перший контрольний запит не отримав відповідь, але повторне безпечне читання РРО підтвердило завершення чека."
                                };
                            }
                        }

                        // Pending is restored only when a timeout on the command reported as OB
                        // received zero bytes, no receipt was opened, and the counter still equals
                        // its pre-sale value. Any other failure after BeginSale goes to review.
                        var timeout = ex as MiniT400ResponseTimeoutException;
                        bool cleanReadOnlyTimeout = receiptBefore.HasValue
                            && recovery != null && !recovery.ReceiptOpen
                            && recovery.LastClosedReceiptNumber == receiptBefore.Value
                            && timeout != null
                            && timeout.Command == "OB" && timeout.ReceivedBytes == 0
                            && !receiptOpenedOnDevice;
                        if (cleanReadOnlyTimeout)
                        {
                            string safeMessage = "Апаратний чек не був закритий; лічильник чеків не змінився. Операцію безпечно повернуто в «Очікує». Причина: " + ex.Message;
                            _repository.ReturnSaleToPendingAfterSafeFailure(saleId, safeMessage);
                            Log("sale-safe-pending", "saleId=" + saleId + "; before=" + receiptBefore + "; " + ex);
                            return new MiniT400FiscalizationResult
                            {
                                SaleId = saleId,
                                Blocked = true,
                                SafeAutoRetry = timeout != null && timeout.Command == "OB" && timeout.ReceivedBytes == 0 && !receiptOpenedOnDevice,
                                FailureScope = MiniT400FailureScope.Uncertain,
                                ReceiptNumberBefore = receiptBefore,
                                ReceiptNumberAfter = receiptAfter,
                                Message = "Локальний продаж збережено. MINI-T400ME не підтвердив закриття чека, але лічильник чеків не змінився — документ безпечно лишився у стані «Очікує».\n\n" + ex.Message
                            };
                        }

                        // A payment that was issued but never confirmed gets the dedicated message
                        // that warns against finishing the payment on the register.
                        string message = paymentCommandIssued && !paymentCompleted
                            ? UnconfirmedPaymentMessage(ex.Message, recovery)
                            : ex.Message;
                        // The counter seen during recovery is stored with the review, and
                        // InspectNeedsReview compares against it later.
                        _repository.MarkNeedsReview(saleId, message, receiptAfter);
                        Log("sale-needs-review", "saleId=" + saleId + "; before=" + receiptBefore + "; after=" + receiptAfter + "; " + ex);
                        return new MiniT400FiscalizationResult { SaleId = saleId, NeedsReview = true, FailureScope = MiniT400FailureScope.Uncertain, ReceiptNumberBefore = receiptBefore, ReceiptNumberAfter = receiptAfter, Message = "Локальний продаж збережено, але результат MINI-T400ME треба перевірити вручну: " + message };
                    }
                }
            }
            catch (MiniT400QuiescingException)
            {
                // Returns a result with no success, review or blocked flag, and leaves the record
                // untouched.
                return new MiniT400FiscalizationResult { SaleId = saleId,
                    Message = "Локальний продаж збережено. OutPOSt уже завершує роботу, тому чек MINI-T400ME не запускався і залишився у безпечному стані «Очікує»." };
            }
        }

        /// <summary>
        /// Returns do not take a force flag and are not affected by the sales fiscalization toggle.
        /// </summary>
        public MiniT400FiscalizationResult FiscalizeReturn(long returnId)
        {
            return RunFiscalAttempts(() => FiscalizeReturnAttempt(returnId), true, returnId);
        }

        /// <summary>
        /// Mirrors FiscalizeSaleAttempt for refund receipts, with these differences. A queue record
        /// must already exist, because none is created here. The original sale must be Done on the
        /// register. Lines are matched to the original sale line by product and sale item id. The
        /// receipt is opened in return mode. There is no entitlement check and no debt resolution.
        /// </summary>
        private MiniT400FiscalizationResult FiscalizeReturnAttempt(long returnId)
        {
            MiniT400ReturnReceiptRecord existing = _repository.GetForReturn(returnId);
            if (existing == null)
                throw new InvalidOperationException("Для цього повернення немає durable-запису MINI-T400ME. OutPOSt не запускає апаратне повернення заднім числом без підтвердженого локального enqueue.");
            if (string.Equals(existing.Status, "Done", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { Success = true, ReturnId = returnId, SaleId = existing.SaleId, ReceiptNumberAfter = existing.ReceiptAfter.HasValue ? (uint?)existing.ReceiptAfter.Value : null, Message = "Чек повернення MINI-T400ME вже був успішно закритий." };
            if (string.Equals(existing.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { NeedsReview = true, ReturnId = returnId, SaleId = existing.SaleId, Message = "Попередня спроба повернення MINI-T400ME має невизначений результат. Автоматичний повтор заблоковано, щоб не створити подвійне повернення." };
            if (string.Equals(existing.Status, "Dismissed", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { Blocked = true, ReturnId = returnId, SaleId = existing.SaleId, Message = "Це повернення виключено з черги MINI-T400ME." };
            if (existing.Status == "Sending")
                return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = existing.SaleId, NeedsReview = true, Message = "Попередня передача повернення MINI не завершена. Потрібна звірка." };
            MiniT400Settings settings = _testFiscalSettings ?? _settingsService.Load();
            MiniT400Secrets secrets = _testFiscalSecrets ?? _settingsService.LoadSecrets();
            if (!settings.Enabled)
                return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = existing.SaleId, Message = "Інтеграцію MINI-T400ME вимкнено. Локальне повернення збережено, апаратний чек залишився в стані «Очікує»." };

            SaleReturn saleReturn = _returns.GetById(returnId) ?? throw new InvalidOperationException("Локальне повернення не знайдено.");
            Sale originalSale = _sales.GetById(saleReturn.SaleId) ?? throw new InvalidOperationException("Початковий локальний продаж не знайдено.");
            MiniT400ReceiptRecord originalReceipt = _repository.GetForSale(saleReturn.SaleId);
            // A refund against a sale whose own receipt is not confirmed is sent to review, before
            // any device access.
            if (originalReceipt == null || !string.Equals(originalReceipt.Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                _repository.MarkReturnNeedsReview(returnId, "Початковий продаж MINI-T400ME не має підтвердженого стану Done.");
                return new MiniT400FiscalizationResult
                {
                    ReturnId = returnId,
                    SaleId = saleReturn.SaleId,
                    NeedsReview = true,
                    FailureScope = MiniT400FailureScope.Document,
                    Message = "Початковий чек MINI-T400ME не підтверджений. Повернення потребує ручної перевірки."
                };
            }
            if (MiniT400FiscalizationPolicy.HasUnsupportedPayment(saleReturn.Payments))
            {
                _repository.MarkReturnNeedsReview(returnId, "Тип виплати повернення не може бути автоматично переданий у MINI-T400ME як готівка або картка.");
                return new MiniT400FiscalizationResult
                {
                    ReturnId = returnId,
                    SaleId = saleReturn.SaleId,
                    NeedsReview = true,
                    FailureScope = MiniT400FailureScope.Document,
                    Message = "Повернення проведено локально, але вибраний тип виплати не має безпечного автоматичного еквівалента в MINI-T400ME."
                };
            }

            uint? receiptBefore = null; bool returnStarted=false; bool receiptOpenedOnDevice=false; bool finalPaymentIssued=false; bool paymentCommandIssued=false; bool paymentMismatch=false; bool paymentCompleted=false;
            try
            {
                using (IMiniT400FiscalClient client = _fiscalClientFactory(settings))
                {
                    try
                    {
                        ValidateReceiptAmounts(
                            saleReturn.TotalAmount,
                            saleReturn.Items.Sum(x => x.LineTotal),
                            saleReturn.Payments.Select(x => x.Amount));
                        MiniT400Status before = GetPreflightStatus(client);
                        receiptBefore = before.LastClosedReceiptNumber;
                        before.MonitorErrorMask = client.GetMonitorErrorMask();
                        if (before.MonitorErrorMask != 0)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = receiptBefore,
                                Message = "MINI-T400ME тимчасово не готовий до повернення: " + DescribeMonitor(before.MonitorErrorMask) + " Документ лишився у стані «Очікує»."
                            };
                        }
                        if (before.ShiftOver24Hours)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = receiptBefore,
                                Message = "Зміна MINI-T400ME перевищила 24 години. Спочатку виконайте Z-звіт. Повернення лишилося у стані «Очікує»."
                            };
                        }
                        if (before.ReceiptOpen)
                        {
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = receiptBefore,
                                Message = "На РРО вже відкритий чек. OutPOSt не втручається в нього; повернення лишилося у стані «Очікує»."
                            };
                        }
                        // Resolves each refunded line through its original sale line. A missing
                        // original throws InvalidOperationException, which ends on the Pending
                        // path without SafeAutoRetry.
                        List<KeyValuePair<uint, long>> rroMappings = saleReturn.Items.Select(item =>
                        {
                            SaleItem originalItem = originalSale.Items.FirstOrDefault(x => x.ProductId == item.ProductId && x.Id == item.SaleItemId);
                            if (originalItem == null)
                                throw new InvalidOperationException("Не знайдено початковий рядок продажу для товару «" + item.ProductName + "». Апаратне повернення зупинено до ручної перевірки.");
                            return new KeyValuePair<uint, long>(_repository.ResolveRroCode(item.ProductId, originalItem.InternalCode), item.ProductId);
                        }).ToList();
                        ReadAndValidateRegisteredProductCards(client, rroMappings);
                        client.RegisterCashier(settings.CashierNumber, secrets.CashierPassword);
                        _repository.BeginReturn(returnId, receiptBefore);
                        returnStarted=true;
                        client.OpenSaleReceipt(true);
                        receiptOpenedOnDevice = true;
                        foreach (SaleReturnItem item in saleReturn.Items)
                        {
                            // The original line is looked up again while lines are added. This
                            // second failure happens after BeginReturn, so it ends in review.
                            SaleItem original = originalSale.Items.FirstOrDefault(x => x.ProductId == item.ProductId && x.Id == item.SaleItemId);
                            if (original == null)
                                throw new InvalidOperationException("Не знайдено початковий рядок продажу для товару «" + item.ProductName + "». Апаратне повернення зупинено до ручної перевірки.");
                            uint code = _repository.ResolveRroCode(item.ProductId, original.InternalCode);
                            Product product = _products.GetById(item.ProductId) ?? throw new InvalidOperationException("Товар OutPOSt для коду MINI-T400ME " + code + " не знайдено.");
                            decimal lineOwned = client.AddSaleItem(code, item.Quantity, product.IsWeighted);
                            ApplyLineDelta(client, lineOwned, item.LineTotal);
                        }

                        decimal paid = 0;
                        int paymentIndex = 0;
                        foreach (ReturnPayment payment in saleReturn.Payments.Where(x => x.Amount > 0.004m))
                        {
                            // Same completion logic as for sales: the payment whose cumulative sum
                            // reaches the total, or any non-negative balance, counts as final.
                            finalPaymentIssued = paid + payment.Amount == saleReturn.TotalAmount;
                            int paymentType = MiniT400FiscalizationPolicy.ToProtocolPaymentType(payment.PaymentType, settings);
                            paymentCommandIssued = true;
                            decimal balance = PayWithDiagnostics(client, "RETURN", returnId, ++paymentIndex, paymentType, payment.Amount, paid + payment.Amount - saleReturn.TotalAmount);
                            paid += payment.Amount;
                            // A remaining positive intermediate amount is explicit insufficiency.
                            // A zero balance on an intermediate line is the fiscal device's own
                            // rounding convention (for example, 0.03 at 1 UAH display rounding),
                            // not evidence that the caller supplied equal rounded/unrounded lines.
                            // The authoritative final document total and printer state decide the sale.
                            if (balance >= 0) finalPaymentIssued = true;
                            paymentMismatch = !IsExpectedPaymentBalance(
                                saleReturn.TotalAmount,
                                paid,
                                balance,
                                paymentType == 0);
                            if (paymentMismatch)
                                throw new InvalidDataException("Залишок виплати MINI-T400ME не збігається з поверненням: " + balance.ToString("N2") + " грн. Потрібна звірка.");
                            if (balance != paid - saleReturn.TotalAmount)
                                Log("return-intermediate-cash-rounding", "returnId=" + returnId + "; expected=" + (paid - saleReturn.TotalAmount).ToString(CultureInfo.InvariantCulture) + "; actual=" + balance.ToString(CultureInfo.InvariantCulture));
                        }
                        paymentCompleted = true;

                        MiniT400Status status = client.GetStatus();
                        if (status.ReceiptOpen)
                            throw new InvalidOperationException("MINI-T400ME не закрив чек повернення після виплати.");
                        uint receiptAfter = status.LastClosedReceiptNumber;
                        uint confirmedReceiptNumber;
                        // Exactly before+1 confirms the refund receipt. Anything else throws and
                        // goes to recovery and review.
                        if (!TryResolveConfirmedReceipt(
                            receiptBefore.HasValue ? (long?)receiptBefore.Value : null,
                            (long)receiptAfter,
                            receiptAfter,
                            false,
                            out confirmedReceiptNumber))
                        {
                            throw new InvalidOperationException("Лічильник MINI не підтверджує рівно одне завершене повернення.");
                        }
                        receiptAfter = confirmedReceiptNumber;
                        _repository.MarkReturnDone(returnId, receiptAfter);
                        Log("return-done", saleReturn.Number + "; returnId=" + returnId + "; before=" + receiptBefore + "; after=" + receiptAfter);
                        return new MiniT400FiscalizationResult { Success = true, ReturnId = returnId, SaleId = saleReturn.SaleId, ReceiptNumberBefore = receiptBefore, ReceiptNumberAfter = receiptAfter, Message = "MINI-T400ME: видатковий фіскальний чек повернення №" + receiptAfter + " надруковано. Початковий чек збережено в історії." };
                    }
                    catch (Exception ex)
                    {
                        // Nothing mutating was sent: validation problems go to review with
                        // Document scope, and other failures keep the return Pending.
                        if (!returnStarted)
                        {
                            if (ex is MiniT400DocumentValidationException)
                            {
                                _repository.MarkReturnNeedsReview(returnId, ex.Message);
                                Log("return-document-blocked", "returnId=" + returnId + "; saleId=" + saleReturn.SaleId + "; " + ex.Message);
                                return new MiniT400FiscalizationResult
                                {
                                    ReturnId = returnId,
                                    SaleId = saleReturn.SaleId,
                                    NeedsReview = true,
                                    FailureScope = MiniT400FailureScope.Document,
                                    ReceiptNumberBefore = receiptBefore,
                                    Message = "Це повернення не передано до MINI-T400ME через невідповідність товарної картки. Інші документи черги можна обробляти.\n\n" + ex.Message
                                };
                            }
                            string pendingMessage = "Апаратний чек повернення не починався. Операція лишилася у стані «Очікує». Причина: " + ex.Message;
                            _repository.KeepReturnPendingAfterPreflightFailure(returnId, pendingMessage);
                            Log("return-preflight-pending", "returnId=" + returnId + "; saleId=" + saleReturn.SaleId + "; " + ex);
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                SafeAutoRetry = ex is TimeoutException || ex is IOException,
                                FailureScope = MiniT400FailureScope.DeviceGlobal,
                                ReceiptNumberBefore = receiptBefore,
                                Message = "Повернення збережено локально. Апаратний чек MINI-T400ME не починався, тому документ безпечно лишився у стані «Очікує».\n\n" + ex.Message
                            };
                        }
                        if (receiptOpenedOnDevice && !paymentCommandIssued)
                        {
                            try { client.CancelReceipt(); }
                            catch { }
                        }
                        if (paymentCommandIssued)
                            ReadPaymentErrorForDiagnostics(client);
                        MiniT400Status recovery = finalPaymentIssued && !paymentMismatch
                            ? RecoverFinalPaymentState(client, receiptBefore, "return", returnId)
                            : TryReadRecoveryStatus(client);
                        uint? receiptAfter = recovery != null ? (uint?)recovery.LastClosedReceiptNumber : null;
                        // The same recovery rule as for sales: every payment returned, no
                        // mismatch, and a clean step of one on the counter.
                        if (paymentCompleted && finalPaymentIssued && !paymentMismatch && recovery != null)
                        {
                            uint recoveredReceipt;
                            if (TryResolveConfirmedReceipt(
                                receiptBefore.HasValue ? (long?)receiptBefore.Value : null,
                                (long?)receiptAfter,
                                recovery.LastClosedReceiptNumber,
                                recovery.ReceiptOpen,
                                out recoveredReceipt))
                            {
                                _repository.MarkReturnDone(returnId, recoveredReceipt);
                                Log("return-done-after-status-recovery", "returnId=" + returnId + "; saleId=" + saleReturn.SaleId + "; before=" + receiptBefore + "; after=" + recoveredReceipt + "; originalError=" + ex.Message);
                                return new MiniT400FiscalizationResult
                                {
                                    Success = true,
                                    ReturnId = returnId,
                                    SaleId = saleReturn.SaleId,
                                    ReceiptNumberBefore = receiptBefore,
                                    ReceiptNumberAfter = recoveredReceipt,
                                    Message = "MINI-T400ME: чек повернення №" + recoveredReceipt + " успішно закрито. Повторне безпечне читання РРО підтвердило завершення документа."
                                };
                            }
                        }

                        var timeout = ex as MiniT400ResponseTimeoutException;
                        // The same narrow condition as for sales decides whether the return can go
                        // back to Pending instead of review.
                        bool cleanReadOnlyTimeout = receiptBefore.HasValue
                            && recovery != null && !recovery.ReceiptOpen
                            && recovery.LastClosedReceiptNumber == receiptBefore.Value
                            && timeout != null
                            && timeout.Command == "OB" && timeout.ReceivedBytes == 0
                            && !receiptOpenedOnDevice;
                        if (cleanReadOnlyTimeout)
                        {
                            string safeMessage = "Апаратний чек повернення не був закритий; лічильник чеків не змінився. Операцію безпечно повернуто в «Очікує». Причина: " + ex.Message;
                            _repository.ReturnReturnToPendingAfterSafeFailure(returnId, safeMessage);
                            Log("return-safe-pending", "returnId=" + returnId + "; saleId=" + saleReturn.SaleId + "; before=" + receiptBefore + "; " + ex);
                            return new MiniT400FiscalizationResult
                            {
                                ReturnId = returnId,
                                SaleId = saleReturn.SaleId,
                                Blocked = true,
                                SafeAutoRetry = timeout != null && timeout.Command == "OB" && timeout.ReceivedBytes == 0 && !receiptOpenedOnDevice,
                                FailureScope = MiniT400FailureScope.Uncertain,
                                ReceiptNumberBefore = receiptBefore,
                                ReceiptNumberAfter = receiptAfter,
                                Message = "Повернення збережено локально. MINI-T400ME не підтвердив закриття чека, але лічильник чеків не змінився — документ безпечно лишився у стані «Очікує».\n\n" + ex.Message
                            };
                        }

                        string message = paymentCommandIssued && !paymentCompleted
                            ? UnconfirmedPaymentMessage(ex.Message, recovery)
                            : ex.Message;
                        _repository.MarkReturnNeedsReview(returnId, message, receiptAfter);
                        Log("return-needs-review", "returnId=" + returnId + "; saleId=" + saleReturn.SaleId + "; before=" + receiptBefore + "; after=" + receiptAfter + "; " + ex);
                        return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = saleReturn.SaleId, NeedsReview = true, FailureScope = MiniT400FailureScope.Uncertain, ReceiptNumberBefore = receiptBefore, ReceiptNumberAfter = receiptAfter, Message = "Повернення збережено локально, але результат MINI-T400ME треба перевірити вручну: " + message };
                    }
                }
            }
            catch (MiniT400QuiescingException)
            {
                // saleReturn is declared before the try block and loaded before it, so it is
                // always set when this handler runs.
                return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = saleReturn.SaleId,
                    Message = "Повернення збережено локально. OutPOSt уже завершує роботу, тому апаратний чек не запускався і залишився у безпечному стані «Очікує»." };
            }
        }

        /// <summary>
        /// Reads the stored counters of a NeedsReview document and compares them with the
        /// register's current counter. It writes nothing. It returns one of four outcomes: an open
        /// receipt, a missing before value, one receipt closed that needs payment verification, or
        /// an unchanged counter.
        /// </summary>
        public MiniT400ReconcileResult InspectNeedsReview(string documentType, long localId)
        {
            bool isReturn = string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase);
            long? receiptBefore;
            long? receiptAfter;
            string status;
            string error;
            if (isReturn)
            {
                MiniT400ReturnReceiptRecord record = _repository.GetForReturn(localId);
                if (record == null) throw new InvalidOperationException("Локальний запис MINI-T400ME для повернення не знайдено.");
                receiptBefore = record.ReceiptBefore;
                receiptAfter = record.ReceiptAfter;
                status = record.Status;
                error = record.Error;
            }
            else
            {
                MiniT400ReceiptRecord record = _repository.GetForSale(localId);
                if (record == null) throw new InvalidOperationException("Локальний запис MINI-T400ME для продажу не знайдено.");
                receiptBefore = record.ReceiptBefore;
                receiptAfter = record.ReceiptAfter;
                status = record.Status;
                error = record.Error;
            }
            // Only NeedsReview documents can be inspected. The reset and confirm methods depend on
            // this.
            if (!string.Equals(status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Документ не перебуває у стані NeedsReview.");

            MiniT400Settings settings = _testFiscalSettings ?? _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено. Для звірки спочатку увімкніть підключення до РРО.");

            using (EnterDeviceOperation())
            using (IMiniT400FiscalClient client = _fiscalClientFactory(settings))
            {
                MiniT400Status current = client.GetStatus();
                var result = new MiniT400ReconcileResult
                {
                    DocumentType = isReturn ? "RETURN" : "SALE",
                    LocalId = localId,
                    ReceiptBefore = receiptBefore,
                    ReceiptAfter = receiptAfter,
                    CurrentReceiptNumber = current.LastClosedReceiptNumber,
                    ReceiptOpen = current.ReceiptOpen
                };

                // An open receipt makes every other conclusion unsafe, so none is drawn.
                if (current.ReceiptOpen)
                {
                    result.Message = "На MINI-T400ME зараз відкритий чек. Не завершуйте карткову або комбіновану оплату кнопкою ОПЛ. Спочатку звірте фактичний стан чека.";
                    return result;
                }
                // Without a counter value from before the attempt, no counter step can be proven.
                if (!receiptBefore.HasValue)
                {
                    result.Message = "OutPOSt не встиг зафіксувати номер останнього чека до проблемної операції. Автоматично визначити результат небезпечно — потрібна ручна звірка паперового/КСЕФ чека.";
                    return result;
                }

                uint confirmedReceipt;
                // Example: before 41 and current 42 with no stored after value gives candidate 42.
                // So do stored after 42 and current 45. Before 41 with current 43 and no after
                // value does not. A candidate only enables confirmation with the expected payment
                // amounts read from the database.
                if (TryResolveConfirmedReceipt(receiptBefore, receiptAfter, current.LastClosedReceiptNumber, current.ReceiptOpen, out confirmedReceipt))
                {
                    result.RequiresPaymentVerification = true;
                    result.CandidateReceiptNumber = confirmedReceipt;
                    using (Microsoft.Data.Sqlite.SqliteConnection connection = Database.OpenConnection())
                    {
                        MiniT400PaymentReviewSnapshot snapshot = MiniT400PaymentReview.Read(
                            connection,
                            null,
                            isReturn ? "RETURN" : "SALE",
                            localId);
                        result.ExpectedTotal = snapshot.Total;
                        result.ExpectedCash = snapshot.Cash;
                        result.ExpectedCard = snapshot.Card;
                        result.PaymentFingerprint = snapshot.Fingerprint;
                    }
                    result.Message = "OutPOSt зафіксував послідовне закриття чека MINI-T400ME: №" + receiptBefore + " → №" + confirmedReceipt + ". Це не підтверджує спосіб оплати. Звірте номер, товари, готівку та картку з паперовим чеком або КСЕФ.";
                    return result;
                }
                // An unchanged counter is safe to retry, unless the stored error shows that a
                // payment was sent without confirmation.
                if (current.LastClosedReceiptNumber == receiptBefore.Value)
                {
                    if (MiniT400PaymentReview.HasUnconfirmedPayment(error))
                    {
                        result.Message = "Номер чека не змінився, але відповідь на оплату не підтверджена. Повтор оплати заблоковано; потрібна звірка фактичної операції.";
                        return result;
                    }
                    result.SafeToRetry = true;
                    result.Message = "Лічильник закритих чеків MINI-T400ME не змінився (" + receiptBefore.Value + "). Закритого фіскального чека для цієї спроби не видно; документ можна безпечно повернути в «Очікує» і надрукувати повторно.";
                    return result;
                }
                // Any other counter movement is left for manual comparison against the paper
                // receipt or KSEF.
                result.Message = "До спроби OutPOSt бачив чек №" + receiptBefore.Value + ", зараз РРО показує №" + current.LastClosedReceiptNumber + (receiptAfter.HasValue ? ", а локально після збою було зафіксовано №" + receiptAfter.Value : string.Empty) + ". Лічильник змінився, тому автоматичний повтор заблокований. Звірте фактичний чек на РРО/КСЕФ вручну.";
                return result;
            }
        }

        /// <summary>
        /// Re-inspects the register, so a document can return to Pending only when the counter is
        /// still unchanged right now. For sales the debt repository must also allow the reset.
        /// </summary>
        public void ResetNeedsReviewToPending(string documentType, long localId)
        {
            if (!InspectNeedsReview(documentType, localId).SafeToRetry)
                throw new InvalidOperationException("Результат оплати не дозволяє безпечний повтор. Стан звірки збережено.");
            if (!string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase))
                MiniT400DebtRepository.DemandCanResetToPending(localId);
            if (string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase))
                _repository.ResetReturnToPending(localId, "Ручна звірка v0.15.2: лічильник MINI-T400ME не змінився; документ повернуто в Pending для безпечного повтору.");
            else
                _repository.ResetSaleToPending(localId, "Ручна звірка v0.15.2: лічильник MINI-T400ME не змінився; документ повернуто в Pending для безпечного повтору.");
            Log("manual-reconcile-safe-retry", documentType + "; localId=" + localId);
        }

        /// <summary>
        /// Marks a NeedsReview document Done. This needs an explicit payment verification, the
        /// management permission, and a fresh inspection that still yields one candidate receipt.
        /// The stored receipt number is the candidate from that inspection, not a number supplied
        /// by the caller.
        /// </summary>
        public void ConfirmNeedsReviewAsDone(
            string documentType,
            long localId,
            long userId,
            MiniT400ReceiptPaymentVerification verification = null)
        {
            if (verification == null || !verification.ReceiptInspected)
                throw new InvalidOperationException(
                    "Потрібна явна звірка фактичного способу та сум оплати паперового чека або КСЕФ.");
            PermissionService.Demand(
                new UserRepository().GetById(userId),
                "rro.minit400.manage",
                "звірка оплат MINI");
            MiniT400ReconcileResult inspection = InspectNeedsReview(documentType, localId);
            if (!inspection.RequiresPaymentVerification || !inspection.CandidateReceiptNumber.HasValue)
                throw new InvalidOperationException("Номер РРО не дозволяє підтвердити цей документ. Потрібна ручна перевірка.");
            uint confirmedReceipt = inspection.CandidateReceiptNumber.Value;
            _repository.ConfirmNeedsReviewDone(
                inspection.DocumentType,
                localId,
                confirmedReceipt,
                userId,
                "Адміністратор звірив номер, товари та суми оплат із паперовим чеком/КСЕФ.",
                verification);
            Log("manual-reconcile-payment-verified", inspection.DocumentType + "; localId=" + localId + "; receipt=" + confirmedReceipt + "; userId=" + userId);
            MiniT400BackgroundQueue.Shared.ClearFiscalAttention(inspection.DocumentType == "RETURN", localId);
        }

        /// <summary>
        /// Requires the management permission and a sale currently in NeedsReview. The dismissal is
        /// recorded before the background queue's attention flag is cleared.
        /// </summary>
        public void DismissSaleNeedsReview(long saleId, long userId, string reason)
        {
            PermissionService.Demand(
                new UserRepository().GetById(userId),
                "rro.minit400.manage",
                "виключення продажу з черги MINI-T400ME");
            MiniT400ReceiptRecord record = _repository.GetForSale(saleId);
            if (record == null || !string.Equals(record.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Продаж не перебуває у стані NeedsReview MINI-T400ME.");
            _repository.DismissSaleNeedsReview(saleId, userId, reason);
            MiniT400BackgroundQueue.Shared.ClearFiscalAttention(false, saleId);
            Log("queue-dismiss", "saleId=" + saleId + "; userId=" + userId + "; previousBefore=" + record.ReceiptBefore + "; previousAfter=" + record.ReceiptAfter);
        }

        public MiniT400RecoverySummary GetRecoverySummary()
        {
            return _repository.GetRecoverySummary();
        }

        /// <summary>
        /// Requires the management permission. The repository call decides whether the return's
        /// current state allows dismissal.
        /// </summary>
        public void DismissReturnNeedsReview(long returnId, long userId, string reason)
        {
            PermissionService.Demand(
                new UserRepository().GetById(userId),
                "rro.minit400.manage",
                "виключення повернення з черги MINI-T400ME");
            _repository.DismissReturnNeedsReview(returnId, userId, reason);
            MiniT400BackgroundQueue.Shared.ClearFiscalAttention(true, returnId);
            Log("return-queue-dismiss", "returnId=" + returnId + "; userId=" + userId);
        }

        /// <summary>
        /// Processes up to the clamped count, from 1 to 50, so 0 becomes 1 and 100 becomes 50.
        /// Sales go first with force set, then returns with whatever count remains. The first
        /// result that ShouldStopPendingQueue flags ends the run.
        /// </summary>
        public List<MiniT400FiscalizationResult> ProcessPendingDocuments(int maxDocuments = 10)
        {
            var results = new List<MiniT400FiscalizationResult>();
            int remaining = Math.Max(1, Math.Min(50, maxDocuments));
            foreach (long saleId in _repository.GetPendingSaleIds(remaining))
            {
                MiniT400FiscalizationResult result = FiscalizeSale(saleId, true);
                results.Add(result);
                remaining--;
                if (remaining <= 0 || ShouldStopPendingQueue(result))
                    return results;
            }
            foreach (long returnId in _repository.GetPendingReturnIds(remaining))
            {
                MiniT400FiscalizationResult result = FiscalizeReturn(returnId);
                results.Add(result);
                remaining--;
                if (remaining <= 0)
                    break;
                if (ShouldStopPendingQueue(result))
                    break;
            }
            return results;
        }

        /// <summary>
        /// Decides whether the pending queue should stop after a result. Null stops. Document-scope
        /// failures let the queue continue to other documents. Register-wide and uncertain failures
        /// stop it. Otherwise it stops on review or blocked, so a plain disabled or success result
        /// continues.
        /// </summary>
        internal static bool ShouldStopPendingQueue(MiniT400FiscalizationResult result)
        {
            if (result == null) return true;
            if (result.FailureScope == MiniT400FailureScope.Document) return false;
            if (result.FailureScope == MiniT400FailureScope.DeviceGlobal
                || result.FailureScope == MiniT400FailureScope.Uncertain)
                return true;
            return result.NeedsReview || result.Blocked;
        }

        /// <summary>
        /// Rejects a negative device amount or one with more than two decimals. It then adjusts the
        /// line by the difference when that exceeds 0.004. Device 10.00 against store 9.95 sends
        /// 0.05 with true, and device 9.90 against store 9.95 sends 0.05 with false.
        /// </summary>
        private static void ApplyLineDelta(IMiniT400FiscalClient client, decimal deviceLineTotal, decimal lineTotal)
        {
            if (deviceLineTotal < 0 || deviceLineTotal != decimal.Round(deviceLineTotal, 2))
                throw new InvalidDataException("Некоректна підтверджена сума позиції MINI-T400ME.");
            decimal delta = deviceLineTotal - lineTotal;
            if (delta > 0.004m)
                client.ApplyPositionAdjustment(delta, true);
            else if (delta < -0.004m)
                client.ApplyPositionAdjustment(-delta, false);
        }

        /// <summary>
        /// Rounds quantity times price to kopecks, away from zero, then subtracts the line total.
        /// For 1.235 × 12.50 = 15.4375, rounded 15.44, against a line of 15.40, the result is 0.04.
        /// </summary>
        internal static decimal CalculateLineAdjustment(decimal quantity, decimal unitPrice, decimal lineTotal)
        {
            decimal calculated = decimal.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
            return calculated - lineTotal;
        }

        /// <summary>
        /// Accepts the exact balance, paid minus total. It also accepts one other case: a partial
        /// cash payment whose remainder is measured against the total rounded to 0.1. Example:
        /// total 10.03 and 5.00 cash paid. The exact balance is -5.03; the accepted alternative is
        /// 5.00 - 10.0 = -5.00. Non-cash payments, a zero or full payment and a non-negative
        /// balance get no alternative.
        /// </summary>
        internal static bool IsExpectedPaymentBalance(
            decimal total,
            decimal paid,
            decimal balance,
            bool cashPayment)
        {
            if (balance == paid - total) return true;
            if (!cashPayment || paid <= 0 || paid >= total || balance >= 0) return false;
            // For UAH devices with display rounding enabled, a cash line exactly equal to
            // the unrounded remainder can leave the remaining balance positive at the
            // bill-nominal value. Accept only that exact rounded complement; it cannot
            // cause an overpayment or mask a shortage.
            return balance == paid - decimal.Round(total, 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Requires a positive total with whole kopecks, an item sum exactly equal to it, and at
        /// least one payment. Each payment must be non-negative with whole kopecks, and the
        /// payments must sum exactly to the total. Example: total 10.00 with payments 6.00 and 4.00
        /// passes, while 6.005 and 3.995 fail on rounding. A failure throws the validation type,
        /// which callers treat as a problem of this document only.
        /// </summary>
        internal static void ValidateReceiptAmounts(
            decimal total,
            decimal itemsTotal,
            IEnumerable<decimal> paymentAmounts)
        {
            decimal[] payments = (paymentAmounts ?? Enumerable.Empty<decimal>()).ToArray();
            if (total <= 0 || total != decimal.Round(total, 2) || itemsTotal != total
                || payments.Length == 0 || payments.Any(x => x < 0 || x != decimal.Round(x, 2))
                || payments.Sum() != total)
                throw new MiniT400DocumentValidationException(
                    "Суми товарів і оплат MINI-T400ME мають точно збігатися до копійки. Апаратний чек не розпочато; перевірте документ.");
        }

        /// <summary>
        /// A successful device receipt increments the last-closed counter by exactly one.
        /// Both receiptAfter == before+1 and current == before+1 prove one committed receipt.
        /// Never accept before+2 or later when the caller omitted an expected receiptAfter value.
        /// </summary>
        internal static bool TryResolveConfirmedReceipt(
            long? receiptBefore,
            long? receiptAfter,
            uint currentReceiptNumber,
            bool receiptOpen,
            out uint confirmedReceiptNumber)
        {
            // The output is 0 whenever false is returned. A before value outside the uint range,
            // or an open receipt, is rejected first.
            confirmedReceiptNumber = 0;
            if (receiptOpen || !receiptBefore.HasValue || receiptBefore.Value < 0 || receiptBefore.Value >= uint.MaxValue)
                return false;

            uint expected = (uint)(receiptBefore.Value + 1);
            bool matchesRequestedAfter = receiptAfter.HasValue
                && receiptAfter.Value == expected
                && currentReceiptNumber >= expected;
            bool matchesCurrentOnly = !receiptAfter.HasValue && currentReceiptNumber == expected;
            if (!matchesRequestedAfter && !matchesCurrentOnly)
                return false;

            confirmedReceiptNumber = expected;
            return true;
        }

        /// <summary>
        /// Swallows any read failure and returns null, which the callers treat as no counter
        /// evidence.
        /// </summary>
        private static MiniT400Status TryReadRecoveryStatus(IMiniT400FiscalClient client)
        {
            try { return client.GetStatus(); }
            catch { return null; }
        }

        /// <summary>
        /// Polls status after a final payment with pauses of 0, 1, 2, 4, 8, 15 and 30 seconds,
        /// about one minute in total. It stops early once no receipt is open and the counter has
        /// advanced by at least one. Otherwise it returns the last successful read, or null if
        /// every read failed. The caller still checks for a step of exactly one.
        /// </summary>
        private MiniT400Status RecoverFinalPaymentState(IMiniT400FiscalClient client, uint? receiptBefore, string documentType, long localId)
        {
            int[] delaysMs = new[] { 0, 1000, 2000, 4000, 8000, 15000, 30000 };
            MiniT400Status latest = null;
            for (int i = 0; i < delaysMs.Length; i++)
            {
                if (delaysMs[i] > 0)
                    _retryDelay(delaysMs[i]);
                try
                {
                    latest = client.GetStatus();
                    Log("final-payment-recovery-poll", documentType + "Id=" + localId + "; attempt=" + (i + 1)
                        + "; before=" + receiptBefore + "; current=" + latest.LastClosedReceiptNumber + "; open=" + latest.ReceiptOpen);
                    if (receiptBefore.HasValue && !latest.ReceiptOpen
                        && (latest.LastClosedReceiptNumber == receiptBefore.Value + 1
                            || latest.LastClosedReceiptNumber > receiptBefore.Value + 1))
                    {
                        return latest;
                    }
                }
                catch (Exception ex)
                {
                    Log("final-payment-recovery-read-error", documentType + "Id=" + localId + "; attempt=" + (i + 1) + "; " + ex.Message);
                }
            }
            return latest;
        }

        /// <summary>
        /// Reads status before the first mutating command. GS is retried only here:
        /// no local receipt document exists yet, so read-only recovery is safe and can
        /// distinguish normal post-command jitter from absence produced after CA.
        /// </summary>
        private static MiniT400Status GetPreflightStatus(IMiniT400FiscalClient client)
        {
            // Retries status up to three times, sleeping 250 then 500 ms, but only for protocol
            // errors whose message contains the GS code 43 text. Every other error, and a third
            // failure, is rethrown.
            for (int attempt = 1; ; attempt++)
            {
                try { return client.GetStatus(); }
                catch (MiniT400ProtocolException ex)
                {
                    if (ex.Message.IndexOf("GS, код 43", StringComparison.OrdinalIgnoreCase) >= 0 && attempt < 3)
                    {
                        System.Threading.Thread.Sleep(250 * attempt);
                        continue;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Groups the lines by register code and checks each code once. The code must belong to one
        /// product, the product must exist, and exactly one card must be registered with matching
        /// weight flag and tax group. Every failure uses the validation exception, so only this
        /// document is held back. Price differences are logged, not rejected, because the line
        /// delta corrects the amount later.
        /// </summary>
        private Dictionary<uint, decimal> ReadAndValidateRegisteredProductCards(
            IMiniT400FiscalClient client,
            IEnumerable<KeyValuePair<uint, long>> codeProductMappings)
        {
            var priceByCode = new Dictionary<uint, decimal>();
            foreach (var group in (codeProductMappings ?? Enumerable.Empty<KeyValuePair<uint, long>>())
                .GroupBy(x => x.Key))
            {
                List<long> productIds = group.Select(x => x.Value).Distinct().ToList();
                if (productIds.Count != 1)
                    throw new MiniT400DocumentValidationException("Код MINI-T400ME " + group.Key + " зіставлено з кількома товарами OutPOSt. Виправте зіставлення перед друком чека.");

                Product product = _products.GetById(productIds[0]);
                if (product == null)
                    throw new MiniT400DocumentValidationException("Товар OutPOSt для коду MINI-T400ME " + group.Key + " не знайдено.");
                // A service priced at sale time may have a zero retail price, but its register
                // card must then have a positive base price.
                if (product.RetailPrice <= 0 && !(product.IsService && product.ServicePriceOnSale))
                    throw new MiniT400DocumentValidationException("Товар «" + product.Name + "» має нульову роздрібну ціну. Перед друком чека вкажіть ціну більше нуля.");

                List<MiniT400Product> registered = client.ReadProducts(group.Key, group.Key);
                if (registered.Count != 1 || registered[0].Code != group.Key)
                    throw new MiniT400DocumentValidationException("У базі MINI-T400ME не знайдено товар із кодом " + group.Key + ". Виконайте синхронізацію товарів перед друком чека.");

                MiniT400Product rroProduct = registered[0];
                if (product.IsService && rroProduct.PriceUah <= 0)
                    throw new MiniT400DocumentValidationException("Для послуги з довільною ціною задайте додатну базову ціну у картці РРО та синхронізуйте її перед продажем.");
                int expectedTaxGroup = MiniT400TaxGroups.ToProtocolGroup(product.MiniT400TaxNumber);
                if (rroProduct.IsWeighted != product.IsWeighted)
                    throw new MiniT400DocumentValidationException("Товар «" + product.Name + "» має іншу ознаку вагового товару в MINI-T400ME. Чек не розпочато. Виконайте явну синхронізацію картки товару.");
                if (rroProduct.TaxGroup != expectedTaxGroup)
                    throw new MiniT400DocumentValidationException("Товар «" + product.Name + "» має податкову групу №" + MiniT400TaxGroups.ToTaxNumber(rroProduct.TaxGroup) + " у MINI-T400ME, але №" + product.MiniT400TaxNumber + " в OutPOSt. Чек не розпочато. Виправте картку або податкову групу вручну.");

                if (Math.Abs(rroProduct.PriceUah - product.RetailPrice) >= 0.005m)
                    Log("receipt-readonly-price-diff", "code=" + group.Key + "; productId=" + product.Id + "; rro=" + rroProduct.PriceUah.ToString("0.00", CultureInfo.InvariantCulture) + "; outpost=" + product.RetailPrice.ToString("0.00", CultureInfo.InvariantCulture));
                priceByCode[group.Key] = rroProduct.PriceUah;
            }
            return priceByCode;
        }

        /// <summary>
        /// Clears the register's command error only when one is set and no queued document is in
        /// review, since clearing could hide the result of an uncertain fiscal operation. The error
        /// is read without a reset first, and OA is sent only if its number is non-zero. The
        /// monitor mask is then read on a new connection after a short pause.
        /// </summary>
        public MiniT400CommandErrorState RecoverCommandErrorManually()
        {
            MiniT400Settings settings = _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено.");
            if (_repository.GetRecoverySummary().NeedsReviewTotal > 0)
                throw new InvalidOperationException("OA не виконано: є документи MINI-T400ME зі станом «Потрібна увага». Спочатку звірте або виключіть їх із черги, щоб не приховати невизначений результат фіскальної операції.");

            using (EnterDeviceOperation())
            {
            MiniT400CommandErrorState result;
            using (var client = new MiniT400ProtocolClient(settings))
            {
                var before = client.GetStatus();
                if (before.ReceiptOpen)
                    throw new InvalidOperationException("OA не виконано: на MINI-T400ME відкритий чек.");
                // The reset call is used only when the first read shows a non-zero error, so a
                // clean register receives no OA.
                result = client.GetCommandErrorState(false);
                if (result.ErrorNumber != 0)
                    result = client.GetCommandErrorState(true);
            }

            // OA recalculates monitoring asynchronously. An immediate OM read can still
            // report the state that existed at OA arrival, which the command manual marks unreliable.
            Thread.Sleep(150);
            // A second client is opened after the pause, while the same device lease is still
            // held.
            using (var client = new MiniT400ProtocolClient(settings))
            {
                client.GetStatus();
                result.MonitorErrorMask = client.GetMonitorErrorMask();
            }
            Log("manual-oa-recovery", "error=" + result.ErrorNumber + "; message=" + result.Message + "; monitor=" + result.MonitorErrorMask);
            return result;
            }
        }

        /// <summary>
        /// Prints a copy only when the caller's receipt number equals the last closed one, with no
        /// open receipt and no monitor error. Older receipts are refused with a pointer to the KSEF
        /// copy.
        /// </summary>
        public void PrintLastReceiptCopy(uint expectedReceiptNumber)
        {
            MiniT400Settings settings = _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено.");
            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
            {
                MiniT400Status status = client.GetStatus();
                if (status.ReceiptOpen)
                    throw new InvalidOperationException("На MINI-T400ME відкритий чек. Копію можна друкувати лише після його завершення або скасування.");
                if (status.LastClosedReceiptNumber != expectedReceiptNumber)
                    throw new InvalidOperationException("Команда MINI-T400ME OF друкує лише останній закритий чек №" + status.LastClosedReceiptNumber + ". Для вибраного старішого чека №" + expectedReceiptNumber + " скористайтеся копією з КСЕФ (команда 777 на РРО).");
                uint mask = client.GetMonitorErrorMask();
                if (mask != 0)
                    throw new InvalidOperationException("MINI-T400ME має системну помилку: " + DescribeMonitor(mask));
                client.PrintReceiptCopy();
                Log("receipt-copy", "receipt=" + expectedReceiptNumber);
            }
        }

        /// <summary>
        /// Prints an X report (zReport false) or the Z report that closes the register's shift.
        /// Nothing is sent over an open receipt or a monitor error, and a Z report also waits
        /// until no queued document is unfinished. An unconfirmed X report is never repeated; an
        /// unconfirmed Z report is settled by reading the shift state, never by sending it again.
        /// </summary>
        public MiniT400ReportResult PrintReport(bool zReport)
        {
            MiniT400Settings settings = _testFiscalSettings ?? _settingsService.Load();
            if (!settings.Enabled)
                throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено.");
            string name = zReport ? "Z-звіт" : "X-звіт";
            if (zReport)
            {
                // Queue state is checked before the device is opened, so a Z report never closes a
                // shift that still has unprinted or unresolved documents.
                MiniT400RecoverySummary summary = _repository.GetRecoverySummary();
                if (summary.PendingTotal > 0 || summary.NeedsReviewTotal > 0)
                    throw new InvalidOperationException("Z-звіт не виконано: у черзі MINI-T400ME є незавершені документи (очікують: " + summary.PendingTotal + ", потребують уваги: " + summary.NeedsReviewTotal + "). Спочатку завершіть або звірте їх.");
            }
            MiniT400Secrets secrets = _testFiscalSecrets ?? _settingsService.LoadSecrets();
            using (EnterDeviceOperation())
            using (IMiniT400FiscalClient client = _fiscalClientFactory(settings))
            {
                MiniT400Status before = client.GetStatus();
                if (before.ReceiptOpen)
                    throw new InvalidOperationException(name + " не виконано: на MINI-T400ME відкритий чек.");
                uint mask = client.GetMonitorErrorMask();
                if (mask != 0)
                    throw new InvalidOperationException(name + " не виконано: " + DescribeMonitor(mask));
                // A shift that is already closed returns AlreadyClosed without sending anything.
                if (zReport && !before.ShiftOpen)
                    return new MiniT400ReportResult { AlreadyClosed = true, Message = "Зміна MINI-T400ME уже закрита. Повторний Z-звіт не надсилався." };
                try
                {
                    client.PrintDailyReport(zReport, secrets.ReportPassword);
                }
                catch (MiniT400ProtocolException ex) when (ex.CommandRejected)
                {
                    Log("report-rejected", name + "; " + ex.Message);
                    throw;
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is InvalidDataException)
                {
                    Log("report-unconfirmed", name + "; " + ex.Message);
                    if (!zReport)
                        return new MiniT400ReportResult { NeedsReview = true, Message = "MINI-T400ME не підтвердив X-звіт. Перевірте, чи його надруковано; автоматичний повтор не виконується.\n\n" + ex.Message };
                    return ConfirmZReport(client, ex.Message);
                }
                if (!zReport)
                {
                    Log("x-report", "shift=" + before.ThroughShiftNumber);
                    return new MiniT400ReportResult { Success = true, Message = "MINI-T400ME: X-звіт надруковано." };
                }
                return ConfirmZReport(client, null);
            }
        }

        private MiniT400ReportResult ConfirmZReport(IMiniT400FiscalClient client, string replyError)
        {
            // The register may close the shift some time after the report; its state is polled
            // for about a minute.
            int[] delaysMs = new[] { 0, 1000, 2000, 4000, 8000, 15000, 30000 };
            // Keeps the reply error, then replaces it with the most recent status-read error, so
            // the final message shows the latest failure.
            string lastError = replyError;
            for (int i = 0; i < delaysMs.Length; i++)
            {
                if (delaysMs[i] > 0) _retryDelay(delaysMs[i]);
                try
                {
                    if (!client.GetStatus().ShiftOpen)
                    {
                        Log("z-report", "confirmed-by-status; attempt=" + (i + 1) + (replyError == null ? string.Empty : "; reply=" + replyError));
                        return new MiniT400ReportResult { Success = true, Message = "MINI-T400ME: Z-звіт виконано, зміну закрито." };
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    Log("z-report-status-error", "attempt=" + (i + 1) + "; " + ex.Message);
                }
            }
            return new MiniT400ReportResult
            {
                NeedsReview = true,
                Message = "MINI-T400ME не підтвердив закриття зміни після Z-звіту. Перевірте апарат; повторний Z-звіт автоматично не надсилається."
                          + (string.IsNullOrWhiteSpace(lastError) ? string.Empty : "\n\n" + lastError)
            };
        }

        /// <summary>
        /// Lists one label per set bit, highest bit first. For example, mask 0x0208 gives "SAM,
        /// немає паперу". Bits above 0x0200 add no label, so such a mask still produces the prefix
        /// but lists nothing after it.
        /// </summary>
        public static string DescribeMonitor(uint mask)
        {
            if (mask == 0) return "Системних помилок РРО не виявлено.";
            var labels = new List<string>();
            if ((mask & 0x0200) != 0) labels.Add("SAM");
            if ((mask & 0x0100) != 0) labels.Add("SD-карта");
            if ((mask & 0x0080) != 0) labels.Add("фіскальна частина");
            if ((mask & 0x0040) != 0) labels.Add("годинник");
            if ((mask & 0x0020) != 0) labels.Add("немає індикатора клієнта");
            if ((mask & 0x0010) != 0) labels.Add("немає живлення 3,3 В");
            if ((mask & 0x0008) != 0) labels.Add("немає паперу");
            if ((mask & 0x0004) != 0) labels.Add("вал термоголовки");
            if ((mask & 0x0002) != 0) labels.Add("температура термоголовки");
            if ((mask & 0x0001) != 0) labels.Add("напруга");
            return "Помилки РРО: " + string.Join(", ", labels) + ".";
        }

        /// <summary>
        /// Reads the card back and throws when the code, the price within half a kopeck, the weight
        /// flag or, if given, the tax group differ. The write itself is not undone.
        /// </summary>
        private static void VerifyProductForSale(MiniT400ProtocolClient client, uint code, decimal expectedPrice, bool expectedWeighted, int? expectedTaxGroup = null)
        {
            List<MiniT400Product> result = client.ReadProducts(code, code);
            if (result.Count != 1 || result[0].Code != code)
                throw new InvalidDataException("MINI-T400ME не повернув щойно записану картку товару з кодом " + code + ". Запис не вважається підтвердженим.");
            if (Math.Abs(result[0].PriceUah - expectedPrice) >= 0.005m)
                throw new InvalidDataException("MINI-T400ME після запису повернув іншу ціну для коду " + code + ": очікувалось " + expectedPrice.ToString("0.00") + ", у РРО " + result[0].PriceUah.ToString("0.00") + ".");
            if (result[0].IsWeighted != expectedWeighted)
                throw new InvalidDataException("MINI-T400ME після запису повернув неправильну ознаку вагового товару для коду " + code + ".");
            if (expectedTaxGroup.HasValue && result[0].TaxGroup != expectedTaxGroup.Value)
                throw new InvalidDataException("MINI-T400ME після запису товару повернув неправильну податкову групу для коду " + code + ": очікувалась група №" + MiniT400TaxGroups.ToTaxNumber(expectedTaxGroup.Value) + " (TaxGroup=" + expectedTaxGroup.Value + "), у РРО " + result[0].TaxGroup + ".");
        }

        /// <summary>
        /// Card writes are refused while a receipt is open or the shift has run over 24 hours. The
        /// monitor mask is not checked here.
        /// </summary>
        private static void EnsureProductProgrammingState(IMiniT400ProductClient client)
        {
            MiniT400Status status = client.GetStatus();
            if (status.ReceiptOpen)
                throw new InvalidOperationException("MINI-T400ME має відкритий чек. Закрийте або скасуйте чек перед оновленням товарів.");
            if (status.ShiftOver24Hours)
                throw new InvalidOperationException("Зміна MINI-T400ME триває понад 24 години. Спочатку виконайте Z-звіт, а потім оновлюйте товари.");
        }


        /// <summary>
        /// Copies a fixed list of settings fields, so probing can change port and framing on the
        /// copy without touching the stored settings. Fields not listed keep their defaults in the
        /// copy.
        /// </summary>
        private static MiniT400Settings CloneSettings(MiniT400Settings source)
        {
            return new MiniT400Settings
            {
                Enabled = source.Enabled,
                FiscalizeSales = source.FiscalizeSales,
                ShowSalesFiscalStatus = source.ShowSalesFiscalStatus,
                AskXReportOnShiftOpen = source.AskXReportOnShiftOpen,
                AskZReportOnShiftClose = source.AskZReportOnShiftClose,
                PortName = source.PortName,
                BaudRate = source.BaudRate,
                Parity = source.Parity,
                StopBits = source.StopBits,
                ReadTimeoutMs = source.ReadTimeoutMs,
                WriteTimeoutMs = source.WriteTimeoutMs,
                CashierNumber = source.CashierNumber,
                TaxGroup = source.TaxGroup,
                Department = source.Department,
                DisableRroQuantityAccounting = source.DisableRroQuantityAccounting,
                VerifyProductWrites = source.VerifyProductWrites,
                AutoSyncPurchaseProducts = source.AutoSyncPurchaseProducts
            };
        }

        /// <summary>
        /// Accepts trimmed numeric text from 1 to 9999999999999999999, at most 19 digits. Blank,
        /// non-numeric, zero or larger values give null.
        /// </summary>
        private static ulong? ParseBarcode(string value)
        {
            ulong barcode;
            if (string.IsNullOrWhiteSpace(value) || !ulong.TryParse(value.Trim(), out barcode) || barcode <= 0 || barcode > 9999999999999999999UL)
                return null;
            return barcode;
        }

        /// <summary>
        /// Falls back to the register code when the store barcode is not usable. Product code 123
        /// with barcode "abc" gets barcode 123.
        /// </summary>
        private static ulong ToRroBarcode(string value, uint fallback)
        {
            ulong? barcode = ParseBarcode(value);
            return barcode ?? fallback;
        }

        /// <summary>
        /// Non-numeric codes become int.MaxValue, so such rows sort after all numeric ones.
        /// </summary>
        private static int ParseCode(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : int.MaxValue;
        }


        /// <summary>
        /// Non-numeric codes become 0. No valid register code is 0, so any stored code compares as
        /// different.
        /// </summary>
        private static uint ParseCodeUInt(string value)
        {
            uint result;
            return uint.TryParse(value, out result) ? result : 0;
        }

        /// <summary>
        /// Appends one line with the local ISO timestamp and the event name. Any I/O error is
        /// swallowed, so logging can never change the outcome of a device operation.
        /// </summary>
        private static void Log(string eventName, string message)
        {
            try
            {
                File.AppendAllText(AppPaths.MiniT400LogPath, DateTime.Now.ToString("O") + " [" + eventName + "] " + message + Environment.NewLine);
            }
            catch { }
        }

        // Serialize RRO hardware access across foreground documents and
        // background transfer. Waiting starts after local database validation.
        private static readonly System.Threading.SemaphoreSlim DeviceGate = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Marks failures that are the document's own, such as mismatched cards or amounts. The
        /// fiscal attempts report them with Document scope, so the pending queue continues with
        /// other documents.
        /// </summary>
        private sealed class MiniT400DocumentValidationException : InvalidOperationException
        {
            public MiniT400DocumentValidationException(string message) : base(message) { }
        }

        /// <summary>
        /// Returned by EnterDeviceOperation. The exchange releases the gate on the first Dispose
        /// only, so disposing twice cannot release it twice.
        /// </summary>
        private sealed class DeviceLease : IDisposable
        {
            private int _disposed;
            public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) DeviceGate.Release(); }
        }

        /// <summary>
        /// Thrown when shutdown is in progress. RunFiscalAttemptsCore and both fiscal attempts turn
        /// it into a non-retried result, and the document keeps its queue state.
        /// </summary>
        private sealed class MiniT400QuiescingException : InvalidOperationException
        {
            public MiniT400QuiescingException() : base("OutPOSt завершує роботу; нові операції MINI-T400ME тимчасово не запускаються.") { }
        }
    }
}
