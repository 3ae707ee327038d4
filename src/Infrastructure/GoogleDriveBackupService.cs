/*
 * Backs up archive files to a Google Drive folder through the Drive REST API, using an OAuth
 * desktop client that the shop imports. ImportCredentials stores that client encrypted with DPAPI
 * and drops any earlier refresh token. ConnectAsync runs the browser sign-in through a loopback
 * listener with PKCE and a state check, then stores the refresh token. Every Drive API request
 * gets its bearer token from AccessTokenAsync, which serves a process-wide cached access token
 * guarded by TokenGate or refreshes it, and deletes the stored token when Google answers
 * invalid_grant. Folder lookups, listing and uploading first resolve the backup folder through
 * EnsureFolderAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Client of Google Drive for backup duplicates. The shop imports its own OAuth client
    /// (credentials.json of type "Desktop app"); the sign-in runs in the browser with a loopback
    /// redirect and PKCE, so the program never sees the Google password. The client secret and the
    /// refresh token are stored encrypted with Windows DPAPI for the current user. Only files the
    /// program created are visible to it (scope drive.file).
    /// </summary>
    public sealed class GoogleDriveBackupService
    {
        private const string Scope = "https://www.googleapis.com/auth/drive.file";
        private const string DefaultAuthUri = "https://accounts.google.com/o/oauth2/v2/auth";
        private const string DefaultTokenUri = "https://oauth2.googleapis.com/token";
        private const string RevokeUri = "https://oauth2.googleapis.com/revoke";
        private const string ApiRoot = "https://www.googleapis.com/drive/v3/";
        private const string UploadRoot = "https://www.googleapis.com/upload/drive/v3/files";
        private const string FolderName = "OutPOSt Backups";
        private const string FolderMime = "application/vnd.google-apps.folder";
        /// <summary>
        /// The same entropy goes to both Protect and Unprotect; changing it makes every stored
        /// credentials and token file unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OutPOSt.GoogleDrive.v1");
        /// <summary>
        /// One HttpClient is shared by all instances and calls; the long timeout leaves room for
        /// large archive transfers.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        /// <summary>
        /// Guards the two static fields below, so the cached access token is shared by every
        /// instance in the process.
        /// </summary>
        private static readonly object TokenGate = new object();
        private static string _accessToken;
        /// <summary>
        /// UTC instant after which the cached token counts as stale; RememberAccessToken sets it
        /// with a safety margin and DeleteToken resets it to MinValue.
        /// </summary>
        private static DateTime _accessTokenExpiresUtc;

        public sealed class RemoteFile
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public long Size { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        private sealed class ClientCredentials
        {
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
            public string AuthUri { get; set; }
            public string TokenUri { get; set; }
        }

        /// <summary>
        /// Both files hold DPAPI-encrypted UTF-8 text: the credentials as serialized
        /// ClientCredentials JSON, the token as the bare refresh token string.
        /// </summary>
        private static string CredentialsPath => Path.Combine(AppPaths.SecretsDirectory, "google-drive-credentials.bin");
        private static string TokenPath => Path.Combine(AppPaths.SecretsDirectory, "google-drive-token.bin");

        /// <summary>
        /// These check only that the files exist; a file that exists but cannot be decrypted still
        /// counts until a call that reads it throws.
        /// </summary>
        public bool HasCredentials => File.Exists(CredentialsPath);
        public bool HasToken => File.Exists(TokenPath);

        /// <summary>
        /// Stores the OAuth client from a credentials.json of a Desktop app.
        /// </summary>
        public void ImportCredentials(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Файл credentials.json не знайдено.", path);
            // The 64 KiB cap is checked before the file is read and parsed.
            if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("Файл credentials.json завеликий.");
            // The serializer returns JSON objects as Dictionary<string, object>, so a root that is
            // not an object, or a file without an "installed" object (such as a web client file),
            // ends up null and is rejected.
            var root = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            Dictionary<string, object> installed = null;
            if (root != null && root.ContainsKey("installed")) installed = root["installed"] as Dictionary<string, object>;
            if (installed == null)
                throw new InvalidDataException("Потрібен OAuth client типу «Desktop app» (розділ \"installed\" у credentials.json).");
            // A missing auth_uri or token_uri falls back to the default endpoints; client_id and
            // client_secret have no fallback and are checked next.
            var credentials = new ClientCredentials
            {
                ClientId = Text(installed, "client_id"),
                ClientSecret = Text(installed, "client_secret"),
                AuthUri = Text(installed, "auth_uri") ?? DefaultAuthUri,
                TokenUri = Text(installed, "token_uri") ?? DefaultTokenUri
            };
            if (string.IsNullOrWhiteSpace(credentials.ClientId) || string.IsNullOrWhiteSpace(credentials.ClientSecret))
                throw new InvalidDataException("У credentials.json немає client_id або client_secret.");
            // Both endpoints must be absolute https URLs on a Google host, because the client
            // secret and the authorization code are later posted to TokenUri.
            if (!IsGoogleHttps(credentials.AuthUri) || !IsGoogleHttps(credentials.TokenUri))
                throw new InvalidDataException("Адреси авторизації у credentials.json не належать Google.");
            WriteProtected(CredentialsPath, new JavaScriptSerializer().Serialize(credentials));
            // A token issued for another client cannot be refreshed with the new one.
            DeleteToken();
        }

        /// <summary>
        /// Opens the Google sign-in in the browser and waits (up to five minutes) for the
        /// loopback redirect, then stores the refresh token.
        /// </summary>
        public async Task<GoogleDriveBackupStatus> ConnectAsync()
        {
            // LoadCredentials throws when nothing has been imported, before any port or listener
            // is opened.
            ClientCredentials credentials = LoadCredentials();
            // The chosen port becomes part of the redirect URI, which must be sent again unchanged
            // in the code exchange below.
            int port = FreeLoopbackPort();
            string redirect = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            // The 48 random bytes give a 64-character verifier. Its SHA-256 is 32 bytes, which
            // becomes 43 base64url characters once the padding is trimmed.
            string verifier = RandomUrlToken(48);
            string challenge = Base64Url(Sha256(Encoding.ASCII.GetBytes(verifier)));
            // The 24 bytes give a 32-character state. It is compared with the callback's state to
            // tie the redirect to this sign-in.
            string state = RandomUrlToken(24);
            // access_type=offline together with prompt=consent asks for a refresh token on every
            // sign-in. The challenge and the state are already URL-safe, so they are not escaped.
            string url = credentials.AuthUri +
                "?response_type=code&access_type=offline&prompt=consent" +
                "&client_id=" + Uri.EscapeDataString(credentials.ClientId) +
                "&redirect_uri=" + Uri.EscapeDataString(redirect) +
                "&scope=" + Uri.EscapeDataString(Scope) +
                "&code_challenge=" + challenge + "&code_challenge_method=S256" +
                "&state=" + state;

            string code;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(redirect);
                listener.Start();
                // The listener is started before the browser opens, so the redirect cannot arrive
                // before anything is listening.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Task<HttpListenerContext> pending = listener.GetContextAsync();
                // The five-minute delay races against the first incoming request. On timeout,
                // leaving the using block disposes the listener.
                if (await Task.WhenAny(pending, Task.Delay(TimeSpan.FromMinutes(5))).ConfigureAwait(false) != pending)
                    throw new TimeoutException("Вхід Google не завершено протягом 5 хвилин.");
                // Only the first request to the prefix is handled, and its query string decides
                // the outcome.
                HttpListenerContext context = await pending.ConfigureAwait(false);
                string error = context.Request.QueryString["error"];
                code = context.Request.QueryString["code"];
                bool stateOk = string.Equals(context.Request.QueryString["state"], state, StringComparison.Ordinal);
                // A result page is sent in every case so the browser tab shows something. The
                // exceptions are thrown only after the response stream is closed.
                byte[] page = Encoding.UTF8.GetBytes("<html><head><meta charset=\"utf-8\"></head><body><h3>OutPOSt</h3><p>" +
                    (error == null && stateOk && code != null ? "Google Drive підключено. Це вікно можна закрити." : "Вхід не виконано. Поверніться до OutPOSt.") +
                    "</p></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = page.Length;
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.OutputStream.Close();
                // The error is checked first so that Google's own reason, such as access_denied,
                // reaches the user.
                if (error != null) throw new InvalidOperationException("Google відхилив вхід: " + error);
                if (!stateOk || string.IsNullOrEmpty(code)) throw new InvalidOperationException("Відповідь Google не пройшла перевірку.");
            }

            // The code is exchanged together with the same redirect and the PKCE verifier; Google
            // checks the verifier against the challenge sent earlier.
            var form = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "client_id", credentials.ClientId },
                { "client_secret", credentials.ClientSecret },
                { "redirect_uri", redirect },
                { "code_verifier", verifier }
            };
            Dictionary<string, object> token = await PostTokenAsync(credentials.TokenUri, form).ConfigureAwait(false);
            string refresh = Text(token, "refresh_token");
            // When no refresh token is issued, nothing is written and any earlier token file stays
            // in place.
            if (string.IsNullOrWhiteSpace(refresh)) throw new InvalidOperationException("Google не видав refresh token.");
            WriteProtected(TokenPath, refresh);
            // Caching the access token from this response lets GetStatusAsync run without an extra
            // refresh round trip.
            RememberAccessToken(token);
            return await GetStatusAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Revokes the refresh token at Google as a best effort; the response status is not
        /// examined. The local token and the cached access token are removed in every case, but the
        /// credentials stay, so reconnecting needs no new import.
        /// </summary>
        public async Task DisconnectAsync()
        {
            try
            {
                if (HasToken)
                {
                    string refresh = ReadProtected(TokenPath);
                    using (var content = new FormUrlEncodedContent(new Dictionary<string, string> { { "token", refresh } }))
                        await Client.PostAsync(RevokeUri, content).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // A revocation that cannot reach Google still disconnects locally.
            }
            finally
            {
                DeleteToken();
            }
        }

        public async Task<string> GetFolderUrlAsync()
        {
            string folder = await EnsureFolderAsync().ConfigureAwait(false);
            return "https://drive.google.com/drive/folders/" + folder;
        }

        /// <summary>
        /// Returns early without any network call when credentials or a token are missing.
        /// Otherwise it reads the account email, the folder and the backup list, and any exception
        /// becomes Connected = false with that exception's text in Message instead of propagating.
        /// </summary>
        public async Task<GoogleDriveBackupStatus> GetStatusAsync()
        {
            var status = new GoogleDriveBackupStatus { CredentialsConfigured = HasCredentials };
            if (!status.CredentialsConfigured) { status.Message = "OAuth credentials не імпортовано."; return status; }
            if (!HasToken) { status.Message = "Google-акаунт не підключено."; return status; }
            try
            {
                Dictionary<string, object> about = await GetJsonAsync(ApiRoot + "about?fields=user(emailAddress)").ConfigureAwait(false);
                var user = about.ContainsKey("user") ? about["user"] as Dictionary<string, object> : null;
                status.AccountEmail = user == null ? null : Text(user, "emailAddress");
                status.FolderId = await EnsureFolderAsync().ConfigureAwait(false);
                List<RemoteFile> files = await ListBackupsAsync().ConfigureAwait(false);
                status.RemoteBackupCount = files.Count;
                // Max works regardless of the list order; the value is in local time, as
                // ListBackupsAsync converts it.
                status.LastBackupAt = files.Count == 0 ? (DateTime?)null : files.Max(x => x.CreatedAt);
                status.Connected = true;
                status.Message = "Підключено";
            }
            catch (Exception ex)
            {
                status.Connected = false;
                status.Message = ex.Message;
            }
            return status;
        }

        /// <summary>
        /// OutPOSt backup archives in the Drive folder, newest first.
        /// </summary>
        internal async Task<List<RemoteFile>> ListBackupsAsync()
        {
            string folder = await EnsureFolderAsync().ConfigureAwait(false);
            var result = new List<RemoteFile>();
            // Requests pages of up to 1000 files, following nextPageToken until Drive returns
            // none.
            string pageToken = null;
            do
            {
                // Matches only direct, untrashed children of the backup folder whose names contain
                // the prefix.
                string query = "'" + folder + "' in parents and trashed=false and name contains 'OutPOSt_'";
                string url = ApiRoot + "files?pageSize=1000&orderBy=createdTime%20desc&fields=nextPageToken,files(id,name,size,createdTime)&q=" +
                    Uri.EscapeDataString(query) + (pageToken == null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
                Dictionary<string, object> page = await GetJsonAsync(url).ConfigureAwait(false);
                if (page.ContainsKey("files") && page["files"] is object[] files)
                {
                    foreach (var item in files.OfType<Dictionary<string, object>>())
                    {
                        long size;
                        DateTime created;
                        // A missing or unparsable size or createdTime leaves 0 or
                        // DateTime.MinValue instead of failing the whole listing.
                        long.TryParse(Text(item, "size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                        // AssumeUniversal together with AdjustToUniversal yields a UTC value,
                        // which is then shown in local time.
                        DateTime.TryParse(Text(item, "createdTime"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out created);
                        result.Add(new RemoteFile { Id = Text(item, "id"), Name = Text(item, "name"), Size = size, CreatedAt = created.ToLocalTime() });
                    }
                }
                pageToken = Text(page, "nextPageToken");
            }
            while (!string.IsNullOrEmpty(pageToken));
            return result;
        }

        /// <summary>
        /// Sends a multipart/related body: a JSON part with the local file name and the folder as
        /// parent, then the file bytes labelled application/zip whatever their extension. Only the
        /// id is requested, and the response is discarded; SendAsync throws on a failed status.
        /// </summary>
        internal async Task UploadAsync(string path)
        {
            string folder = await EnsureFolderAsync().ConfigureAwait(false);
            string metadata = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "name", Path.GetFileName(path) },
                { "parents", new[] { folder } }
            });
            // FileShare.Read lets other readers open the archive while it uploads.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var body = new MultipartContent("related"))
            {
                var json = new StringContent(metadata, Encoding.UTF8, "application/json");
                var file = new StreamContent(stream);
                file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                body.Add(json);
                body.Add(file);
                using (var request = new HttpRequestMessage(HttpMethod.Post, UploadRoot + "?uploadType=multipart&fields=id") { Content = body })
                    await SendAsync(request).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Streams the file straight to disk: ResponseHeadersRead avoids buffering the archive in
        /// memory, and FileMode.Create overwrites an existing destination. A failed status throws
        /// before the destination is opened.
        /// </summary>
        internal async Task DownloadAsync(string fileId, string destination)
        {
            if (string.IsNullOrWhiteSpace(fileId)) throw new ArgumentException("fileId");
            using (var request = new HttpRequestMessage(HttpMethod.Get, ApiRoot + "files/" + Uri.EscapeDataString(fileId) + "?alt=media"))
            {
                // SendAsync is not used here because it reads the whole body as a string.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessTokenAsync().ConfigureAwait(false));
                using (HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("Google Drive повернув HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ".");
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                        await input.CopyToAsync(output).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Looks the folder up by name on every call and creates it only when none is found;
        /// pageSize=1 means one match is used even if several exist.
        /// </summary>
        private async Task<string> EnsureFolderAsync()
        {
            string query = "name='" + FolderName + "' and mimeType='" + FolderMime + "' and trashed=false";
            Dictionary<string, object> found = await GetJsonAsync(ApiRoot + "files?pageSize=1&fields=files(id)&q=" + Uri.EscapeDataString(query)).ConfigureAwait(false);
            if (found.ContainsKey("files") && found["files"] is object[] files && files.Length > 0)
                return Text((Dictionary<string, object>)files[0], "id");
            string metadata = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", FolderName }, { "mimeType", FolderMime } });
            using (var request = new HttpRequestMessage(HttpMethod.Post, ApiRoot + "files?fields=id") { Content = new StringContent(metadata, Encoding.UTF8, "application/json") })
            {
                Dictionary<string, object> created = await SendAsync(request).ConfigureAwait(false);
                string id = Text(created, "id");
                if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("Google Drive не створив папку резервних копій.");
                return id;
            }
        }

        private async Task<Dictionary<string, object>> GetJsonAsync(string url)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                return await SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Attaches the bearer token and reads the body as text. A failed status throws with the
        /// code and the extracted message. An empty body or a non-object JSON value yields an empty
        /// dictionary; MaxJsonLength is raised to allow large listings.
        /// </summary>
        private async Task<Dictionary<string, object>> SendAsync(HttpRequestMessage request)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessTokenAsync().ConfigureAwait(false));
            using (HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("Google Drive повернув HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ": " + ErrorText(body));
                return string.IsNullOrWhiteSpace(body)
                    ? new Dictionary<string, object>()
                    : new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.DeserializeObject(body) as Dictionary<string, object> ?? new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// The lock covers only the cache check, because await cannot appear inside a lock; the
        /// refresh itself runs outside the lock.
        /// </summary>
        private async Task<string> AccessTokenAsync()
        {
            lock (TokenGate)
                if (_accessToken != null && DateTime.UtcNow < _accessTokenExpiresUtc) return _accessToken;
            // A refresh needs the stored refresh token; the cache above can still serve until it
            // expires.
            if (!HasToken) throw new InvalidOperationException("Google-акаунт не підключено.");
            ClientCredentials credentials = LoadCredentials();
            var form = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", ReadProtected(TokenPath) },
                { "client_id", credentials.ClientId },
                { "client_secret", credentials.ClientSecret }
            };
            Dictionary<string, object> token;
            try
            {
                token = await PostTokenAsync(credentials.TokenUri, form).ConfigureAwait(false);
            }
            catch (GoogleTokenRevokedException)
            {
                // The refresh token was revoked or expired: the connection has to be made again.
                DeleteToken();
                throw new InvalidOperationException("Доступ до Google Drive відкликано. Підключіть Google Drive знову.");
            }
            // Only the access token from the refresh response is used; the stored refresh token
            // file stays unchanged.
            return RememberAccessToken(token);
        }

        private static string RememberAccessToken(Dictionary<string, object> token)
        {
            string access = Text(token, "access_token");
            if (string.IsNullOrEmpty(access)) throw new InvalidOperationException("Google не видав access token.");
            int seconds;
            // When expires_in is missing, 3000 seconds is assumed. The cache lifetime is that
            // value minus 60, but at least 60; for example, 3599 gives 3539 seconds.
            if (!int.TryParse(Text(token, "expires_in"), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds)) seconds = 3000;
            lock (TokenGate)
            {
                _accessToken = access;
                _accessTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, seconds - 60));
            }
            return access;
        }

        /// <summary>
        /// Marks invalid_grant so that AccessTokenAsync can tell a revoked or expired grant from
        /// other token failures.
        /// </summary>
        private sealed class GoogleTokenRevokedException : Exception { }

        /// <summary>
        /// Posts a form-encoded body with no bearer header. invalid_grant raises the marker
        /// exception, and any other failure raises InvalidOperationException with the described
        /// error. A success with an empty body returns an empty dictionary, which
        /// RememberAccessToken then rejects for the missing access_token.
        /// </summary>
        private static async Task<Dictionary<string, object>> PostTokenAsync(string tokenUri, Dictionary<string, string> form)
        {
            using (var content = new FormUrlEncodedContent(form))
            using (HttpResponseMessage response = await Client.PostAsync(tokenUri, content).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var json = string.IsNullOrWhiteSpace(body) ? null : new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                if (!response.IsSuccessStatusCode)
                {
                    if (json != null && Text(json, "error") == "invalid_grant") throw new GoogleTokenRevokedException();
                    throw new InvalidOperationException("Google відхилив авторизацію: " + ErrorText(body));
                }
                return json ?? new Dictionary<string, object>();
            }
        }

        private ClientCredentials LoadCredentials()
        {
            if (!HasCredentials) throw new InvalidOperationException("Спочатку імпортуйте credentials.json типу Desktop app.");
            // ReadProtected throws if the file cannot be decrypted for the current Windows user.
            var credentials = new JavaScriptSerializer().Deserialize<ClientCredentials>(ReadProtected(CredentialsPath));
            if (credentials == null || string.IsNullOrWhiteSpace(credentials.ClientId)) throw new InvalidDataException("Збережені OAuth credentials пошкоджені.");
            // Older stored credentials without URIs get the default endpoints.
            credentials.AuthUri = credentials.AuthUri ?? DefaultAuthUri;
            credentials.TokenUri = credentials.TokenUri ?? DefaultTokenUri;
            return credentials;
        }

        private static void DeleteToken()
        {
            // The cache is cleared under the lock before the file is removed, so no later call can
            // reuse the old access token.
            lock (TokenGate) { _accessToken = null; _accessTokenExpiresUtc = DateTime.MinValue; }
            if (File.Exists(TokenPath)) File.Delete(TokenPath);
        }

        /// <summary>
        /// Encrypts for the current user, writes the result to a .tmp file and then moves it into
        /// place; the existing file is deleted first because File.Move does not overwrite.
        /// </summary>
        private static void WriteProtected(string path, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, data);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
        }

        private static string ReadProtected(string path)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Port 0 lets the OS assign a free port. The listener is stopped right away and only the
        /// number is returned.
        /// </summary>
        private static int FreeLoopbackPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
            finally { listener.Stop(); }
        }

        /// <summary>
        /// The leading dot in each suffix means accounts.google.com or oauth2.googleapis.com pass,
        /// while a bare google.com host or an http URL fails.
        /// </summary>
        private static bool IsGoogleHttps(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps
                && (uri.Host.EndsWith(".google.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".googleapis.com", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Drive errors nest a message inside an "error" object, while token endpoint errors put a
        /// code string in "error" with an optional "error_description". A body that cannot be
        /// parsed is returned raw and cut to 300 characters, and an empty body gets a placeholder.
        /// </summary>
        private static string ErrorText(string body)
        {
            try
            {
                var json = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                if (json != null && json.ContainsKey("error"))
                {
                    if (json["error"] is Dictionary<string, object> error) return Text(error, "message") ?? "помилка";
                    return Text(json, "error_description") ?? Text(json, "error");
                }
            }
            catch { }
            return string.IsNullOrWhiteSpace(body) ? "порожня відповідь" : (body.Length > 300 ? body.Substring(0, 300) : body);
        }

        /// <summary>
        /// A missing key or a JSON null gives null. Other values are converted with the invariant
        /// culture, so a numeric expires_in such as 3599 becomes "3599" for int.TryParse.
        /// </summary>
        private static string Text(Dictionary<string, object> json, string key)
        {
            object value;
            return json != null && json.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Uses the cryptographic generator. With the padding dropped, n bytes give ceil(4n/3)
        /// characters, so 48 bytes give 64 characters.
        /// </summary>
        private static string RandomUrlToken(int bytes)
        {
            var data = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return Base64Url(data);
        }

        private static byte[] Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        /// <summary>
        /// Uses the URL-safe alphabet and drops the padding, so the value fits in a query string
        /// without escaping.
        /// </summary>
        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
