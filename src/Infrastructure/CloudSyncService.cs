/*
 * Sends daily store metrics to a remote sync API and records each day's delivery state in a local
 * outbox. Enrollment trades a one-time code for a device token, and every later push sends that
 * token as a bearer credential. A normal run builds today's snapshot, hashes it and stores that
 * hash with the attempt. It then posts the snapshot and marks outbox events delivered only when
 * the server echoes the exact date and hash. After such an exact reply it tries to resend one
 * pending past day. Explicit backfills walk a date range of at most 31 days that ends before
 * today. Runs and backfills on one instance are serialized by a shared semaphore.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;
using OutPOSt.Services;
using OutPOSt.Data;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Each instance creates its own settings, identity, snapshot and outbox collaborators, while
    /// the HTTP client is static and shared by all instances.
    /// </summary>
    public sealed class CloudSyncService : ISyncService
    {
        /// <summary>
        /// One client serves the whole process; CreateClient fixes its timeout, redirect and
        /// buffering behaviour once.
        /// </summary>
        private static readonly HttpClient Client = CreateClient();
        /// <summary>
        /// Used twice: as the byte limit for the client's response buffer, and as the character
        /// limit checked in ReadSmallResponseAsync.
        /// </summary>
        private const int MaxResponseCharacters = 65536;
        private readonly CloudSyncSettingsService _settings = new CloudSyncSettingsService();
        private readonly NetworkIdentityService _identity = new NetworkIdentityService();
        private readonly CloudSnapshotRepository _snapshots = new CloudSnapshotRepository();
        private readonly SyncRepository _outbox = new SyncRepository();
        /// <summary>
        /// The raised length limit applies both to snapshot payloads this serializer writes and to
        /// replies it parses.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 512 * 1024 };
        /// <summary>
        /// Binary gate: RunOnceAsync and BackfillRangeAsync hold it while they touch the outbox and
        /// send, so two sends on one instance never interleave; enrollment and PreviewBackfill do
        /// not take it.
        /// </summary>
        private readonly SemaphoreSlim _runGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// All five conditions must hold; enrollment is checked through IsEnrolled here, whereas
        /// RunOnceAsync inspects the stored token length itself.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return DesktopAccountStore.OnlineServicesAllowed && DesktopEntitlement.CanBusinessWrite() &&
                    ModuleRuntime.IsEnabled("director-network") && _settings.Load().Enabled && _settings.IsEnrolled();
            }
        }

        public string Mode
        {
            // These two strings are the same values UpdateLocalState writes to the
            // network_sync_mode key.
            get { return IsEnabled ? "DirectorSnapshot" : "Disabled"; }
        }

        /// <summary>
        /// Interactive path: the module must already be on, and background sync is switched on
        /// after success.
        /// </summary>
        public Task<CloudEnrollmentResult> EnrollAsync(string enrollmentCode, CancellationToken cancellationToken)
        {
            return EnrollCoreAsync(enrollmentCode, true, true, cancellationToken);
        }

        /// <summary>
        /// Account path: skips the module requirement and lets the caller decide whether background
        /// sync starts enabled.
        /// </summary>
        internal Task<CloudEnrollmentResult> EnrollAccountAsync(string enrollmentTicket, bool enableBackground, CancellationToken cancellationToken)
        {
            return EnrollCoreAsync(enrollmentTicket, false, enableBackground, cancellationToken);
        }

        private async Task<CloudEnrollmentResult> EnrollCoreAsync(string enrollmentCode, bool requireModule, bool enableBackground, CancellationToken cancellationToken)
        {
            // The entitlement check runs before the code is normalized or any request is built.
            DesktopEntitlement.DemandBusinessWrite();
            if (requireModule && !ModuleRuntime.IsEnabled("director-network"))
                throw new InvalidOperationException("Спочатку увімкніть модуль «Кабінет директора та мережа» і перезапустіть OutPOSt.");
            // Normalization drops separators, so "ab-cd 12" becomes "ABCD12"; at 6 characters it
            // is rejected by the 16-character minimum that follows.
            string code = NormalizeEnrollmentCode(enrollmentCode);
            if (code.Length < 16) throw new InvalidOperationException("Введіть повний одноразовий код із кабінету директора.");

            NetworkIdentitySnapshot identity = _identity.GetSnapshot();
            var payload = new Dictionary<string, object>
            {
                { "code", code },
                { "store", new Dictionary<string, object> { { "id", identity.StoreGlobalId }, { "name", SafeText(identity.StoreName, 160, "Магазин") } } },
                { "device", new Dictionary<string, object> { { "id", identity.DeviceId }, { "name", SafeText(identity.DeviceName, 160, Environment.MachineName) }, { "appVersion", "0.25.3" } } }
            };
            // The enrollment request has no Authorization header; the code in the body is the only
            // credential sent.
            using (HttpRequestMessage request = JsonRequest(HttpMethod.Post, "/api/v1/enroll", _json.Serialize(payload)))
            using (HttpResponseMessage response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                string body = await ReadSmallResponseAsync(response).ConfigureAwait(false);
                // A non-success reply surfaces the server's own error text when its body has one;
                // otherwise the message carries the numeric status.
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ServerMessage(body, "Код не прийнято сервером (HTTP " + ((int)response.StatusCode).ToString() + ")."));
                EnrollmentResponse parsed = _json.Deserialize<EnrollmentResponse>(body);
                // A token shorter than 32 characters is rejected here; RunOnceAsync later refuses
                // to send with a stored token below the same length.
                if (parsed == null || string.IsNullOrWhiteSpace(parsed.deviceToken) || parsed.deviceToken.Length < 32)
                    throw new InvalidOperationException("Сервер не повернув дійсний токен пристрою.");
                // The token is trimmed before storage, and the send path trims it again when
                // building the bearer header.
                _settings.SaveSecrets(new CloudSyncSecrets { DeviceToken = parsed.deviceToken.Trim() });
                _settings.Save(new CloudSyncSettings { Enabled = enableBackground });
                // Marks sync as enabled without recording a push; the null error clears any
                // previous last_error.
                UpdateLocalState(true, false, null);
                AppendLog("enrolled", "DeviceId=" + identity.DeviceId + "; StoreId=" + identity.StoreGlobalId);
                return new CloudEnrollmentResult { Enrolled = true, Message = "Пристрій безпечно підключено. Токен зашифровано Windows DPAPI." };
            }
        }

        /// <summary>
        /// The cheap eligibility checks run before the gate is awaited, so a disabled or unenrolled
        /// device returns at once even while a backfill holds the gate.
        /// </summary>
        public async Task<SyncRunResult> RunOnceAsync(CancellationToken cancellationToken)
        {
            if (!DesktopAccountStore.OnlineServicesAllowed) return NotPerformed("Увійдіть в акаунт у «Налаштування → Ліцензія», щоб відновити онлайн-обмін.");
            if (!DesktopEntitlement.CanBusinessWrite()) return NotPerformed(DesktopEntitlement.Message(DesktopEntitlement.GetDecision()));
            if (!ModuleRuntime.IsEnabled("director-network")) return NotPerformed("Модуль кабінету директора вимкнений.");
            CloudSyncSettings settings = _settings.Load();
            CloudSyncSecrets secrets = _settings.LoadSecrets();
            if (!settings.Enabled) return NotPerformed("Синхронізацію вимкнено в налаштуваннях.");
            if (string.IsNullOrWhiteSpace(secrets.DeviceToken) || secrets.DeviceToken.Trim().Length < 32)
                return NotPerformed("Увійдіть в акаунт у «Налаштування → Ліцензія», щоб підключити цей ПК.");
            // Acquired outside the try, so if the wait itself is cancelled nothing is released;
            // once acquired, the finally block always releases it.
            await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Kept outside the try so the failure handler can tell whether a snapshot was built
            // far enough to name its business date.
            string activeDate = null;
            try
            {
                NetworkIdentitySnapshot identity = _identity.GetSnapshot();
                // Details go out when the last extended snapshot is missing, unreadable or at
                // least 30 minutes old.
                bool includeDetails = ShouldIncludeDetails();
                CloudSnapshot snapshot = _snapshots.Build(identity, includeDetails);
                // The hash is set before serialization because the payload carries it and the
                // server is expected to echo it back.
                snapshot.PayloadSha256 = CloudHistoryHash.Compute(snapshot);
                activeDate = snapshot.Daily.Date;
                // Records today's local hash with forceResend false, then counts an attempt for
                // the day before the request is made.
                _outbox.UpsertDayLocalHash(activeDate, snapshot.PayloadSha256, false);
                _outbox.MarkDayAttempt(activeDate);
                // Read before the request, so the value later passed to MarkSnapshotDelivered
                // reflects the queue as it stood when this payload was built.
                long highWatermark = _outbox.GetPendingHighWatermark(activeDate);
                string payload = SerializeSnapshot(snapshot);
                // allowLegacyAck is true only for the current-day endpoint, so a server that
                // accepts without echoing date and hash does not fail the run.
                SnapshotAckResponse ack = await SendSnapshotAsync(
                    "/api/v1/sync/snapshot",
                    payload,
                    identity,
                    secrets,
                    snapshot.Daily.Date,
                    snapshot.PayloadSha256,
                    true,
                    cancellationToken).ConfigureAwait(false);
                int delivered = 0;
                // Only an exact acknowledgement marks the day successful and events delivered; a
                // legacy acceptance leaves the queue intact and flags the day as awaiting an exact
                // ack.
                if (ack.exactConfirmation)
                {
                    _outbox.MarkDaySuccess(activeDate, ack.payloadSha256);
                    delivered = _outbox.MarkSnapshotDelivered(highWatermark, activeDate);
                }
                else
                {
                    _outbox.MarkDayAwaitingExactAck(activeDate,
                        "Сервер прийняв поточний знімок, але ще не підтримує підтвердження дати та SHA-256.");
                    AppendLog("snapshot-legacy-ack",
                        "Date=" + activeDate + "; local queue preserved until exact acknowledgement");
                }
                // Success is recorded even for a legacy ack, and the extended timestamp is written
                // only when details were sent, which restarts the 30-minute window.
                UpdateLocalState(true, true, null, includeDetails);
                // Zero when details were left out; Details is null in that case.
                int alertCount = snapshot.Details == null ? 0 : snapshot.Details.Alerts.Count;
                AppendLog("snapshot-sent", "BatchId=" + snapshot.BatchId + "; Events=" + delivered.ToString() + "; Extended=" + includeDetails.ToString() + "; Alerts=" + alertCount.ToString());
                // Catch-up of past days runs only after an exact ack; its own failures come back
                // as a note appended to the message, not as an exception.
                string historyNote = ack.exactConfirmation
                    ? await TrySendOneHistoricalDayAsync(identity, secrets, cancellationToken).ConfigureAwait(false)
                    : " Відновлення минулих днів очікує оновлення хмарного сервера; поточні дані передано.";
                return new SyncRunResult
                {
                    Performed = true,
                    Pushed = delivered,
                    Pulled = 0,
                    Message = (includeDetails
                        ? "Кабінет оновлено. Передано агрегований знімок і компактну товарну аналітику."
                        : "Кабінет оновлено. Передано короткий агрегований знімок.") + historyNote
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of being stored as a sync error.
                throw;
            }
            catch (Exception ex)
            {
                // A day failure is recorded only when activeDate was set; an error while recording
                // it is swallowed so the original error is still reported.
                if (!string.IsNullOrWhiteSpace(activeDate))
                {
                    try { _outbox.MarkDayFailure(activeDate, SafeError(ex.Message)); } catch { }
                }
                // Stores the error as last_error while keeping sync enabled and the previous push
                // times unchanged.
                UpdateLocalState(true, false, SafeError(ex.Message));
                AppendLog("snapshot-error", ex.GetType().Name + ": " + SafeError(ex.Message));
                return NotPerformed("Синхронізація не виконана: " + SafeError(ex.Message));
            }
            finally
            {
                // Releases the gate on every path that acquired it, including the early returns
                // inside the try.
                _runGate.Release();
            }
        }

        /// <summary>
        /// Builds a detailed snapshot for each day of the range and sums its totals; it also
        /// upserts each day's local hash, so a preview updates outbox state without sending
        /// anything. A day counts as pending when it has no state or its state is pending.
        /// </summary>
        public CloudBackfillPreview PreviewBackfill(DateTime fromDate, DateTime toDate)
        {
            ValidateBackfillRange(fromDate, toDate);
            NetworkIdentitySnapshot identity = _identity.GetSnapshot();
            var preview = new CloudBackfillPreview
            {
                FromDate = fromDate.Date,
                ToDate = toDate.Date
            };
            // Both ends are inclusive: a range from the first to the third of a month yields three
            // iterations and a DayCount of 3.
            for (DateTime date = fromDate.Date; date <= toDate.Date; date = date.AddDays(1))
            {
                CloudSnapshot snapshot = _snapshots.BuildForDate(identity, date, true);
                snapshot.PayloadSha256 = CloudHistoryHash.Compute(snapshot);
                CloudDaySyncState state = _outbox.UpsertDayLocalHash(snapshot.Daily.Date, snapshot.PayloadSha256, false);
                preview.DayCount += 1;
                preview.SalesTotal += snapshot.Daily.SalesTotal;
                preview.PurchaseTotal += snapshot.Daily.PurchaseTotal;
                preview.ReceiptCount += snapshot.Daily.ReceiptCount;
                if (state == null || state.IsPending)
                {
                    preview.PendingDayCount += 1;
                    preview.PendingDates.Add(snapshot.Daily.Date);
                }
            }
            return preview;
        }

        /// <summary>
        /// Unlike RunOnceAsync, this path checks only that a token exists, not its length, and does
        /// not require the module.
        /// </summary>
        public async Task<SyncRunResult> BackfillRangeAsync(DateTime fromDate, DateTime toDate, bool forceResend, CancellationToken cancellationToken)
        {
            if (!DesktopAccountStore.OnlineServicesAllowed) return NotPerformed("Увійдіть в акаунт у «Налаштування → Ліцензія», щоб відновити онлайн-обмін.");
            if (!DesktopEntitlement.CanBusinessWrite()) return NotPerformed(DesktopEntitlement.Message(DesktopEntitlement.GetDecision()));
            ValidateBackfillRange(fromDate, toDate);
            CloudSyncSettings settings = _settings.Load();
            CloudSyncSecrets secrets = _settings.LoadSecrets();
            if (!settings.Enabled || string.IsNullOrWhiteSpace(secrets.DeviceToken))
                return NotPerformed("Хмарну синхронізацію не підключено або вимкнено.");
            await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                NetworkIdentitySnapshot identity = _identity.GetSnapshot();
                int sent = 0;
                for (DateTime date = fromDate.Date; date <= toDate.Date; date = date.AddDays(1))
                {
                    // Checked once per day, so cancellation stops between days and never halfway
                    // through building a snapshot.
                    cancellationToken.ThrowIfCancellationRequested();
                    CloudSnapshot snapshot = _snapshots.BuildForDate(identity, date, true);
                    snapshot.PayloadSha256 = CloudHistoryHash.Compute(snapshot);
                    // forceResend is passed to the upsert as well as tested below, so a forced run
                    // sends every day whatever its stored state.
                    CloudDaySyncState state = _outbox.UpsertDayLocalHash(snapshot.Daily.Date, snapshot.PayloadSha256, forceResend);
                    if (forceResend || state == null || state.IsPending)
                    {
                        // A failure here is rethrown and ends the loop; days already sent keep
                        // their success state and sent counts only those.
                        await SendHistoricalSnapshotAsync(snapshot, identity, secrets, cancellationToken).ConfigureAwait(false);
                        sent += 1;
                    }
                }
                return new SyncRunResult
                {
                    Performed = true,
                    Pushed = sent,
                    Message = "Історичну синхронізацію завершено. Підтверджено днів: " + sent.ToString() + "."
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any failure, including an invalid date range, is returned as a not-performed
                // result rather than thrown.
                return NotPerformed("Історичну синхронізацію зупинено: " + SafeError(ex.Message));
            }
            finally
            {
                _runGate.Release();
            }
        }

        public static void OpenDirectorCabinet(User user)
        {
            // Access for the given user is demanded before the shell opens the cabinet address in
            // the default handler.
            DirectorAccess.Demand(user);
            Process.Start(new ProcessStartInfo("https://director-cabinet.example") { UseShellExecute = true });
        }

        /// <summary>
        /// Maps the snapshot into nested dictionaries so the JSON keys are fixed camelCase names
        /// independent of model property names. Timestamps use the round-trip "O" format with
        /// invariant culture, and a missing last backup becomes JSON null.
        /// </summary>
        private string SerializeSnapshot(CloudSnapshot snapshot)
        {
            CloudDailyMetric d = snapshot.Daily;
            CloudOperationsMetric o = snapshot.Operations;
            var payload = new Dictionary<string, object>
            {
                { "schemaVersion", snapshot.SchemaVersion },
                { "batchId", snapshot.BatchId },
                { "snapshotType", snapshot.Historical ? "HistoricalDaily" : "Current" },
                { "businessDate", d.Date },
                { "payloadSha256", snapshot.PayloadSha256 },
                { "capturedAt", snapshot.CapturedAtUtc.ToString("O", CultureInfo.InvariantCulture) },
                { "store", new Dictionary<string, object> { { "id", snapshot.Identity.StoreGlobalId }, { "currencyCode", snapshot.CurrencyCode }, { "name", SafeText(snapshot.Identity.StoreName, 160, "Магазин") } } },
                { "device", new Dictionary<string, object> { { "id", snapshot.Identity.DeviceId }, { "name", SafeText(snapshot.Identity.DeviceName, 160, Environment.MachineName) }, { "appVersion", "0.25.3" } } },
                { "daily", new Dictionary<string, object> {
                    { "date", d.Date }, { "salesTotal", d.SalesTotal }, { "grossProfit", d.GrossProfit }, { "cashTotal", d.CashTotal },
                    { "cardTotal", d.CardTotal }, { "debtTotal", d.DebtTotal }, { "returnTotal", d.ReturnTotal }, { "receiptCount", d.ReceiptCount },
                    { "purchaseTotal", d.PurchaseTotal }, { "inventoryCost", d.InventoryCost }, { "retailInventoryValue", d.RetailInventoryValue },
                    { "potentialMargin", d.PotentialMargin }, { "customerDebt", d.CustomerDebt }, { "overdueCustomerDebt", d.OverdueCustomerDebt },
                    { "supplierDebt", d.SupplierDebt }, { "debtCreatedTotal", d.DebtCreatedTotal }, { "debtPaidTotal", d.DebtPaidTotal },
                    { "activeProductCount", d.ActiveProductCount }, { "deadStockCount", d.DeadStockCount }, { "deadStockCost", d.DeadStockCost },
                    { "negativeStockCount", d.NegativeStockCount }, { "lowStockCount", d.LowStockCount }, { "outOfStockCount", d.OutOfStockCount }
                } },
                { "operations", new Dictionary<string, object> {
                    { "openShiftCount", o.OpenShiftCount }, { "expectedCashBalance", o.ExpectedCashBalance }, { "fiscalPendingCount", o.FiscalPendingCount },
                    { "fiscalNeedsReviewCount", o.FiscalNeedsReviewCount }, { "miniPendingCount", o.MiniPendingCount }, { "miniNeedsReviewCount", o.MiniNeedsReviewCount },
                    { "lastBackupAt", o.LastBackupAtUtc.HasValue ? o.LastBackupAtUtc.Value.ToString("O", CultureInfo.InvariantCulture) : null }
                } }
            };
            // The details block is added only when the builder produced one, which matches the
            // includeDetails decision for current snapshots.
            if (snapshot.Details != null)
            {
                payload["details"] = new Dictionary<string, object>
                {
                    { "hourly", snapshot.Details.Hourly.Select(item => new Dictionary<string, object> { { "hour", item.Hour }, { "salesTotal", item.SalesTotal }, { "grossProfit", item.GrossProfit }, { "returnTotal", item.ReturnTotal }, { "receiptCount", item.ReceiptCount } }).ToList() },
                    { "topProducts", snapshot.Details.TopProducts.Select(item => new Dictionary<string, object> { { "productId", item.ProductId }, { "code", item.Code }, { "name", item.Name }, { "unit", item.Unit }, { "quantity", item.Quantity }, { "salesTotal", item.SalesTotal }, { "grossProfit", item.GrossProfit }, { "returnQuantity", item.ReturnQuantity } }).ToList() },
                    { "categories", snapshot.Details.Categories.Select(item => new Dictionary<string, object> { { "categoryId", item.CategoryId }, { "name", item.Name }, { "quantity", item.Quantity }, { "salesTotal", item.SalesTotal }, { "grossProfit", item.GrossProfit }, { "inventoryCost", item.InventoryCost }, { "retailValue", item.RetailValue }, { "productCount", item.ProductCount } }).ToList() },
                    { "deadStock", snapshot.Details.DeadStock.Select(item => new Dictionary<string, object> { { "productId", item.ProductId }, { "code", item.Code }, { "name", item.Name }, { "unit", item.Unit }, { "quantity", item.Quantity }, { "stockCost", item.StockCost }, { "retailValue", item.RetailValue }, { "lastSoldDate", item.LastSoldDate }, { "daysWithoutSales", item.DaysWithoutSales } }).ToList() },
                    { "alerts", snapshot.Details.Alerts.Select(alert => new Dictionary<string, object> { { "productId", alert.ProductId }, { "code", alert.Code }, { "name", alert.Name }, { "quantity", alert.Quantity }, { "minQuantity", alert.MinQuantity }, { "unit", alert.Unit }, { "risk", alert.Risk } }).ToList() }
                };
            }
            return _json.Serialize(payload);
        }

        /// <summary>
        /// Posts a payload with the device token and device id headers, then turns the reply into
        /// an acknowledgement. A non-success status, an unparseable body or a reply the policy
        /// rates Invalid all throw. Callers therefore see either an accepted ack or an exception.
        /// </summary>
        private async Task<SnapshotAckResponse> SendSnapshotAsync(
            string path,
            string payload,
            NetworkIdentitySnapshot identity,
            CloudSyncSecrets secrets,
            string expectedDate,
            string expectedHash,
            bool allowLegacyAck,
            CancellationToken cancellationToken)
        {
            using (HttpRequestMessage request = JsonRequest(HttpMethod.Post, path, payload))
            {
                // Bearer authentication uses the trimmed stored token; the device id travels in a
                // separate custom header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secrets.DeviceToken.Trim());
                request.Headers.TryAddWithoutValidation("X-OutPOSt-Device-Id", identity.DeviceId);
                using (HttpResponseMessage response = await SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    string body = await ReadSmallResponseAsync(response).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException(ServerMessage(body, "Сервер відхилив знімок (HTTP " + ((int)response.StatusCode).ToString() + ")."));
                    SnapshotAckResponse ack;
                    try
                    {
                        ack = _json.Deserialize<SnapshotAckResponse>(body);
                    }
                    catch (Exception ex)
                    {
                        // Parse errors are wrapped so the caller's message explains the bad
                        // acknowledgement, with the parser error kept as the inner exception.
                        throw new InvalidOperationException("Сервер повернув невалідне підтвердження знімка.", ex);
                    }
                    // A null body parse is treated as Invalid; otherwise the policy compares the
                    // echoed date and hash with what was sent.
                    var ackKind = ack == null
                        ? CloudSnapshotAckKind.Invalid
                        : CloudSnapshotAckPolicy.Evaluate(ack.accepted, ack.businessDate, ack.payloadSha256,
                            expectedDate, expectedHash, allowLegacyAck);
                    if (ackKind == CloudSnapshotAckKind.Invalid)
                        throw new InvalidOperationException("Сервер не підтвердив точну дату та SHA-256 надісланого знімка. Локальну чергу не позначено доставленою.");
                    // Overwrites any exactConfirmation value the server sent, so callers rely only
                    // on the local policy verdict.
                    ack.exactConfirmation = ackKind == CloudSnapshotAckKind.Exact;
                    return ack;
                }
            }
        }

        /// <summary>
        /// Picks at most one past day to resend and returns a note for the run message. Candidates
        /// are the oldest pending date before today, the oldest due historical day and each of the
        /// last seven days. They are deduplicated and tried oldest first. If today is day 10 and
        /// day 2 is the oldest pending date, the set is day 2 plus days 3 to 9, and day 2 is
        /// checked first.
        /// </summary>
        private async Task<string> TrySendOneHistoricalDayAsync(NetworkIdentitySnapshot identity, CloudSyncSecrets secrets, CancellationToken cancellationToken)
        {
            CloudSnapshot candidate = null;
            var candidates = new HashSet<DateTime>();
            string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            DateTime parsedDate;
            string oldestPending = _outbox.GetOldestPendingBusinessDate(today);
            // A missing or malformed date string adds nothing to the candidate set.
            if (DateTime.TryParseExact(oldestPending, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsedDate))
                candidates.Add(parsedDate.Date);
            CloudDaySyncState oldestDue = _outbox.GetOldestDueHistoricalDay(today);
            if (oldestDue != null && DateTime.TryParseExact(oldestDue.BusinessDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsedDate))
                candidates.Add(parsedDate.Date);
            for (DateTime date = DateTime.Today.AddDays(-7); date <= DateTime.Today.AddDays(-1); date = date.AddDays(1))
                candidates.Add(date);
            foreach (DateTime date in candidates.OrderBy(x => x))
            {
                CloudSnapshot s = _snapshots.BuildForDate(identity, date, true);
                s.PayloadSha256 = CloudHistoryHash.Compute(s);
                CloudDaySyncState state = _outbox.UpsertDayLocalHash(s.Daily.Date, s.PayloadSha256, false);
                // Each candidate is rebuilt and rehashed first, so a day whose data changed since
                // its last send becomes pending again through the upsert.
                if (!state.IsPending) continue;
                // A day still inside its retry delay is skipped and the next candidate is
                // considered.
                if (state.NextAttemptAtUtc.HasValue && state.NextAttemptAtUtc.Value > DateTime.UtcNow) continue;
                candidate = s;
                // Only the first 12 characters of the hash are logged.
                AppendLog("history-backfill-detected", "Date=" + s.Daily.Date + "; Hash=" + s.PayloadSha256.Substring(0, 12));
                break;
            }
            // When nothing qualifies, an empty note leaves the run message unchanged.
            if (candidate == null) return string.Empty;
            try
            {
                await SendHistoricalSnapshotAsync(candidate, identity, secrets, cancellationToken).ConfigureAwait(false);
                return " Відновлено історію за " + candidate.Daily.Date + ".";
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppendLog("history-backfill-error", candidate.Daily.Date + "; " + SafeError(ex.Message));
                // SendHistoricalSnapshotAsync has already recorded the failure, so the day stays
                // queued for a later run.
                return " Історія за " + candidate.Daily.Date + " залишилась у черзі для автоматичного повтору.";
            }
        }

        /// <summary>
        /// Sends one historical day through the backfill endpoint with legacy acks disallowed, so
        /// only an exact echo of date and hash counts as success. It records the attempt before
        /// sending and the outcome afterwards. Every failure other than cancellation is recorded as
        /// a day failure and rethrown.
        /// </summary>
        private async Task SendHistoricalSnapshotAsync(CloudSnapshot snapshot, NetworkIdentitySnapshot identity, CloudSyncSecrets secrets, CancellationToken cancellationToken)
        {
            string date = snapshot.Daily.Date;
            _outbox.MarkDayAttempt(date);
            // The count is read after MarkDayAttempt so the log shows this attempt; it falls back
            // to 1 when no state row is returned.
            int attempt = _outbox.GetDayState(date)?.AttemptCount ?? 1;
            AppendLog("history-backfill-attempt",
                "Date=" + date + "; Hash=" + snapshot.PayloadSha256.Substring(0, 12) + "; Attempt=" + attempt.ToString());
            // Read before sending for the same reason as in RunOnceAsync: delivery marking uses
            // the queue as it was when the payload was built.
            long highWatermark = _outbox.GetPendingHighWatermark(date);
            try
            {
                string payload = SerializeSnapshot(snapshot);
                SnapshotAckResponse ack = await SendSnapshotAsync(
                    "/api/v1/sync/daily-backfill",
                    payload,
                    identity,
                    secrets,
                    date,
                    snapshot.PayloadSha256,
                    false,
                    cancellationToken).ConfigureAwait(false);
                // The hash stored as confirmed is the one the server echoed, which the exact-ack
                // policy has already matched to the local hash.
                _outbox.MarkDaySuccess(date, ack.payloadSha256);
                int delivered = _outbox.MarkSnapshotDelivered(highWatermark, date);
                // A duplicate reply is treated as success like any other; the flag only changes
                // the log kind.
                AppendLog(ack.duplicate ? "history-backfill-duplicate" : "history-backfill-accepted",
                    "Date=" + date + "; Hash=" + snapshot.PayloadSha256.Substring(0, 12) + "; Events=" + delivered.ToString());
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _outbox.MarkDayFailure(date, SafeError(ex.Message));
                AppendLog("history-backfill-retry",
                    "Date=" + date + "; Attempt=" + attempt.ToString() + "; " + SafeError(ex.Message));
                throw;
            }
        }

        /// <summary>
        /// A range from day 1 to day 31 gives 30 + 1 = 31 days and passes, while one more day gives
        /// 32 and is rejected. Any end date of today or later is refused, so only fully past days
        /// are backfilled.
        /// </summary>
        private static void ValidateBackfillRange(DateTime fromDate, DateTime toDate)
        {
            DateTime start = fromDate.Date;
            DateTime end = toDate.Date;
            if (end < start) throw new InvalidOperationException("Кінцева дата не може бути раніше початкової.");
            if ((end - start).TotalDays + 1 > 31) throw new InvalidOperationException("За один запуск можна відновити не більше 31 дня.");
            if (end >= DateTime.Today) throw new InvalidOperationException("Історичне відновлення доступне до вчорашньої дати включно. Поточний день синхронізується звичайним способом.");
        }

        /// <summary>
        /// Reads the last extended-snapshot time that UpdateLocalState writes. A missing row or
        /// value converts to an empty string, fails to parse and yields true, as does any database
        /// error. A value 29 minutes old yields false and one 30 minutes old yields true.
        /// </summary>
        private static bool ShouldIncludeDetails()
        {
            try
            {
                using (SqliteConnection c = Database.OpenConnection())
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT value FROM app_meta WHERE key='network_extended_snapshot_at' LIMIT 1;";
                    DateTime lastSent;
                    return !DateTime.TryParse(Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastSent)
                        || DateTime.UtcNow - lastSent.ToUniversalTime() >= TimeSpan.FromMinutes(30);
                }
            }
            catch { return true; }
        }

        /// <summary>
        /// Every request goes to the fixed API base plus the given path, asks for JSON and sends
        /// its body as UTF-8 JSON.
        /// </summary>
        private static HttpRequestMessage JsonRequest(HttpMethod method, string path, string json)
        {
            var request = new HttpRequestMessage(method, "https://sync-api.example" + path);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("User-Agent", "OutPOSt/0.25.3 Windows");
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// Entitlement is demanded on every send, not just at enrollment or run start.
        /// </summary>
        private static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            DesktopEntitlement.DemandBusinessWrite();
            // The OR adds TLS 1.2 to whatever protocols are already enabled and never removes any;
            // the setting is process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // ResponseContentRead buffers the whole body before returning, so the client's buffer
            // limit applies before ReadSmallResponseAsync runs.
            return await Client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
        }

        private static HttpClient CreateClient()
        {
            // Redirects are not followed, so a 3xx reply reaches callers as a non-success status
            // and is reported as an error.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            // The true argument makes the client dispose the handler along with itself.
            return new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = MaxResponseCharacters };
        }

        private static async Task<string> ReadSmallResponseAsync(HttpResponseMessage response)
        {
            // Missing content is read as an empty string; the length check counts decoded
            // characters, not bytes.
            string body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (body.Length > MaxResponseCharacters) throw new InvalidOperationException("Відповідь сервера завелика.");
            return body;
        }

        /// <summary>
        /// Writes sync status to app_meta and the default sync_state row inside one transaction.
        /// Push and success times change only on success, while last_error is overwritten every
        /// call, so a null error clears it. Any database failure is swallowed so bookkeeping never
        /// changes a sync result.
        /// </summary>
        private void UpdateLocalState(bool enabled, bool success, string error, bool extendedSnapshot = false)
        {
            try
            {
                using (SqliteConnection c = Database.OpenConnection())
                using (SqliteTransaction tx = Database.BeginWriteTransaction(c))
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
INSERT OR REPLACE INTO app_meta(key,value) VALUES('network_sync_enabled',@enabled);
INSERT OR REPLACE INTO app_meta(key,value) VALUES('network_sync_mode',@mode);
INSERT OR REPLACE INTO app_meta(key,value)
SELECT 'network_extended_snapshot_at',@now WHERE @success=1 AND @extended=1;
UPDATE sync_state SET last_push_at=CASE WHEN @success=1 THEN @now ELSE last_push_at END,
 last_success_at=CASE WHEN @success=1 THEN @now ELSE last_success_at END,
 last_error=@error,updated_at=@now WHERE scope_key='default';";
                    cmd.Parameters.AddWithValue("@enabled", enabled ? "1" : "0");
                    cmd.Parameters.AddWithValue("@mode", enabled ? "DirectorSnapshot" : "Disabled");
                    cmd.Parameters.AddWithValue("@success", success ? 1 : 0);
                    cmd.Parameters.AddWithValue("@extended", extendedSnapshot ? 1 : 0);
                    // Round-trip "O" format, which ShouldIncludeDetails parses back with
                    // RoundtripKind.
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                    cmd.Parameters.AddWithValue("@error", string.IsNullOrWhiteSpace(error) ? (object)DBNull.Value : error);
                    cmd.ExecuteNonQuery();
                    tx.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Expects a JSON body with an "error" field; an empty field, a null parse or a parse
        /// exception all return the fallback text.
        /// </summary>
        private string ServerMessage(string body, string fallback)
        {
            try { ErrorResponse e = _json.Deserialize<ErrorResponse>(body); return string.IsNullOrWhiteSpace(e == null ? null : e.error) ? fallback : e.error; }
            catch { return fallback; }
        }

        /// <summary>
        /// Null becomes empty; the result is upper-cased, keeps only letters and digits, and is
        /// capped at 64 characters.
        /// </summary>
        private static string NormalizeEnrollmentCode(string value)
        {
            return new string((value ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).Take(64).ToArray());
        }

        /// <summary>
        /// Trims first and substitutes the fallback when nothing remains; a 200-character name is
        /// cut to its first 160 characters, and the fallback is subject to the same cap.
        /// </summary>
        private static string SafeText(string value, int max, string fallback)
        {
            string v = (value ?? string.Empty).Trim();
            if (v.Length == 0) v = fallback;
            return v.Length > max ? v.Substring(0, max) : v;
        }

        /// <summary>
        /// Line breaks become spaces so each log entry and stored error stays on one line; the text
        /// is capped at 500 characters.
        /// </summary>
        private static string SafeError(string value)
        {
            string v = (value ?? "Невідома помилка").Replace("\r", " ").Replace("\n", " ").Trim();
            return v.Length > 500 ? v.Substring(0, 500) : v;
        }

        private static SyncRunResult NotPerformed(string message)
        {
            return new SyncRunResult { Performed = false, Pushed = 0, Pulled = 0, Message = message };
        }

        /// <summary>
        /// One line per entry in local time with the round-trip format; file errors are ignored so
        /// logging never interrupts a sync.
        /// </summary>
        private static void AppendLog(string kind, string message)
        {
            try { File.AppendAllText(AppPaths.NetworkSyncLogPath, DateTime.Now.ToString("O") + " [" + kind + "] " + message + Environment.NewLine, Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Lower-case property names match the JSON keys, because the serializer binds properties
        /// by name.
        /// </summary>
        private sealed class EnrollmentResponse { public string deviceToken { get; set; } }
        private sealed class ErrorResponse { public string error { get; set; } }
        private sealed class SnapshotAckResponse
        {
            public bool accepted { get; set; }
            public bool duplicate { get; set; }
            public string batchId { get; set; }
            public string businessDate { get; set; }
            public string payloadSha256 { get; set; }
            /// <summary>
            /// Not read from the server in practice, since SendSnapshotAsync always overwrites it
            /// with the policy verdict.
            /// </summary>
            public bool exactConfirmation { get; set; }
        }
    }
}
