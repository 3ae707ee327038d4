namespace OutPOSt.Infrastructure.RemotePurchases;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using OutPOSt.Infrastructure.ReserveCash;

/// <summary>
/// Client of the cloud exchange for remote purchases and the director cabinet. Each call posts a
/// JSON body to {origin}/api/mobile/v1/desktop/{channel}/{action} with the shop's bearer token and
/// reads a JSON reply of at most 1 MiB that must carry "ok": true. Retryable failures (5xx, 408,
/// 429, timeouts) raise RemoteTransientException with the server's Retry-After; refusals raise
/// InvalidOperationException with the server's message.
/// </summary>
public sealed class RemotePurchaseClient : IDisposable
{
    const int MaxReply = 1024 * 1024;
    readonly ReserveCloudSettings _cloud;
    readonly string _channel;
    readonly HttpClient _http;

    public RemotePurchaseClient(ReserveCloudSettings cloud, HttpMessageHandler? handler, string channel)
    {
        if (cloud == null) throw new ArgumentNullException(nameof(cloud));
        if (channel != "purchases" && channel != "director") throw new ArgumentException("channel");
        cloud.Validate();
        _cloud = cloud;
        _channel = channel;
        // Redirects are off so the bearer token never leaves the validated origin; each call sets
        // its own time limit through a linked token.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public async Task<T> Send<T>(string action, object body, CancellationToken ct) where T : class
    {
        // Actions are fixed words of the protocol ("poll", "directory/manifest", ...), never text
        // from a reply, so nothing but a plain path segment reaches the URL.
        if (string.IsNullOrEmpty(action) || !Regex.IsMatch(action, "^[a-z][a-z-]*(/[a-z][a-z-]*)?$")) throw new ArgumentException("action");
        if (!DesktopAccountStore.OnlineServicesAllowed) throw new InvalidOperationException("Увійдіть в акаунт у «Налаштування → Ліцензія», щоб відновити онлайн-обмін.");
        var json = RemotePurchaseFiles.Json();
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, _cloud.Origin + "/api/mobile/v1/desktop/" + _channel + "/" + action))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cloud.Token);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Headers.Add("X-Outpost-Store", _cloud.StoreId);
                    request.Content = new StringContent(json.Serialize(body ?? new object()), new UTF8Encoding(false), "application/json");
                    using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        int status = (int)response.StatusCode;
                        string text = await ReadBody(response, timeout.Token).ConfigureAwait(false);
                        Dictionary<string, object>? reply = null;
                        try { reply = json.Deserialize<Dictionary<string, object>>(text); }
                        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { if (response.IsSuccessStatusCode) throw new InvalidDataException("Сервіс закупівель повернув пошкоджену відповідь."); }
                        if (status >= 500 || status == 408 || status == 429)
                            throw new RemoteTransientException("Сервіс закупівель тимчасово недоступний (HTTP " + status + ").", status, RetryAfter(response));
                        if (!response.IsSuccessStatusCode || reply == null || !(reply.TryGetValue("ok", out var ok) && ok is bool && (bool)ok))
                            throw new InvalidOperationException(Message(reply, status));
                        // The reply was parsed once as a dictionary to check "ok"; typed replies are
                        // read from the same text.
                        return typeof(T) == typeof(Dictionary<string, object>) || typeof(T) == typeof(Dictionary<string, object?>)
                            ? (T)(object)reply
                            : json.Deserialize<T>(text) ?? throw new InvalidDataException("Порожня відповідь сервісу закупівель.");
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new RemoteTransientException("Час очікування сервісу закупівель минув.");
            }
        }
    }

    static async Task<string> ReadBody(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > MaxReply) throw new InvalidDataException("Сервіс закупівель повернув надто велику відповідь.");
        using (var raw = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var buffer = new MemoryStream())
        {
            var chunk = new byte[8192];
            int read;
            while ((read = await raw.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false)) > 0)
            {
                if (buffer.Length + read > MaxReply) throw new InvalidDataException("Сервіс закупівель повернув надто велику відповідь.");
                buffer.Write(chunk, 0, read);
            }
            try { return new UTF8Encoding(false, true).GetString(buffer.ToArray()); }
            catch (DecoderFallbackException) { throw new InvalidDataException("Сервіс закупівель повернув пошкоджену відповідь."); }
        }
    }

    /// <summary>
    /// Retry-After as a delay or a date, clamped to 0..3600 seconds; null when absent.
    /// </summary>
    static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var retry = response.Headers.RetryAfter;
        if (retry == null) return null;
        double seconds = retry.Delta?.TotalSeconds ?? (retry.Date.HasValue ? (retry.Date.Value - DateTimeOffset.UtcNow).TotalSeconds : 0);
        return TimeSpan.FromSeconds(Math.Max(0, Math.Min(3600, Math.Ceiling(seconds))));
    }

    static string Message(Dictionary<string, object>? reply, int status)
    {
        if (reply != null && reply.TryGetValue("error", out var error) && error is string text && text.Length > 0 && text.Length <= 600)
            return text;
        if (status == 401 || status == 403) return "Доступ до сервісу закупівель відхилено. Перевірте підключення магазину.";
        if (status == 409) return "Дані в кабінеті змінилися. Потрібна звірка.";
        return "Сервіс закупівель відхилив запит (HTTP " + status + ").";
    }

    public void Dispose() { _http.Dispose(); }
}
