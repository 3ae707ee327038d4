/*
 * Keeps a desktop app up to date by checking a signed release description, downloading the update,
 * and reporting progress through one shared snapshot. A check fetches the description, verifies
 * it, caches it as latest.json and sets the phase to Current, Available or Ready; a download then
 * stages either changed files or the full installer, verifies them, and sets Ready. Checks and
 * downloads share one semaphore that is taken without waiting, so an overlapping call simply
 * returns. User choices and the highest version seen are saved to preferences.json under a
 * settings lock. Each state change replaces the snapshot and raises Changed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using OutPOSt.Updates;

namespace OutPOSt.Infrastructure.Updates
{
    internal sealed class DesktopUpdateService : IDisposable
    {
        /// <summary>
        /// Process-wide instance built once from the default cache folder, HTTP client and assembly
        /// version.
        /// </summary>
        internal static DesktopUpdateService Shared { get; } = CreateDefault();

        /// <summary>
        /// Shared by checks and downloads; its own timeout is infinite, so each request is bounded
        /// by a token the caller creates.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _root;
        private readonly string _publicKey;
        private readonly Func<DateTimeOffset> _clock;
        /// <summary>
        /// Guards every read and replacement of _preferences; file I/O for the install-result file
        /// is done before taking it.
        /// </summary>
        private readonly object _settingsLock = new object();
        private readonly bool _installationEnabled;
        private readonly string _installedDirectory;
        /// <summary>
        /// Byte total reported by the file-staging progress callback; Set shows it instead of the
        /// release size while _fileDownload is true.
        /// </summary>
        private long _downloadSize;
        private bool _fileDownload;
        private DesktopUpdatePreferences _preferences;
        /// <summary>
        /// Allows one check or download at a time; both acquire it with a zero timeout and return
        /// at once if it is busy.
        /// </summary>
        private readonly SemaphoreSlim _operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only while a download runs, so CancelDownload has something to cancel; cleared in
        /// DownloadAsync's finally block.
        /// </summary>
        private CancellationTokenSource _downloadCancel;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Set to 1 by the first Start through Interlocked.Exchange, which makes later Start calls
        /// return without doing anything.
        /// </summary>
        private int _started;
        private bool _disposed;
        private DesktopUpdateSnapshot _snapshot = new DesktopUpdateSnapshot
        {
            Phase = DesktopUpdatePhase.Idle,
            Message = "Перевірте наявність нової версії."
        };

        internal event EventHandler Changed;
        internal string InstalledVersion { get; }
        internal Version Installed { get; }
        /// <summary>
        /// Set replaces the whole snapshot object, so a reader gets one consistent set of phase,
        /// message, release and byte counts.
        /// </summary>
        internal DesktopUpdateSnapshot Snapshot => Volatile.Read(ref _snapshot);
        internal bool AutomaticUpdates
        {
            get
            {
                lock (_settingsLock)
                {
                    // Even a saved "on" choice reads as off when installation is disabled for this
                    // build.
                    return InstallationEnabled && _preferences.AutomaticUpdates;
                }
            }
        }
        internal string NotifiedVersion
        {
            get
            {
                lock (_settingsLock)
                {
                    return _preferences.NotifiedVersion;
                }
            }
        }
        internal string CacheRoot => _root;
        internal bool InstallationEnabled => _installationEnabled;
        /// <summary>
        /// True only when every condition holds, including that the last failed install was not for
        /// this same release or was acknowledged.
        /// </summary>
        internal bool AutomaticInstallationAllowed => InstallationEnabled &&
            AutomaticUpdates &&
            Snapshot.Phase == DesktopUpdatePhase.Ready &&
            !AutomaticInstallBlocked(Snapshot.Release);

        private static DesktopUpdateService CreateDefault()
        {
            // Under a QA data-directory override the cache sits inside that data directory;
            // otherwise it goes in the per-user local application data folder.
            var root = AppPaths.IsQaDataDirectoryOverridden
                ? Path.Combine(AppPaths.DataDirectory, "Updates")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutPOSt", "Updates");
            // Redirects and decompression are off because RequireResponse rejects any response
            // whose final URI or encoding differs from the request.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None
            };
            // Timeouts come from per-call cancellation tokens instead: 20 seconds for a check and
            // 15 minutes for a download.
            var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
            // When the assembly has no informational version attribute, the installed version is
            // treated as "0.0.0".
            var version = typeof(DesktopUpdateService).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
            return new DesktopUpdateService(root, version, client, null, () => DateTimeOffset.UtcNow);
        }

        internal DesktopUpdateService(string root, string installed, HttpClient http,
            string publicKey, Func<DateTimeOffset> clock)
            : this(root, installed, http, publicKey, clock, DesktopUpdateProtocol.InstallationAccepted)
        {
        }

        /// <summary>
        /// Preferences are loaded here, so every later read of _preferences sees a non-null object.
        /// </summary>
        internal DesktopUpdateService(string root, string installed, HttpClient http, string publicKey,
            Func<DateTimeOffset> clock, bool installationEnabled, string installedDirectory = null)
        {
            _installationEnabled = installationEnabled;
            _root = Path.GetFullPath(root);
            InstalledVersion = installed;
            Installed = DesktopUpdateProtocol.ParseVersion(installed);
            _http = http;
            _publicKey = publicKey;
            _clock = clock;
            _preferences = LoadPreferences();
            // Defaults to the directory of this assembly. Owned-file checks and file staging
            // compare against this directory.
            _installedDirectory = installedDirectory ?? Path.GetDirectoryName(typeof(DesktopUpdateService).Assembly.Location);
        }

        private string SettingsPath => Path.Combine(DesktopUpdateProtocol.SafeDirectory(_root), "preferences.json");

        /// <summary>
        /// Returns fresh defaults when the file is missing, larger than 16 KiB or a reparse point,
        /// and also when any read or parse step throws.
        /// </summary>
        private DesktopUpdatePreferences LoadPreferences()
        {
            try
            {
                var path = SettingsPath;
                if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 ||
                    (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    return new DesktopUpdatePreferences();
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var preferences = serializer.Deserialize<DesktopUpdatePreferences>(File.ReadAllText(path, Encoding.UTF8)) ??
                                  new DesktopUpdatePreferences();
                // Until the user has made an explicit choice, automatic updates count as on,
                // whatever value the file holds.
                if (!preferences.AutomaticUpdatesChoiceSet)
                    preferences.AutomaticUpdates = true;
                return preferences;
            }
            catch
            {
                return new DesktopUpdatePreferences();
            }
        }

        /// <summary>
        /// Writes to a uniquely named temp file in the destination's own directory, flushes it to
        /// disk, then swaps it in. A crash therefore leaves either the old file or the new file,
        /// never a partial one.
        /// </summary>
        internal static void AtomicWrite(string path, byte[] bytes)
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(path));
            DesktopUpdateProtocol.SafeDirectory(parent);
            // Refuses to overwrite a destination that is a reparse point.
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Небезпечний файл налаштувань оновлення.");
            var temp = Path.Combine(parent, ".write-" + Guid.NewGuid().ToString("N"));
            try
            {
                // CreateNew fails instead of overwriting if the random temp name somehow already
                // exists.
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
                // File.Replace needs an existing destination, so the first write uses Move
                // instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // Reached with the temp file still present only when the write or the swap failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Callers hold _settingsLock. The in-memory preferences change only after the file write
        /// succeeds, so a failed save leaves memory matching disk.
        /// </summary>
        private void SavePreferences(DesktopUpdatePreferences next)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            AtomicWrite(SettingsPath, Encoding.UTF8.GetBytes(serializer.Serialize(next)));
            _preferences = next;
        }

        /// <summary>
        /// Copy-on-write: callers change the copy and hand it to SavePreferences, never the live
        /// object.
        /// </summary>
        private DesktopUpdatePreferences CopyPreferences()
        {
            return new DesktopUpdatePreferences
            {
                AutomaticUpdates = _preferences.AutomaticUpdates,
                AutomaticUpdatesChoiceSet = _preferences.AutomaticUpdatesChoiceSet,
                NotifiedVersion = _preferences.NotifiedVersion,
                HighestVersion = _preferences.HighestVersion,
                AcknowledgedFailureId = _preferences.AcknowledgedFailureId
            };
        }

        /// <summary>
        /// Returns the last install result only if it records a failure and its job id and version
        /// pass validation. A success record, a missing or oversized file, a reparse point or any
        /// exception all give null.
        /// </summary>
        private DesktopUpdateInstallResult LastInstallFailure()
        {
            try
            {
                var path = Path.Combine(DesktopUpdateProtocol.SafeDirectory(_root), "last-install-result.json");
                if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 ||
                    (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
                var result = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<DesktopUpdateInstallResult>(File.ReadAllText(path, Encoding.UTF8));
                if (result == null || result.success) return null;
                DesktopUpdateHandoffProtocol.RequireId(result.job_id);
                DesktopUpdateProtocol.ParseVersion(result.version);
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Blocks automatic install when the last failure was for this exact version and its job id
        /// differs from the acknowledged one. Example: failure job "A" for 2.1.0 with nothing
        /// acknowledged blocks 2.1.0, while a failure for 2.0.9 does not.
        /// </summary>
        private bool AutomaticInstallBlocked(VerifiedDesktopRelease release)
        {
            var failure = LastInstallFailure();
            lock (_settingsLock)
                return release != null && failure != null && failure.version == release.VersionText &&
                       failure.job_id != _preferences.AcknowledgedFailureId;
        }

        /// <summary>
        /// Turning automatic updates on acknowledges the current failure, which lifts the block in
        /// AutomaticInstallBlocked for that job.
        /// </summary>
        internal void SetAutomaticUpdates(bool enabled)
        {
            if (enabled && !InstallationEnabled)
                throw new InvalidOperationException("Автоматичне встановлення поки недоступне в цьому випуску.");
            lock (_settingsLock)
            {
                var next = CopyPreferences();
                next.AutomaticUpdates = enabled;
                next.AutomaticUpdatesChoiceSet = true;
                if (enabled) next.AcknowledgedFailureId = LastInstallFailure()?.job_id;
                SavePreferences(next);
            }
            // Raised outside the lock so subscribers can read the properties, which take the same
            // lock.
            Raise();
            // Starts a download without awaiting it when a newer release is already known but not
            // yet downloaded.
            if (enabled && Snapshot.Phase == DesktopUpdatePhase.Available) DownloadAsync();
        }

        /// <summary>
        /// Saves the version without raising Changed.
        /// </summary>
        internal void MarkNotified(string version)
        {
            lock (_settingsLock)
            {
                var next = CopyPreferences();
                next.NotifiedVersion = version;
                SavePreferences(next);
            }
        }

        /// <summary>
        /// Returns null when no version is stored or the stored text does not parse; the result is
        /// passed to every Verify call.
        /// </summary>
        private Version HighestSeen()
        {
            lock (_settingsLock)
            {
                try
                {
                    return string.IsNullOrEmpty(_preferences.HighestVersion)
                        ? null
                        : DesktopUpdateProtocol.ParseVersion(_preferences.HighestVersion);
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Overwrites the stored highest version with this release's version after each successful
        /// verify in CheckAsync.
        /// </summary>
        private void RememberVersion(VerifiedDesktopRelease release)
        {
            lock (_settingsLock)
            {
                var next = CopyPreferences();
                next.HighestVersion = release.VersionText;
                SavePreferences(next);
            }
        }

        /// <summary>
        /// Subscriber exceptions are logged rather than thrown, so a failing UI handler cannot
        /// break a check or download.
        /// </summary>
        private void Raise()
        {
            try { Changed?.Invoke(this, EventArgs.Empty); }
            catch (Exception error) { DiagnosticsService.WriteOperationalLog("desktop-update-notification", error); }
        }

        /// <summary>
        /// Builds a new snapshot and then raises Changed. For a Ready release whose automatic
        /// install is blocked, the message is prefixed with a note on how to retry.
        /// </summary>
        private void Set(DesktopUpdatePhase phase, string message, VerifiedDesktopRelease release = null, long downloaded = 0)
        {
            if (phase == DesktopUpdatePhase.Ready && AutomaticInstallBlocked(release))
                message = "Попереднє встановлення не завершилося. Щоб повторити спробу, натисніть «Встановити» або повторно увімкніть автоматичний режим.\n\n" + message;
            Volatile.Write(ref _snapshot, new DesktopUpdateSnapshot
            {
                Phase = phase,
                Message = message,
                Release = release,
                DownloadedBytes = downloaded,
                DownloadSizeBytes = _fileDownload ? _downloadSize : release?.SizeBytes ?? 0,
                FileUpdate = _fileDownload,
                HasNewVersion = release != null && release.Version > Installed
            });
            Raise();
        }

        /// <summary>
        /// Does nothing under the QA data override and runs only once. It checks immediately, then
        /// every four hours while the service is not disposed.
        /// </summary>
        internal void Start()
        {
            if (AppPaths.IsQaDataDirectoryOverridden || Interlocked.Exchange(ref _started, 1) != 0) return;
            _timer = new System.Threading.Timer(_ => { if (!_disposed) _ = CheckAsync(); }, null,
                TimeSpan.FromHours(4), TimeSpan.FromHours(4));
            _ = CheckAsync();
        }

        /// <summary>
        /// Skips silently if another check or download holds the semaphore. Any failure falls back
        /// to a cached, re-verified release whose package is already ready. An automatic download
        /// is started only after the semaphore is released, because DownloadAsync acquires it
        /// itself.
        /// </summary>
        internal async Task CheckAsync()
        {
            if (_disposed || !await _operation.WaitAsync(0).ConfigureAwait(false)) return;
            var previous = Snapshot;
            var automaticDownload = false;
            try
            {
                // Keeps the previously known release visible while the check runs.
                Set(DesktopUpdatePhase.Checking, "Перевіряємо наявність оновлення…", previous.Release);
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                using (var request = new HttpRequestMessage(HttpMethod.Get,
                    "https://updates.example/updates/desktop/stable.json"))
                {
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    request.Headers.UserAgent.ParseAdd("OutPOSt/" + InstalledVersion);
                    using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                        timeout.Token).ConfigureAwait(false))
                    {
                        RequireResponse(response, "https://updates.example/updates/desktop/stable.json");
                        // The description is capped at 128 KiB both here and when it is read back
                        // from the cache.
                        var bytes = await ReadLimitedAsync(response, 128 * 1024, timeout.Token).ConfigureAwait(false);
                        var release = DesktopUpdateProtocol.Verify(bytes, _clock(), Installed, HighestSeen(), _publicKey);
                        // The verified bytes are cached so a later check can fall back on them
                        // when the network fails.
                        RememberVersion(release);
                        AtomicWrite(Path.Combine(DesktopUpdateProtocol.SafeDirectory(_root), "latest.json"), bytes);
                        if (release.Version == Installed)
                        {
                            Set(DesktopUpdatePhase.Current, "Встановлена актуальна версія OutPOSt.", release);
                            return;
                        }
                        // Readiness hashes files on disk, so it runs on the thread pool.
                        var ready = await Task.Run(() => IsPackageReady(release)).ConfigureAwait(false);
                        Set(ready ? DesktopUpdatePhase.Ready : DesktopUpdatePhase.Available,
                            ready ? "Оновлення завантажено й перевірено. Можна встановлювати." : "Доступна нова версія OutPOSt.",
                            release);
                        // Download automatically only when enabled and nothing verified is staged
                        // yet.
                        automaticDownload = AutomaticUpdates && !ready;
                    }
                }
            }
            catch (Exception error)
            {
                var cached = ReadCachedRelease();
                // The fallback counts only when the cached release is newer than the installed one
                // and its package still verifies.
                var ready = cached != null && cached.Version > Installed && await Task.Run(() => IsPackageReady(cached)).ConfigureAwait(false);
                Set(ready ? DesktopUpdatePhase.Ready : DesktopUpdatePhase.Error,
                    ready ? "Перевірка сайту недоступна. Раніше завантажений пакет має чинний підпис і перевірений."
                          : "Не вдалося перевірити оновлення. Продажі працюють як звичайно.\n" + Friendly(error), ready ? cached : null);
                DiagnosticsService.WriteOperationalLog("desktop-update-check", error);
            }
            finally { _operation.Release(); }
            if (automaticDownload) await DownloadAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Re-verifies the cached description with the current clock and the highest version seen;
        /// any problem gives null.
        /// </summary>
        private VerifiedDesktopRelease ReadCachedRelease()
        {
            try
            {
                var path = Path.Combine(DesktopUpdateProtocol.SafeDirectory(_root), "latest.json");
                if (!File.Exists(path) || new FileInfo(path).Length > 128 * 1024 ||
                    (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
                return DesktopUpdateProtocol.Verify(File.ReadAllBytes(path), _clock(), Installed,
                    HighestSeen(), _publicKey);
            }
            catch { return null; }
        }

        /// <summary>
        /// Full installers are stored per version under packages/&lt;version&gt;, next to that
        /// version's files folder and release.json.
        /// </summary>
        internal string PackagePath(VerifiedDesktopRelease release)
        {
            return Path.Combine(DesktopUpdateProtocol.SafeDirectory(_root, "packages", release.VersionText),
                "OutPOSt-Setup-v" + release.VersionText + ".exe");
        }

        internal string FileStage(VerifiedDesktopRelease release)
        {
            return DesktopUpdateProtocol.SafeDirectory(_root, "packages", release.VersionText, "files");
        }

        /// <summary>
        /// A file update needs a files manifest, an installed version at least the manifest's
        /// minimum, and an install directory whose files match the manifest's owned-file check. A
        /// recorded failed file update for this same version rules it out, so the full installer is
        /// used instead.
        /// </summary>
        internal bool CanUseFileUpdate(VerifiedDesktopRelease release)
        {
            var failure = LastInstallFailure();
            return release?.Files != null && Installed >= release.Files.MinimumInstalled &&
                   DesktopFileUpdateProtocol.UsesOwnedFiles(_installedDirectory, release.Files) &&
                   !(failure?.file_update == true && failure.version == release.VersionText);
        }

        /// <summary>
        /// VerifyStage throws when the staged files do not match the manifest; any exception here
        /// means not ready.
        /// </summary>
        internal bool IsFileUpdateReady(VerifiedDesktopRelease release)
        {
            try
            {
                if (!CanUseFileUpdate(release)) return false;
                DesktopFileUpdateProtocol.VerifyStage(FileStage(release), release.Files);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Ready means either verified staged files or an installer that opens as verified. The
        /// opened installer is disposed at once.
        /// </summary>
        private bool IsPackageReady(VerifiedDesktopRelease release)
        {
            if (IsFileUpdateReady(release)) return true;
            try { using (DesktopUpdateProtocol.OpenVerifiedInstaller(PackagePath(release), release)) return true; }
            catch { return false; }
        }

        /// <summary>
        /// Only names matching the exact random pattern DownloadAsync creates are touched. Among
        /// those, only files last written more than a day ago by the injected clock are deleted.
        /// Reparse points are skipped, and locked or inaccessible files are left in place.
        /// </summary>
        private void CleanupStalePartials(string directory)
        {
            foreach (var path in Directory.GetFiles(directory, ".download-*", SearchOption.TopDirectoryOnly))
            {
                if (!Regex.IsMatch(Path.GetFileName(path), @"^\.download-[a-f0-9]{32}$")) continue;
                try
                {
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 &&
                        File.GetLastWriteTimeUtc(path) < _clock().UtcDateTime.AddDays(-1)) File.Delete(path);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Re-verifies the snapshot's release before any network use. It prefers staging changed
        /// files and falls back to the full installer. Every exit path releases the semaphore and
        /// deletes any leftover partial file.
        /// </summary>
        internal async Task DownloadAsync()
        {
            if (_disposed || !await _operation.WaitAsync(0).ConfigureAwait(false)) return;
            string partial = null;
            var release = Snapshot.Release;
            try
            {
                if (release == null || release.Version <= Installed)
                    throw new InvalidOperationException("Спочатку перевірте наявність нової версії.");
                // Verifying again with the current clock lets a description that was valid at
                // check time fail now.
                release = DesktopUpdateProtocol.Verify(release.Envelope, _clock(), Installed, HighestSeen(), _publicKey);
                // Files are staged only when they need fewer bytes than the installer. Example: 3
                // MB of changed files against a 40 MB installer takes this path; 45 MB would not.
                if (CanUseFileUpdate(release) && await Task.Run(() =>
                        DesktopUpdateTransport.RequiredDownloadBytes(release.Files, _installedDirectory,
                            FileStage(release)) < release.SizeBytes).ConfigureAwait(false))
                {
                    _downloadCancel = new CancellationTokenSource();
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_downloadCancel.Token))
                    {
                        timeout.CancelAfter(TimeSpan.FromMinutes(15));
                        // Set before the first Set call so that progress reports use the staged
                        // byte total.
                        _fileDownload = true;
                        Set(DesktopUpdatePhase.Downloading, "Завантажуємо лише змінені файли програми…", release);
                        try
                        {
                            await DesktopUpdateTransport.StageFiles(_http, release.Files, _installedDirectory,
                                FileStage(release), timeout.Token, (done, total) =>
                                {
                                    _downloadSize = total;
                                    Set(DesktopUpdatePhase.Downloading, "Завантажуємо лише змінені файли програми…",
                                        release, done);
                                }).ConfigureAwait(false);
                            // release.json is written into the version folder, the parent of the
                            // files stage.
                            AtomicWrite(Path.Combine(Path.GetDirectoryName(FileStage(release)), "release.json"),
                                release.Envelope);
                            Set(DesktopUpdatePhase.Ready, "Файли оновлення завантажено й перевірено. Можна встановлювати.",
                                release, _downloadSize);
                            return;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception error)
                        {
                            // Any other staging failure is logged, and the code continues to
                            // download the full installer.
                            DiagnosticsService.WriteOperationalLog("desktop-update-files-fallback", error);
                        }
                    }
                    _downloadCancel.Dispose();
                    _downloadCancel = null;
                }
                // Reset so that snapshots report the installer size again.
                _fileDownload = false;
                _downloadSize = release.SizeBytes;
                var package = PackagePath(release);
                if (File.Exists(package) && (File.GetAttributes(package) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Небезпечний шлях пакета оновлення.");
                // A package already downloaded and verified by an earlier run is reused without
                // downloading again.
                if (IsPackageReady(release))
                {
                    Set(DesktopUpdatePhase.Ready, "Оновлення вже завантажено й перевірено.", release);
                    return;
                }
                CleanupStalePartials(Path.GetDirectoryName(package));
                _downloadCancel = new CancellationTokenSource();
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_downloadCancel.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromMinutes(15));
                    var token = timeout.Token;
                    // Downloads go to a random hidden partial file in the package folder. It only
                    // replaces the package after full verification.
                    partial = Path.Combine(Path.GetDirectoryName(package),
                        ".download-" + Guid.NewGuid().ToString("N"));
                    Set(DesktopUpdatePhase.Downloading, "Завантажуємо нову версію…", release);
                    using (var response = await _http.GetAsync(release.InstallerUrl,
                        HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                    {
                        RequireResponse(response, release.InstallerUrl);
                        // A declared length that differs from the signed size is rejected before
                        // any bytes are read.
                        if (response.Content.Headers.ContentLength.HasValue &&
                            response.Content.Headers.ContentLength.Value != release.SizeBytes)
                            throw new InvalidDataException("Сервер повернув неправильний розмір пакета.");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(partial, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None, 64 * 1024, true))
                        {
                            var buffer = new byte[64 * 1024];
                            long total = 0;
                            var progress = System.Diagnostics.Stopwatch.StartNew();
                            while (true)
                            {
                                int read;
                                using (var idleTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                                {
                                    // Each read gets 30 seconds. A stalled server raises
                                    // OperationCanceledException, which lands in the "stopped"
                                    // branch, not the error branch.
                                    idleTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                                    read = await input.ReadAsync(buffer, 0, buffer.Length, idleTimeout.Token)
                                        .ConfigureAwait(false);
                                }
                                if (read == 0) break;
                                total += read;
                                // Stops as soon as the stream exceeds the signed size rather than
                                // reading on.
                                if (total > release.SizeBytes)
                                    throw new InvalidDataException("Пакет перевищує підтверджений розмір.");
                                await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                                // Progress updates are throttled to at most one every 150 ms.
                                if (progress.ElapsedMilliseconds >= 150)
                                {
                                    Set(DesktopUpdatePhase.Downloading, "Завантажуємо нову версію…", release, total);
                                    progress.Restart();
                                }
                            }
                            // A stream that ends early, for example at 39 MB of 40 MB, is rejected
                            // here.
                            if (total != release.SizeBytes)
                                throw new InvalidDataException("Завантаження неповне. Повторіть спробу.");
                            output.Flush(true);
                        }
                    }
                    Set(DesktopUpdatePhase.Verifying, "Перевіряємо підпис і цілісність пакета…", release, release.SizeBytes);
                    // Checked again on both sides of verification so that a cancel during hashing
                    // prevents the swap.
                    token.ThrowIfCancellationRequested();
                    await Task.Run(() =>
                    {
                        using (DesktopUpdateProtocol.OpenVerifiedInstaller(partial, release)) { }
                    }, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // Checked again just before the swap, since the folder could have changed
                    // during the download.
                    if (File.Exists(package) && (File.GetAttributes(package) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Небезпечний шлях пакета оновлення.");
                    if (File.Exists(package)) File.Replace(partial, package, null);
                    else File.Move(partial, package);
                    // Cleared so the finally block does not try to delete a file that has already
                    // been moved into place.
                    partial = null;
                    AtomicWrite(Path.Combine(Path.GetDirectoryName(package), "release.json"), release.Envelope);
                    Set(DesktopUpdatePhase.Ready, "Оновлення завантажено й перевірено. Можна встановлювати.",
                        release, release.SizeBytes);
                }
            }
            catch (OperationCanceledException)
            {
                // Covers user cancel, the 15-minute limit and the 30-second idle limit alike.
                Set(DesktopUpdatePhase.Available, "Завантаження зупинено. Можна повторити пізніше.", release);
            }
            catch (Exception error)
            {
                Set(DesktopUpdatePhase.Available, "Не вдалося завантажити пакет.\n" + Friendly(error), release);
                DiagnosticsService.WriteOperationalLog("desktop-update-download", error);
            }
            finally
            {
                if (partial != null && File.Exists(partial))
                {
                    try { File.Delete(partial); } catch { }
                }
                // Disposes whichever token source is current, including one left from the file
                // path if it was rethrown there.
                _downloadCancel?.Dispose();
                _downloadCancel = null;
                _operation.Release();
            }
        }

        internal void CancelDownload()
        {
            // The source may be disposed by a finishing download between the null check and
            // Cancel; that exception is ignored.
            try { _downloadCancel?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Callers must use this before installing. It throws when installation is disabled for
        /// this build.
        /// </summary>
        internal VerifiedDesktopRelease VerifyReadyForInstall()
        {
            if (!_installationEnabled) throw new InvalidOperationException("Скористайтеся звичайним інсталятором із папки завантаження.");
            return VerifyDownloadedPackage();
        }

        /// <summary>
        /// Requires the Ready phase and re-verifies the release with the current clock. It rejects
        /// versions not newer than the installed one. When the staged files are not ready, it
        /// requires the full installer to open as verified.
        /// </summary>
        internal VerifiedDesktopRelease VerifyDownloadedPackage()
        {
            if (Snapshot.Phase != DesktopUpdatePhase.Ready) throw new InvalidOperationException("Пакет ще не готовий до встановлення.");
            var release = DesktopUpdateProtocol.Verify(Snapshot.Release.Envelope, _clock(), Installed,
                HighestSeen(), _publicKey);
            if (release.Version <= Installed)
                throw new InvalidOperationException("Встановлена версія вже актуальна.");
            if (!IsFileUpdateReady(release))
                using (DesktopUpdateProtocol.OpenVerifiedInstaller(PackagePath(release), release)) { }
            return release;
        }

        internal void Preparing(string message)
        {
            // Keeps the current release while the installer is being prepared.
            Set(DesktopUpdatePhase.Preparing, message, Snapshot.Release);
        }

        internal void InstallationCancelled(string message)
        {
            var release = Snapshot.Release;
            // After a cancelled install, the phase returns to Ready only if the package still
            // verifies.
            Set(release != null && IsPackageReady(release) ? DesktopUpdatePhase.Ready : DesktopUpdatePhase.Available, message, release);
        }

        /// <summary>
        /// Timeouts and network errors get fixed user-facing texts; other exceptions show their own
        /// message.
        /// </summary>
        private static string Friendly(Exception error)
        {
            return error is OperationCanceledException ? "Немає відповіді сервера. Спробуйте пізніше." :
                error is HttpRequestException ? "Перевірте інтернет і повторіть спробу." : error.Message;
        }

        /// <summary>
        /// Requires exactly 200, a final URI identical to the requested one, and no content
        /// encoding. Since redirects are off, any 3xx fails the status check.
        /// </summary>
        private static void RequireResponse(HttpResponseMessage response, string expectedUrl)
        {
            if (response.StatusCode != HttpStatusCode.OK)
                throw new HttpRequestException("Сервер оновлення недоступний (" + (int)response.StatusCode + ").");
            if (response.RequestMessage?.RequestUri == null ||
                response.RequestMessage.RequestUri.AbsoluteUri != expectedUrl ||
                response.Content.Headers.ContentEncoding.Count > 0)
            {
                throw new InvalidDataException("Сервер змінив адресу або формат пакета.");
            }
        }

        /// <summary>
        /// Rejects an oversized declared length up front, then counts bytes as they arrive. Example
        /// with limit 131072: 131000 bytes read plus an 8192-byte chunk exceeds the limit and
        /// throws before writing.
        /// </summary>
        private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, int limit,
            CancellationToken cancel)
        {
            if (response.Content.Headers.ContentLength > limit)
                throw new InvalidDataException("Завеликий опис оновлення.");
            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[8 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
                {
                    if (output.Length + read > limit)
                        throw new InvalidDataException("Завеликий опис оновлення.");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// The flag makes timer ticks and new checks or downloads return early; a running download
        /// is cancelled.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _timer?.Dispose();
            CancelDownload();
        }
    }
}
