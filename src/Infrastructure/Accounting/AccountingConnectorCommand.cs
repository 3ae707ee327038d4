/*
 * Runs the gateway as a blocking command. Run checks the arguments, loads and validates the
 * settings, and checks the database through DemandSource before any listener exists. Gateway.Serve
 * then accepts requests on one thread and hands each one to the thread pool. A timer re-reads the
 * settings every ReloadInterval and either swaps in the new object or calls Stop, which ends the
 * accept loop. Each request works on one snapshot of the settings and must pass the address,
 * token, method and path checks before DemandSource runs again and data is read.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>
    /// "OutPOSt.exe --accounting-connector [config]" runs the read-only accounting gateway
    /// instead of the program: an HTTP(S) listener that gives the accounting program the
    /// outbox events and counterparties of one database, to clients with the bearer token.
    /// The settings are re-read every few seconds, so disabling or a new token takes effect
    /// without a restart. Exit codes: 0 stopped because disabled, 2 bad arguments, 3 invalid
    /// settings or database, 1 other failure.
    /// </summary>
    public static class AccountingConnectorCommand
    {
        public const string Switch = "--accounting-connector";
        private static readonly TimeSpan ReloadInterval = TimeSpan.FromSeconds(5);

        public static bool IsRequested(string[] args)
        {
            // Only the first argument is compared, ignoring case, so "--ACCOUNTING-CONNECTOR" also
            // matches; a null or empty array is not a request.
            return args != null && args.Length > 0 && string.Equals(args[0], Switch, StringComparison.OrdinalIgnoreCase);
        }

        public static int Run(string[] args)
        {
            // At most one extra argument, the settings path, is accepted, so three or more
            // arguments return 2.
            if (!IsRequested(args) || args.Length > 2) return 2;
            string configPath = args.Length == 2 ? args[1] : AccountingConnectorConfiguration.DefaultPath;
            AccountingConnectorConfiguration configuration;
            try
            {
                configuration = AccountingConnectorConfiguration.Load(configPath);
                configuration.DemandValid();
                // Enabled is checked after DemandValid, so settings that are invalid but disabled
                // still give 3, while valid disabled settings never touch the database.
                if (!configuration.Enabled) { AccountingConnectorDiagnostics.Write("disabled", "Accounting Connector вимкнено.", null); return 0; }
                DemandSource(configuration);
            }
            catch (Exception ex)
            {
                // Every exception from loading, validation or the database check becomes 3, kept
                // apart from failures while serving, which become 1.
                AccountingConnectorDiagnostics.Write("invalid-config", "Налаштування або база Accounting Connector некоректні.", ex);
                return 3;
            }
            try
            {
                using (var gateway = new Gateway(configPath, configuration))
                    return gateway.Serve();
            }
            catch (Exception ex)
            {
                AccountingConnectorDiagnostics.Write("failed", "Accounting Connector зупинено через помилку.", ex);
                return 1;
            }
        }

        /// <summary>The database must be ready and still be the shop the gateway was bound to.</summary>
        internal static AccountingConnectorProbe DemandSource(AccountingConnectorConfiguration configuration)
        {
            var probe = new AccountingConnectorDataSource().CheckReadiness(configuration.DatabasePath);
            if (!probe.IsReady) throw new InvalidOperationException(probe.Message);
            // Both the installation id and the store id must match the bound values, the store id
            // ignoring case. Handle also calls this on every request, so a database that changes
            // under a running gateway makes requests fail with 503.
            if (probe.SourceInstallationId != configuration.SourceInstallationId || !string.Equals(probe.StoreGlobalId, configuration.StoreGlobalId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("База OutPOSt не відповідає прив'язаному магазину. Потрібне контрольоване перепідключення.");
            return probe;
        }

        internal static string ClientsPath => Path.Combine(AppPaths.DataDirectory, "accounting-connector-clients.json");

        private sealed class Gateway : IDisposable
        {
            private readonly string _configPath;
            private readonly HttpListener _listener = new HttpListener();
            private readonly AccountingConnectorDataSource _source = new AccountingConnectorDataSource();
            /// <summary>
            /// Keyed by the remote address text and kept only in memory; the file at ClientsPath is
            /// rewritten from it and never read back.
            /// </summary>
            private readonly ConcurrentDictionary<string, AccountingConnectorClientActivity> _clients = new ConcurrentDictionary<string, AccountingConnectorClientActivity>();
            /// <summary>
            /// Volatile because Reload replaces it on a timer thread while Handle reads it on pool
            /// threads.
            /// </summary>
            private volatile AccountingConnectorConfiguration _configuration;
            private volatile bool _stopping;

            public Gateway(string configPath, AccountingConnectorConfiguration configuration)
            {
                _configPath = configPath; _configuration = configuration;
                // The prefix is registered once; Reload stops the gateway when the prefix changes
                // instead of adding a new one.
                _listener.Prefixes.Add(configuration.Prefix);
            }

            public int Serve()
            {
                _listener.Start();
                AccountingConnectorDiagnostics.Write("listening", "Accounting Connector слухає " + _configuration.Prefix, null);
                // The timer first fires one interval after start and is disposed when the loop
                // exits.
                using (new Timer(_ => Reload(), null, ReloadInterval, ReloadInterval))
                {
                    while (!_stopping)
                    {
                        HttpListenerContext context;
                        // Listener exceptions are swallowed only once _stopping is set; any other
                        // failure propagates to Run, which returns 1.
                        try { context = _listener.GetContext(); }
                        catch (HttpListenerException) when (_stopping) { break; }
                        catch (ObjectDisposedException) when (_stopping) { break; }
                        // context is declared inside the loop, so each queued lambda captures its
                        // own request.
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                }
                AccountingConnectorDiagnostics.Write("stopped", "Accounting Connector зупинено.", null);
                return 0;
            }

            private void Reload()
            {
                try
                {
                    var next = AccountingConnectorConfiguration.Load(_configPath);
                    next.DemandValid();
                    // Disabling, or a new prefix or gateway instance id, ends the gateway. Other
                    // changes, such as a new token, reach the next request through the replaced
                    // snapshot.
                    if (!next.Enabled || next.Prefix != _configuration.Prefix || next.GatewayInstanceId != _configuration.GatewayInstanceId) Stop();
                    else _configuration = next;
                }
                catch (Exception ex)
                {
                    // Settings that fail to load or validate stop the gateway rather than leaving
                    // the old settings running.
                    AccountingConnectorDiagnostics.Write("invalid-config", "Налаштування Accounting Connector змінено некоректно; шлюз зупинено.", ex);
                    Stop();
                }
            }

            private void Stop()
            {
                // Set before the listener stops, so the GetContext exception that follows is
                // treated as shutdown by the filters in Serve.
                _stopping = true;
                // Stop can run twice, from Reload and then from Dispose; the catch covers a
                // listener that is already disposed.
                try { _listener.Stop(); } catch (ObjectDisposedException) { }
            }

            private void Handle(HttpListenerContext context)
            {
                // Read once, so every check and the data read in this request use the same
                // settings even if Reload swaps them midway.
                var configuration = _configuration;
                var response = context.Response;
                try
                {
                    var request = context.Request;
                    var remote = request.RemoteEndPoint?.Address;
                    if (remote == null || (configuration.Mode == "SamePc" && !IPAddress.IsLoopback(remote))
                        || (configuration.Mode == "LanVpn" && !IPAddress.IsLoopback(remote) && !AccountingLanVpnProvisioningPolicy.Allows(configuration.AllowedRemoteAddresses, remote)))
                    { Reply(response, 403, new { Error = "Адресу клієнта не дозволено." }); return; }
                    var header = request.Headers["Authorization"] ?? "";
                    // Checked after the address and before the method, so a non-GET from a client
                    // without a token gets 401, not 405. The scheme must be exactly "Bearer " with
                    // one space; the trimmed remainder goes to TokenMatches.
                    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !configuration.TokenMatches(header.Substring(7).Trim()))
                    { Reply(response, 401, new { Error = "Потрібен чинний ключ доступу." }); return; }
                    if (request.HttpMethod != "GET") { Reply(response, 405, new { Error = "Шлюз лише для читання." }); return; }
                    var path = request.Url.AbsolutePath.Substring(new Uri(configuration.Prefix).AbsolutePath.Length).Trim('/');
                    // Runs before routing, so a database that is not ready or belongs to another
                    // shop turns even unknown paths into 503 instead of 404.
                    var probe = DemandSource(configuration);
                    object body;
                    switch (path)
                    {
                        case "v1/health":
                            body = new { ProtocolVersion = AccountingConnectorProtocol.Version, configuration.GatewayInstanceId, probe.SourceInstallationId, probe.StoreGlobalId, probe.StoreName, probe.SchemaVersion, probe.OutboxMaxId };
                            break;
                        case "v1/events":
                            // NumberStyles.None rejects signs, spaces and separators, so "-1" or "
                            // 10" give 400. A missing parameter keeps 0 or 500.
                            long cursor = 0; int limit = 500;
                            if ((request.QueryString["cursor"] != null && !long.TryParse(request.QueryString["cursor"], NumberStyles.None, CultureInfo.InvariantCulture, out cursor))
                                || (request.QueryString["limit"] != null && !int.TryParse(request.QueryString["limit"], NumberStyles.None, CultureInfo.InvariantCulture, out limit)))
                            { Reply(response, 400, new { Error = "Некоректні cursor або limit." }); return; }
                            body = _source.ReadBatch(configuration.DatabasePath, cursor, limit);
                            break;
                        case "v1/counterparties":
                            body = _source.ReadCounterparties(configuration.DatabasePath);
                            break;
                        default:
                            Reply(response, 404, new { Error = "Невідомий запит." }); return;
                    }
                    // Only requests that reached a known route are recorded; rejected requests and
                    // 404s are not.
                    Remember(remote.ToString(), path);
                    Reply(response, 200, body);
                    AccountingConnectorDiagnostics.Write("request-ok", path, null);
                }
                catch (Exception ex)
                {
                    AccountingConnectorDiagnostics.Write("request-failed", "Запит до Accounting Connector не виконано.", ex);
                    // The fallback Reply can itself fail, for example after the output stream was
                    // already closed, and that failure is ignored.
                    try { Reply(response, 503, new { Error = "Джерело OutPOSt тимчасово недоступне." }); } catch (Exception) { }
                }
            }

            private void Remember(string address, string path)
            {
                // The update builds a new record instead of changing the old one.
                // ConcurrentDictionary may rerun the lambda under contention. A third request from
                // one address gives RequestCount 3.
                var activity = _clients.AddOrUpdate(address,
                    _ => new AccountingConnectorClientActivity { RemoteAddress = address, LastPath = path, LastRequestAtUtc = DateTime.UtcNow.ToString("o"), RequestCount = 1 },
                    (_, old) => new AccountingConnectorClientActivity { RemoteAddress = address, LastPath = path, LastRequestAtUtc = DateTime.UtcNow.ToString("o"), RequestCount = old.RequestCount + 1 });
                try
                {
                    // A unique temporary name per call keeps concurrent calls from writing the
                    // same file. The finished file then replaces ClientsPath or is moved into
                    // place. Write errors are ignored so the request still succeeds.
                    var temp = ClientsPath + ".tmp-" + Guid.NewGuid().ToString("N");
                    File.WriteAllText(temp, AccountingConnectorJson.Serialize(_clients.Values.OrderBy(x => x.RemoteAddress).ToList()), new UTF8Encoding(false));
                    if (File.Exists(ClientsPath)) File.Replace(temp, ClientsPath, null); else File.Move(temp, ClientsPath);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            private static void Reply(HttpListenerResponse response, int status, object body)
            {
                var bytes = Encoding.UTF8.GetBytes(AccountingConnectorJson.Serialize(body));
                response.StatusCode = status;
                response.ContentType = "application/json; charset=utf-8";
                response.Headers["Cache-Control"] = "no-store";
                // The length is the byte count, not the character count; each Cyrillic letter in
                // the error texts takes two UTF-8 bytes.
                response.ContentLength64 = bytes.Length;
                // Disposing the output stream completes the response.
                using (var output = response.OutputStream) output.Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Stop runs first so that Serve's loop sees _stopping before the listener is disposed.
            /// </summary>
            public void Dispose() { Stop(); ((IDisposable)_listener).Dispose(); }
        }
    }
}
