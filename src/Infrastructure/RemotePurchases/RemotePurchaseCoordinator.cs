/*
 * Background agent that keeps a store's purchase directories and remote purchase command queue in
 * step with a cloud service. Start arms a timer that calls Tick; a one-slot semaphore and an
 * exclusive agent.lock file keep ticks from overlapping. Each tick first sends queued
 * configuration transitions, then republishes the directory when it changed or is stale, polls for
 * commands, executes or replays each one and reports it, and finally sends pending receipts.
 * Transient failures feed the _failures and _nextAttemptUtc backoff through Retry and
 * RemoteRetryPolicy. Status writes every outcome to the status file, and CatalogChanged bumps a
 * generation counter that Tick compares with the last published one.
 */
namespace OutPOSt.Infrastructure.RemotePurchases;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Data;
using OutPOSt.Infrastructure.ReserveCash;
public sealed class RemotePurchaseCoordinator : IDisposable
{
    public static readonly RemotePurchaseCoordinator Shared = new();
    /// <summary>
    /// One slot, taken with WaitAsync(0), so a tick that overlaps a running one returns at once
    /// instead of queueing behind it.
    /// </summary>
    readonly SemaphoreSlim _single = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into each tick's two-minute deadline, so requests that are
    /// in flight stop when the agent is disposed.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// _publishedGeneration starts at -1 while _directoryGeneration starts at 0, and _lastDirectory
    /// starts at MinValue, so the first successful tick always publishes the directory.
    /// </summary>
    Timer? _timer; DateTime _lastDirectory = DateTime.MinValue; int _publishedGeneration = -1, _directoryGeneration, _failures;
    DateTime _nextAttemptUtc; readonly Random _random = new(); bool _disposed;
    /// <summary>
    /// Only bumps the counter. The next tick sees it through Volatile.Read and republishes.
    /// </summary>
    public void CatalogChanged() => Interlocked.Increment(ref _directoryGeneration);
    public void Start()
    {
        if (_disposed) return;
        // No timer is created when the settings cannot be read, or when the feature is disabled
        // and no configuration transition is pending.
        try { var configured = RemotePurchaseFiles.Settings(); if (!RemotePurchaseFiles.Enabled(configured) && !configured.PendingConfiguration) return; } catch { return; }
        // First run after 3 seconds, then every 15. Timer runs use force = false, so the directory
        // is republished only when it changed or is older than two minutes.
        if (_timer == null) _timer = new Timer(async _ => await Tick(false).ConfigureAwait(false), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(15));
    }
    public async Task Tick(bool force)
    {
        // Force does not bypass the backoff window. The semaphore is taken here, before the try,
        // so the finally below releases only a slot that was actually acquired.
        if (_disposed || !DesktopAccountStore.OnlineServicesAllowed || DateTime.UtcNow < _nextAttemptUtc || !await _single.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            var settings = RemotePurchaseFiles.Settings();
            // Settings are re-read after ModuleDisabled so the rest of the tick works on the state
            // that call left behind.
            if (settings.Enabled && !new ModuleSettingsService().Load().PurchaseOrders) { RemotePurchaseConfiguration.ModuleDisabled(); settings = RemotePurchaseFiles.Settings(); }
            // Stopping the timer ends the periodic ticks; only a later Start creates a new one.
            if (!RemotePurchaseFiles.Enabled(settings) && !settings.PendingConfiguration) { _timer?.Dispose(); _timer = null; return; }
            var cloud = ReserveSettingsStore.Load(RemotePurchaseConfiguration.ConnectionPath) ?? throw new InvalidOperationException("Підключіть магазин до кабінету.");
            // Both the cloud connection and the local database must name the store in the
            // settings. A mismatch ends in the InvalidDataException catch, which writes a status
            // message without backoff.
            if (cloud.StoreId != settings.StoreId || ReserveCatalogSource.StoreId(AppPaths.DatabasePath) != settings.StoreId) throw new InvalidDataException("Поточна база не відповідає підключенню закупівель.");
            Directory.CreateDirectory(RemotePurchaseFiles.DirectoryPath);
            // FileShare.None makes a second holder of agent.lock fail with IOException, which is
            // reported as an exchange already running, with no backoff.
            using (new FileStream(Path.Combine(RemotePurchaseFiles.DirectoryPath, "agent.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            using (var client = new RemotePurchaseClient(cloud, null, "purchases"))
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token)) { deadline.CancelAfter(TimeSpan.FromMinutes(2)); var ct = deadline.Token;
                if (settings.PendingConfiguration)
                {
                    // The queue is copied and sent in order. After each server acknowledgement the
                    // head is removed only if its epoch still matches; if another writer changed
                    // the queue, this throws and the tick stops.
                    foreach (var transition in settings.Configurations.ToList())
                    {
                        await client.Send<Dictionary<string, object?>>("configure", new { sourceId = settings.SourceId, epoch = transition.Epoch, previousEpoch = transition.PreviousEpoch, enabled = transition.Enabled, ownerUserId = transition.OwnerUserId.ToString(CultureInfo.InvariantCulture) }, ct).ConfigureAwait(false);
                        RemotePurchaseFiles.UpdateSettings(current => { if (current.Configurations.Count == 0 || current.Configurations[0].Epoch != transition.Epoch) throw new InvalidDataException("Черга налаштувань змінилася. Оновіть підключення."); current.Configurations.RemoveAt(0); current.PendingConfiguration = current.Configurations.Count > 0; });
                    }
                    // Transitions added during the loop keep PendingConfiguration set, so the tick
                    // ends and leaves them to the next one. Otherwise _lastDirectory is reset to
                    // force a fresh directory publish.
                    settings = RemotePurchaseFiles.Settings(); if (settings.PendingConfiguration) return; _lastDirectory = DateTime.MinValue;
                }
                if (!RemotePurchaseFiles.Enabled(settings)) { Status("Віддалені закупівлі вимкнено."); _timer?.Dispose(); _timer = null; return; }
                var generation = Volatile.Read(ref _directoryGeneration);
                // The generation is captured before the snapshot is taken. A catalog change made
                // while publishing leaves _directoryGeneration ahead, which triggers another
                // publish on a later tick.
                if (force || generation != _publishedGeneration || DateTime.UtcNow - _lastDirectory > TimeSpan.FromMinutes(2))
                {
                    // Both markers are updated only after PublishDirectory returns, so a failed
                    // publish is retried on the next tick.
                    var snapshot = RemotePurchaseDirectory.Snapshot(settings); await PublishDirectory(client, settings, snapshot, ct).ConfigureAwait(false); _lastDirectory = DateTime.UtcNow; _publishedGeneration = generation;
                }
                var poll = await client.Send<RemotePurchasePoll>("poll", new { sourceId = settings.SourceId, epoch = settings.Epoch }, ct).ConfigureAwait(false);
                // A reply that is not ok, belongs to another store or epoch, has no command list
                // or has more than ten commands fails the whole tick.
                if (!poll.ok || poll.storeId != settings.StoreId || poll.epoch != settings.Epoch || poll.commands == null || poll.commands.Count > 10) throw new InvalidDataException("Некоректна черга віддалених закупівель.");
                foreach (var command in poll.commands)
                {
                    ct.ThrowIfCancellationRequested(); RemotePurchaseResult? result = null; var status = "completed";
                    try
                    {
                        // A command already executed locally yields its stored result, so a
                        // redelivered command is reported again rather than executed twice.
                        result = RemotePurchaseRepository.FindResult(command, settings.StoreId);
                        if (result == null)
                        {
                            // If the feature was disabled mid-loop, the tick returns without
                            // reporting this or later commands and without sending receipts.
                            if (!RemotePurchaseFiles.Enabled(RemotePurchaseFiles.Settings())) return;
                            await client.Send<Dictionary<string, object?>>("authorize", new { sourceId = settings.SourceId, epoch = settings.Epoch, id = command.id, payloadHash = command.payloadHash }, ct).ConfigureAwait(false);
                            // postPurchase is authorized with the server but never executed here.
                            // The throw leads to a needsReview result unless FindResult finds a
                            // stored outcome.
                            if (command.kind == "postPurchase") throw new UnauthorizedAccessException("Сесію має прийняти продавець на ПК магазину.");
                            // Any kind other than preparePurchase is handled as a supplier
                            // command. Resetting _lastDirectory forces a republish, because local
                            // directory data may have changed.
                            result = command.kind == "preparePurchase" ? new PurchaseRepository().PrepareRemoteSession(command, settings) : RemotePurchaseRepository.Supplier(command, settings);
                            _lastDirectory = DateTime.MinValue;
                        }
                    }
                    catch (RemotePurchaseConflictException ex) { status = "needsReview"; result = new RemotePurchaseResult { message = ex.Message, existingSessionId = ex.ExistingSessionId }; }
                    catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or UnauthorizedAccessException) { try { result = RemotePurchaseRepository.FindResult(command, settings.StoreId); } catch (RemotePurchaseConflictException ex2) { result = new RemotePurchaseResult { message = ex2.Message, existingSessionId = ex2.ExistingSessionId }; status = "needsReview"; } if (result == null) { status = "needsReview"; result = new RemotePurchaseResult { message = ex.Message }; } }
                    // Conflicts are reported as needsReview with the existing session id. The
                    // three listed exception types trigger a second FindResult, so a command that
                    // did commit stays "completed". Any other exception aborts the tick. The
                    // result carries command.epoch, not the settings epoch.
                    await client.Send<Dictionary<string, object?>>("result", new { sourceId = settings.SourceId, epoch = command.epoch, id = command.id, payloadHash = command.payloadHash, status, result }, ct).ConfigureAwait(false);
                }
                // Receipts are sent only after every polled command has been reported.
                await RemoteReceiptRepository.SendPending(client, settings, ct).ConfigureAwait(false);
                _failures = 0; _nextAttemptUtc = DateTime.MinValue; Status("Підключено. Довідники й черга закупівель синхронізовані.", true);
            }
        }
        catch (OperationCanceledException) { if (!_disposed) Retry(null); }
        catch (RemoteTransientException ex) { Retry(ex.RetryAfter); }
        catch (HttpRequestException) { Retry(null); }
        catch (IOException) { Status("Обмін уже виконується або файл підключення недоступний. Повторимо пізніше."); }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or UnauthorizedAccessException) { Status(ex.Message); }
        catch { Status("Не вдалося виконати обмін закупівель. Перевірте підключення; локальні документи збережені."); }
        finally { _single.Release(); }
    }
    /// <summary>
    /// Reached only from the cancellation, RemoteTransientException and HttpRequestException
    /// catches. Other failures write a status message but leave the backoff state unchanged.
    /// </summary>
    void Retry(TimeSpan? serverDelay)
    {
        _failures++;
        // Tick compares the clock with _nextAttemptUtc on entry, so timer runs before that moment
        // return without work.
        var delay = RemoteRetryPolicy.Delay(_failures, _random.NextDouble(), serverDelay); _nextAttemptUtc = DateTime.UtcNow + delay;
        Status("Зв’язок тимчасово недоступний. Наступна спроба о " + _nextAttemptUtc.ToLocalTime().ToString("HH:mm:ss") + ". Підтверджені операції не дублюються.");
    }
    /// <summary>
    /// The snapshot is round-tripped through JSON into a dictionary so each section can be read by
    /// key. Each list section is split into chunks of up to 200 items, halving the count while a
    /// chunk exceeds 480 KiB. A single item may pass up to 512 KiB; beyond that the publish aborts.
    /// "pricing" is one value wrapped as a single chunk, and an empty list section yields no
    /// chunks. Indexes restart at 0 for each kind.
    /// </summary>
    static async Task PublishDirectory(RemotePurchaseClient client, RemotePurchaseSettings settings, object snapshot, CancellationToken ct)
    {
        var json = RemotePurchaseFiles.Json();
        var data = json.Deserialize<Dictionary<string, object?>>(json.Serialize(snapshot))!;
        var chunks = new List<RemoteDirectoryChunk>();
        foreach (var kind in new[] { "suppliers", "warehouses", "products", "members", "pricing" })
        {
            var values = kind == "pricing" ? new List<object?> { data[kind] } : ((System.Collections.IEnumerable)data[kind]!).Cast<object?>().ToList();
            int index = 0; int position = 0;
            while (position < values.Count)
            {
                var count = Math.Min(200, values.Count - position); var payload = json.Serialize(values.Skip(position).Take(count).ToList());
                while (Encoding.UTF8.GetByteCount(payload) > 480 * 1024 && count > 1) { count = Math.Max(1, count / 2); payload = json.Serialize(values.Skip(position).Take(count).ToList()); }
                if (Encoding.UTF8.GetByteCount(payload) > 512 * 1024) throw new InvalidDataException("Одна позиція каталогу завелика для передавання.");
                chunks.Add(new RemoteDirectoryChunk { kind = kind, index = index++, hash = RemotePurchaseFiles.Sha(payload), payload = payload }); position += count;
            }
        }
        var manifest = chunks.Select(x => new { kind = x.kind, index = x.index, hash = x.hash }).ToList();
        // Only hashes go out first. The server answers with the chunks it lacks, and returns early
        // when nothing changed and no commit is needed.
        var check = await client.Send<RemoteDirectoryManifestReply>("directory/manifest", new { sourceId = settings.SourceId, epoch = settings.Epoch, generatedAt = data["generatedAt"], manifest = manifest }, ct).ConfigureAwait(false);
        if (!check.ok || check.changed == null) throw new InvalidDataException("Не вдалося звірити довідники.");
        if (check.changed.Count == 0 && !check.needsCommit) return;
        // Uses missing when present, otherwise changed. Single throws if the server names a chunk
        // whose kind, index and hash do not all match a local one, which aborts the publish.
        var changed = (check.missing ?? check.changed).Select(expected => chunks.Single(x => x.kind == expected.kind && x.index == expected.index && x.hash == expected.hash)).ToList();
        foreach (var chunk in changed)
            await client.Send<Dictionary<string, object?>>("directory/chunk", new { sourceId = settings.SourceId, epoch = settings.Epoch, generatedAt = data["generatedAt"], revision = check.revision, manifest, chunk }, ct).ConfigureAwait(false);
        // The commit and every chunk carry the revision from the manifest reply and the full
        // manifest.
        await client.Send<Dictionary<string, object?>>("directory/commit", new { sourceId = settings.SourceId, epoch = settings.Epoch, generatedAt = data["generatedAt"], revision = check.revision, manifest }, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Read-modify-write of the status file. Every exception is swallowed so status reporting
    /// cannot fail a tick.
    /// </summary>
    void Status(string message, bool success = false)
    {
        try
        {
            var status = RemotePurchaseFiles.Read<RemotePurchaseStatus>(RemotePurchaseFiles.StatusPath) ?? new RemotePurchaseStatus();
            status.Message = message;
            if (success) status.LastSuccessUtc = DateTime.UtcNow.ToString("o");
            if (_lastDirectory != DateTime.MinValue) status.LastDirectoryUtc = _lastDirectory.ToString("o");
            RemotePurchaseFiles.Write(RemotePurchaseFiles.StatusPath, status);
        }
        catch { }
    }
    /// <summary>
    /// Cancelling _lifetime aborts an in-flight tick. That tick's cancellation catch then skips
    /// Retry because _disposed is already set.
    /// </summary>
    public void Dispose() { _disposed = true; _lifetime.Cancel(); _timer?.Dispose(); _timer = null; }
}
/// <summary>
/// Derives from IOException, but Tick catches it before IOException, so it goes to Retry with the
/// server's RetryAfter instead of the "already running" status.
/// </summary>
public sealed class RemoteTransientException : IOException
{
    public int StatusCode { get; }
    public TimeSpan? RetryAfter { get; }
    public RemoteTransientException(string message, int statusCode = 0, TimeSpan? retryAfter = null) : base(message) { StatusCode = statusCode; RetryAfter = retryAfter; }
}
public static class RemoteRetryPolicy
{
    public static TimeSpan Delay(int failures, double sample, TimeSpan? retryAfter = null)
    {
        // Base is 5·2^(failures−1) seconds, with the exponent clamped to 0..6 and the result
        // capped at 120. Jitter scales it by 0.8–1.2, and a server delay of up to 3600 s wins if
        // it is longer. For example, failures 3 and sample 0.5 give 20·1.0 = 20 s; failures 8 give
        // 120 s, scaled to 96–144 s.
        var seconds = Math.Min(120d, 5d * Math.Pow(2, Math.Min(6, Math.Max(0, failures - 1)))); var jitter = .8 + Math.Max(0, Math.Min(1, sample)) * .4;
        return TimeSpan.FromSeconds(Math.Max(seconds * jitter, Math.Min(3600d, retryAfter?.TotalSeconds ?? 0)));
    }
}
/// <summary>
/// Serves both as the local chunk record and, with payload left out, as a manifest entry the server
/// echoes back. Lowercase names match the JSON fields.
/// </summary>
public sealed class RemoteDirectoryChunk { public string? kind { get; set; } public int index { get; set; } public string? hash { get; set; } public string? payload { get; set; } }
/// <summary>
/// changed or missing lists the chunks to upload. needsCommit asks for a commit even when no chunk
/// changed.
/// </summary>
public sealed class RemoteDirectoryManifestReply { public bool ok { get; set; } public string? revision { get; set; } public List<RemoteDirectoryChunk>? changed { get; set; } public List<RemoteDirectoryChunk>? missing { get; set; } public string? verifiedAt { get; set; } public bool needsCommit { get; set; } }
