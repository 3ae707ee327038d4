/*
 * Manages the accounting gateway's lifecycle from the application side. Each enable, update,
 * rebind or rotate call first probes the current database. It then writes new or edited settings
 * and protects any new secret with DPAPI, using the gateway id as entropy. For LAN/VPN it runs one
 * elevated netsh step before saving. After saving it sets or clears the per-user Run value,
 * records the enabled flag and mode in app_meta, and starts the gateway process. Settle then polls
 * the health endpoint and rebuilds the report through GetState. A secret file decrypts only under
 * the gateway id it was written with, so the secret and the settings' GatewayInstanceId must
 * always be changed together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>
    /// Switches the accounting gateway on and off for this database: its settings file, the
    /// secret (kept only protected with Windows DPAPI; the settings hold its hash), the
    /// elevated LAN/VPN set-up (URL reservation, certificate binding, firewall rule), autostart
    /// and the gateway process, and the local health test that proves the gateway answers with
    /// the current secret and identity.
    /// </summary>
    internal sealed class AccountingConnectorLifecycleService
    {
        /// <summary>
        /// Per-user Run key under HKCU; a value here makes Windows start the gateway at sign-in.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "OutPOSt Accounting Connector";
        /// <summary>
        /// The same name is used to delete and to add the inbound rule, so each provisioning
        /// replaces the earlier rule instead of adding a second one.
        /// </summary>
        private const string FirewallRule = "OutPOSt Accounting Connector";
        /// <summary>
        /// Polling window for Settle after a change; GetState and the link payload pass zero
        /// instead, which gives a single attempt.
        /// </summary>
        private static readonly TimeSpan HealthWait = TimeSpan.FromSeconds(15);
        private readonly string _configPath;

        public AccountingConnectorLifecycleService() : this(AccountingConnectorConfiguration.DefaultPath) { }
        /// <summary>
        /// The path is made absolute once, so the Run value, the gateway command line and the
        /// secret file all use the same full path.
        /// </summary>
        internal AccountingConnectorLifecycleService(string configPath) { _configPath = Path.GetFullPath(configPath); }

        /// <summary>
        /// The protected secret sits next to the settings file, so settings in another directory
        /// get their own secret file.
        /// </summary>
        private string TokenPath => Path.Combine(Path.GetDirectoryName(_configPath), "accounting-connector.secret");

        /// <summary>
        /// Builds the report in stages and returns at the first one that fails: no settings, probe
        /// not ready, identity mismatch, disabled. Only a configured, matching and enabled gateway
        /// gets a health call, and with zero wait that is one attempt.
        /// </summary>
        public AccountingConnectorState GetState()
        {
            var state = new AccountingConnectorState { Mode = "Disabled", Message = "Accounting Connector не налаштовано." };
            var probe = new AccountingConnectorDataSource().Probe(Database.EffectiveDatabasePath);
            state.SourceInstallationId = probe.SourceInstallationId; state.StoreGlobalId = probe.StoreGlobalId; state.StoreName = probe.StoreName;
            state.SchemaVersion = probe.SchemaVersion; state.OutboxEventCount = probe.OutboxEventCount; state.OutboxMaxId = probe.OutboxMaxId;
            var runtime = AccountingConnectorDiagnostics.LoadStatus();
            state.LastSuccessfulRequestAtUtc = runtime?.LastSuccessfulRequestAtUtc;
            state.LastError = runtime?.LastError;
            state.ConnectedClients = Clients();
            var configuration = TryLoad();
            if (configuration == null) return state;
            // When the settings exist but Enabled is false, the reported mode is Disabled even
            // though the saved Mode is kept.
            state.Configured = true; state.Enabled = configuration.Enabled; state.Mode = configuration.Enabled ? configuration.Mode : "Disabled";
            state.EndpointUrl = configuration.Prefix; state.GatewayInstanceId = configuration.GatewayInstanceId;
            state.InternetRelayEnabled = configuration.InternetRelayEnabled;
            // Only reports that the secret file exists; whether it decrypts for the current
            // gateway id is shown by the health result.
            state.TokenRotated = File.Exists(TokenPath);
            state.AutostartConfigured = AutostartConfigured();
            if (!probe.IsReady) { state.Message = probe.Message; return state; }
            // The installation id must match exactly; the store id is a GUID string, so its case
            // is ignored.
            if (probe.SourceInstallationId != configuration.SourceInstallationId || !string.Equals(probe.StoreGlobalId, configuration.StoreGlobalId, StringComparison.OrdinalIgnoreCase))
            {
                state.Message = "Поточна база не відповідає прив'язаному магазину. Виконайте переприв'язку.";
                return state;
            }
            if (!configuration.Enabled) { state.Message = "Accounting Connector вимкнено."; return state; }
            string error;
            state.LocalHealthPassed = Health(configuration, TimeSpan.Zero, out error);
            // A health error replaces the diagnostics error; if Health left error null, the
            // earlier value stays.
            if (!state.LocalHealthPassed) state.LastError = error ?? state.LastError;
            state.Message = state.LocalHealthPassed ? "Gateway працює та відповідає поточним секретом." : "Gateway не відповідає: " + error;
            return state;
        }

        /// <summary>
        /// The settings are rewritten only when they are currently enabled. Autostart removal and
        /// the database flags run every time, so repeating the call leaves the same result.
        /// </summary>
        public void Disable()
        {
            var configuration = TryLoad();
            if (configuration != null && configuration.Enabled)
            {
                configuration.Enabled = false;
                // The relay is cleared together with the gateway; SetInternetRelayEnabled refuses
                // to switch it back on while the gateway is disabled.
                configuration.InternetRelayEnabled = false;
                configuration.Save(_configPath);
            }
            SetAutostart(null);
            SetDatabaseFlags(false, "Disabled");
            AccountingConnectorDiagnostics.Write("disabled", "Accounting Connector вимкнено користувачем.", null);
        }

        /// <summary>A new secret replaces the old one at once; the running gateway picks it up on its next reload.</summary>
        public AccountingConnectorState RotateToken()
        {
            // Settings must exist but need not be enabled; for disabled settings Settle skips the
            // health wait because Enabled is false.
            var configuration = TryLoad() ?? throw new InvalidOperationException("Спершу увімкніть Accounting Connector.");
            var token = AccountingConnectorConfiguration.NewToken();
            configuration.TokenSha256 = AccountingConnectorConfiguration.Sha256(token);
            // The secret is protected under the unchanged gateway id, so LoadToken for that id
            // keeps working, and the settings then take the new hash.
            SaveToken(token, configuration.GatewayInstanceId);
            configuration.Save(_configPath);
            AccountingConnectorDiagnostics.Write("token-rotated", "Секрет Accounting Connector оновлено.", null);
            return Settle(configuration);
        }

        /// <summary>
        /// Makes no changes: it compares the saved identity and database path with the current
        /// database. With no settings, the previous ids are null or Guid.Empty and IdentityChanged
        /// is true.
        /// </summary>
        public AccountingConnectorRebindPreview PreviewRebindToCurrentDatabase()
        {
            var probe = new AccountingConnectorDataSource().Probe(Database.EffectiveDatabasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message);
            var configuration = TryLoad();
            return new AccountingConnectorRebindPreview
            {
                PreviousGatewayInstanceId = configuration?.GatewayInstanceId,
                PreviousSourceInstallationId = configuration?.SourceInstallationId ?? Guid.Empty,
                PreviousStoreGlobalId = configuration?.StoreGlobalId,
                CurrentSourceInstallationId = probe.SourceInstallationId,
                CurrentStoreGlobalId = probe.StoreGlobalId,
                CurrentStoreName = probe.StoreName,
                IdentityChanged = configuration == null || configuration.SourceInstallationId != probe.SourceInstallationId
                    || !string.Equals(configuration.StoreGlobalId, probe.StoreGlobalId, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Path.GetFullPath(configuration.DatabasePath), Path.GetFullPath(Database.EffectiveDatabasePath), StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Binds the gateway to the current database under a new gateway id and secret, so an
        /// accounting program linked to the previous shop no longer gets data.
        /// </summary>
        public AccountingConnectorState RebindToCurrentDatabase()
        {
            // Unlike the enable paths, this needs existing settings and keeps their Mode, Prefix,
            // certificate and allowed addresses; only the identity, database path, gateway id and
            // secret change.
            var configuration = TryLoad() ?? throw new InvalidOperationException("Спершу увімкніть Accounting Connector.");
            var probe = new AccountingConnectorDataSource().Probe(Database.EffectiveDatabasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message);
            // Enabled is not changed below, so an enabled gateway is always launched with the
            // replacement pause and a disabled one is not launched.
            var wasRunning = configuration.Enabled;
            configuration.DatabasePath = probe.DatabasePath;
            configuration.SourceInstallationId = probe.SourceInstallationId;
            configuration.StoreGlobalId = probe.StoreGlobalId;
            // A new gateway id changes the DPAPI entropy, so the old secret file no longer
            // decrypts, and a running gateway sees a changed id on its reload.
            configuration.GatewayInstanceId = Guid.NewGuid().ToString("D");
            configuration.InternetRelayEnabled = false;
            var token = AccountingConnectorConfiguration.NewToken();
            configuration.TokenSha256 = AccountingConnectorConfiguration.Sha256(token);
            SaveToken(token, configuration.GatewayInstanceId);
            configuration.Save(_configPath);
            AccountingConnectorDiagnostics.Write("rebound", "Accounting Connector переприв'язано до поточної бази.", null);
            if (configuration.Enabled) Launch(configuration, wasRunning);
            return Settle(configuration);
        }

        /// <summary>Loopback address of the gateway when the accounting program runs on this PC.</summary>
        internal const string SamePcPrefix = "http://127.0.0.1:47831/";

        /// <summary>
        /// Switches the gateway on for an accounting program on this PC: loopback HTTP only, a new
        /// gateway id and secret, autostart, then the local health test.
        /// </summary>
        public AccountingConnectorState EnableSamePc()
        {
            // Always builds fresh settings instead of editing the old ones, so any earlier prefix,
            // certificate, allowed addresses and relay flag are dropped; previous only decides
            // whether a running gateway is being replaced.
            var probe = new AccountingConnectorDataSource().Probe(Database.EffectiveDatabasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message);
            var previous = TryLoad();
            var configuration = new AccountingConnectorConfiguration
            {
                Enabled = true, Mode = "SamePc", Prefix = SamePcPrefix, GatewayInstanceId = Guid.NewGuid().ToString("D"),
                DatabasePath = probe.DatabasePath, SourceInstallationId = probe.SourceInstallationId, StoreGlobalId = probe.StoreGlobalId
            };
            var token = AccountingConnectorConfiguration.NewToken();
            configuration.TokenSha256 = AccountingConnectorConfiguration.Sha256(token);
            // Validates before anything is written, so invalid settings leave the old secret,
            // settings and autostart as they were.
            configuration.DemandValid();
            SaveToken(token, configuration.GatewayInstanceId);
            configuration.Save(_configPath);
            SetAutostart(configuration);
            SetDatabaseFlags(true, "SamePc");
            AccountingConnectorDiagnostics.Write("enabled", "Accounting Connector увімкнено для цього ПК.", null);
            Launch(configuration, previous != null && previous.Enabled);
            return Settle(configuration);
        }

        /// <summary>
        /// Always a new setup with a fresh gateway id and secret, whatever was configured before.
        /// </summary>
        public AccountingConnectorState EnableLanVpn(string endpointUrl, string certificateThumbprint, string remoteAddresses)
        {
            return ApplyLanVpn(endpointUrl, certificateThumbprint, remoteAddresses, false);
        }

        /// <summary>
        /// Changes the address, certificate or allowed addresses of an active LAN/VPN gateway and
        /// keeps its gateway id and secret.
        /// </summary>
        public AccountingConnectorState UpdateLanVpn(string endpointUrl, string certificateThumbprint, string remoteAddresses)
        {
            return ApplyLanVpn(endpointUrl, certificateThumbprint, remoteAddresses, true);
        }

        /// <summary>
        /// The link the accounting PC imports: the live HTTPS endpoint, the pinned certificate,
        /// the identity and the current secret. Refused unless the gateway answers now.
        /// </summary>
        public string CreateLanVpnProtectedLinkPayload()
        {
            var configuration = TryLoad();
            if (configuration == null || !configuration.Enabled || configuration.Mode != "LanVpn") throw new InvalidOperationException("LAN/VPN-підключення не активне.");
            // With zero wait this is one attempt, so a link is issued only when the endpoint
            // answers now with the saved identity and the pinned certificate.
            if (!Health(configuration, TimeSpan.Zero, out var error)) throw new InvalidOperationException("HTTPS Gateway не відповідає: " + error);
            var token = LoadToken(configuration.GatewayInstanceId);
            var probe = AccountingConnectorCommand.DemandSource(configuration);
            // The payload carries the plaintext secret, so the returned string needs the same care
            // as the secret itself.
            return AccountingConnectorJson.Serialize(new Dictionary<string, object>
            {
                { "format", "outpost-accounting-link" }, { "version", 1 }, { "mode", "LanVpn" },
                { "endpoint", configuration.Prefix }, { "certificateThumbprint", configuration.CertificateThumbprint },
                { "gatewayInstanceId", configuration.GatewayInstanceId }, { "sourceInstallationId", configuration.SourceInstallationId.ToString("D") },
                { "storeGlobalId", configuration.StoreGlobalId }, { "storeName", probe.StoreName }, { "token", token }
            });
        }

        /// <summary>
        /// Turning the relay off works on disabled settings, but turning it on needs them enabled;
        /// only the settings file changes, with no launch, autostart or health check.
        /// </summary>
        public void SetInternetRelayEnabled(bool enabled)
        {
            var configuration = TryLoad() ?? throw new InvalidOperationException("Спершу увімкніть Accounting Connector.");
            if (enabled && !configuration.Enabled) throw new InvalidOperationException("Спершу увімкніть Accounting Connector.");
            configuration.InternetRelayEnabled = enabled;
            configuration.Save(_configPath);
        }

        /// <summary>The secret of the current gateway, for this Windows user only.</summary>
        internal string LoadToken(string gatewayInstanceId)
        {
            // CurrentUser scope lets only the same Windows user decrypt, and the entropy ties the
            // file to one gateway id; both failures surface as InvalidOperationException.
            if (!File.Exists(TokenPath)) throw new InvalidOperationException("Секрет Accounting Connector відсутній. Оновіть секрет.");
            try
            {
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), Entropy(gatewayInstanceId), DataProtectionScope.CurrentUser);
                // The plaintext bytes are zeroed after decoding; the returned string itself cannot
                // be cleared.
                try { return Encoding.UTF8.GetString(plain); } finally { Array.Clear(plain, 0, plain.Length); }
            }
            catch (CryptographicException) { throw new InvalidOperationException("Секрет Accounting Connector належить іншому шлюзу або користувачу. Оновіть секрет."); }
        }

        private AccountingConnectorState ApplyLanVpn(string endpointUrl, string certificateThumbprint, string remoteAddresses, bool update)
        {
            // Validation, probe and update checks come first, then the settings are filled and
            // elevated provisioning runs; Save comes only after that, so a refused UAC prompt
            // leaves the settings file unchanged, though a new setup's secret file is already
            // written.
            var plan = AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(endpointUrl, certificateThumbprint, remoteAddresses);
            // Once Ready is true, plan.Tls is used below without a null check.
            if (!plan.Ready) throw new InvalidOperationException(plan.Tls?.Message ?? "LAN/VPN endpoint не готовий.");
            var probe = new AccountingConnectorDataSource().Probe(Database.EffectiveDatabasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message);
            var previous = TryLoad();
            if (update && (previous == null || !previous.Enabled || previous.Mode != "LanVpn")) throw new InvalidOperationException("LAN/VPN-підключення ще не активне.");
            var configuration = update ? previous : new AccountingConnectorConfiguration { GatewayInstanceId = Guid.NewGuid().ToString("D") };
            configuration.Enabled = true;
            configuration.Mode = "LanVpn";
            configuration.Prefix = plan.Tls.EndpointUrl;
            configuration.CertificateThumbprint = plan.Tls.CertificateThumbprint;
            configuration.AllowedRemoteAddresses = new List<string>(plan.FirewallRemoteAddresses.Split(','));
            configuration.DatabasePath = probe.DatabasePath;
            configuration.SourceInstallationId = probe.SourceInstallationId;
            configuration.StoreGlobalId = probe.StoreGlobalId;
            // An update keeps the existing secret, which stays valid because the gateway id is
            // unchanged.
            if (!update)
            {
                var token = AccountingConnectorConfiguration.NewToken();
                configuration.TokenSha256 = AccountingConnectorConfiguration.Sha256(token);
                SaveToken(token, configuration.GatewayInstanceId);
            }
            configuration.DemandValid();
            // The old prefix is passed so its URL reservation is deleted even when the address
            // changed.
            Provision(new Uri(configuration.Prefix), configuration.CertificateThumbprint, plan.FirewallRemoteAddresses, previous?.Prefix);
            configuration.Save(_configPath);
            SetAutostart(configuration);
            SetDatabaseFlags(true, "LanVpn");
            Launch(configuration, previous != null && previous.Enabled);
            return Settle(configuration);
        }

        /// <summary>One elevated step (UAC): URL reservation for this user, certificate binding on the port and the inbound firewall rule limited to the allowed addresses.</summary>
        private static void Provision(Uri endpoint, string thumbprint, string remoteAddresses, string previousPrefix)
        {
            // Builds one cmd.exe line. The cleanup deletes are joined with '&' and their output is
            // discarded, so a missing reservation, binding or rule does not stop the run. The
            // three adds are joined with '&&', so the first failure skips the rest and its code
            // becomes the exit code.
            var user = Environment.UserDomainName + "\\" + Environment.UserName;
            var port = endpoint.Port.ToString(CultureInfo.InvariantCulture);
            var commands = new List<string>();
            if (!string.IsNullOrEmpty(previousPrefix)) commands.Add("netsh http delete urlacl url=" + previousPrefix);
            // The new URL is deleted too, so the later add does not fail on an existing
            // reservation.
            commands.Add("netsh http delete urlacl url=" + endpoint.AbsoluteUri);
            commands.Add("netsh http delete sslcert ipport=0.0.0.0:" + port);
            commands.Add("netsh advfirewall firewall delete rule name=\"" + FirewallRule + "\"");
            var required = "netsh http add urlacl url=" + endpoint.AbsoluteUri + " user=\"" + user + "\""
                + " && netsh http add sslcert ipport=0.0.0.0:" + port + " certhash=" + thumbprint + " appid={5A0F3E4C-7D2B-4E8A-9C1F-0B7D5E3A2C61} certstorename=MY"
                + " && netsh advfirewall firewall add rule name=\"" + FirewallRule + "\" dir=in action=allow protocol=TCP localport=" + port + " remoteip=" + remoteAddresses;
            // The runas verb with shell execute raises the UAC prompt; declining it makes
            // Process.Start throw Win32Exception, which becomes the cancel message below.
            var info = new ProcessStartInfo("cmd.exe", "/c (" + string.Join(" & ", commands) + ") >nul 2>&1 & " + required)
            { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            Process process;
            try { process = Process.Start(info); }
            catch (System.ComponentModel.Win32Exception) { throw new InvalidOperationException("Налаштування LAN/VPN скасовано: потрібні права адміністратора Windows."); }
            using (process)
            {
                // Waits at most 120000 ms, two minutes; a null process is treated the same as a
                // timeout.
                if (process == null || !process.WaitForExit(120000)) throw new InvalidOperationException("Налаштування LAN/VPN не завершилося вчасно.");
                if (process.ExitCode != 0) throw new InvalidOperationException("Windows не прийняв налаштування LAN/VPN (код " + process.ExitCode + ").");
            }
        }

        /// <summary>
        /// Starts the gateway with no window and the same arguments as the Run value. The handle is
        /// disposed at once, and the start is judged only by later health polling.
        /// </summary>
        private void Launch(AccountingConnectorConfiguration configuration, bool replacing)
        {
            // A running gateway stops itself on its next settings reload when the id or address
            // changed; the new one starts after that.
            if (replacing) Thread.Sleep(TimeSpan.FromSeconds(6));
            var executable = AccountingConnectorExecutable.ForConfig(_configPath);
            Process.Start(new ProcessStartInfo(executable, AccountingConnectorCommand.Switch + " \"" + _configPath + "\"") { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }

        /// <summary>Waits for the gateway to answer with the new settings, then reports the state.</summary>
        private AccountingConnectorState Settle(AccountingConnectorConfiguration configuration)
        {
            // A failure here is only logged; the caller still gets a state, and its
            // LocalHealthPassed comes from GetState's own single check.
            if (configuration.Enabled && !Health(configuration, HealthWait, out var error))
                AccountingConnectorDiagnostics.Write("health-failed", "Локальна перевірка Gateway не пройдена.", new InvalidOperationException(error));
            return GetState();
        }

        /// <summary>
        /// Loads the secret first, so a missing or undecryptable secret fails with no HTTP call.
        /// Then it sends GET Prefix + "v1/health" with a bearer token every 500 ms until success or
        /// the deadline. The deadline is checked after each attempt, so zero wait still makes one
        /// attempt. With 15 s wait and 5 s timeouts, the worst case is about 20 s.
        /// </summary>
        private bool Health(AccountingConnectorConfiguration configuration, TimeSpan wait, out string error)
        {
            error = null;
            string token;
            try { token = LoadToken(configuration.GatewayInstanceId); }
            catch (InvalidOperationException ex) { error = ex.Message; return false; }
            var until = DateTime.UtcNow + wait;
            do
            {
                try
                {
                    // Each attempt gets a new handler and client. Redirects are not followed, so a
                    // 3xx answer is reported as an HTTP error.
                    var handler = new HttpClientHandler { AllowAutoRedirect = false };
                    // In LAN/VPN mode the certificate must pass normal validation and also carry
                    // the saved thumbprint; SamePc uses plain HTTP, where this callback plays no
                    // part.
                    if (configuration.Mode == "LanVpn")
                        handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                            errors == System.Net.Security.SslPolicyErrors.None && string.Equals(certificate?.Thumbprint, configuration.CertificateThumbprint, StringComparison.OrdinalIgnoreCase);
                    using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) })
                    using (var request = new HttpRequestMessage(HttpMethod.Get, configuration.Prefix + "v1/health"))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        using (var response = client.SendAsync(request).GetAwaiter().GetResult())
                        {
                            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            if (response.IsSuccessStatusCode)
                            {
                                var health = AccountingConnectorJson.Deserialize<Dictionary<string, object>>(body);
                                // Success needs the gateway id to match as an exact string and the
                                // installation id as a parsed GUID, so a gateway answering with
                                // other settings on the same address counts as a failure.
                                if (health.TryGetValue("GatewayInstanceId", out var gateway) && Convert.ToString(gateway, CultureInfo.InvariantCulture) == configuration.GatewayInstanceId
                                    && health.TryGetValue("SourceInstallationId", out var source) && Guid.TryParse(Convert.ToString(source, CultureInfo.InvariantCulture), out var sourceId) && sourceId == configuration.SourceInstallationId)
                                    return true;
                                error = "Gateway відповів іншою ідентичністю.";
                            }
                            else error = "Gateway відповів HTTP " + (int)response.StatusCode + ".";
                        }
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException || ex is InvalidDataException || ex is IOException)
                {
                    // Only network, timeout, JSON and IO errors are retried; any other exception
                    // leaves Health and reaches the caller.
                    error = ex.GetBaseException().Message;
                }
                if (DateTime.UtcNow >= until) break;
                Thread.Sleep(500);
            } while (true);
            return false;
        }

        /// <summary>
        /// A missing file means not configured and gives null; a file that exists but is oversized
        /// or malformed throws from Load instead.
        /// </summary>
        private AccountingConnectorConfiguration TryLoad()
        {
            return File.Exists(_configPath) ? AccountingConnectorConfiguration.Load(_configPath) : null;
        }

        /// <summary>
        /// Writes to a .tmp file and then replaces or moves it, so the secret path holds either the
        /// old or the new blob, never a half-written one.
        /// </summary>
        private void SaveToken(string token, string gatewayInstanceId)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
            var plain = Encoding.UTF8.GetBytes(token);
            try
            {
                var temp = TokenPath + ".tmp";
                File.WriteAllBytes(temp, ProtectedData.Protect(plain, Entropy(gatewayInstanceId), DataProtectionScope.CurrentUser));
                if (File.Exists(TokenPath)) File.Replace(temp, TokenPath, null); else File.Move(temp, TokenPath);
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// A new gateway id from enable or rebind changes this entropy, so older secret files fail
        /// to decrypt.
        /// </summary>
        private static byte[] Entropy(string gatewayInstanceId) { return Encoding.UTF8.GetBytes("OutPOSt.AccountingConnector.v1\n" + gatewayInstanceId); }

        /// <summary>
        /// Read errors and bad JSON give an empty list, so the state report still builds.
        /// </summary>
        private static IReadOnlyList<AccountingConnectorClientActivity> Clients()
        {
            try
            {
                return File.Exists(AccountingConnectorCommand.ClientsPath)
                    ? AccountingConnectorJson.Deserialize<List<AccountingConnectorClientActivity>>(File.ReadAllText(AccountingConnectorCommand.ClientsPath, Encoding.UTF8))
                    : new List<AccountingConnectorClientActivity>();
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException) { return new List<AccountingConnectorClientActivity>(); }
        }

        private static bool AutostartConfigured()
        {
            // Checks only that the value exists, not that it points at the current executable or
            // settings path.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)) return key?.GetValue(RunValue) != null;
        }

        private void SetAutostart(AccountingConnectorConfiguration configuration)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Null or disabled settings remove the value; otherwise both paths are quoted, so
                // spaces in either survive.
                if (configuration == null || !configuration.Enabled) { if (key.GetValue(RunValue) != null) key.DeleteValue(RunValue); return; }
                key.SetValue(RunValue, "\"" + AccountingConnectorExecutable.ForConfig(_configPath) + "\" " + AccountingConnectorCommand.Switch + " \"" + _configPath + "\"");
            }
        }

        /// <summary>
        /// Upserts both app_meta keys in one write transaction, so the flag ("1" or "0") and the
        /// mode change together.
        /// </summary>
        private static void SetDatabaseFlags(bool enabled, string mode)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "INSERT INTO app_meta(key,value) VALUES('accounting_connector_enabled',@enabled) ON CONFLICT(key) DO UPDATE SET value=excluded.value;" +
                    "INSERT INTO app_meta(key,value) VALUES('accounting_connector_mode',@mode) ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
                command.Parameters.AddWithValue("@enabled", enabled ? "1" : "0");
                command.Parameters.AddWithValue("@mode", mode);
                command.ExecuteNonQuery();
                tx.Commit();
            }
        }
    }
}
