/*
 * Pairs an accounting PC with this shop through the desktop account service, then packages the
 * resulting link. The client takes the connector state from the lifecycle service and sends each
 * request through Send, which requires a signed-in desktop account. Replies become pairing codes
 * or grant summaries. A pairing code then feeds BuildQrPayload, and its link text goes either to
 * CreateQrImage or to SaveProtectedLink for a password-encrypted file. The two AssertContract
 * methods check these rules locally without any network call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>
    /// Whether this build carries the encrypted Internet relay. It does not: the relay publisher
    /// is not part of this program, so the relay cards stay hidden and only the LAN/VPN and
    /// same-PC links work.
    /// </summary>
    internal static class AccountingInternetRelayFeature
    {
        public static readonly bool CompiledEnabled = false;
    }

    /// <summary>A one-time code that lets an accounting PC pair with this shop through the service.</summary>
    internal sealed class AccountingInternetPairingCode
    {
        public string Code { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        /// <summary>
        /// Rounded up and never below zero: 9 minutes 10 seconds left gives 10, and an expired code
        /// gives 0.
        /// </summary>
        public int ExpiresInMinutes => Math.Max(0, (int)Math.Ceiling((ExpiresAtUtc - DateTime.UtcNow).TotalMinutes));
        public bool RelayReady { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string GatewayInstanceId { get; set; }
        public string StoreName { get; set; }
    }

    /// <summary>An accounting PC that was granted access through pairing.</summary>
    internal sealed class AccountingInternetGrantSummary
    {
        public string GrantId { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public bool Active { get; set; }
        public string CreatedAtUtc { get; set; }
        public string LastSeenAtUtc { get; set; }
    }

    /// <summary>
    /// Client of the pairing service on the desktop account server (an outside host): creates
    /// pairing codes for the current gateway, lists and revokes the accounting PCs' grants. It
    /// signs in with the desktop account of this PC.
    /// </summary>
    internal sealed class AccountingInternetPairingClient
    {
        private readonly AccountingConnectorLifecycleService _lifecycle;

        /// <summary>
        /// The parameterless constructor builds its own lifecycle service; the internal one takes a
        /// given instance.
        /// </summary>
        public AccountingInternetPairingClient() : this(new AccountingConnectorLifecycleService()) { }
        internal AccountingInternetPairingClient(AccountingConnectorLifecycleService lifecycle) { _lifecycle = lifecycle; }

        public async Task<AccountingInternetPairingCode> CreateCodeAsync(CancellationToken cancellation)
        {
            // The state values are sent in the request and also copied into the returned code, so
            // the link carries this gateway's identity from local state rather than from the
            // reply.
            var state = _lifecycle.GetState();
            // Only code creation requires the connector to be enabled; listing and revoking grants
            // do not check it.
            if (!state.Enabled) throw new InvalidOperationException("Спершу увімкніть Accounting Connector.");
            var reply = await Send("accounting-pairing-code", new Dictionary<string, object>
            {
                { "gatewayInstanceId", state.GatewayInstanceId }, { "sourceInstallationId", state.SourceInstallationId.ToString("D") },
                { "storeGlobalId", state.StoreGlobalId }, { "storeName", state.StoreName ?? "" }
            }, cancellation).ConfigureAwait(false);
            var code = DesktopAccountClient.Read(reply, "code", 64);
            // An expiry without an offset is read as UTC, and one with an offset is converted to
            // UTC; SpecifyKind below then marks the kind, which BuildQrPayload relies on when it
            // writes a literal Z.
            if (string.IsNullOrWhiteSpace(code) || !DateTime.TryParse(DesktopAccountClient.Read(reply, "expiresAtUtc", 64), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expires))
                throw new InvalidDataException("Сервіс повернув некоректний код підключення.");
            return new AccountingInternetPairingCode
            {
                Code = code, ExpiresAtUtc = DateTime.SpecifyKind(expires, DateTimeKind.Utc), RelayReady = DesktopAccountClient.Flag(reply, "relayReady"),
                SourceInstallationId = state.SourceInstallationId, StoreGlobalId = state.StoreGlobalId, GatewayInstanceId = state.GatewayInstanceId, StoreName = state.StoreName
            };
        }

        public async Task<IReadOnlyList<AccountingInternetGrantSummary>> ListGrantsAsync(CancellationToken cancellation)
        {
            var state = _lifecycle.GetState();
            var reply = await Send("accounting-grants", new Dictionary<string, object> { { "gatewayInstanceId", state.GatewayInstanceId } }, cancellation).ConfigureAwait(false);
            // A string is also IEnumerable, so it is refused explicitly; list items that are not
            // dictionaries are skipped by OfType rather than rejected.
            if (!(reply.TryGetValue("grants", out var value) && value is System.Collections.IEnumerable list) || value is string) throw new InvalidDataException("Сервіс повернув некоректний список доступів.");
            return list.OfType<Dictionary<string, object>>().Select(x => new AccountingInternetGrantSummary
            {
                GrantId = DesktopAccountClient.Read(x, "grantId", 128), ClientId = DesktopAccountClient.Read(x, "clientId", 128), ClientName = DesktopAccountClient.Read(x, "clientName", 200),
                Active = DesktopAccountClient.Flag(x, "active"), CreatedAtUtc = DesktopAccountClient.Read(x, "createdAtUtc", 64), LastSeenAtUtc = DesktopAccountClient.Read(x, "lastSeenAtUtc", 64)
            }).ToList();
        }

        public async Task RevokeGrantAsync(string grantId, CancellationToken cancellation)
        {
            if (string.IsNullOrWhiteSpace(grantId)) throw new ArgumentException("Оберіть доступ.");
            var state = _lifecycle.GetState();
            var reply = await Send("accounting-grant-revoke", new Dictionary<string, object> { { "gatewayInstanceId", state.GatewayInstanceId }, { "grantId", grantId } }, cancellation).ConfigureAwait(false);
            // A reply without a true revoked flag counts as failure even when the call itself
            // returned.
            if (!DesktopAccountClient.Flag(reply, "revoked")) throw new InvalidOperationException("Сервіс не підтвердив відкликання доступу.");
        }

        /// <summary>
        /// Self-test contract: a pairing code carries the identity of this shop's gateway into its
        /// link, and a code without an expiry in the future offers no minutes.
        /// </summary>
        internal static void AssertContract()
        {
            var source = Guid.NewGuid();
            var code = new AccountingInternetPairingCode
            {
                Code = "QA-CODE 1", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(10), SourceInstallationId = source,
                StoreGlobalId = Guid.NewGuid().ToString("D"), GatewayInstanceId = Guid.NewGuid().ToString("D")
            };
            // The link is built and then parsed back, so the check covers both the escaping and
            // the parameter names.
            var link = new Uri(AccountingPairingArtifactService.BuildQrPayload(code));
            // The query is split on & and =, then unescaped: "QA-CODE 1" travels as QA-CODE%201
            // and comes back with its space.
            var query = link.Query.TrimStart('?').Split('&').Select(x => x.Split('=')).ToDictionary(x => x[0], x => Uri.UnescapeDataString(x[1]));
            if (query["code"] != code.Code || query["source"] != source.ToString("D") || query["store"] != code.StoreGlobalId || query["gateway"] != code.GatewayInstanceId)
                throw new InvalidOperationException("Pairing link does not carry the gateway identity.");
            // Just after AddMinutes(10), slightly under ten minutes remain, which rounds up to 10;
            // one minute past expiry gives 0.
            if (code.ExpiresInMinutes != 10 || new AccountingInternetPairingCode { ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1) }.ExpiresInMinutes != 0)
                throw new InvalidOperationException("Pairing code expiry is wrong.");
        }

        /// <summary>
        /// Each request first needs online services allowed, then a stored account that is
        /// completed, not signed out and holds a non-empty proof; any failed check throws before a
        /// client is created.
        /// </summary>
        private static async Task<Dictionary<string, object>> Send(string action, object body, CancellationToken cancellation)
        {
            if (!DesktopAccountStore.OnlineServicesAllowed) throw new InvalidOperationException("Увійдіть в акаунт у «Налаштування → Ліцензія», щоб відновити онлайн-обмін.");
            var account = DesktopAccountStore.Load();
            if (account == null || !account.Completed || account.SignedOut || string.IsNullOrEmpty(account.Proof)) throw new InvalidOperationException("Увійдіть в акаунт у «Налаштування → Ліцензія».");
            // A new client is made for each request and disposed once the reply is read.
            using (var client = new DesktopAccountClient())
                return await client.Send(action, body, account.Proof, cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The pairing link as a QR image and as a password-protected .outpost-link file
    /// (PBKDF2-SHA256 key, AES-256-CBC, HMAC-SHA256 over the whole record).
    /// </summary>
    internal static class AccountingPairingArtifactService
    {
        /// <summary>
        /// PBKDF2 iteration count, also written into the file header next to the salt and IV.
        /// </summary>
        private const int Iterations = 210000;

        public static string BuildQrPayload(AccountingInternetPairingCode pairing)
        {
            if (pairing == null || string.IsNullOrWhiteSpace(pairing.Code)) throw new InvalidOperationException("Немає активного коду підключення.");
            // The source is a GUID in D form (hex digits and hyphens) and is left unescaped, while
            // the other values are escaped; the expiry gets a literal Z, so it is correct only
            // when ExpiresAtUtc holds UTC.
            return "outpost-accounting://pair?code=" + Uri.EscapeDataString(pairing.Code)
                + "&source=" + pairing.SourceInstallationId.ToString("D")
                + "&store=" + Uri.EscapeDataString(pairing.StoreGlobalId ?? "")
                + "&gateway=" + Uri.EscapeDataString(pairing.GatewayInstanceId ?? "")
                + "&expires=" + pairing.ExpiresAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static ImageSource CreateQrImage(string payload)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
            {
                // Error correction level M, rendered at 8 pixels per module as PNG bytes.
                var png = new PngByteQRCode(data).GetGraphic(8);
                var image = new BitmapImage();
                using (var stream = new MemoryStream(png))
                {
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the image stays usable
                    // after the MemoryStream is disposed just below.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                image.Freeze();
                return image;
            }
        }

        public static void SaveProtectedLink(string path, string payload, string password)
        {
            if (string.IsNullOrEmpty(payload)) throw new InvalidOperationException("Немає даних підключення.");
            if (password == null || password.Length < 12) throw new InvalidOperationException("Пароль має містити щонайменше 12 символів.");
            // A fresh salt and IV for each file, so saving the same payload twice gives different
            // files.
            var salt = Random(32); var iv = Random(16);
            byte[] encryptionKey, macKey;
            using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
            {
                // The 64 derived bytes are split: the first 32 are the AES-256 key and the last 32
                // the HMAC key; the combined array is then wiped.
                var keys = kdf.GetBytes(64);
                encryptionKey = keys.Take(32).ToArray(); macKey = keys.Skip(32).ToArray();
                Array.Clear(keys, 0, keys.Length);
            }
            var plain = Encoding.UTF8.GetBytes(payload);
            try
            {
                byte[] cipher;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = encryptionKey; aes.IV = iv;
                    using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                // Layout: outpost-link.v1.<iterations>.<salt>.<iv>.<cipher>, each binary field in
                // Base64; Base64 has no dot, so dots split the fields unambiguously.
                var header = "outpost-link.v1." + Iterations.ToString(CultureInfo.InvariantCulture) + "." + Convert.ToBase64String(salt) + "." + Convert.ToBase64String(iv) + "." + Convert.ToBase64String(cipher);
                string mac;
                // The MAC covers the header text after encryption, including version, iteration
                // count, salt and IV, so any changed field fails the check.
                using (var hmac = new HMACSHA256(macKey)) mac = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(header)));
                var full = Path.GetFullPath(path);
                // The file is written to a .tmp sibling and then swapped in with Replace or Move,
                // so an existing file is replaced whole; the UTF-8 encoding writes no BOM.
                var temp = full + ".tmp";
                File.WriteAllText(temp, header + "." + mac, new UTF8Encoding(false));
                if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full);
            }
            finally
            {
                // Plain bytes and both keys are wiped whether encryption and writing succeed or
                // throw; the payload and password strings themselves are untouched.
                Array.Clear(plain, 0, plain.Length); Array.Clear(encryptionKey, 0, encryptionKey.Length); Array.Clear(macKey, 0, macKey.Length);
            }
        }

        /// <summary>
        /// Self-test contract: there is no link without a code, and a link file needs a password
        /// of at least 12 characters.
        /// </summary>
        internal static void AssertContract()
        {
            bool refused = false;
            try { BuildQrPayload(new AccountingInternetPairingCode()); } catch (InvalidOperationException) { refused = true; }
            if (!refused) throw new InvalidOperationException("A pairing link was built without a code.");
            refused = false;
            // The short password is refused before any key derivation or file write, so the temp
            // path is never created.
            try { SaveProtectedLink(Path.Combine(Path.GetTempPath(), "OutPOSt-qa-" + Guid.NewGuid().ToString("N") + ".outpost-link"), "payload", "short"); } catch (InvalidOperationException) { refused = true; }
            if (!refused) throw new InvalidOperationException("A pairing link was protected with a short password.");
        }

        private static byte[] Random(int length)
        {
            var bytes = new byte[length];
            // Bytes come from the cryptographic random generator, not System.Random.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return bytes;
        }
    }
}
