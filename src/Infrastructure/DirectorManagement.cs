/*
 * Stores the director-management setup (enabled flag, store binding, epoch GUIDs and a queue of
 * configuration transitions) as JSON under the data directory, and runs a timed exchange with the
 * remote cabinet. Save checks the acting user, the module and the store binding, then appends a
 * transition inside a process lock and an exclusive lock file. The shared coordinator's timer
 * calls Tick. Tick first sends the queued transitions in order, then polls for jobs, executes or
 * replays each one and reports the results. Transient network failures set a backoff through _next
 * and _failures, and each outcome message is written to a separate status file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Data;
using OutPOSt.Infrastructure.ReserveCash;
using OutPOSt.Infrastructure.RemotePurchases;
using OutPOSt.Models;
namespace OutPOSt.Infrastructure
{
    public static class DirectorManagementSettings
    {
        /// <summary>
        /// Serializes Update within this process. The settings.lock file, opened with
        /// FileShare.None, also excludes other processes: a second opener gets an IOException
        /// instead of waiting.
        /// </summary>
        private static readonly object Gate = new object();
        public static string Folder { get { return Path.Combine(AppPaths.DataDirectory, "DirectorManagement"); } }
        public static string PathForSettings { get { return Path.Combine(Folder, "settings.json"); } }
        public static string StatusPath { get { return Path.Combine(Folder, "status.json"); } }
        public static RemotePurchaseSettings Load()
        {
            // A missing or empty file falls back to a fresh settings object, which then goes
            // through the same validation.
            RemotePurchaseSettings s = RemotePurchaseFiles.Read<RemotePurchaseSettings>(PathForSettings, 65536) ?? new RemotePurchaseSettings();
            Guid ignored;
            // Requires version 1 and a non-null queue of at most 100 entries. When enabled, it
            // also requires a store id, a GUID source id and epoch, and an owner id of at least 1.
            // Each queued transition needs a GUID epoch, a null or GUID previous epoch and a
            // positive owner. Any violation throws, so callers never see partially valid settings.
            if (s.Version != 1 || s.Configurations == null || s.Configurations.Count > 100 || (s.Enabled && (string.IsNullOrEmpty(s.StoreId) || !Guid.TryParse(s.SourceId, out ignored) || !Guid.TryParse(s.Epoch, out ignored) || s.OwnerUserId < 1)) || s.Configurations.Any(delegate(RemotePurchaseTransition x) { return x == null || !Guid.TryParse(x.Epoch, out ignored) || (x.PreviousEpoch != null && !Guid.TryParse(x.PreviousEpoch, out ignored)) || x.OwnerUserId < 1; })) throw new InvalidDataException("Некоректні налаштування керування через кабінет.");
            return s;
        }
        /// <summary>
        /// Read-modify-write under both locks. If the action throws, Write is skipped and the file
        /// stays unchanged.
        /// </summary>
        internal static RemotePurchaseSettings Update(Action<RemotePurchaseSettings> action)
        {
            lock (Gate)
            {
                // The folder must exist before the lock file can be opened in it.
                Directory.CreateDirectory(Folder);
                using (FileStream guard = new FileStream(Path.Combine(Folder, "settings.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    RemotePurchaseSettings s = Load();
                    action(s);
                    RemotePurchaseFiles.Write(PathForSettings, s);
                    return s;
                }
            }
        }

        public static void Save(User actor, bool enabled)
        {
            // Reads the user again by id, so the check uses the stored active and super-admin
            // flags rather than the passed object. A null actor looks up id 0.
            User live = new UserRepository().GetById(actor == null ? 0 : actor.Id);
            if (live == null || !live.IsActive || !live.IsSuperAdmin) throw new UnauthorizedAccessException("Керування налаштовує головний адміністратор.");
            // Only enabling needs the module and a matching connection; disabling is always
            // recorded.
            if (enabled && !ModuleRuntime.IsEnabled("director-network")) throw new InvalidOperationException("Увімкніть наявний модуль директора.");
            string store = ReserveCatalogSource.StoreId(AppPaths.DatabasePath);
            if (enabled && (ReserveSettingsStore.Load(RemotePurchaseConfiguration.ConnectionPath) ?? throw new InvalidOperationException("Увійдіть в акаунт у «Налаштування → Ліцензія».")).StoreId != store) throw new InvalidOperationException("Підключення належить іншому магазину.");
            Update(delegate(RemotePurchaseSettings s) { Transition(s, store, live.Id, enabled); });
            // Start creates the timer only when the settings are enabled or still have pending
            // transitions.
            DirectorManagementCoordinator.Shared.Start();
        }
        /// <summary>
        /// Each call rotates the epoch and queues a transition record. For example, with Epoch A,
        /// Save leaves Epoch B and PreviousEpoch A, and appends (B, A, enabled, user). SourceId is
        /// generated once and then kept.
        /// </summary>
        private static void Transition(RemotePurchaseSettings s, string store, long user, bool enabled)
        {
            // The store binding can never move to another database.
            if (s.StoreId != null && s.StoreId != store) throw new InvalidDataException("Підключення належить іншій базі.");
            // Refusing at 100 caps the queue at 100 after the add, which is exactly the limit Load
            // accepts.
            if (s.Configurations.Count >= 100) throw new InvalidOperationException("Спочатку передайте попередні зміни підключення.");
            s.PreviousEpoch = s.Epoch;
            s.Epoch = Guid.NewGuid().ToString();
            s.SourceId = s.SourceId ?? Guid.NewGuid().ToString();
            s.StoreId = store;
            s.OwnerUserId = user;
            s.Enabled = enabled;
            s.PendingConfiguration = true;
            s.Configurations.Add(new RemotePurchaseTransition { Epoch = s.Epoch, PreviousEpoch = s.PreviousEpoch, Enabled = enabled, OwnerUserId = user });
        }
        /// <summary>
        /// Keeps the current store and owner and queues a disable transition, only if currently
        /// enabled.
        /// </summary>
        internal static void ModuleDisabled()
        {
            Update(delegate(RemotePurchaseSettings s) { if (s.Enabled) Transition(s, s.StoreId, s.OwnerUserId, false); });
        }
    }
    /// <summary>
    /// Lower-case property names match the JSON fields of the poll response; Tick validates ok,
    /// storeId, epoch and jobs.
    /// </summary>
    public sealed class DirectorJobPoll
    {
        public bool ok { get; set; }
        public string storeId { get; set; }
        public string epoch { get; set; }
        public List<RemotePurchaseCommand> jobs { get; set; }
        public List<NetworkTransferRemoteReceipt> networkStates { get; set; }
    }
    public sealed class DirectorManagementCoordinator : IDisposable
    {
        public static readonly DirectorManagementCoordinator Shared = new DirectorManagementCoordinator();
        /// <summary>
        /// WaitAsync(0) makes overlapping timer ticks return at once instead of queueing behind a
        /// running exchange.
        /// </summary>
        private readonly SemaphoreSlim _single = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by Dispose; it is linked into each exchange's deadline token.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Random _random = new Random();
        private Timer _timer;
        /// <summary>
        /// Earliest UTC time for the next attempt; MinValue means no wait.
        /// </summary>
        private DateTime _next;
        /// <summary>
        /// Count of consecutive transient failures, fed to the retry delay.
        /// </summary>
        private int _failures;
        private bool _disposed;
        /// <summary>
        /// Settings that fail to load are silently ignored. The timer is created once, first fires
        /// after 4 seconds and then every 15 seconds.
        /// </summary>
        public void Start()
        {
            if (_disposed) return;
            RemotePurchaseSettings s;
            try
            {
                s = DirectorManagementSettings.Load();
            }
            catch
            {
                return;
            }
            if (!s.Enabled && !s.PendingConfiguration) return;
            if (_timer == null) _timer = new Timer(async delegate(object _) { await Tick().ConfigureAwait(false); }, null, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(15));
        }
        public async Task Tick()
        {
            if (_disposed || !DesktopAccountStore.OnlineServicesAllowed || DateTime.UtcNow < _next || !await _single.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                RemotePurchaseSettings s = DirectorManagementSettings.Load();
                // If the module was switched off while enabled, a disable transition is queued and
                // reloaded, so this same tick sends it.
                if (s.Enabled && !ModuleRuntime.IsEnabled("director-network"))
                {
                    DirectorManagementSettings.ModuleDisabled();
                    s = DirectorManagementSettings.Load();
                }
                if (!s.Enabled && !s.PendingConfiguration)
                {
                    // With nothing left to do the timer stops; a later Start recreates it.
                    if (_timer != null) _timer.Dispose();
                    _timer = null;
                    return;
                }
                ReserveCloudSettings profile = ReserveSettingsStore.Load(RemotePurchaseConfiguration.ConnectionPath) ?? throw new InvalidOperationException("Підключіть магазин до кабінету.");
                // Both the saved connection profile and the open database must match the bound
                // store.
                if (profile.StoreId != s.StoreId || ReserveCatalogSource.StoreId(AppPaths.DatabasePath) != s.StoreId) throw new InvalidDataException("Поточна база не відповідає підключенню директора.");
                Directory.CreateDirectory(DirectorManagementSettings.Folder);
                // exchange.lock is held for the whole exchange, so two processes cannot run one at
                // the same time.
                using (FileStream guard = new FileStream(Path.Combine(DirectorManagementSettings.Folder, "exchange.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                using (RemotePurchaseClient client = new RemotePurchaseClient(profile, null, "director"))
                {
                    // Caps the whole exchange at two minutes, on top of cancellation by Dispose.
                    deadline.CancelAfter(TimeSpan.FromMinutes(2));
                    CancellationToken ct = deadline.Token;
                    // Each transition is removed from the head only after the server accepts it. A
                    // failure midway leaves the rest for the next tick, and a sent but unremoved
                    // entry is sent again. If the head no longer matches, the exchange aborts.
                    foreach (RemotePurchaseTransition change in s.Configurations.ToList())
                    {
                        await client.Send<Dictionary<string, object>>("configure", new { sourceId = s.SourceId, epoch = change.Epoch, previousEpoch = change.PreviousEpoch, enabled = change.Enabled, ownerUserId = change.OwnerUserId.ToString(CultureInfo.InvariantCulture) }, ct).ConfigureAwait(false);
                        DirectorManagementSettings.Update(delegate(RemotePurchaseSettings current)
                        {
                            if (current.Configurations.Count == 0 || current.Configurations[0].Epoch != change.Epoch) throw new InvalidDataException("Черга підключення змінилася.");
                            current.Configurations.RemoveAt(0);
                            current.PendingConfiguration = current.Configurations.Count > 0;
                        });
                    }
                    s = DirectorManagementSettings.Load();
                    // Polling happens only when enabled and the configuration queue is fully
                    // drained.
                    if (!s.Enabled || s.PendingConfiguration) return;
                    DirectorJobPoll poll = await client.Send<DirectorJobPoll>("poll", new { sourceId = s.SourceId, epoch = s.Epoch, capabilities = DirectorManagementRepository.Capabilities() }, ct).ConfigureAwait(false);
                    // The poll must echo this store and epoch and carry at most 5 jobs.
                    if (!poll.ok || poll.storeId != s.StoreId || poll.epoch != s.Epoch || poll.jobs == null || poll.jobs.Count > 5) throw new InvalidDataException("Некоректна черга директора.");
                    foreach (RemotePurchaseCommand job in poll.jobs)
                    {
                        DirectorSavedResult saved = DirectorManagementRepository.Existing(job, s.StoreId);
                        string status = "completed";
                        object result;
                        // A job that already has a saved result is answered from that record
                        // without running it again, so a re-delivered job gets the same reply.
                        if (saved != null) { status = saved.Status; result = RemotePurchaseFiles.Json().DeserializeObject(saved.Json); }
                        else
                        {
                            // If online services were turned off mid-loop, the tick stops before
                            // executing anything further.
                            if (!DesktopAccountStore.OnlineServicesAllowed) return;
                            try
                            {
                                // The server confirms the job id and payload hash before the local
                                // execution.
                                await client.Send<Dictionary<string, object>>("authorize", new { sourceId = s.SourceId, epoch = s.Epoch, id = job.id, hash = job.payloadHash }, ct).ConfigureAwait(false);
                                result = DirectorManagementRepository.Execute(job, s);
                            }
                            catch (Exception error) when (error is InvalidOperationException || error is InvalidDataException || error is UnauthorizedAccessException)
                            {
                                DirectorSavedResult existing = DirectorManagementRepository.Existing(job, s.StoreId);
                                if (existing != null) { status = existing.Status; result = RemotePurchaseFiles.Json().DeserializeObject(existing.Json); }
                                else { status = "rejected"; result = new { error = error.Message }; DirectorManagementRepository.RecordRejection(job, s.StoreId, result); }
                            }
                        }
                        // Reports under the job's own epoch, not the current settings epoch.
                        await client.Send<Dictionary<string, object>>("result", new { sourceId = s.SourceId, epoch = job.epoch, operationId = job.id, hash = job.payloadHash, status = status, result = result }, ct).ConfigureAwait(false);
                    }
                    await DirectorPriceRroRepository.SendPending(client, s, ct).ConfigureAwait(false);
                    await NetworkTransferRepository.SendPending(client, s, ct).ConfigureAwait(false);
                    await NetworkTransferRepository.ApplyRemoteReceipts(client, s, poll.networkStates, ct).ConfigureAwait(false);
                    // Backoff resets only after the whole exchange, including the pending sends
                    // and receipts, succeeds.
                    _failures = 0; _next = DateTime.MinValue;
                    Status("Підключено. Запити кабінету перевірено.", true);
                }
            }
            catch (RemoteTransientException transient) { Retry(transient.RetryAfter); }
            catch (HttpRequestException) { Retry(null); }
            catch (OperationCanceledException) { if (!_disposed) Retry(null); }
            catch (IOException) { Status("Обмін тимчасово недоступний. Повторимо автоматично.", false); }
            catch (Exception error) { Status(error is InvalidOperationException || error is UnauthorizedAccessException ? error.Message : "Не вдалося виконати запит кабінету.", false); }
            finally { _single.Release(); }
        }
        /// <summary>
        /// Increments the failure count and asks the retry policy for a delay from that count, a
        /// random fraction and any server-supplied wait.
        /// </summary>
        private void Retry(TimeSpan? wait) { _next = DateTime.UtcNow + RemoteRetryPolicy.Delay(++_failures, _random.NextDouble(), wait); Status("Зв’язок недоступний. Наступна спроба о " + _next.ToLocalTime().ToString("HH:mm:ss") + ".", false); }
        /// <summary>
        /// Best-effort: every error while writing the status is swallowed. A failure message keeps
        /// the previous LastSuccessUtc.
        /// </summary>
        private void Status(string text, bool success)
        {
            try
            {
                RemotePurchaseStatus current = RemotePurchaseFiles.Read<RemotePurchaseStatus>(DirectorManagementSettings.StatusPath, 65536) ?? new RemotePurchaseStatus();
                current.Message = text;
                if (success) current.LastSuccessUtc = DateTime.UtcNow.ToString("o");
                RemotePurchaseFiles.Write(DirectorManagementSettings.StatusPath, current);
            }
            catch
            {
            }
        }
        /// <summary>
        /// _disposed is set before cancelling, so the resulting OperationCanceledException is not
        /// turned into a retry.
        /// </summary>
        public void Dispose() { _disposed = true; _stop.Cancel(); if (_timer != null) _timer.Dispose(); }
    }
}
