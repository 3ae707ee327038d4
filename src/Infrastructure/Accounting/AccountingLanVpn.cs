/*
 * Validates a LAN/VPN endpoint for the accounting gateway before activation and checks firewall
 * remote address lists. BuildReadinessPlan normalizes the endpoint URL and validates the remote
 * list with RemoteAddresses. It then resolves the host, compares it with this PC's active
 * addresses, and runs the certificate checks in order using Find, Names and Matches. The first
 * failing check becomes the plan's message, and Valid stays false. Allows tests an address against
 * entries in the format RemoteAddresses returns by comparing prefix bits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>What the certificate check found for the LAN/VPN endpoint.</summary>
    internal sealed class AccountingLanVpnTlsInspection
    {
        public string EndpointUrl { get; set; }
        public string CertificateThumbprint { get; set; }
        public string CertificateSubject { get; set; }
        public string CertificateIssuer { get; set; }
        public DateTime? CertificateNotAfterUtc { get; set; }
        public bool Valid { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Everything the LAN/VPN activation needs, checked before any elevated change.</summary>
    internal sealed class AccountingLanVpnReadinessPlan
    {
        public AccountingLanVpnTlsInspection Tls { get; set; }
        public List<string> ResolvedEndpointAddresses { get; set; } = new List<string>();
        public bool EndpointResolvesToThisPc { get; set; }
        public string FirewallRemoteAddresses { get; set; } = "";
        /// <summary>
        /// Also false when RemoteAddresses threw, because FirewallRemoteAddresses then stays empty.
        /// </summary>
        public bool Ready => Tls != null && Tls.Valid && EndpointResolvesToThisPc && FirewallRemoteAddresses.Length > 0;
    }

    /// <summary>
    /// Checks a LAN/VPN endpoint of the accounting gateway: an HTTPS address with a port whose
    /// name resolves to this PC, a certificate of this PC's store with its private key, the
    /// name in its SAN, server-authentication use, in date, with a trusted chain and no
    /// revocation; and a list of private or VPN remote addresses for the firewall.
    /// </summary>
    internal static class AccountingLanVpnProvisioningPolicy
    {
        public const string PathSegment = "outpost-accounting/";
        private const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";

        public static AccountingLanVpnReadinessPlan BuildReadinessPlan(string endpoint, string thumbprint, string remoteAddresses)
        {
            var plan = new AccountingLanVpnReadinessPlan();
            // Everything but hex digits is stripped and the rest uppercased, so "ab:cd 12…"
            // becomes "ABCD12…".
            var tls = new AccountingLanVpnTlsInspection { EndpointUrl = (endpoint ?? "").Trim(), CertificateThumbprint = Regex.Replace(thumbprint ?? "", "[^0-9A-Fa-f]", "").ToUpperInvariant() };
            plan.Tls = tls;
            try
            {
                if (!Uri.TryCreate(tls.EndpointUrl, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.HostNameType == UriHostNameType.Basic)
                    throw new InvalidOperationException("Вкажіть адресу https://ім'я-або-IP:порт.");
                if (uri.AbsolutePath != "/" && uri.AbsolutePath != "/" + PathSegment) throw new InvalidOperationException("Адреса має містити лише ім'я та порт.");
                tls.EndpointUrl = "https://" + uri.Authority + "/" + PathSegment;

                // A bad remote list throws here, before any name resolution.
                plan.FirewallRemoteAddresses = RemoteAddresses(remoteAddresses);
                // IP literals are parsed directly without DNS, with the brackets of an IPv6 host
                // removed; names go through Dns.
                var addresses = uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6 ? new[] { IPAddress.Parse(uri.Host.Trim('[', ']')) } : Dns.GetHostAddresses(uri.DnsSafeHost);
                plan.ResolvedEndpointAddresses = addresses.Select(x => x.ToString()).Distinct().ToList();
                var local = new HashSet<string>(NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(x => x.GetIPProperties().UnicastAddresses).Select(x => x.Address.ToString()));
                // Every resolved address must be non-loopback and assigned to an interface that is
                // up; a single address belonging elsewhere makes this false.
                plan.EndpointResolvesToThisPc = addresses.Length > 0 && addresses.All(x => !IPAddress.IsLoopback(x) && local.Contains(x.ToString()));

                if (!Regex.IsMatch(tls.CertificateThumbprint, "^[0-9A-F]{40}$")) throw new InvalidOperationException("Вкажіть SHA-1 відбиток сертифіката (40 шістнадцяткових символів).");
                // Find returns null for both no match and several matches, and both give this
                // message.
                var certificate = Find(tls.CertificateThumbprint) ?? throw new InvalidOperationException("Сертифікат не знайдено у сховищі «Особисті» цього ПК.");
                tls.CertificateSubject = certificate.Subject;
                tls.CertificateIssuer = certificate.Issuer;
                tls.CertificateNotAfterUtc = certificate.NotAfter.ToUniversalTime();
                if (!certificate.HasPrivateKey) throw new InvalidOperationException("Сертифікат не має закритого ключа.");
                // NotBefore and NotAfter are local times, hence the comparison with DateTime.Now.
                if (DateTime.Now < certificate.NotBefore || DateTime.Now >= certificate.NotAfter) throw new InvalidOperationException("Строк дії сертифіката не настав або минув.");
                // The host is matched only against names taken from the SAN extension; the subject
                // name is not consulted.
                if (!Names(certificate).Any(name => Matches(name, uri.Host.Trim('[', ']')))) throw new InvalidOperationException("Ім'я адреси відсутнє в SAN сертифіката.");
                var eku = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
                // A certificate without an EKU extension passes; one that has it must list server
                // authentication.
                if (eku != null && !eku.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(x => x.Value == ServerAuthentication)) throw new InvalidOperationException("Сертифікат не призначений для автентифікації сервера.");
                using (var chain = new X509Chain())
                {
                    // Online revocation checking over the whole chain, restricted to the
                    // server-authentication policy; revocation that cannot be checked makes Build
                    // return false.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid(ServerAuthentication));
                    if (!chain.Build(certificate))
                        throw new InvalidOperationException("Ланцюжок довіри або перевірка відкликання не пройдені: " + string.Join("; ", chain.ChainStatus.Select(x => x.StatusInformation.Trim()).Where(x => x.Length > 0).Distinct()));
                }
                // Checked last, so the certificate fields above are filled in even when the
                // address does not belong to this PC.
                if (!plan.EndpointResolvesToThisPc) throw new InvalidOperationException("Ім'я адреси не вказує на мережеві адреси цього ПК.");
                tls.Valid = true;
                tls.Message = "Endpoint і сертифікат готові для LAN/VPN.";
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is SocketException || ex is ArgumentException || ex is System.Security.Cryptography.CryptographicException || ex is NetworkInformationException)
            {
                // Only the listed exception types become a message on the plan; any other
                // exception propagates to the caller.
                tls.Valid = false;
                tls.Message = ex.Message;
            }
            return plan;
        }

        /// <summary>
        /// Comma-separated private (RFC 1918), carrier-grade NAT (VPN) or IPv6 ULA addresses or
        /// networks; "any", public ranges and empty lists are refused.
        /// </summary>
        internal static string RemoteAddresses(string text)
        {
            var parts = (text ?? "").Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Between 1 and 32 entries, split on commas, semicolons and whitespace.
            if (parts.Length == 0 || parts.Length > 32) throw new InvalidOperationException("Вкажіть від 1 до 32 дозволених адрес або мереж LAN/VPN.");
            var result = new List<string>();
            foreach (var part in parts)
            {
                var pieces = part.Split('/');
                // More than one slash, or text before the slash that is not an IP address, is
                // refused.
                if (pieces.Length > 2 || !IPAddress.TryParse(pieces[0], out var address)) throw new InvalidOperationException("Некоректна адреса: " + part);
                var maximum = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
                var prefix = maximum;
                if (pieces.Length == 2 && (!int.TryParse(pieces[1], NumberStyles.None, CultureInfo.InvariantCulture, out prefix) || prefix < 8 || prefix > maximum)) throw new InvalidOperationException("Некоректна маска мережі: " + part);
                if (!Private(address)) throw new InvalidOperationException("Дозволено лише приватні адреси LAN/VPN: " + part);
                result.Add(address + (pieces.Length == 2 ? "/" + prefix.ToString(CultureInfo.InvariantCulture) : ""));
            }
            return string.Join(",", result.Distinct());
        }

        /// <summary>Whether the address is one of the allowed addresses or inside one of the allowed networks.</summary>
        internal static bool Allows(IEnumerable<string> allowed, IPAddress address)
        {
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            var bytes = address.GetAddressBytes();
            foreach (var entry in allowed ?? Enumerable.Empty<string>())
            {
                var pieces = entry.Split('/');
                // Entries that fail to parse or belong to the other address family are skipped
                // rather than treated as errors.
                if (!IPAddress.TryParse(pieces[0], out var network) || network.AddressFamily != address.AddressFamily) continue;
                var prefix = pieces.Length == 2 && int.TryParse(pieces[1], NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : bytes.Length * 8;
                var net = network.GetAddressBytes();
                var match = true;
                for (var bit = 0; bit < prefix && match; bit++)
                {
                    // Picks one bit within a byte: bit 9 is byte 1 with mask 0x80 >> 1 = 0x40.
                    var mask = 0x80 >> (bit % 8);
                    match = (bytes[bit / 8] & mask) == (net[bit / 8] & mask);
                }
                if (match) return true;
            }
            return false;
        }

        private static bool Private(IPAddress address)
        {
            var b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
                return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
            // IPv6 is allowed only in fc00::/7: the top seven bits of the first byte must be
            // 1111110.
            return address.AddressFamily == AddressFamily.InterNetworkV6 && (b[0] & 0xFE) == 0xFC;
        }

        private static X509Certificate2 Find(string thumbprint)
        {
            // The local machine's Personal store, opened read-only; OpenExistingOnly makes a
            // missing store throw instead of being created.
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                // validOnly is false, so expired or untrusted certificates are still found and
                // rejected later by the specific checks.
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                return found.Count == 1 ? found[0] : null;
            }
        }

        private static IEnumerable<string> Names(X509Certificate2 certificate)
        {
            // GetNameInfo yields only the first DNS name of the SAN, so the extension is also
            // parsed below.
            var dns = certificate.GetNameInfo(X509NameType.DnsFromAlternativeName, false);
            if (!string.IsNullOrEmpty(dns)) yield return dns;
            foreach (var extension in certificate.Extensions.Cast<X509Extension>().Where(x => x.Oid.Value == "2.5.29.17"))
                foreach (var line in extension.Format(true).Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var separator = line.IndexOfAny(new[] { '=', ':' });
                    if (separator > 0) yield return line.Substring(separator + 1).Trim();
                }
        }

        /// <summary>
        /// A wildcard covers exactly one label: "*.shop.lan" matches "pc1.shop.lan" because both
        /// tails are ".shop.lan", but for "a.b.shop.lan" the tail is ".b.shop.lan" and it does not
        /// match.
        /// </summary>
        private static bool Matches(string name, string host)
        {
            if (string.Equals(name, host, StringComparison.OrdinalIgnoreCase)) return true;
            return name.StartsWith("*.", StringComparison.Ordinal) && host.IndexOf('.') > 0
                && string.Equals(name.Substring(1), host.Substring(host.IndexOf('.')), StringComparison.OrdinalIgnoreCase);
        }
    }
}
