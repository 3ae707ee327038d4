/*
 * Sends locally recorded sales and returns to a remote fiscal service and keeps a local queue
 * record of each attempt. The public entry points (single sale, single return, batch of pending
 * records, and re-checking a chosen record) all pass through one process-wide semaphore, so only
 * one fiscal send runs at a time. Each core path loads settings, finds or creates the queue
 * record, refuses documents whose state forbids resending, and then either rebuilds the request
 * from local data or reuses the saved request JSON. SendAsync saves the request before calling the
 * client and maps the remote status or the exception to a local state and a FiscalizationResult. A
 * static quiesce flag lets shutdown stop new work while any send already under way finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Instances keep no shared state of their own; the gate and the quiesce flag are static, so
    /// separate instances still serialize against each other.
    /// </summary>
    public sealed class FiscalReceiptProcessor
    {
        /// <summary>
        /// A binary semaphore, so every send across all instances runs one at a time. It is not
        /// reentrant, so code that already holds it must call the Core methods and not the public
        /// wrappers.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds 0 or 1 and is read and written only through Interlocked; 1 means shutdown has
        /// begun and new fiscal work is turned away.
        /// </summary>
        private static int _shutdownQuiescing;

        private readonly FiscalRepository _fiscalRepository = new FiscalRepository();
        private readonly SaleRepository _saleRepository = new SaleRepository();
        private readonly ReturnRepository _returnRepository = new ReturnRepository();
        private readonly CheckBoxSettingsService _settingsService = new CheckBoxSettingsService();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Called once per send, so each send gets a new client built from whatever settings and
        /// secrets are stored at that moment.
        /// </summary>
        private readonly Func<ICheckBoxReceiptClient> _clientFactory;

        public FiscalReceiptProcessor()
        {
            // The lambda runs at send time, not at construction, so later changes to the settings
            // reach the next send without a new processor.
            _clientFactory = () => new CheckBoxApiService(_settingsService.Load(), _settingsService.LoadSecrets());
        }

        internal FiscalReceiptProcessor(Func<ICheckBoxReceiptClient> clientFactory)
        {
            // Refuses a substitute client outside the automated test database, so a fake client
            // cannot write fiscal state into a real database.
            if (!Database.IsAutomatedTestContext)
                throw new InvalidOperationException("Fake Checkbox requires an isolated automated database.");

            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        }

        /// <summary>
        /// Returns true once no send holds the gate, and leaves the flag set so later calls return
        /// the quiescing result; returns false and clears the flag if a send is still running when
        /// the timeout ends.
        /// </summary>
        public static async Task<bool> BeginShutdownQuiesceAsync(TimeSpan timeout)
        {
            // The flag is set before waiting, so calls that arrive during the wait are turned away
            // rather than queuing behind the gate.
            Interlocked.Exchange(ref _shutdownQuiescing, 1);
            // Taking the gate only proves that any send in progress has finished; it is not held
            // for the rest of shutdown.
            if (!await Gate.WaitAsync(timeout).ConfigureAwait(false))
            {
                // Clearing the flag on timeout puts the processor back into normal operation,
                // because shutdown did not go ahead.
                Interlocked.Exchange(ref _shutdownQuiescing, 0);
                return false;
            }

            // Released straight away; sends are now blocked by the flag alone, and a caller that
            // gave up on shutdown must call CancelShutdownQuiesce to accept work again.
            Gate.Release();
            return true;
        }

        public static void CancelShutdownQuiesce()
        {
            Interlocked.Exchange(ref _shutdownQuiescing, 0);
        }

        /// <summary>
        /// CompareExchange with equal new and comparand values changes nothing and serves as a
        /// fenced atomic read of the flag.
        /// </summary>
        private static bool IsShutdownQuiescing => Interlocked.CompareExchange(ref _shutdownQuiescing, 0, 0) != 0;

        /// <summary>
        /// Reports the document as pending retry, so callers leave it queued; the id goes into
        /// SaleId only for "SELL" and into ReturnId only for "RETURN", and both stay 0 for any
        /// other type.
        /// </summary>
        private static FiscalizationResult QuiescingResult(string documentType, long id)
        {
            return new FiscalizationResult
            {
                SaleId = string.Equals(documentType, "SELL", StringComparison.OrdinalIgnoreCase) ? id : 0,
                ReturnId = string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase) ? id : 0,
                DocumentType = documentType,
                Status = "Retry",
                IsPending = true,
                Message = "OutPOSt завершує роботу. Фіскальний документ лишився у безпечній локальній черзі й буде дозвірений після наступного запуску."
            };
        }

        /// <summary>
        /// Public wrapper that takes the gate; force only skips the check on the automatic
        /// fiscalization setting in the core method.
        /// </summary>
        public async Task<FiscalizationResult> TryFiscalizeSaleAsync(long saleId, bool force = false)
        {
            // A cheap early exit that avoids queuing on the gate once shutdown has started.
            if (IsShutdownQuiescing) return QuiescingResult("SELL", saleId);
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after the gate is taken, because shutdown can begin while this
                // call is waiting.
                if (IsShutdownQuiescing) return QuiescingResult("SELL", saleId);
                return await TryFiscalizeSaleCoreAsync(saleId, force).ConfigureAwait(false);
            }
            finally { Gate.Release(); }
        }

        /// <summary>
        /// Same gate and quiesce pattern as the sale wrapper, applied to returns.
        /// </summary>
        public async Task<FiscalizationResult> TryFiscalizeReturnAsync(long returnId, bool force = false)
        {
            if (IsShutdownQuiescing) return QuiescingResult("RETURN", returnId);
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsShutdownQuiescing) return QuiescingResult("RETURN", returnId);
                return await TryFiscalizeReturnCoreAsync(returnId, force).ConfigureAwait(false);
            }
            finally { Gate.Release(); }
        }

        /// <summary>
        /// Returns how many queue records were attempted, including the one that stops the batch;
        /// returns 0 when quiescing, when disabled, or when the settings do not allow background
        /// retries.
        /// </summary>
        public async Task<int> ProcessPendingReceiptsAsync(int maxItems = 5, bool force = false)
        {
            if (IsShutdownQuiescing) return 0;
            var settings = _settingsService.Load();
            if (!settings.Enabled) return 0;
            // Without force, a background run needs either automatic sale fiscalization or linked
            // shifts, and also needs RetryPendingSales.
            if (!force && (!(settings.AutoFiscalizeSales || settings.LinkCashAndFiscalShifts) || !settings.RetryPendingSales)) return 0;

            // Held for the whole batch, so no single-document call can run between items.
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsShutdownQuiescing) return 0;
                // maxItems caps the batch; with the default of 5, at most five records are sent in
                // one call.
                var records = _fiscalRepository.GetProcessableReceipts(maxItems);
                int processed = 0;
                foreach (var item in records)
                {
                    FiscalizationResult result = null;
                    try
                    {
                        // A record is treated as a return only when it has both the "RETURN" type
                        // and a ReturnId; any other record with a SaleId goes down the sale path.
                        if (string.Equals(item.DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) && item.ReturnId.HasValue)
                            result = await TryFiscalizeReturnCoreAsync(item.ReturnId.Value, true).ConfigureAwait(false);
                        else if (item.SaleId.HasValue)
                            result = await TryFiscalizeSaleCoreAsync(item.SaleId.Value, true).ConfigureAwait(false);
                        else
                        {
                            // A record linked to neither a sale nor a return cannot be rebuilt, so
                            // it is set aside for manual review instead of being retried.
                            _fiscalRepository.MarkNeedsReview(item.Id, "Фіскальний запис не прив'язаний до локального документа.");
                            result = new FiscalizationResult { Status = "NeedsReview", NeedsReview = true };
                        }
                    }
                    catch (Exception ex)
                    {
                        // Фоновий повтор ніколи не має зупиняти інтерфейс або псувати іншу чергу.
                        try { _fiscalRepository.MarkNeedsReview(item.Id, "Неочікувана локальна помилка обробника черги: " + Friendly(ex)); } catch { }
                        result = new FiscalizationResult { Status = "NeedsReview", NeedsReview = true, Message = Friendly(ex) };
                    }

                    // Every record is counted whatever its outcome, including review and error
                    // results.
                    processed++;
                    // A transient failure stops the batch; for example, if the second of five
                    // records gets Retry, the method returns 2 and leaves the other three for a
                    // later run.
                    if (result != null && result.IsPending && string.Equals(result.Status, "Retry", StringComparison.OrdinalIgnoreCase)) break;
                }
                return processed;
            }
            finally { Gate.Release(); }
        }

        // Зворотна сумісність для старих викликів, але тепер вона обробляє всю фіскальну чергу.
        public Task<int> ProcessPendingSalesAsync(int maxItems = 5, bool force = false)
        {
            // Now drains returns as well as sales, because it forwards to the combined receipt
            // queue.
            return ProcessPendingReceiptsAsync(maxItems, force);
        }

        /// <summary>
        /// Sends with force set, yet the core methods still refuse records in Sending, NeedsReview
        /// or Error, so this only helps records in other states such as Retry or Created.
        /// </summary>
        public async Task<FiscalizationResult> VerifyOrRetryAsync(FiscalReceiptRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            if (string.Equals(record.DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) && record.ReturnId.HasValue)
                return await TryFiscalizeReturnAsync(record.ReturnId.Value, true).ConfigureAwait(false);
            if (record.SaleId.HasValue)
                return await TryFiscalizeSaleAsync(record.SaleId.Value, true).ConfigureAwait(false);
            // Returns a review result without writing anything to the repository, unlike the batch
            // path, which marks the record.
            return new FiscalizationResult { DocumentType = record.DocumentType, Status = "NeedsReview", NeedsReview = true, Message = "Фіскальний запис не прив'язаний до локального документа." };
        }

        /// <summary>
        /// The checks run from cheapest to most expensive; each early return leaves the queue
        /// record as it is unless it explicitly marks it for review.
        /// </summary>
        private async Task<FiscalizationResult> TryFiscalizeSaleCoreAsync(long saleId, bool force)
        {
            var settings = _settingsService.Load();
            if (!settings.Enabled) return SaleResult(saleId, null, "Disabled", false, false, false, "Інтеграція ПРРО вимкнена.");
            // Without force, sending needs either automatic sale fiscalization or linked shifts.
            if (!force && !settings.AutoFiscalizeSales && !settings.LinkCashAndFiscalShifts) return SaleResult(saleId, null, "Disabled", false, false, false, "Автоматичну фіскалізацію продажів вимкнено.");

            var receipt = _fiscalRepository.GetForSale(saleId);
            // A new queue record is created only when business writes are allowed; an existing
            // record can still be sent without that permission.
            if (receipt == null && !DesktopEntitlement.CanBusinessWrite())
                return SaleResult(saleId, null, "Blocked", false, false, true, DesktopEntitlement.Message(DesktopEntitlement.GetDecision()));
            // Reuses the existing record when there is one, so a sale never gets a second queue
            // entry.
            receipt = receipt ?? _fiscalRepository.EnsureSaleQueued(saleId);
            if (receipt == null) return SaleResult(saleId, null, "Error", false, false, true, "Не вдалося створити локальну чергу ПРРО.");
            // A finished document is reported again with its stored fiscal code and is never
            // resent.
            if (string.Equals(receipt.Status, "Done", StringComparison.OrdinalIgnoreCase))
                return SaleResult(saleId, receipt.RequestId, receipt.Status, true, false, false, CodeMessage("Чек уже фіскалізовано", receipt.FiscalCode), receipt.FiscalCode);
            // These states need a reconciliation step first; the comparison is case-sensitive,
            // unlike the "Done" check above.
            if (receipt.Status == "Sending" || receipt.Status == "NeedsReview" || receipt.Status == "Error")
                return SaleResult(saleId, receipt.RequestId, receipt.Status, false, false, true, "Спочатку виконайте звірку або дозволений повтор наявного документа.");
            // An attempt was already made but its exact request was not kept, so a rebuilt request
            // could differ from what the provider may already hold; manual review is required.
            if (receipt.AttemptCount > 0 && string.IsNullOrWhiteSpace(receipt.RequestJson))
            {
                _fiscalRepository.MarkNeedsReview(receipt.Id, "Раніше розпочатий документ не має незмінного збереженого запиту. Потрібна ручна звірка ПРРО.");
                return SaleResult(saleId, receipt.RequestId, "NeedsReview", false, false, true, "Раніше розпочатий документ не має незмінного збереженого запиту. Потрібна ручна звірка ПРРО.");
            }

            var sale = _saleRepository.GetById(saleId);
            if (sale == null)
            {
                _fiscalRepository.MarkNeedsReview(receipt.Id, "Локальний продаж #" + saleId + " не знайдено.");
                return SaleResult(saleId, receipt.RequestId, "NeedsReview", false, false, true, "Локальний продаж не знайдено.");
            }
            // The check for a debt payment happens before the payload is built, so BuildPayments
            // never sees a "Debt" type here.
            if (sale.Payments.Any(p => string.Equals(p.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)))
            {
                // Борговий продаж ПРРО не пробиває як оплату; помилковий фіскальний чек гірший за чекання ручної звірки.
                _fiscalRepository.MarkNeedsReview(receipt.Id, "Продаж містить оплату «В борг». OutPOSt не підміняє її готівкою або карткою; потрібна ручна перевірка ПРРО.");
                return SaleResult(saleId, receipt.RequestId, "NeedsReview", false, false, true, "Продаж містить оплату «В борг». OutPOSt не підміняє її готівкою або карткою; потрібна ручна перевірка ПРРО.");
            }

            Dictionary<string, object> payload;
            try
            {
                // A saved request is replayed exactly as stored; only a record that has never had
                // a saved request gets a payload built from the current sale.
                payload = string.IsNullOrWhiteSpace(receipt.RequestJson) ? BuildSellPayload(sale, receipt.RequestId) : FiscalRepository.ParseSavedRequest(receipt, receipt.RequestJson);
            }
            catch (Exception ex)
            {
                // Validation failures from the builders, such as total mismatches or unsupported
                // payment types, set the record aside for review instead of sending.
                _fiscalRepository.MarkNeedsReview(receipt.Id, ex.Message);
                return SaleResult(saleId, receipt.RequestId, "NeedsReview", false, false, true, ex.Message);
            }

            // saleId is passed and returnId is 0, so SendAsync builds a "SELL" result.
            return await SendAsync(receipt, payload, false, saleId, 0).ConfigureAwait(false);
        }

        /// <summary>
        /// Follows the sale path, and also requires the original sale to have a finished fiscal
        /// receipt before a return can refer to it.
        /// </summary>
        private async Task<FiscalizationResult> TryFiscalizeReturnCoreAsync(long returnId, bool force)
        {
            var settings = _settingsService.Load();
            if (!settings.Enabled) return ReturnResult(returnId, null, "Disabled", false, false, false, "Інтеграція ПРРО вимкнена.");
            if (!force && !settings.AutoFiscalizeSales && !settings.LinkCashAndFiscalShifts) return ReturnResult(returnId, null, "Disabled", false, false, false, "Автоматичну фіскалізацію вимкнено.");

            var receipt = _fiscalRepository.GetForReturn(returnId);
            // Same permission check as for sales: a missing record is created only when business
            // writes are allowed.
            if (receipt == null && !DesktopEntitlement.CanBusinessWrite())
                return ReturnResult(returnId, null, "Blocked", false, false, true, DesktopEntitlement.Message(DesktopEntitlement.GetDecision()));
            receipt = receipt ?? _fiscalRepository.EnsureReturnQueued(returnId);
            if (receipt == null) return ReturnResult(returnId, null, "Error", false, false, true, "Не вдалося створити локальну чергу фіскального повернення.");
            if (string.Equals(receipt.Status, "Done", StringComparison.OrdinalIgnoreCase))
                return ReturnResult(returnId, receipt.RequestId, receipt.Status, true, false, false, CodeMessage("Повернення вже фіскалізовано", receipt.FiscalCode), receipt.FiscalCode);
            if (receipt.Status == "Sending" || receipt.Status == "NeedsReview" || receipt.Status == "Error")
                return ReturnResult(returnId, receipt.RequestId, receipt.Status, false, false, true, "Спочатку виконайте звірку або дозволений повтор наявного документа.");
            if (receipt.AttemptCount > 0 && string.IsNullOrWhiteSpace(receipt.RequestJson))
            {
                _fiscalRepository.MarkNeedsReview(receipt.Id, "Раніше розпочатий документ не має незмінного збереженого запиту. Потрібна ручна звірка ПРРО.");
                return ReturnResult(returnId, receipt.RequestId, "NeedsReview", false, false, true, "Раніше розпочатий документ не має незмінного збереженого запиту. Потрібна ручна звірка ПРРО.");
            }

            var saleReturn = _returnRepository.GetById(returnId);
            if (saleReturn == null)
            {
                _fiscalRepository.MarkNeedsReview(receipt.Id, "Локальне повернення #" + returnId + " не знайдено.");
                return ReturnResult(returnId, receipt.RequestId, "NeedsReview", false, false, true, "Локальне повернення не знайдено.");
            }
            // Both the original sale and its fiscal record are needed: the sale supplies the item
            // codes and barcodes, and the fiscal record supplies the related receipt id.
            var original = _saleRepository.GetById(saleReturn.SaleId);
            var originalFiscal = _fiscalRepository.GetForSale(saleReturn.SaleId);
            // A return linked to an original receipt that is still pending, failing or missing
            // cannot be fiscalized yet, so it waits for review.
            if (original == null || originalFiscal == null || !string.Equals(originalFiscal.Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                _fiscalRepository.MarkNeedsReview(receipt.Id,
                    "Початковий продаж ще не має підтвердженого фіскального чека. Спочатку відновіть/фіскалізуйте продаж, потім повторіть повернення.");
                return ReturnResult(returnId, receipt.RequestId, "NeedsReview", false, false, true,
                    "Початковий продаж ще не має підтвердженого фіскального чека. Спочатку відновіть/фіскалізуйте продаж, потім повторіть повернення.");
            }
            // Any "Debt" payment on the return, meaning a debt reduction, has no CASH or CASHLESS
            // mapping and goes to review.
            if (saleReturn.Payments.Any(p => string.Equals(p.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)))
            {
                _fiscalRepository.MarkNeedsReview(receipt.Id, "Фіскальне повернення з операцією «Зменшення боргу» не підтримується як CASH/CASHLESS і потребує ручної перевірки.");
                return ReturnResult(returnId, receipt.RequestId, "NeedsReview", false, false, true, "Фіскальне повернення з операцією «Зменшення боргу» не підтримується як CASH/CASHLESS і потребує ручної перевірки.");
            }

            Dictionary<string, object> payload;
            try
            {
                // A saved return request is replayed as it stands, so a later change to the
                // original sale's fiscal record does not alter it.
                payload = string.IsNullOrWhiteSpace(receipt.RequestJson)
                    ? BuildReturnPayload(saleReturn, original, originalFiscal, receipt.RequestId)
                    : FiscalRepository.ParseSavedRequest(receipt, receipt.RequestJson);
            }
            catch (Exception ex)
            {
                _fiscalRepository.MarkNeedsReview(receipt.Id, ex.Message);
                return ReturnResult(returnId, receipt.RequestId, "NeedsReview", false, false, true, ex.Message);
            }

            return await SendAsync(receipt, payload, true, 0, returnId).ConfigureAwait(false);
        }

        /// <summary>
        /// Only one of saleId or returnId is meaningful, as chosen by isReturn; the other is passed
        /// as 0.
        /// </summary>
        private async Task<FiscalizationResult> SendAsync(FiscalReceiptRecord record, Dictionary<string, object> payload, bool isReturn, long saleId, long returnId)
        {
            // The request is stored before the network call, so a crash in the middle leaves a
            // saved request that can be replayed unchanged; an existing saved request is never
            // overwritten with a new serialization.
            _fiscalRepository.SaveRequest(record.Id, string.IsNullOrWhiteSpace(record.RequestJson) ? _json.Serialize(payload) : record.RequestJson);
            // The attempt number is taken before sending, and it is what MarkRetry records if this
            // attempt fails transiently.
            int attempt = _fiscalRepository.BeginAttempt(record.Id);

            try
            {
                // The client is built inside the try, so a failure while loading settings or
                // secrets is classified by IsTransient like any other send error.
                var client = _clientFactory();
                var remote = isReturn
                    ? await client.FiscalizeReturnAsync(record.RequestId, payload).ConfigureAwait(false)
                    : await client.FiscalizeSellAsync(record.RequestId, payload).ConfigureAwait(false);

                // A null response throws an InvalidOperationException, which IsTransient treats as
                // permanent, so the record goes to Error and not Retry.
                if (remote == null)
                    throw new InvalidOperationException("Checkbox не повернув стан створеного чека.");

                // The remote state is stored before the status is read, so the local record
                // reflects whatever the service reported even on an ERROR status.
                _fiscalRepository.MarkRemoteState(record.Id, remote);
                // Normalized to trimmed upper case, so " done " counts as DONE; a null status
                // becomes empty and falls through to the pending branch.
                var remoteStatus = (remote.Status ?? string.Empty).Trim().ToUpperInvariant();

                if (string.Equals(remoteStatus, "DONE", StringComparison.OrdinalIgnoreCase))
                {
                    var doneMessage = CodeMessage(isReturn ? "Фіскальне повернення успішно створено" : "Фіскальний чек успішно створено", remote.FiscalCode);
                    return isReturn
                        ? ReturnResult(returnId, record.RequestId, "Done", true, false, false, doneMessage, remote.FiscalCode)
                        : SaleResult(saleId, record.RequestId, "Done", true, false, false, doneMessage, remote.FiscalCode);
                }

                // A remote ERROR returns an Error result needing review, but unlike the catch
                // block it does not call MarkError; the record keeps what MarkRemoteState wrote.
                if (string.Equals(remoteStatus, "ERROR", StringComparison.OrdinalIgnoreCase))
                {
                    var errorMessage = string.IsNullOrWhiteSpace(remote.ErrorMessage) ? "Checkbox повернув статус ERROR." : "Checkbox: " + remote.ErrorMessage;
                    return isReturn
                        ? ReturnResult(returnId, record.RequestId, "Error", false, false, true, errorMessage, remote.FiscalCode)
                        : SaleResult(saleId, record.RequestId, "Error", false, false, true, errorMessage, remote.FiscalCode);
                }

                // Any status other than DONE or ERROR is taken to mean the document was accepted
                // and is still being processed, and is reported as Created and pending.
                var pendingMessage = "Checkbox прийняв документ; фіскалізація ще обробляється.";
                return isReturn
                    ? ReturnResult(returnId, record.RequestId, "Created", false, true, false, pendingMessage, remote.FiscalCode)
                    : SaleResult(saleId, record.RequestId, "Created", false, true, false, pendingMessage, remote.FiscalCode);
            }
            catch (Exception ex)
            {
                // Timeouts, dropped connections, 408, 429 and 5xx responses lead to a retry; every
                // other exception is treated as a rejection.
                if (IsTransient(ex))
                {
                    // A Retry result is what makes the batch loop stop early.
                    _fiscalRepository.MarkRetry(record.Id, ex.Message, attempt);
                    var message = "Документ поставлено в чергу повторної спроби: " + Friendly(ex);
                    return isReturn
                        ? ReturnResult(returnId, record.RequestId, "Retry", false, true, false, message)
                        : SaleResult(saleId, record.RequestId, "Retry", false, true, false, message);
                }

                // A non-transient failure moves the record to Error, which the core methods then
                // refuse to resend until it is reconciled.
                _fiscalRepository.MarkError(record.Id, ex.Message);
                var rejectedMessage = "ПРРО відхилив документ: " + Friendly(ex);
                return isReturn
                    ? ReturnResult(returnId, record.RequestId, "Error", false, false, true, rejectedMessage)
                    : SaleResult(saleId, record.RequestId, "Error", false, false, true, rejectedMessage);
            }
        }

        /// <summary>
        /// Amounts go out as integer kopiykas and quantities as integer thousandths, so the
        /// provider never receives a decimal fraction.
        /// </summary>
        private static Dictionary<string, object> BuildSellPayload(Sale sale, string requestId)
        {
            // Empty items or payments throw, and the core method catches this and marks the record
            // for review.
            if (sale.Items == null || sale.Items.Count == 0) throw new InvalidOperationException("У продажі немає товарів для фіскального чека.");
            if (sale.Payments == null || sale.Payments.Count == 0) throw new InvalidOperationException("У продажі немає оплат для фіскального чека.");

            var goods = new List<object>();
            long lineTotal = 0;
            foreach (var item in sale.Items)
            {
                var good = BuildGoodRow(item.ProductId, item.InternalCode, item.Barcode, item.ProductName, item.Quantity, item.UnitPrice, item.LineTotal, false);
                goods.Add(good);
                // Each line is rounded on its own before summing; for example, lines of 33.335 and
                // 66.665 give 3334 + 6667 = 10001, which does not match a total of 100.00 (10000)
                // and throws.
                lineTotal += ToKopiykas(item.LineTotal);
            }

            var payments = BuildPayments(sale.Payments.Select(p => new PaymentValue { Type = p.PaymentType, Amount = p.Amount }));
            long paymentTotal = sale.Payments.Sum(p => ToKopiykas(p.Amount));
            long saleTotal = ToKopiykas(sale.TotalAmount);
            // Both checks compare exact integer kopiykas, so a difference of even one kopiyka
            // stops the send.
            if (lineTotal != saleTotal) throw new InvalidOperationException("Локальна сума позицій не збігається із сумою продажу після перерахунку в копійки.");
            if (paymentTotal != saleTotal) throw new InvalidOperationException("Сума оплат не збігається із сумою продажу після перерахунку в копійки.");

            // The context block carries local identifiers alongside the request id, so a remote
            // receipt can be traced back to the local sale.
            return new Dictionary<string, object>
            {
                { "id", requestId },
                { "cashier_name", string.IsNullOrWhiteSpace(sale.CreatedByName) ? "OutPOSt" : sale.CreatedByName },
                { "goods", goods },
                { "payments", payments },
                {
                    "context",
                    new Dictionary<string, object>
                    {
                        { "outpost_sale_id", sale.Id.ToString() },
                        { "outpost_sale_number", sale.Number ?? string.Empty },
                        { "outpost_request_id", requestId }
                    }
                }
            };
        }

        /// <summary>
        /// Builds the refund payload with every goods row flagged as a return and a link to the
        /// original receipt.
        /// </summary>
        private static Dictionary<string, object> BuildReturnPayload(SaleReturn saleReturn, Sale original, FiscalReceiptRecord originalFiscal, string requestId)
        {
            if (saleReturn.Items == null || saleReturn.Items.Count == 0) throw new InvalidOperationException("У поверненні немає товарів.");
            if (saleReturn.Payments == null || saleReturn.Payments.Count == 0) throw new InvalidOperationException("У поверненні немає способу повернення коштів.");

            // Keyed by sale item Id; ToDictionary throws on a duplicate Id, and the core method's
            // catch turns that into review.
            var originalItems = original.Items.ToDictionary(x => x.Id);
            var goods = new List<object>();
            long lineTotal = 0;
            foreach (var item in saleReturn.Items)
            {
                SaleItem original_item;
                // A missing original line is allowed, in which case the code and barcode come from
                // the return item or are left empty.
                originalItems.TryGetValue(item.SaleItemId, out original_item);
                // The original item's code is preferred, so the returned line uses the same code
                // as the original receipt; the return's Sku is used only when the original line is
                // missing.
                string code = original_item == null ? item.Sku : original_item.InternalCode;
                string barcode = original_item == null ? null : original_item.Barcode;
                goods.Add(BuildGoodRow(item.ProductId, code, barcode, item.ProductName, item.Quantity, item.UnitPrice, item.LineTotal, true));
                lineTotal += ToKopiykas(item.LineTotal);
            }

            var payments = BuildPayments(saleReturn.Payments.Select(p => new PaymentValue { Type = p.PaymentType, Amount = p.Amount }));
            long paymentTotal = saleReturn.Payments.Sum(p => ToKopiykas(p.Amount));
            long returnTotal = ToKopiykas(saleReturn.TotalAmount);
            if (lineTotal != returnTotal) throw new InvalidOperationException("Сума позицій повернення не збігається із локальною сумою після перерахунку в копійки.");
            if (paymentTotal != returnTotal) throw new InvalidOperationException("Checkbox вимагає, щоб сума виплат дорівнювала сумі чека повернення.");

            // The provider's own receipt id is preferred; the local RequestId is used only when no
            // provider id was stored.
            string relatedReceiptId = !string.IsNullOrWhiteSpace(originalFiscal.ProviderReceiptId) ? originalFiscal.ProviderReceiptId : originalFiscal.RequestId;
            if (string.IsNullOrWhiteSpace(relatedReceiptId)) throw new InvalidOperationException("Не знайдено UUID початкового фіскального чека для related_receipt_id.");

            // technical_return is always false, so every return built here is sent as an ordinary
            // refund of goods.
            return new Dictionary<string, object>
            {
                { "id", requestId },
                { "cashier_name", string.IsNullOrWhiteSpace(saleReturn.CreatedByName) ? "OutPOSt" : saleReturn.CreatedByName },
                { "goods", goods },
                { "payments", payments },
                { "related_receipt_id", relatedReceiptId },
                { "technical_return", false },
                {
                    "context",
                    new Dictionary<string, object>
                    {
                        { "outpost_return_id", saleReturn.Id.ToString() },
                        { "outpost_return_number", saleReturn.Number ?? string.Empty },
                        { "outpost_sale_id", saleReturn.SaleId.ToString() },
                        { "outpost_original_fiscal_receipt_id", relatedReceiptId },
                        { "outpost_request_id", requestId }
                    }
                }
            };
        }

        /// <summary>
        /// The unit price and quantity are sent as given, and any difference from the recorded line
        /// total is expressed as a fixed-value discount or surcharge.
        /// </summary>
        private static Dictionary<string, object> BuildGoodRow(long productId, string internalCode, string barcode, string name, decimal quantity, decimal unitPrice, decimal lineTotal, bool isReturn)
        {
            // Throws on more than three decimal places; zero or negative quantities are rejected
            // on the next line.
            long qty = ToThousandths(quantity);
            if (qty <= 0) throw new InvalidOperationException("Некоректна кількість у позиції «" + name + "».");

            long unitKopiykas = ToKopiykas(unitPrice);
            long lineKopiykas = ToKopiykas(lineTotal);
            // For example, a unit price of 10.00 (1000) times quantity 0.333 (333) gives 333000 /
            // 1000 = 333 kopiykas.
            long baseLine = RoundDiv(unitKopiykas * qty, 1000);
            // With a line total of 3.30 (330) the adjustment is -3 and becomes a DISCOUNT of 3;
            // with 3.35 (335) it is +2 and becomes an EXTRA_CHARGE of 2.
            long adjustment = lineKopiykas - baseLine;

            var good = new Dictionary<string, object>
            {
                { "code", string.IsNullOrWhiteSpace(internalCode) ? "OUTPOST-" + productId : internalCode.Trim() },
                { "name", string.IsNullOrWhiteSpace(name) ? "Товар " + productId : name.Trim() },
                { "price", unitKopiykas }
            };
            // The barcode key is added only when a non-blank barcode exists; otherwise it is left
            // out entirely.
            if (!string.IsNullOrWhiteSpace(barcode)) good["barcode"] = barcode.Trim();

            var row = new Dictionary<string, object>
            {
                { "good", good },
                { "quantity", qty },
                { "is_return", isReturn }
            };

            // Ціна позиції цілими копійками, далі знижка/націнка VALUE.
            // Це зберігає різницю між округленим unit→qty розрахунком і сумою рядка без float-додавання.
            if (adjustment != 0)
            {
                row["discounts"] = new List<object>
                {
                    new Dictionary<string, object>
                    {
                        { "type", adjustment < 0 ? "DISCOUNT" : "EXTRA_CHARGE" },
                        { "mode", "VALUE" },
                        { "value", Math.Abs(adjustment) },
                        { "name", adjustment < 0 ? "Знижка / коригування OutPOSt" : "Округлення OutPOSt" }
                    }
                };
            }
            return row;
        }

        /// <summary>
        /// Only Cash and Card are accepted, and their names are matched without regard to case; any
        /// other type throws, which the caller turns into review.
        /// </summary>
        private static List<object> BuildPayments(IEnumerable<PaymentValue> source)
        {
            var result = new List<object>();
            foreach (var item in source)
            {
                long value = ToKopiykas(item.Amount);
                // Zero amounts pass this check and are sent as rows with a value of 0.
                if (value < 0) throw new InvalidOperationException("Сума оплати не може бути від'ємною.");
                string type;
                string label;
                if (string.Equals(item.Type, "Cash", StringComparison.OrdinalIgnoreCase)) { type = "CASH"; label = "Готівка"; }
                else if (string.Equals(item.Type, "Card", StringComparison.OrdinalIgnoreCase)) { type = "CASHLESS"; label = "Картка"; }
                else throw new InvalidOperationException("Тип оплати «" + item.Type + "» не підтримується фіскальним чеком.");
                result.Add(new Dictionary<string, object> { { "type", type }, { "value", value }, { "label", label } });
            }
            return result;
        }

        /// <summary>
        /// Rounds half away from zero: 12.345 becomes 1234.5, which rounds to 1235, and -0.005
        /// becomes -1.
        /// </summary>
        private static long ToKopiykas(decimal value)
        {
            return (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Converts to whole thousandths, and throws where rounding would drop precision: 0.5
        /// becomes 500, while 1.2345 becomes 1234.5 and is rejected.
        /// </summary>
        private static long ToThousandths(decimal value)
        {
            var raw = value * 1000m;
            var rounded = decimal.Round(raw, 0, MidpointRounding.AwayFromZero);
            // The tolerance of 0.0001 of a thousandth lets through only values that are whole
            // thousandths in practice.
            if (Math.Abs(raw - rounded) > 0.0001m)
                throw new InvalidOperationException("Checkbox приймає кількість із точністю до 0,001. Значення " + value.ToString("0.####") + " має більшу точність.");
            return (long)rounded;
        }

        /// <summary>
        /// Divides in decimal to avoid integer truncation: 2500 / 1000 = 2.5 rounds to 3, while
        /// integer division would give 2.
        /// </summary>
        private static long RoundDiv(long numerator, long denominator)
        {
            return (long)decimal.Round((decimal)numerator / denominator, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Classifies a failure as retryable by its exception type or by the HTTP status in a
        /// CheckBoxApiException.
        /// </summary>
        private static bool IsTransient(Exception ex)
        {
            if (ex is TaskCanceledException || ex is HttpRequestException) return true;
            var api = ex as CheckBoxApiException;
            if (api == null) return false;
            int code = (int)api.StatusCode;
            // 408, 429 and any code of 500 or above count as transient; for example, 400 or 422 do
            // not and lead to Error.
            return api.StatusCode == HttpStatusCode.RequestTimeout || api.StatusCode == (HttpStatusCode)429 || code >= 500;
        }

        /// <summary>
        /// Builds a one-line message for users: line breaks become spaces, and a null exception
        /// gives an empty string.
        /// </summary>
        private static string Friendly(Exception ex)
        {
            var text = (ex?.Message ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // Text longer than 500 characters is cut to its first 500 and followed by an ellipsis.
            return text.Length <= 500 ? text : text.Substring(0, 500) + "…";
        }

        /// <summary>
        /// Gives "prefix: code." when a fiscal code exists and "prefix." when it is blank.
        /// </summary>
        private static string CodeMessage(string prefix, string code)
        {
            return string.IsNullOrWhiteSpace(code) ? prefix + "." : prefix + ": " + code + ".";
        }

        /// <summary>
        /// Fills in a sale result; done, pending and review map straight onto IsFiscalized,
        /// IsPending and NeedsReview, and ReturnId stays at its default.
        /// </summary>
        private static FiscalizationResult SaleResult(long id, string request, string status, bool done, bool pending, bool review, string message, string code = null)
        {
            return new FiscalizationResult
            {
                SaleId = id,
                DocumentType = "SELL",
                RequestId = request,
                Status = status,
                FiscalCode = code,
                IsFiscalized = done,
                IsPending = pending,
                NeedsReview = review,
                Message = message
            };
        }

        /// <summary>
        /// The return counterpart of SaleResult; it sets ReturnId and the "RETURN" document type,
        /// and SaleId stays at its default.
        /// </summary>
        private static FiscalizationResult ReturnResult(long id, string request, string status, bool done, bool pending, bool review, string message, string code = null)
        {
            return new FiscalizationResult
            {
                ReturnId = id,
                DocumentType = "RETURN",
                RequestId = request,
                Status = status,
                FiscalCode = code,
                IsFiscalized = done,
                IsPending = pending,
                NeedsReview = review,
                Message = message
            };
        }

        /// <summary>
        /// A neutral type and amount pair, so sale payments and return payments can share one
        /// conversion routine in BuildPayments.
        /// </summary>
        private sealed class PaymentValue
        {
            public string Type;
            public decimal Amount;
        }
    }
}
