/*
 * Links this desktop installation to an online OutPOSt account and then brings the store's online
 * services up step by step. An owner starts a sign-in request that is tied to this computer,
 * device, director store, reserve store and local database, either through a browser approval link
 * or through a native password or emailed code. A timer then calls Tick, which polls the service
 * and, once the request is approved, activates the license, prepares modules, enrolls the director
 * cabinet and connects the reserve cash. Each stage is saved as it finishes, so a failed tick
 * resumes at the first unfinished stage. Every operation takes one shared semaphore, and errors
 * push the next tick back with exponential backoff. Status text is kept in one field and announced
 * through Changed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using OutPOSt.Data;
using OutPOSt.Infrastructure.ReserveCash;
using OutPOSt.Infrastructure.RemotePurchases;
using OutPOSt.Models;
using OutPOSt.Services;

namespace OutPOSt.Infrastructure
{
    public sealed class DesktopAccountCoordinator : IDisposable
    {
        /// <summary>
        /// Process-wide instance built with the default client factory; other code and tests can
        /// build their own through the internal constructor.
        /// </summary>
        public static readonly DesktopAccountCoordinator Shared = new DesktopAccountCoordinator();
        /// <summary>
        /// Called once per exchange so each client is created and disposed within a single using
        /// block.
        /// </summary>
        private readonly Func<DesktopAccountClient> _clientFactory;
        /// <summary>
        /// One-slot lock taken by Begin, NativeLogin, ConnectSeparateDatabase, SignOut and Tick, so
        /// two of them never change the saved connection at once. Tick takes it with a zero timeout
        /// and skips a run rather than waiting.
        /// </summary>
        private readonly SemaphoreSlim _single = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled only by Dispose. After that Start no longer creates a timer and Tick returns
        /// at once. It is also linked into every token Tick uses, which aborts requests that are in
        /// flight.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// SignOut cancels this to abort a poll that is running. Begin swaps in a fresh source
        /// whenever it creates a new request, so a cancellation left over from SignOut does not
        /// kill later polls.
        /// </summary>
        private CancellationTokenSource _connectionCancellation = new CancellationTokenSource();
        private Timer _timer;
        /// <summary>
        /// Earliest UTC time at which Tick does any work. DateTime.MinValue means the next timer
        /// callback runs at once. DateTime.MaxValue parks polling until Begin, NativeLogin,
        /// ConnectSeparateDatabase or SignOut resets it.
        /// </summary>
        private DateTime _next;
        /// <summary>
        /// Count of consecutive failed ticks, which feeds the backoff in Retry. It is reset after
        /// each successful user action and after completion.
        /// </summary>
        private int _failures;
        /// <summary>
        /// Set by Tick when the service reports that the store identity changed. It is read from UI
        /// code while timer callbacks write it, so it is volatile and replaced as a whole object,
        /// never edited in place.
        /// </summary>
        private volatile DesktopAccountCoordinator.RecoveryReview _recovery;
        /// <summary>
        /// Ties a binding revision from the service to the request id that produced it.
        /// ConnectSeparateDatabase can therefore confirm only the request that actually raised the
        /// conflict.
        /// </summary>
        private sealed class RecoveryReview
        {
            public string ConnectionId;
            public string BindingRevision;
        }
        /// <summary>
        /// Latest user-facing status in Ukrainian. It starts with a prompt to sign in.
        /// </summary>
        private volatile string _message = "Увійдіть, щоб активувати ліцензію та підключити онлайн-сервіси.";

        public DesktopAccountCoordinator() : this(() => new DesktopAccountClient(null)) { }

        internal DesktopAccountCoordinator(Func<DesktopAccountClient> clientFactory)
        {
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        }
        /// <summary>
        /// Raised after every status change on whichever thread called Status, often a timer
        /// thread, so handlers must marshal to the UI themselves.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// True only while a recovery review from a 409 conflict is pending.
        /// </summary>
        public bool CanConnectSeparateDatabase { get { return _recovery != null; } }
        public string Message { get { return _message; } }

        private void Status(string value)
        {
            _message = value;
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Idempotent: a timer that already exists, or a disposed coordinator, leaves things as
        /// they are. The first tick comes after 3 seconds and the next ones every 5 seconds. Ticks
        /// that overlap return at once because the semaphore is busy.
        /// </summary>
        public void Start()
        {
            if (_timer != null || _stop.IsCancellationRequested)
            {
                return;
            }
            _timer = new Timer(async _ => await Tick().ConfigureAwait(false), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Trims the value, or substitutes the fallback when it is null or blank, and then caps the
        /// result at 120 characters. For example, a null device name gives the machine name, and a
        /// 200-character store name keeps its first 120 characters.
        /// </summary>
        private static string Short(string value, string fallback)
        {
            value = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            return value.Length <= 120 ? value : value.Substring(0, 120);
        }

        /// <summary>
        /// Reads the installation id stored in app_meta. A missing row gives an empty string, which
        /// fails the Guid parse and throws. A value that parses comes back in the lowercase
        /// hyphenated "D" form, so comparisons with saved state match exactly.
        /// </summary>
        private static string SourceId()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT value FROM app_meta WHERE key='accounting_source_installation_id' LIMIT 1";
                if (!Guid.TryParse(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture),
                    out var value))
                {
                    throw new InvalidDataException("Не вдалося визначити ідентифікатор бази магазину.");
                }
                return value.ToString("D");
            }
        }

        /// <summary>
        /// Accepts only an existing, active super administrator. An unknown id, including the 0
        /// that callers pass for a null actor, throws UnauthorizedAccessException.
        /// </summary>
        private static void DemandOwner(long id)
        {
            var user = new UserRepository().GetById(id);
            if (user?.IsActive != true || !user.IsSuperAdmin)
            {
                throw new UnauthorizedAccessException("Підключення акаунта виконує головний адміністратор магазину.");
            }
        }

        /// <summary>
        /// Collects the five current identities of this installation and compares them with the
        /// saved connection.
        /// </summary>
        public static void CheckBinding(DesktopAccountConnection state)
        {
            var identity = new NetworkIdentityService().GetSnapshot();
            CheckBinding(state, new ComputerIdentityService().GetComputerId(),
                identity.DeviceId, identity.StoreGlobalId, ReserveCatalogSource.StoreId(AppPaths.DatabasePath), SourceId());
        }

        /// <summary>
        /// All five ids must match exactly, by ordinal string equality, and a null state also
        /// fails. Every failure uses the same InvalidDataException, so callers can catch it to mean
        /// "saved login belongs elsewhere".
        /// </summary>
        internal static void CheckBinding(DesktopAccountConnection state, string computer, string device,
            string director, string reserve, string source)
        {
            if (state == null || state.ComputerId != computer || state.DeviceId != device ||
                state.DirectorStoreId != director || state.ReserveStoreId != reserve || state.SourceId != source)
            {
                throw new InvalidDataException(
                    "Збережений вхід належить іншій базі або комп’ютеру. Увійдіть для поточного магазину в розділі «Ліцензія».");
            }
        }

        /// <summary>
        /// Creates or reuses a pending sign-in request and returns the approval URI. The browser
        /// argument only chooses the status text. Validation happens before the lock is taken, so
        /// bad input never waits on other operations.
        /// </summary>
        public async Task<Uri> Begin(User actor, string email, CancellationToken ct, bool browser = true)
        {
            DemandOwner(actor?.Id ?? 0);
            email = (email ?? "").Trim().ToLowerInvariant();
            if (email.Length > 254 || !Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
            {
                throw new ArgumentException("Введіть email свого акаунта OutPOSt.");
            }
            await _single.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var identity = new NetworkIdentityService().GetSnapshot();
                var state = DesktopAccountStore.Load();
                bool reuse = false;
                // A finished and still active connection blocks new requests until SignOut.
                if (state?.Completed == true && !state.SignedOut)
                {
                    throw new InvalidOperationException(
                        "Акаунт уже підключено. Щоб змінити його, спочатку натисніть «Вийти з акаунта».");
                }
                // A revocation left over from an earlier sign-out is sent first. Errors other than
                // 401, 403 and 410 propagate and abort Begin, and the flag stays set.
                if (state?.RevokePending == true)
                {
                    await RevokeSaved(state, ct).ConfigureAwait(false);
                }
                // A request is reused only if it was not signed out, uses the same email, is
                // unfinished and has not expired. Expiry is the service's expiresAt when it was
                // recorded, otherwise CreatedUtc plus 10 minutes. For example, a request created
                // at 12:00 with no recorded expiry is reusable until 12:10.
                if (state != null && !state.SignedOut && state.Email == email && !state.Completed &&
                    (state.PendingExpiresUtc == default(DateTime)
                        ? state.CreatedUtc.AddMinutes(10)
                        : state.PendingExpiresUtc) > DateTime.UtcNow)
                {
                    // A binding mismatch here only means the old request cannot be reused, so a
                    // new one is built instead.
                    try
                    {
                        CheckBinding(state);
                        reuse = true;
                    }
                    catch (InvalidDataException) { }
                }
                // A request the service already accepted is returned as a cabinet link without
                // another start call.
                if (reuse && state.Started)
                {
                    return new Uri("https://cabinet.pos-cloud.example/connect/desktop?request=" + state.Id);
                }
                if (!reuse)
                {
                    // A new request drops any pending recovery review and gives polling a fresh,
                    // uncancelled token.
                    _recovery = null;
                    _connectionCancellation.Dispose();
                    _connectionCancellation = new CancellationTokenSource();
                    // The proof is 32 random bytes encoded as unpadded base64url. The start call
                    // sends only its hash, and later calls pass the raw proof to the client. The
                    // byte buffer is cleared once it has been encoded.
                    var proof = new byte[32];
                    using (var randomness = RandomNumberGenerator.Create()) randomness.GetBytes(proof);
                    state = new DesktopAccountConnection
                    {
                        Id = Guid.NewGuid().ToString("D"),
                        Proof = Convert.ToBase64String(proof).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                        Email = email,
                        ComputerId = new ComputerIdentityService().GetComputerId(),
                        DeviceId = identity.DeviceId,
                        DirectorStoreId = identity.StoreGlobalId,
                        ReserveStoreId = ReserveCatalogSource.StoreId(AppPaths.DatabasePath),
                        SourceId = SourceId(),
                        DeviceName = Short(identity.DeviceName, Environment.MachineName),
                        StoreName = Short(identity.StoreName, "Магазин"),
                        CreatedUtc = DateTime.UtcNow,
                        OwnerUserId = actor.Id
                    };
                    Array.Clear(proof, 0, proof.Length);
                    // The request is saved before the service is contacted, so a crash after
                    // "start" still leaves a record of the request id and proof.
                    DesktopAccountStore.Save(state);
                }
                using (var client = _clientFactory())
                {
                    // If the request was reused but not yet started, this resends "start" with the
                    // same id and proof.
                    var response = await client.Send("start",
                        new
                        {
                            requestId = state.Id,
                            proofHash = CatalogDisk.Sha(state.Proof),
                            email = state.Email,
                            computerId = state.ComputerId,
                            deviceId = state.DeviceId,
                            directorStoreId = state.DirectorStoreId,
                            reserveStoreId = state.ReserveStoreId,
                            sourceId = state.SourceId,
                            deviceName = state.DeviceName,
                            storeName = state.StoreName,
                            appVersion = "0.25.3"
                        }, null, ct).ConfigureAwait(false);
                    var uri = DesktopAccountClient.ApprovalUri(response, state.Id);
                    // Clears the backoff so the timer polls for approval at its next callback.
                    _next = DateTime.MinValue;
                    _failures = 0;
                    // expiresAt is read as UTC. If it is missing or cannot be parsed, the method
                    // throws while Started is still false, so the next Begin reuses the saved
                    // request and calls "start" again.
                    if (!DateTime.TryParse(
                        DesktopAccountClient.Read(response, "expiresAt", 64),
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal |
                                                      DateTimeStyles.AssumeUniversal, out DateTime expiresUtc))
                    {
                        throw new InvalidDataException("Сервіс не підтвердив термін входу.");
                    }
                    state.PendingExpiresUtc = expiresUtc;
                    state.Started = true;
                    DesktopAccountStore.Save(state);
                    Status(browser
                        ? "Підтвердьте підключення цього ПК у браузері. Програма продовжить автоматично."
                        : "Увійдіть власним паролем або кодом із листа.");
                    // Makes sure polling is running even if Start was never called.
                    Start();
                    return uri;
                }
            }
            finally
            {
                _single.Release();
            }
        }

        /// <summary>
        /// These three entry points all go through NativeLogin, which differs only in the action
        /// name and the credential it sends.
        /// </summary>
        public Task RequestEmailCode(User actor, string email, CancellationToken ct)
        {
            return NativeLogin(actor, email, null, "email-request", ct);
        }

        public Task SignInWithEmailCode(User actor, string email, string code, CancellationToken ct)
        {
            return NativeLogin(actor, email, code, "email-verify", ct);
        }

        public Task SignInWithPassword(User actor, string email, string password, CancellationToken ct)
        {
            return NativeLogin(actor, email, password, "password", ct);
        }

        /// <summary>
        /// Lets the owner accept that this database is a separate store after a 409 identity
        /// conflict. It works only when the review belongs to the saved, unfinished request of the
        /// same owner, and the service must accept the recorded binding revision.
        /// </summary>
        public async Task ConnectSeparateDatabase(User actor, CancellationToken ct)
        {
            DemandOwner(actor?.Id ?? 0);
            await _single.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var state = DesktopAccountStore.Load();
                CheckBinding(state);
                var review = _recovery;
                if (state.SignedOut || state.Completed || state.OwnerUserId != actor.Id ||
                    review == null || review.ConnectionId != state.Id)
                {
                    throw new InvalidOperationException("Дані підключення змінилися. Увійдіть у свій акаунт ще раз.");
                }
                using (var client = _clientFactory())
                {
                    await client.Send("recover", new
                    {
                        requestId = state.Id,
                        confirmSeparateDatabase = true,
                        confirmedBindingHash = "separate-database",
                        confirmedBindingRevision = review.BindingRevision
                    }, state.Proof, ct).ConfigureAwait(false);
                }
                // Once the service accepts, the review is cleared and the backoff reset, so
                // polling can continue toward approval.
                _recovery = null;
                _next = DateTime.MinValue;
                _failures = 0;
                Status(LocalizationService.T("Окрему базу підтверджено. Підключаємо онлайн-сервіси…"));
            }
            finally
            {
                _single.Release();
            }
            // Runs after the lock is released, because Tick gives up at once while the semaphore
            // is held.
            await Tick().ConfigureAwait(false);
        }

        /// <summary>
        /// Checks the credential before calling Begin. A password must be non-empty and at most 512
        /// UTF-8 bytes, and a code must be exactly six ASCII digits. Begin creates or reuses the
        /// request without the browser, and it releases the lock before this method takes it again.
        /// That is why ownership, binding and email are checked a second time on the saved state.
        /// </summary>
        private async Task NativeLogin(User actor, string email, string credential, string action,
            CancellationToken ct)
        {
            if (action == "password" && (string.IsNullOrEmpty(credential) ||
                Encoding.UTF8.GetByteCount(credential) > 512))
            {
                throw new ArgumentException("Введіть власний пароль від кабінету.");
            }
            if (action == "email-verify" && !Regex.IsMatch(credential ?? "", "^[0-9]{6}$"))
            {
                throw new ArgumentException("Введіть 6 цифр із листа.");
            }
            await Begin(actor, email, ct, false).ConfigureAwait(false);
            await _single.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                DemandOwner(actor?.Id ?? 0);
                var state = DesktopAccountStore.Load();
                CheckBinding(state);
                if (state.SignedOut || state.OwnerUserId != actor.Id ||
                    state.Email != (email ?? "").Trim().ToLowerInvariant())
                {
                    throw new InvalidOperationException("Запит входу змінився. Почніть ще раз.");
                }
                // The password or code is sent only with its own action. An email-code request
                // carries the request id alone.
                object request = action == "password"
                    ? (object)new { requestId = state.Id, password = credential }
                    : action == "email-verify"
                        ? (object)new { requestId = state.Id, code = credential }
                        : new { requestId = state.Id };
                using (var client = _clientFactory())
                {
                    var response = await client.Send(action, request, state.Proof, ct).ConfigureAwait(false);
                    // For an email-code request, the service's own message of up to 600 characters
                    // is shown, with a default if none comes back.
                    Status(action == "email-request"
                        ? DesktopAccountClient.Read(response, "message", 600) ?? "Перевірте лист із кодом входу."
                        : "Вхід підтверджено. Підключаємо ліцензію та сервіси…");
                }
                _next = DateTime.MinValue;
                _failures = 0;
            }
            finally
            {
                _single.Release();
            }
            // After an email-code request the user still has to type the code, so only password
            // and code sign-ins poll at once.
            if (action != "email-request")
            {
                await Tick().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Tells the service to drop the saved request. A 401, 403 or 410 reply is taken as already
        /// revoked. Any other error propagates with RevokePending still true, so a later Begin or
        /// Tick tries again.
        /// </summary>
        private async Task RevokeSaved(DesktopAccountConnection state, CancellationToken ct)
        {
            using (var client = _clientFactory())
            {
                try
                {
                    await client.Send("revoke", new { requestId = state.Id }, state.Proof, ct)
                        .ConfigureAwait(false);
                }
                catch (DesktopAccountApiException error) when
                    (error.Status == 401 || error.Status == 403 || error.Status == 410)
                {
                }
            }
            state.RevokePending = false;
            DesktopAccountStore.Save(state);
        }

        public async Task SignOut(User actor, CancellationToken ct)
        {
            DemandOwner(actor?.Id ?? 0);
            // Cancelled before waiting, so a poll that holds the semaphore ends sooner and the
            // lock frees up.
            _connectionCancellation.Cancel();
            await _single.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var state = DesktopAccountStore.Load();
                _recovery = null;
                // The request is only marked here. The revoke call itself happens on the next
                // tick, and the local license and database are not touched.
                if (state != null)
                {
                    state.SignedOut = true;
                    state.RevokePending = true;
                    DesktopAccountStore.Save(state);
                }
                ReserveCatalogCoordinator
                    .ForDirectory(Path.Combine(AppPaths.DataDirectory, "ReserveCash")).Stop();
                _next = DateTime.MinValue;
                _failures = 0;
                Status(
                    "Вихід з акаунта виконано. Онлайн-обмін призупинено. Локальна ліцензія та база збережені.");
                // Makes sure a timer exists to send the pending revocation.
                Start();
            }
            finally
            {
                _single.Release();
            }
        }

        /// <summary>
        /// Does one polling step. It returns without work if the coordinator is disposed, the
        /// backoff has not passed, or another operation holds the lock. After approval it runs the
        /// stages in order. Each stage is guarded by its flag and saved when done, so if a later
        /// stage throws, the next tick skips the stages already finished.
        /// </summary>
        public async Task Tick()
        {
            if (_stop.IsCancellationRequested || DateTime.UtcNow < _next || !await _single.WaitAsync(0)
                .ConfigureAwait(false)) return;
            try
            {
                var state = DesktopAccountStore.Load();
                if (state == null) return;
                if (state.SignedOut)
                {
                    // A signed-out request only gets its revocation retried here, with a 25-second
                    // limit. Nothing else runs for it.
                    if (state.RevokePending)
                    {
                        using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                        {
                            cancellation.CancelAfter(TimeSpan.FromSeconds(25));
                            await RevokeSaved(state, cancellation.Token).ConfigureAwait(false);
                        }
                    }
                    return;
                }
                if (state.Completed) return;
                CheckBinding(state);
                // The owner is checked again on every tick, so a deactivated or demoted owner
                // stops the setup with an error message.
                DemandOwner(state.OwnerUserId);
                using (var revoke = CancellationTokenSource.CreateLinkedTokenSource(
                    _stop.Token, _connectionCancellation.Token))
                using (var client = _clientFactory())
                {
                    // One 2-minute limit covers all service calls of this tick, and it is also
                    // cancelled by Dispose or SignOut.
                    revoke.CancelAfter(TimeSpan.FromMinutes(2));
                    var ct = revoke.Token;
                    var response = await client.Send("poll", new { requestId = state.Id }, state.Proof, ct)
                        .ConfigureAwait(false);
                    // Any state other than "approved" returns quietly without touching the
                    // backoff, so polling goes on every 5 seconds.
                    if (DesktopAccountClient.Read(response, "state", 512) != "approved") return;
                    // The approved profile must match the saved identities before any stage
                    // changes local settings.
                    CheckProfile(state, response);
                    // Approved is kept only in memory until the next stage saves the state.
                    state.Approved = true;
                    // A token from the service must activate. Without a token, an existing
                    // perpetual activation is accepted, and otherwise the tick fails with a
                    // support message.
                    if (!state.LicenseActivated)
                    {
                        Status("Активуємо ліцензію цього комп’ютера…");
                        string token = DesktopAccountClient.Read(response, "licenseToken", 32768);
                        var license = new LicenseService();
                        if (!string.IsNullOrWhiteSpace(token))
                        {
                            if (!license.Activate(token).IsActivated)
                            {
                                throw new InvalidDataException("Підпис ліцензії не пройшов перевірку.");
                            }
                        }
                        else if (!license.GetPerpetualStatus().IsActivated)
                        {
                            throw new InvalidOperationException(
                                "Для цієї ліцензії ще немає підписаного ключа. Зверніться до підтримки.");
                        }
                        state.LicenseActivated = true;
                        DesktopAccountStore.Save(state);
                    }
                    if (!state.ModulesPrepared)
                    {
                        // The defaults marker exists only after an earlier full connection for
                        // this reserve store. Without it, director network and purchase orders are
                        // switched on, and with it the owner's earlier module choices are kept.
                        if (!File.Exists(DefaultsMarker(state)))
                        {
                            var modules = new ModuleSettingsService().Load();
                            modules.DirectorNetwork = true;
                            modules.PurchaseOrders = true;
                            new ModuleSettingsService().Save(modules);
                            ModuleRuntime.Reload();
                        }
                        state.ModulesPrepared = true;
                        DesktopAccountStore.Save(state);
                    }
                    if (!state.DirectorConnected)
                    {
                        Status("Підключаємо кабінет директора…");
                        var director = await client.Send("director", new { requestId = state.Id }, state.Proof, ct)
                            .ConfigureAwait(false);
                        // The director cabinet must answer for the same director store id that the
                        // request was bound to.
                        if (DesktopAccountClient.Read(director, "storeId", 512) != state.DirectorStoreId)
                        {
                            throw new InvalidDataException("Сервер підтвердив інший магазин.");
                        }
                        // A store connecting for the first time gets cloud sync enabled. On
                        // reconnection, the saved cloud sync setting is kept.
                        bool enableCloud = !File.Exists(DefaultsMarker(state)) ||
                                           new CloudSyncSettingsService().Load().Enabled;
                        await new CloudSyncService()
                            .EnrollAccountAsync(
                                DesktopAccountClient.Read(director, "enrollmentTicket", 256), enableCloud, ct)
                            .ConfigureAwait(false);
                        state.DirectorConnected = true;
                        DesktopAccountStore.Save(state);
                    }
                    if (!state.ServicesConnected)
                    {
                        Status("Підключаємо резервну касу та онлайн-закупівлі…");
                        const string origin = "https://reserve.pos-cloud.example";
                        const string fallbackOrigin = "https://reserve-staging.pos-cloud.example";
                        // Reserve settings are read from the live file first and then from the
                        // pending file. The pending file keeps a generated token across retries,
                        // so a failed "complete" is repeated with the same token instead of a new
                        // one.
                        string path = RemotePurchaseConfiguration.ConnectionPath;
                        string pending = path + ".account-pending";
                        var cloud = ReserveSettingsStore.Load(path) ?? ReserveSettingsStore.Load(pending);
                        // Settings that already exist must belong to this reserve store and name
                        // one of the two accepted servers. Otherwise the tick stops without
                        // overwriting them.
                        if (cloud != null && cloud.StoreId != state.ReserveStoreId)
                        {
                            throw new InvalidDataException(
                                "Підключення резервної каси належить іншій базі. Дані збережено.");
                        }
                        if (cloud != null && cloud.Origin != origin && cloud.Origin != fallbackOrigin)
                        {
                            throw new InvalidDataException("Збережено інший сервер резервної каси. Дані збережено.");
                        }
                        if (cloud == null)
                        {
                            // A new 32-byte random token is made, encoded as unpadded base64url,
                            // and saved to the pending file before it is sent.
                            var bytes = new byte[32];
                            using (var randomness = RandomNumberGenerator.Create()) randomness.GetBytes(bytes);
                            cloud = new ReserveCloudSettings
                            {
                                Origin = origin,
                                StoreId = state.ReserveStoreId,
                                Token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_')
                            };
                            Array.Clear(bytes, 0, bytes.Length);
                            ReserveSettingsStore.Save(pending, cloud);
                        }
                        var confirmation = await client.Send("complete", new { requestId = state.Id, token = cloud.Token },
                            state.Proof, ct).ConfigureAwait(false);
                        // The service must confirm the connected flag, this reserve store id and
                        // the primary origin before the settings are treated as live.
                        if (!DesktopAccountClient.Flag(confirmation, "connected") ||
                            DesktopAccountClient.Read(confirmation, "storeId", 512) != state.ReserveStoreId ||
                            DesktopAccountClient.Read(confirmation, "origin", 512) != origin)
                        {
                            throw new InvalidDataException("Не вдалося підтвердити підключення сервісів магазину.");
                        }
                        // The settings are written to the live path only after confirmation.
                        ReserveSettingsStore.Save(path, cloud);
                        state.ServicesConnected = true;
                        DesktopAccountStore.Save(state);
                    }
                    // Defaults are applied before Completed is saved. If they throw, the
                    // connection stays unfinished and the next tick tries them again.
                    InitializeDefaults(state);
                    state.Completed = true;
                    DesktopAccountStore.Save(state);
                    _recovery = null;
                    _failures = 0;
                    Status("Акаунт підключено. Ліцензія активна, кабінет, резервна каса й онлайн-закупівлі готові до обміну.");
                    ReserveCatalogCoordinator
                        .ForDirectory(Path.Combine(AppPaths.DataDirectory, "ReserveCash"))
                        .Start(false);
                    // Online services start on the UI dispatcher, and only while the application
                    // is running and not shutting down.
                    if (System.Windows.Application.Current is App app && !app.Dispatcher.HasShutdownStarted)
                    {
                        app.Dispatcher.BeginInvoke(new Action(app.StartAccountOnlineServices));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation caused by Dispose is silent. A timeout or a sign-out cancellation
                // schedules a retry, and after a sign-out the next tick then takes the revocation
                // path.
                if (!_stop.IsCancellationRequested)
                {
                    Retry("З’єднання перервано. Повторимо підключення автоматично.");
                }
            }
            catch (DesktopAccountApiException error)
            {
                var state = DesktopAccountStore.Load();
                // A review is kept only for a 409 STORE_IDENTITY_CHANGED error that carries a
                // 64-character lowercase hex revision and belongs to an active request. Every
                // other API error clears it.
                _recovery = state != null && !state.SignedOut && error.Status == 409 &&
                    error.Code == "STORE_IDENTITY_CHANGED" && Regex.IsMatch(error.BindingRevision ?? "", "^[a-f0-9]{64}$")
                    ? new RecoveryReview
                    {
                        ConnectionId = state.Id,
                        BindingRevision = error.BindingRevision
                    }
                    : null;
                // Rejected or expired requests stop polling entirely without counting a failure.
                // The user has to start the sign-in again.
                if (error.Status == 401 || error.Status == 403 || error.Status == 410)
                {
                    _next = DateTime.MaxValue;
                    Status(error.Message + " Почніть вхід повторно.");
                }
                else
                {
                    Retry(_recovery != null
                        ? LocalizationService.T(
                            "На цьому ПК відкрита інша або нова база. Відновіть попередню локальну копію або підтвердьте підключення окремої бази. Попередня онлайн-історія збережена.")
                        : error.Message);
                }
            }
            catch (Exception error)
            {
                // Validation, binding and ownership errors raised here show their own text.
                // Anything else shows a generic message saying the local cash register keeps
                // working.
                Retry(error is InvalidOperationException || error is InvalidDataException ||
                      error is UnauthorizedAccessException
                    ? error.Message
                    : "Сервіс тимчасово недоступний. Локальна каса працює. Підключення повторимо автоматично.");
            }
            finally
            {
                _single.Release();
            }
        }

        /// <summary>
        /// Each of the six identity fields in the service reply must equal the saved value exactly,
        /// and any difference rejects the whole reply.
        /// </summary>
        internal static void CheckProfile(DesktopAccountConnection s, IDictionary<string, object> p)
        {
            foreach (var pair in new[]
            {
                new[] { "computerId", s.ComputerId }, new[] { "deviceId", s.DeviceId },
                new[] { "directorStoreId", s.DirectorStoreId }, new[] { "reserveStoreId", s.ReserveStoreId },
                new[] { "sourceId", s.SourceId }, new[] { "email", s.Email }
            })
            {
                if (!string.Equals(DesktopAccountClient.Read(p, pair[0], 512), pair[1], StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Відповідь входу не відповідає цьому акаунту, комп’ютеру або базі.");
                }
            }
        }

        /// <summary>
        /// Runs once per reserve store id. It switches on remote purchases and director management
        /// if they are off, acting as the owner, and creates catalog agent settings pointing at the
        /// desktop database if no such file exists. The marker is written last, so a failure
        /// partway reruns everything on the next tick. DemandOwner ensures the loaded owner is an
        /// active super administrator before it is used.
        /// </summary>
        private static void InitializeDefaults(DesktopAccountConnection state)
        {
            string marker = DefaultsMarker(state);
            if (File.Exists(marker)) return;
            var owner = new UserRepository().GetById(state.OwnerUserId);
            DemandOwner(state.OwnerUserId);
            var purchase = RemotePurchaseFiles.Settings();
            if (!purchase.Enabled) RemotePurchaseConfiguration.Save(owner, true, purchase.AllowedUserIds);
            if (!DirectorManagementSettings.Load().Enabled) DirectorManagementSettings.Save(owner, true);
            string catalogPath = Path.Combine(AppPaths.DataDirectory, "ReserveCash", "catalog-agent.json");
            var catalog = CatalogDisk.Load<ReserveCatalogSettings>(catalogPath, 64 * 1024 * 1024);
            if (catalog == null)
            {
                catalog = new ReserveCatalogSettings
                {
                    Enabled = true,
                    UseDesktopDatabase = true,
                    SourcePath = AppPaths.DatabasePath
                };
                CatalogDisk.Save(catalogPath, catalog);
            }
            CatalogDisk.Save(marker, new
            {
                version = 1,
                storeId = state.ReserveStoreId,
                createdUtc = DateTime.UtcNow.ToString("o")
            });
        }

        /// <summary>
        /// One marker per reserve store, for example store id "abc" gives "defaults-abc.json" in
        /// the account store folder.
        /// </summary>
        private static string DefaultsMarker(DesktopAccountConnection state)
        {
            return Path.Combine(DesktopAccountStore.Folder, "defaults-" + state.ReserveStoreId + ".json");
        }

        /// <summary>
        /// Delay is min(300, 5·2^min(n,6)) seconds for the n-th failure in a row: 10, 20, 40, 80,
        /// 160, then 300 (capped from 320). Because the timer fires every 5 seconds, work resumes
        /// at the first callback after that time.
        /// </summary>
        private void Retry(string message)
        {
            _next = DateTime.UtcNow.AddSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(++_failures, 6))));
            Status(message);
        }

        /// <summary>
        /// Cancelling the stop token ends requests in flight, makes later ticks return at once and
        /// prevents Start from creating a new timer.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            if (_timer != null) _timer.Dispose();
        }
    }
}
