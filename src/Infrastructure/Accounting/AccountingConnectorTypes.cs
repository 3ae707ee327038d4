/*
 * Defines the data shapes passed between the accounting gateway and its lifecycle code, plus the
 * JSON helper and the settings class. Probe, event, batch and client types are plain property
 * bags. AccountingConnectorJson creates a serializer per call with the protocol's size limit and
 * turns empty input or parse errors into InvalidDataException. The configuration class creates
 * bearer tokens, stores only their SHA-256 hex and compares presented tokens in constant time. It
 * validates itself on every Save, which writes through a temporary file, while Load checks only
 * file size and JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>Read-only check of an OutPOSt database for the accounting gateway.</summary>
    internal sealed class AccountingConnectorProbe
    {
        public string DatabasePath { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string SchemaVersion { get; set; }
        public int TableCount { get; set; }
        public long OutboxEventCount { get; set; }
        public long OutboxMaxId { get; set; }
        public int CompanyCount { get; set; }
        public int StoreCount { get; set; }
        public int DeviceCount { get; set; }
        public string CompanyName { get; set; }
        public string StoreName { get; set; }
        public DateTime SourceLastWriteAtUtc { get; set; }
        /// <summary>
        /// Ordinal match against the Ready constant; any other or null State makes the lifecycle
        /// service refuse to enable or rebind.
        /// </summary>
        public bool IsReady => string.Equals(State, AccountingConnectorProbeStates.Ready, StringComparison.Ordinal);
    }

    /// <summary>One accounting event as handed to the accounting program (Protocol v1).</summary>
    internal sealed class AccountingConnectorEvent
    {
        public Guid EventId { get; set; }
        public string EventType { get; set; }
        public int SchemaVersion { get; set; }
        public string SourceSystem { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string SourceEntityType { get; set; }
        public string SourceEntityId { get; set; }
        public int SourceEntityVersion { get; set; }
        public string OrganizationExternalKey { get; set; }
        public string OccurredAtUtc { get; set; }
        public string DocumentLocalTime { get; set; }
        public string PayloadJson { get; set; }
        public string PayloadSha256 { get; set; }
    }

    /// <summary>A page of outbox events after a cursor.</summary>
    internal sealed class AccountingConnectorBatch
    {
        public string ProtocolVersion { get; set; } = AccountingConnectorProtocol.Version;
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public long CursorBefore { get; set; }
        public long CursorAfter { get; set; }
        public long SourceOutboxMaxId { get; set; }
        public int ReadCount { get; set; }
        public int SkippedCount { get; set; }
        public bool ReachedEnd { get; set; }
        public List<AccountingConnectorEvent> Events { get; set; } = new List<AccountingConnectorEvent>();
    }

    /// <summary>A supplier or customer as the accounting program sees it.</summary>
    internal sealed class AccountingConnectorCounterparty
    {
        public string SourceEntityType { get; set; }
        public long SourceEntityId { get; set; }
        public string DisplayName { get; set; }
        public string TaxId { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>A client that authenticated at the gateway recently.</summary>
    internal sealed class AccountingConnectorClientActivity
    {
        public string RemoteAddress { get; set; }
        public string LastPath { get; set; }
        public string LastRequestAtUtc { get; set; }
        public long RequestCount { get; set; }
    }

    /// <summary>JSON of the connector: the serializer's own form, with the protocol's size limit.</summary>
    internal static class AccountingConnectorJson
    {
        /// <summary>
        /// The limit makes oversized JSON fail in both directions, and RecursionLimit 32 caps
        /// nesting depth.
        /// </summary>
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = AccountingConnectorProtocol.MaximumResponseBytes, RecursionLimit = 32 }; }
        public static string Serialize(object value) { return Serializer().Serialize(value); }
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("Порожній JSON Accounting Connector.");
            // Bad JSON surfaces from the serializer as ArgumentException; rethrowing it as
            // InvalidDataException is what lets Health and the clients reader catch it.
            try { return Serializer().Deserialize<T>(json); }
            catch (ArgumentException ex) { throw new InvalidDataException("Некоректний JSON Accounting Connector: " + ex.Message); }
        }
    }

    /// <summary>
    /// Settings of the accounting gateway: which database it serves, where it listens and the
    /// SHA-256 of the bearer token (the token itself is never stored). Plain HTTP is allowed only
    /// on the loopback address; any other address needs HTTPS.
    /// </summary>
    internal sealed class AccountingConnectorConfiguration
    {
        public int Version { get; set; } = 1;
        public bool Enabled { get; set; }
        /// <summary>
        /// SamePc is only the default; DemandValid accepts SamePc and LanVpn and nothing else.
        /// </summary>
        public string Mode { get; set; } = "SamePc";
        public string GatewayInstanceId { get; set; }
        public string DatabasePath { get; set; }
        public string Prefix { get; set; }
        public string TokenSha256 { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public bool InternetRelayEnabled { get; set; }
        public string CertificateThumbprint { get; set; }
        public List<string> AllowedRemoteAddresses { get; set; } = new List<string>();

        public static string DefaultPath => Path.Combine(AppPaths.DataDirectory, "accounting-connector.json");

        /// <summary>
        /// 32 random bytes become base64url with no padding: 44 base64 characters minus one '='
        /// gives 43. The byte buffer is zeroed afterwards.
        /// </summary>
        public static string NewToken()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            try { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        public static string Sha256(string value) => SyncProtocol.Sha256Hex(value);

        /// <summary>Compares the hash of the presented token in constant time.</summary>
        public bool TokenMatches(string token)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(TokenSha256)) return false;
            var a = Encoding.ASCII.GetBytes(Sha256(token));
            var b = Encoding.ASCII.GetBytes(TokenSha256.Trim().ToLowerInvariant());
            if (a.Length != b.Length) return false;
            var diff = 0;
            for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Throws on the first failed rule, in the order written.
        /// </summary>
        public void DemandValid()
        {
            if (Version != 1) throw new InvalidOperationException("Непідтримувана версія налаштувань Accounting Connector.");
            if (Mode != "SamePc" && Mode != "LanVpn") throw new InvalidOperationException("Невідомий режим Accounting Connector.");
            if (!Guid.TryParse(GatewayInstanceId, out var gateway) || gateway == Guid.Empty) throw new InvalidOperationException("Accounting Connector не має ідентифікатора шлюзу.");
            if (string.IsNullOrWhiteSpace(DatabasePath)) throw new InvalidOperationException("Не вказано базу OutPOSt для Accounting Connector.");
            // Exactly 64 hex characters, the length of a SHA-256 hex digest.
            if (!Regex.IsMatch(TokenSha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidOperationException("Accounting Connector не має ключа доступу.");
            // The store id must parse as a non-empty GUID, as must the installation id.
            if (SourceInstallationId == Guid.Empty || !Guid.TryParse(StoreGlobalId, out var store) || store == Guid.Empty) throw new InvalidOperationException("Accounting Connector не прив'язаний до магазину.");
            if (!Uri.TryCreate(Prefix, UriKind.Absolute, out var uri) || !Prefix.EndsWith("/", StringComparison.Ordinal) || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
                throw new InvalidOperationException("Некоректна адреса Accounting Connector.");
            if (uri.Scheme == "http")
            {
                if (!uri.IsLoopback || Mode != "SamePc") throw new InvalidOperationException("Незахищений HTTP дозволено лише на цьому ПК (127.0.0.1).");
            }
            else if (uri.Scheme != "https") throw new InvalidOperationException("Accounting Connector працює лише через HTTP на цьому ПК або HTTPS.");
            // 40 hex characters, the length of a SHA-1 certificate thumbprint.
            if (Mode == "LanVpn" && !Regex.IsMatch(CertificateThumbprint ?? "", "^[A-Fa-f0-9]{40}$")) throw new InvalidOperationException("Для LAN/VPN потрібен сертифікат HTTPS.");
        }

        public static AccountingConnectorConfiguration Load(string path)
        {
            var full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("Налаштування Accounting Connector не знайдено.", full);
            // Files over 64 KB are rejected before they are read; the strict UTF-8 decoder throws
            // on invalid bytes instead of replacing them.
            if (new FileInfo(full).Length > 64 * 1024) throw new InvalidDataException("Налаштування Accounting Connector пошкоджені.");
            var configuration = AccountingConnectorJson.Deserialize<AccountingConnectorConfiguration>(File.ReadAllText(full, new UTF8Encoding(false, true)));
            if (configuration == null) throw new InvalidDataException("Налаштування Accounting Connector пошкоджені.");
            // A JSON null list becomes an empty list, so callers can iterate over it without a
            // null check.
            if (configuration.AllowedRemoteAddresses == null) configuration.AllowedRemoteAddresses = new List<string>();
            return configuration;
        }

        public void Save(string path)
        {
            // Validation comes first, so invalid settings never reach disk; the write then goes
            // through a .tmp file that is moved or replaced into place.
            DemandValid();
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            var temp = full + ".tmp";
            File.WriteAllText(temp, AccountingConnectorJson.Serialize(this), new UTF8Encoding(false));
            if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full);
        }
    }
}
