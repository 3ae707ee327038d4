using System;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Fixed contract of the e-Excise (XTrace) integration: only the Sandbox host is ever called,
    /// only with GET, and remote writes are locked. ContractSha256 identifies the read contract
    /// (version v4 of the route set); a read acceptance is valid only for this contract.
    /// </summary>
    public static class EExciseContract
    {
        public const string SandboxHost = "api-sb.xtrace.org.ua";
        public const string ContractSha256 = "ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed";
        private const bool RemoteWritesEnabled = false;

        public static Uri BuildSandboxUri(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || relativePath.Contains("://"))
                throw new ArgumentException("Вкажіть відносний шлях Sandbox XTrace.", nameof(relativePath));
            var uri = new Uri("https://" + SandboxHost + "/" + relativePath.TrimStart('/'));
            DemandSandboxUri(uri);
            return uri;
        }

        /// <summary>Refuses every address except HTTPS on the Sandbox host with its default port.</summary>
        public static void DemandSandboxUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(uri.Host, SandboxHost, StringComparison.OrdinalIgnoreCase)
                || !uri.IsDefaultPort
                || !string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidOperationException("XTRACE_SANDBOX_ONLY");
        }

        public static void DemandRemoteWritesLocked()
        {
            if (RemoteWritesEnabled)
                throw new InvalidOperationException("XTRACE_REMOTE_WRITES_MUST_STAY_LOCKED");
        }

        public static string Sha256Hex(string text) => SyncProtocol.Sha256Hex(text);
    }
}
