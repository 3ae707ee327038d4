using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>
    /// The encrypted envelope that carries pairing data off this PC: the password-protected
    /// .outpost-link record (PBKDF2-SHA256, AES-256-CBC, HMAC-SHA256 over the whole record).
    /// </summary>
    internal static class AccountingInternetRelayCrypto
    {
        /// <summary>
        /// Self-test contract: a sealed record opens with its password to the same payload, and a
        /// changed byte or another password fails the HMAC before anything is decrypted.
        /// </summary>
        internal static void AssertContract()
        {
            string path = Path.Combine(Path.GetTempPath(), "OutPOSt-qa-" + Guid.NewGuid().ToString("N") + ".outpost-link");
            try
            {
                const string payload = "outpost-accounting://pair?code=QA";
                const string password = "qa-password-123";
                AccountingPairingArtifactService.SaveProtectedLink(path, payload, password);
                string record = File.ReadAllText(path, Encoding.UTF8);
                if (record.Contains(payload) || !record.StartsWith("outpost-link.v1.", StringComparison.Ordinal)) throw new InvalidOperationException("The relay envelope is not encrypted.");
                if (Open(record, password) != payload) throw new InvalidOperationException("The relay envelope did not open to its payload.");
                int cut = record.LastIndexOf('.');
                string tampered = record.Substring(0, cut - 2) + (record[cut - 2] == 'A' ? "B" : "A") + record.Substring(cut - 1);
                if (Open(tampered, password) != null || Open(record, "another-password-1") != null) throw new InvalidOperationException("A changed envelope or another password was accepted.");
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>The payload of a record, or null when its HMAC does not match.</summary>
        private static string Open(string record, string password)
        {
            var parts = record.Split('.');
            if (parts.Length != 7) return null;
            int iterations = int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
            byte[] salt = Convert.FromBase64String(parts[3]), iv = Convert.FromBase64String(parts[4]), cipher = Convert.FromBase64String(parts[5]);
            byte[] keys;
            using (var kdf = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256)) keys = kdf.GetBytes(64);
            string header = string.Join(".", parts.Take(6));
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                if (Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(header))) != parts[6]) return null;
            using (var aes = Aes.Create())
            {
                aes.Key = keys.Take(32).ToArray(); aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (var decryptor = aes.CreateDecryptor()) return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }

    /// <summary>The Internet relay publisher is not part of this build (see AccountingInternetRelayFeature).</summary>
    internal static class AccountingInternetRelayPublisher
    {
        /// <summary>Self-test contract: nothing is published through the relay, because the relay is compiled off.</summary>
        internal static void AssertContract()
        {
            if (AccountingInternetRelayFeature.CompiledEnabled)
                throw new InvalidOperationException("The Internet relay is switched on, but its publisher is not part of this build.");
        }
    }

    /// <summary>The HTTPS rules of a LAN/VPN gateway endpoint (AccountingLanVpnProvisioningPolicy).</summary>
    internal static class AccountingLanVpnTlsPolicy
    {
        /// <summary>
        /// Self-test contract: plain HTTP, a default port and a malformed certificate thumbprint are
        /// refused, and the firewall takes only private or VPN addresses.
        /// </summary>
        internal static void AssertContract()
        {
            if (AccountingLanVpnProvisioningPolicy.BuildReadinessPlan("http://10.0.0.5:8443/", new string('A', 40), "10.0.0.0/24").Tls.Valid
                || AccountingLanVpnProvisioningPolicy.BuildReadinessPlan("https://10.0.0.5/", new string('A', 40), "10.0.0.0/24").Tls.Valid
                || AccountingLanVpnProvisioningPolicy.BuildReadinessPlan("https://10.0.0.5:8443/", "not-a-thumbprint", "10.0.0.0/24").Tls.Valid)
                throw new InvalidOperationException("An unsafe LAN/VPN endpoint or certificate was accepted.");
            if (AccountingLanVpnProvisioningPolicy.RemoteAddresses("10.0.0.0/24, 100.64.1.2") != "10.0.0.0/24,100.64.1.2")
                throw new InvalidOperationException("Private and VPN addresses were not accepted.");
            bool refused = false;
            try { AccountingLanVpnProvisioningPolicy.RemoteAddresses("8.8.8.8"); } catch (InvalidOperationException) { refused = true; }
            if (!refused) throw new InvalidOperationException("A public address was allowed through the firewall.");
        }
    }
}
