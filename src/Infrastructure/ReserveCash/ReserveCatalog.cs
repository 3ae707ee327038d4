/*
 * Uploads a price catalog snapshot from the local goods database to a reserve cloud service and
 * schedules later attempts. The coordinator keeps one background loop per directory. Each pass of
 * that loop reads the settings, builds an agent, runs Cycle, then sleeps until the state's next
 * attempt time or until Start wakes it. Cycle holds an exclusive lock file, reads the state,
 * builds a snapshot from the source and compares it with the server manifest. It then either
 * confirms, resumes or publishes a revision. A pending file is written before each new publish and
 * removed only after the state file records the committed revision.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using Outpost.Reserve.V1;

namespace OutPOSt.Infrastructure.ReserveCash
{
    /// <summary>
    /// Progress record saved as catalog-state.json and checked by ReadState. Timestamps are kept as
    /// round-trip strings written by Stamp and read by Time; Hashes and Digest describe the last
    /// catalog the server confirmed.
    /// </summary>
    public sealed class ReserveCatalogState
    {
        public int Version { get; set; } = 1;
        public string Binding { get; set; }
        public long Revision { get; set; }
        public List<string> Hashes { get; set; } = new List<string>();
        public string Digest { get; set; }
        public int Products { get; set; }
        public int Failures { get; set; }
        public bool Blocked { get; set; }
        public bool ServicesPending { get; set; }
        public string Message { get; set; } = "Оновлення ще не виконувалося.";
        public string LastSuccessUtc { get; set; }
        public string NextAttemptUtc { get; set; }
        public string RetryNotBeforeUtc { get; set; }
    }

    // Зафіксований знімок каталогу до підтвердження сервером. Повторні спроби
    // передають той самий revision, тож втрата відповіді не створює другої версії.
    public sealed class ReserveCatalogPending
    {
        public string Binding { get; set; }
        public long Revision { get; set; }
        public string GeneratedAt { get; set; }
        public string Digest { get; set; }
        public ReserveCatalogSnapshot Snapshot { get; set; }
    }

    /// <summary>
    /// Outcome of one Cycle call. Busy means the lock file was held elsewhere, and State is then
    /// left null. Uploaded and Reused are copied from the transfer counts that Publish returns.
    /// </summary>
    public sealed class ReserveCatalogAttempt
    {
        public bool Busy { get; set; }
        public bool Changed { get; set; }
        public int Uploaded { get; set; }
        public int Reused { get; set; }
        public ReserveCatalogState State { get; set; }
    }

    // Фонове передавання каталогу цін на сервер. Порядок версій визначає
    // серверний revision, а не годинник ПК. Інший каталог або новіша версія
    // на сервері ніколи не вважаються успіхом.
    public sealed class ReserveCatalogAgent
    {
        /// <summary>
        /// The only origin that may receive the demo database, and an origin that a desktop
        /// database is never sent to; ReadSource enforces both rules.
        /// </summary>
        public const string StagingOrigin = "https://outpost-reserve-staging.example";
        private readonly string _directory;
        private readonly Func<ReserveCloudSettings, IReserveCatalogRemote> _factory;
        /// <summary>
        /// Supplies extra retry seconds. The default returns 0 to 5, and RetryDelay clamps any
        /// supplied value into that range anyway.
        /// </summary>
        private readonly Func<int> _jitter;

        public ReserveCatalogAgent(
            string directory,
            Func<ReserveCloudSettings, IReserveCatalogRemote> factory = null,
            Func<int> jitter = null)
        {
            _directory = Path.GetFullPath(directory);
            _factory = factory ?? (cloud => new ReserveCatalogClient(cloud));
            _jitter = jitter ?? (() => new Random(Guid.NewGuid().GetHashCode()).Next(0, 6));
        }

        public string StatePath { get { return Path.Combine(_directory, "catalog-state.json"); } }
        public string PendingPath { get { return Path.Combine(_directory, "catalog-pending.json"); } }

        public ReserveCatalogState ReadState()
        {
            // When Load returns null, a fresh default state with Revision 0 and no hashes is used.
            var state = CatalogDisk.Load<ReserveCatalogState>(StatePath, 1 << 16) ?? new ReserveCatalogState();
            // At most 250 hashes are accepted, each exactly 64 lowercase hex characters. Any
            // breach makes the state unusable rather than silently reset, because a reset would
            // lose the revision.
            if (state.Version != 1 || state.Revision < 0 || state.Revision > 9007199254740991L || state.Failures < 0 || state.Failures > 100
                || state.Hashes == null || state.Hashes.Count > 250 || state.Hashes.Any(x => x == null || !Regex.IsMatch(x, "^[a-f0-9]{64}$")))
                throw new InvalidDataException("Пошкоджений стан оновлення цін.");
            // Пошкоджений час має бути виявлений тут, а не тихо проігнорований.
            Time(state.NextAttemptUtc);
            Time(state.RetryNotBeforeUtc);
            Time(state.LastSuccessUtc);
            return state;
        }

        // Одна спроба під файловим блокуванням. Pending зберігається до
        // передавання, стан фіксується до видалення pending.
        public async Task<ReserveCatalogAttempt> Cycle(
            ReserveCloudSettings cloud, ReserveCatalogSettings config, DateTimeOffset now,
            bool force, CancellationToken cancellation)
        {
            cloud.Validate();
            config.Validate();
            Directory.CreateDirectory(_directory);
            FileStream handle;
            try
            {
                // FileShare.None makes the lock exclusive across processes. A concurrent Cycle
                // gets an IOException and returns Busy without reading or writing the state.
                handle = new FileStream(Path.Combine(_directory, "catalog-agent.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return new ReserveCatalogAttempt { Busy = true };
            }
            using (handle)
            {
                // ReadState runs outside the try below, so a corrupt state file throws out of
                // Cycle instead of being overwritten by the error handler.
                var state = ReadState();
                var result = new ReserveCatalogAttempt { State = state };
                // A disabled config returns the state unchanged. A Blocked state is retried only
                // when force is set.
                if (!config.Enabled || state.Blocked && !force) return result;
                // RetryNotBeforeUtc comes from a server-requested delay and holds even for forced
                // attempts, while force skips NextAttemptUtc. A null time compares as 0 and never
                // defers.
                if ((Time(state.RetryNotBeforeUtc)?.CompareTo(now) ?? 0) > 0) return result;
                if (!force && (Time(state.NextAttemptUtc)?.CompareTo(now) ?? 0) > 0) return result;

                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    var snapshot = ReadSource(cloud, config, cancellation);
                    // The binding ties the state to one origin, store and source database. For
                    // example, reusing the same state directory with another store id changes the
                    // hash, and the check below throws a non-retryable exception that blocks the
                    // state.
                    var binding = CatalogDisk.Sha(cloud.Origin + "\n" + cloud.StoreId + "\n" + snapshot.SourceId);
                    if (state.Binding != null && state.Binding != binding)
                        throw new ReserveCatalogException("Джерело товарів належить іншій базі. Потрібне окреме підключення.");
                    var pending = CatalogDisk.Load<ReserveCatalogPending>(PendingPath, 67108864);
                    if (pending != null)
                    {
                        // Незавершене передавання приймається лише для того самого
                        // джерела, з коректним номером версії та цілим знімком.
                        DateTimeOffset _;
                        if (pending.Binding != binding || pending.Revision < 1 || pending.Revision > 9007199254740991L ||
                            pending.Snapshot == null || pending.Snapshot.SourceId != snapshot.SourceId ||
                            !DateTimeOffset.TryParseExact(pending.GeneratedAt, "yyyy-MM-ddTHH:mm:ss.fffZ",
                                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
                            throw new InvalidDataException("Незавершене передавання належить іншому джерелу або пошкоджене.");
                        // The snapshot verifies itself and its digest must equal the one fixed
                        // when the pending file was written, so a truncated or edited pending is
                        // rejected.
                        pending.Snapshot.Verify();
                        if (pending.Digest != pending.Snapshot.Digest)
                            throw new InvalidDataException("Незавершений каталог пошкоджений.");
                    }
                    // The binding is recorded here even if the upload fails later, because the
                    // error handler also saves the state.
                    state.Binding = binding;
                    using (var remote = _factory(cloud))
                    {
                        var manifest = await remote.Manifest(cancellation).ConfigureAwait(false);
                        // When the source has services but the server cannot accept them, the
                        // fresh snapshot is cut down to goods only. The flag also appends a note
                        // to success messages.
                        state.ServicesPending = snapshot.HasServices && !manifest.SupportsServices;
                        if (state.ServicesPending) snapshot = snapshot.GoodsOnly(cancellation);
                        // A pending snapshot is never trimmed, because its revision and digest are
                        // already fixed. It waits for a server upgrade instead.
                        if (pending != null && pending.Snapshot.HasServices && !manifest.SupportsServices)
                            throw new ReserveCatalogException("Оновіть сервер для передавання послуг. Незавершений каталог збережено.");

                        if (pending != null)
                        {
                            // The server already holds exactly the pending revision and content.
                            // The earlier upload succeeded but its reply was lost, so only the
                            // local commit remains.
                            if (manifest.Revision == pending.Revision && manifest.Matches(pending.Snapshot))
                            {
                                Commit(state, pending, now, config.IntervalSeconds);
                                state.Message = "Завершення попередньої передачі підтверджено.";
                            }
                            else if (manifest.Revision < pending.Revision)
                            {
                                // The server is behind the pending revision, so the same pending
                                // snapshot is sent again with its original revision. A server at
                                // an equal revision with other content, or ahead of it, goes to
                                // manual reconciliation.
                                var sent = await remote.Publish(pending, manifest, cancellation).ConfigureAwait(false);
                                Commit(state, pending, now, config.IntervalSeconds);
                                result.Uploaded = sent.Uploaded; result.Reused = sent.Reused; result.Changed = true;
                            }
                            else
                                throw new ReserveCatalogException("Сервер має інші новіші ціни. Потрібна ручна звірка.");
                            // The freshly read source may differ from the pending snapshot. In
                            // that case the next attempt is moved to 15 seconds ahead, overriding
                            // the regular interval set by Commit, so the newer content follows
                            // soon.
                            if (snapshot.Digest != pending.Digest)
                                state.NextAttemptUtc = Stamp(now.AddSeconds(15));
                            // The state is saved before the pending file is deleted. A crash
                            // between the two leaves a pending that matches the server, and the
                            // next run confirms it.
                            CatalogDisk.Save(StatePath, state);
                            File.Delete(PendingPath);
                            return result;
                        }

                        // With no pending upload, the server already has this content at a
                        // revision not older than ours, so its revision is adopted without
                        // uploading. Revision 0 is excluded, so an empty server catalog is never
                        // taken as a match.
                        if (manifest.Revision >= state.Revision && manifest.Revision > 0 && manifest.Matches(snapshot))
                        {
                            state.Revision = manifest.Revision;
                            state.Digest = snapshot.Digest; state.Hashes = snapshot.Hashes; state.Products = snapshot.Products;
                            Success(state, now, config.IntervalSeconds, "Ціни актуальні: " + snapshot.Products + " товарів.");
                            CatalogDisk.Save(StatePath, state);
                            return result;
                        }
                        // Any server catalog this state did not produce is refused: revisions on
                        // the server while we have none, a server ahead of us, or the same
                        // revision with different hashes. For example, state 3 with manifest 3 and
                        // other hashes throws, while manifest 2 falls through.
                        if (state.Revision == 0 && manifest.Revision > 0 ||
                            manifest.Revision > state.Revision || state.Revision > 0 && manifest.Revision == state.Revision && !state.Hashes.SequenceEqual(manifest.Hashes))
                            throw new ReserveCatalogException("Сервер має невідомий каталог. Потрібна ручна звірка.");
                        // The new revision is one above the larger of the two. For example, state
                        // 3 and manifest 2 give 4.
                        var newRevision = Math.Max(state.Revision, manifest.Revision) + 1;
                        if (newRevision > 9007199254740991L) throw new ReserveCatalogException("Перевищено допустимий номер версії.");
                        pending = new ReserveCatalogPending
                        {
                            Binding = binding,
                            Revision = newRevision,
                            GeneratedAt = now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                            Digest = snapshot.Digest,
                            Snapshot = snapshot
                        };
                        // The pending is saved before Publish. A lost reply or a crash is then
                        // resumed by the pending branch with the same revision instead of creating
                        // another one.
                        CatalogDisk.Save(PendingPath, pending);
                        var changed = await remote.Publish(pending, manifest, cancellation).ConfigureAwait(false);
                        Commit(state, pending, now, config.IntervalSeconds);
                        CatalogDisk.Save(StatePath, state);
                        File.Delete(PendingPath);
                        result.Changed = true; result.Uploaded = changed.Uploaded; result.Reused = changed.Reused;
                        return result;
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch (Exception e)
                {
                    // SQLite error codes 5 and 6 from reading the source are treated as a busy
                    // database and retried.
                    var busy = e is SqliteException s && (s.SqliteErrorCode == 5 || s.SqliteErrorCode == 6);
                    // Only a ReserveCatalogException marked Retryable, or a busy database,
                    // schedules a retry. Every other error blocks the state until a forced
                    // attempt.
                    var retryable = e is ReserveCatalogException r && r.Retryable || busy;
                    // The failure count is capped at 100, the same limit ReadState accepts.
                    state.Failures = Math.Min(100, state.Failures + 1);
                    state.Blocked = !retryable;
                    state.Message = (e as ReserveCatalogException)?.Message ??
                        (busy ? "База зайнята. Спробу буде повторено." : e is InvalidDataException ? e.Message : "Перевірте базу товарів та локальний стан оновлення цін.");
                    // For example, a third failure with no server delay and jitter 2 waits 15 * 4
                    // + 2 = 62 seconds.
                    state.NextAttemptUtc = retryable ? Stamp(now.AddSeconds(RetryDelay(
                        state.Failures, (e as ReserveCatalogException)?.RetryAfterSeconds ?? 0, _jitter()))) : null;
                    // A server-requested delay also sets a floor that even forced attempts
                    // respect.
                    state.RetryNotBeforeUtc = ((e as ReserveCatalogException)?.RetryAfterSeconds ?? 0) > 0
                        ? Stamp(now.AddSeconds(((ReserveCatalogException)e).RetryAfterSeconds)) : null;
                    CatalogDisk.Save(StatePath, state);
                    return result;
                }
            }
        }

        /// <summary>
        /// Chooses and checks the snapshot source. The demo database is allowed only for the
        /// staging origin with store test-shop. Otherwise the source must be the current desktop
        /// database, and its source id must carry the same GUID as the store.
        /// </summary>
        public static ReserveCatalogSnapshot ReadSource(
            ReserveCloudSettings cloud, ReserveCatalogSettings config, CancellationToken cancellation)
        {
            cloud.Validate(); config.Validate();
            if (!config.UseDesktopDatabase)
            {
                // Демобаза дозволена лише для тестового сервісу й тестового магазину.
                if (cloud.Origin != StagingOrigin || cloud.StoreId != "test-shop")
                    throw new InvalidDataException("Демобаза дозволена лише для окремого тестового магазину.");
                return ReserveCatalogSource.Read(config.SourcePath, true, cancellation);
            }
            if (cloud.Origin == StagingOrigin || cloud.StoreId == "test-shop")
                throw new InvalidDataException("Товари робочого магазину не можна передавати до тестового сервісу.");
            // Paths are compared after full-path resolution and without regard to case.
            if (!string.Equals(Path.GetFullPath(config.SourcePath), Path.GetFullPath(AppPaths.DatabasePath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Джерелом має бути поточна база OutPOSt.");
            var snapshot = ReserveCatalogSource.Read(config.SourcePath, false, cancellation);
            // The source id must have exactly two colon-separated parts with a GUID second, and
            // that GUID must equal cloud.StoreId parsed as a GUID.
            var parts = snapshot.SourceId.Split(':'); Guid id, store;
            if (parts.Length != 2 || !Guid.TryParse(parts[1], out id) || !Guid.TryParse(cloud.StoreId, out store) || id != store)
                throw new InvalidDataException("Ключ сервісу має належати магазину поточної бази OutPOSt.");
            return snapshot;
        }

        /// <summary>
        /// Parses round-trip text as written by Stamp. Null means unset; any unparsable text throws
        /// so that a corrupt state is noticed.
        /// </summary>
        public static DateTimeOffset? Time(string text)
        {
            if (text == null) return null;
            DateTimeOffset value;
            if (!DateTimeOffset.TryParseExact(text, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                throw new InvalidDataException("Пошкоджений час повторної спроби.");
            return value;
        }

        /// <summary>
        /// Backoff starts at 15 seconds and doubles per failure up to 15 * 64 = 960, capped at 900
        /// including 0 to 5 seconds of jitter. The server's requested delay, capped at 3600, wins
        /// when larger. For example, failures 1 with jitter 3 gives 18, failures 8 gives 900, and
        /// requested 1200 gives 1200.
        /// </summary>
        public static int RetryDelay(int failures, int requested, int jitter)
        {
            return Math.Max(Math.Min(900, 15 * (1 << Math.Min(6, Math.Max(0, failures - 1))) + Math.Max(0, Math.Min(5, jitter))), Math.Min(3600, Math.Max(0, requested)));
        }

        /// <summary>
        /// Clears the failure count and block flag, drops any server floor and schedules the next
        /// regular attempt interval seconds ahead.
        /// </summary>
        private static void Success(ReserveCatalogState state, DateTimeOffset now, int interval, string message)
        {
            state.Failures = 0; state.Blocked = false; state.LastSuccessUtc = Stamp(now);
            state.NextAttemptUtc = Stamp(now.AddSeconds(interval)); state.RetryNotBeforeUtc = null;
            state.Message = message + (state.ServicesPending ? " Послуги очікують оновлення сервера; ціни товарів оновлюються." : string.Empty);
        }

        /// <summary>
        /// Records the pending revision, digest, hashes and product count as the server-confirmed
        /// state.
        /// </summary>
        private static void Commit(
            ReserveCatalogState state, ReserveCatalogPending pending, DateTimeOffset now, int interval)
        {
            state.Revision = pending.Revision; state.Digest = pending.Digest;
            state.Hashes = pending.Snapshot.Hashes; state.Products = pending.Snapshot.Products;
            Success(state, now, interval, "Ціни оновлено: " + state.Products + " товарів.");
        }

        /// <summary>
        /// Writes UTC round-trip text, which Time parses back without loss.
        /// </summary>
        private static string Stamp(DateTimeOffset when)
        {
            return when.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }
    }

    // Один координатор на каталог у межах процесу; фоновий цикл оновлення
    // працює лише в цьому процесі.
    public sealed class ReserveCatalogCoordinator
    {
        /// <summary>
        /// Keyed by full directory path, ignoring case, so each directory gets one coordinator per
        /// process.
        /// </summary>
        private static readonly Dictionary<string, ReserveCatalogCoordinator> Instances = new Dictionary<string, ReserveCatalogCoordinator>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();
        /// <summary>
        /// Capacity 1 means repeated Start calls while the loop is waiting collapse into a single
        /// early wake-up.
        /// </summary>
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0, 1);
        private readonly string _directory;
        private CancellationTokenSource _cancel;
        private Task _task;
        /// <summary>
        /// Set to 1 by a manual Start and reset by the next loop pass, which passes it to Cycle as
        /// the force flag.
        /// </summary>
        private int _manual;

        public static ReserveCatalogCoordinator ForDirectory(string directory)
        {
            directory = Path.GetFullPath(directory);
            lock (Instances)
            {
                ReserveCatalogCoordinator result;
                if (!Instances.TryGetValue(directory, out result))
                {
                    result = new ReserveCatalogCoordinator(directory);
                    Instances.Add(directory, result);
                }
                return result;
            }
        }

        public string Fault { get; private set; }
        public string ConfigPath { get { return Path.Combine(_directory, "catalog-agent.json"); } }

        private ReserveCatalogCoordinator(string directory) { _directory = directory; }

        /// <summary>
        /// Does nothing while online services are disallowed. A new loop starts when none exists,
        /// the last one finished, or it was stopped. The release then cuts short any current wait.
        /// </summary>
        public void Start(bool manual = false)
        {
            if (!DesktopAccountStore.OnlineServicesAllowed) return;
            if (manual) Interlocked.Exchange(ref _manual, 1);
            CancellationToken token;
            lock (_gate)
            {
                if (_task == null || _task.IsCompleted || _cancel.IsCancellationRequested)
                {
                    _cancel = new CancellationTokenSource();
                    token = _cancel.Token;
                    _task = Task.Run(() => Loop(token));
                }
            }
            // A full semaphore already has a wake-up queued, so the exception is ignored.
            try { _wake.Release(); } catch (SemaphoreFullException) { }
        }

        /// <summary>
        /// Only cancels the token. The loop stops at its next check or during its wait, and a later
        /// Start replaces it.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                var source = _cancel;
                if (source == null) return;
                source.Cancel();
            }
        }

        /// <summary>
        /// Each pass rereads the configuration and connection files, so setting changes take effect
        /// on the next pass. The loop ends when updates are disabled, unconfigured, offline or
        /// cancelled, and Start must then be called again.
        /// </summary>
        private async Task Loop(CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                var delay = TimeSpan.FromSeconds(60);
                try
                {
                    if (!DesktopAccountStore.OnlineServicesAllowed) break;
                    var config = CatalogDisk.Load<ReserveCatalogSettings>(ConfigPath, 1 << 13);
                    if (config == null || !config.Enabled) break;
                    var cloud = ReserveSettingsStore.Load(Path.Combine(_directory, "connection.json"));
                    if (cloud == null) { Fault = "Спершу налаштуйте підключення."; break; }
                    var agent = new ReserveCatalogAgent(_directory);
                    var attempt = await agent.Cycle(cloud, config, DateTimeOffset.UtcNow,
                        Interlocked.Exchange(ref _manual, 0) != 0, cancellation).ConfigureAwait(false);
                    Fault = null;
                    // A held lock retries in 2 seconds and a blocked state waits 5 minutes.
                    // Otherwise the loop waits until NextAttemptUtc; a null time keeps the
                    // 60-second default.
                    if (attempt.Busy) delay = TimeSpan.FromSeconds(2);
                    else if (attempt.State.Blocked) delay = TimeSpan.FromMinutes(5);
                    else { var next = ReserveCatalogAgent.Time(attempt.State.NextAttemptUtc); if (next != null) delay = next.Value - DateTimeOffset.UtcNow; }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
                catch { Fault = "Не вдалося прочитати налаштування або зберегти стан. Перевірте підключення та повторіть."; }
                // The wait is clamped to between 1 second and 1 hour. A NextAttemptUtc already in
                // the past gives a negative span and therefore a 1-second wait.
                var milliseconds = (int)Math.Max(1000, Math.Min(3600000, delay.TotalMilliseconds));
                // Start's release ends this wait early, and cancellation ends the loop.
                try { await _wake.WaitAsync(milliseconds, cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
