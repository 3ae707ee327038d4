/*
 * Talks to a desktop-account web service through JSON POSTs, and keeps the resulting connection
 * record on disk, encrypted for the current Windows user. DesktopAccountClient.Send posts one of a
 * fixed set of actions and parses a size-limited reply into a dictionary. Any reply that is not a
 * successful status with "ok" true becomes a DesktopAccountApiException. Read, Flag and
 * ApprovalUri then pull checked values out of that dictionary. DesktopAccountStore writes a
 * DesktopAccountConnection with DPAPI and fixed entropy through a temp file, and Load reverses
 * this and rejects records that fail shape checks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace OutPOSt.Infrastructure {
    /// <summary>
    /// Record persisted by DesktopAccountStore; Load rejects it unless Version is 1, Id is a
    /// hyphenated GUID, Proof is exactly 43 characters of A-Z, a-z, 0-9, '_' or '-', and
    /// OwnerUserId is at least 1.
    /// </summary>
    public sealed class DesktopAccountConnection {
        public int Version { get; set; } = 1;
        public string Id { get; set; }
        public string Proof { get; set; }
        public string Email { get; set; }
        public string ComputerId { get; set; }
        public string DeviceId { get; set; }
        public string DirectorStoreId { get; set; }
        public string ReserveStoreId { get; set; }
        public string SourceId { get; set; }
        public string DeviceName { get; set; }
        public string StoreName { get; set; }
        public DateTime CreatedUtc { get; set; }
        public long OwnerUserId { get; set; }
        public bool Approved { get; set; }
        public bool LicenseActivated { get; set; }
        public bool ModulesPrepared { get; set; }
        public bool DirectorConnected { get; set; }
        public bool ServicesConnected { get; set; }
        public bool Completed { get; set; }
        public bool SignedOut { get; set; }
        public bool RevokePending { get; set; }
        public bool Started { get; set; }
        public DateTime PendingExpiresUtc { get; set; }
    }

    /// <summary>
    /// Status is the HTTP status code; Code and BindingRevision come from the body's "code" and
    /// "bindingRevision" fields, and either may be null.
    /// </summary>
    public sealed class DesktopAccountApiException : InvalidOperationException {
        public int Status { get; }
        public string Code { get; }
        public string BindingRevision { get; }
        public DesktopAccountApiException(int status, string message, string code = null, string bindingRevision = null) : base(message) {
            Status = status;
            Code = code;
            BindingRevision = bindingRevision;
        }
    }

    public sealed class DesktopAccountClient : IDisposable {
        public const string Origin = "https://account.example";
        private readonly HttpClient _http;
        /// <summary>
        /// The 131072 length limit matches the byte cap Send applies to response bodies.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 131072, RecursionLimit = 12 };

        /// <summary>
        /// The default handler turns off redirects, cookies and decompression, so a 3xx reply
        /// reaches Send as a non-success status and Content-Length counts the bytes actually
        /// received; a supplied handler replaces all of these settings.
        /// </summary>
        public DesktopAccountClient(HttpMessageHandler handler = null) {
            _http = new HttpClient(handler ?? new HttpClientHandler {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.None
            }) { Timeout = TimeSpan.FromSeconds(25) };
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> Send(string action, object body, string proof, CancellationToken ct) {
            // Only these action names may be appended to the request path; anything else throws
            // before a request is built.
            if (action != "start" && action != "poll" && action != "profile" && action != "director" && action != "complete" && action != "revoke" && action != "password" && action != "email-request" && action != "email-verify" && action != "recover") throw new ArgumentException("action");
            using (var request = new HttpRequestMessage(HttpMethod.Post, Origin + "/api/desktop-account/" + action)) {
                // With a null proof the request carries no Authorization header.
                if (proof != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", proof);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                request.Content = new StringContent(_json.Serialize(body), new UTF8Encoding(false, true), "application/json");
                using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false)) {
                    // When the header is absent, ContentLength is null, the comparison is false,
                    // and only the read loop enforces the cap.
                    if (response.Content.Headers.ContentLength > 131072) throw new InvalidDataException("Сервіс повернув надто велику відповідь.");
                    using (var limitedCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var buffer = new MemoryStream()) {
                        // ResponseHeadersRead lets SendAsync finish once headers arrive, so the
                        // body read gets its own 25-second limit, linked to the caller's token.
                        limitedCts.CancelAfter(TimeSpan.FromSeconds(25));
                        var bytes = new byte[4096];
                        int read;
                        while ((read = await stream.ReadAsync(bytes, 0, bytes.Length, limitedCts.Token).ConfigureAwait(false)) > 0) {
                            // The check runs before writing, so the buffer never exceeds 131072
                            // bytes; with 130000 bytes buffered, a 4096-byte chunk gives 134096
                            // and throws.
                            if (buffer.Length + read > 131072) throw new InvalidDataException("Сервіс повернув надто велику відповідь.");
                            buffer.Write(bytes, 0, read);
                        }
                        System.Collections.Generic.Dictionary<string, object> data;
                        // The strict UTF-8 decoder throws on invalid bytes, and the serializer
                        // throws on malformed or over-limit JSON; both are mapped to
                        // InvalidDataException.
                        try { data = _json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(buffer.ToArray())); }
                        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is System.Text.DecoderFallbackException) {
                            throw new InvalidDataException("Не вдалося прочитати відповідь сервісу входу.");
                        }
                        // A body of JSON null deserializes to null instead of failing.
                        if (data == null) throw new InvalidDataException("Порожня відповідь сервісу входу.");
                        // A 200 reply whose "ok" is missing or false still throws, with Status 200
                        // and the server's "error" text as the message.
                        if (!response.IsSuccessStatusCode || !Flag(data, "ok"))
                            throw new DesktopAccountApiException((int)response.StatusCode, Read(data, "error", 600) ?? "Не вдалося виконати вхід. Повторіть спробу.", Read(data, "code", 80), Read(data, "bindingRevision", 64));
                        return data;
                    }
                }
            }
        }

        /// <summary>
        /// A missing key or null value gives null; a non-string value or one longer than max
        /// throws, so numbers are never converted to text.
        /// </summary>
        public static string Read(System.Collections.Generic.IDictionary<string, object> data, string key, int max = 512) {
            object value;
            if (!data.TryGetValue(key, out value) || value == null) return null;
            var text = value as string;
            if (text == null || text.Length > max) throw new InvalidDataException("Некоректна відповідь сервісу входу.");
            return text;
        }

        public static bool Flag(System.Collections.Generic.IDictionary<string, object> data, string key) {
            object value;
            // Only a JSON boolean true counts; the string "true" or the number 1 gives false.
            return data.TryGetValue(key, out value) && value is bool && (bool)value;
        }

        public static Uri ApprovalUri(System.Collections.Generic.IDictionary<string, object> data, string id) {
            var text = Read(data, "approvalUrl", 2048);
            // The URL must equal the expected one exactly, for example Origin +
            // "/connect/desktop?request=abc" when id is "abc"; a missing URL also fails here.
            if (text != Origin + "/connect/desktop?request=" + id)
                throw new InvalidDataException("Сервіс повернув невідому адресу входу.");
            return new Uri(text, UriKind.Absolute);
        }

        public void Dispose() { _http.Dispose(); }
    }

    public static class DesktopAccountStore {
        /// <summary>
        /// Save and Load must use the same entropy, or Unprotect cannot read files that Save wrote.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OutPOSt.DesktopAccount.v1");
        public static string Folder { get { return Path.Combine(AppPaths.DataDirectory, "DesktopAccount"); } }
        public static string ConnectionPath { get { return Path.Combine(Folder, "connection.dpapi"); } }
        public static DesktopAccountConnection Load() { return Load(ConnectionPath); }
        public static bool OnlineServicesAllowed {
            // With no saved file, online services are allowed; otherwise the record must be
            // completed and not signed out. Any load failure, such as a corrupt file or DPAPI
            // error, denies them.
            get { try { var value = Load(); return value == null || value.Completed && !value.SignedOut; } catch { return false; } }
        }

        internal static DesktopAccountConnection Load(string path) {
            if (!File.Exists(path)) return null;
            // The size is checked before the whole file is read into memory.
            if (new FileInfo(path).Length > 32768) throw new InvalidDataException("Пошкоджені налаштування входу.");
            var protectedBytes = File.ReadAllBytes(path);
            // Unprotect succeeds only for the Windows user who saved the file.
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // The decrypted plaintext is cleared in the finally block, whether parsing and
            // validation succeed or throw.
            try {
                var serializer = new JavaScriptSerializer();
                var value = serializer.Deserialize<DesktopAccountConnection>(new UTF8Encoding(false, true).GetString(bytes));
                Guid id;
                if (value == null || value.Version != 1 || !Guid.TryParseExact(value.Id, "D", out id) || value.Proof == null || !System.Text.RegularExpressions.Regex.IsMatch(value.Proof, "^[A-Za-z0-9_-]{43}$") || value.OwnerUserId < 1)
                    throw new InvalidDataException("Пошкоджені налаштування входу.");
                return value;
            } finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        public static void Save(DesktopAccountConnection value) { Save(ConnectionPath, value); }
        internal static void Save(string path, DesktopAccountConnection value) {
            // GetFullPath makes a bare file name resolve to the current directory, so
            // GetDirectoryName does not return empty.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Save performs no validation, so a record that Load would reject can still be
            // written.
            var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            byte[] protectedBytes;
            try {
                protectedBytes = System.Security.Cryptography.ProtectedData.Protect(bytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            } finally { Array.Clear(bytes, 0, bytes.Length); }
            // A fresh GUID name plus FileMode.CreateNew means an existing file is never
            // overwritten by the temp write.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(protectedBytes, 0, protectedBytes.Length);
                    // Flush(true) pushes the bytes to disk before the swap, so the target path is
                    // never left with partial contents.
                    stream.Flush(true);
                }
                // File.Replace swaps in the new file when one already exists, and Move is used for
                // the first save; the finally block deletes the temp file if either step fails.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
