/*
 * Chooses which executable should run the accounting connector for a given config file, and
 * defines plain data holders for the connector's reported status and for a before/after view of
 * the store identity. The two model classes hold no logic; callers fill and read their properties.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OutPOSt.Infrastructure.Accounting
{
    internal static class AccountingConnectorExecutable
    {
        /// <summary>
        /// Resolves the path relative to this assembly's own location, so the worker is looked for
        /// only in the same directory.
        /// </summary>
        internal static string ForConfig(string configPath)
        {
            string ownExecutable = typeof(AccountingConnectorExecutable).Assembly.Location;
            string workerExecutable = Path.Combine(
                Path.GetDirectoryName(ownExecutable),
                "OutPOSt.Connector.exe");

            try
            {
                // The comparison is ordinal and case-sensitive, so a mode of "lanvpn" does not
                // match and falls through to the worker check.
                if (string.Equals(AccountingConnectorConfiguration.Load(configPath).Mode, "LanVpn", StringComparison.Ordinal))
                    return ownExecutable;
            }
            catch
            {
                // Any exception while loading the config falls back to this executable, so an
                // unreadable config never selects the worker.
                return ownExecutable;
            }

            // The worker is chosen only when its file exists; otherwise this executable is used.
            return File.Exists(workerExecutable) ? workerExecutable : ownExecutable;
        }
    }

    internal sealed class AccountingConnectorState
    {
        public bool Enabled { get; set; }
        public bool Configured { get; set; }
        public bool LocalHealthPassed { get; set; }
        public bool TokenRotated { get; set; }
        public bool AutostartConfigured { get; set; }
        public bool InternetRelayEnabled { get; set; }
        public string Mode { get; set; }
        public string EndpointUrl { get; set; }
        public string GatewayInstanceId { get; set; }
        public Guid SourceInstallationId { get; set; }
        public string StoreGlobalId { get; set; }
        public string StoreName { get; set; }
        public string SchemaVersion { get; set; }
        public long OutboxEventCount { get; set; }
        public long OutboxMaxId { get; set; }
        public string LastSuccessfulRequestAtUtc { get; set; }
        public string LastError { get; set; }
        public string Message { get; set; }
        public IReadOnlyList<AccountingConnectorClientActivity> ConnectedClients { get; set; }
    }

    internal sealed class AccountingConnectorRebindPreview
    {
        public string PreviousGatewayInstanceId { get; set; }
        public Guid PreviousSourceInstallationId { get; set; }
        public string PreviousStoreGlobalId { get; set; }
        public Guid CurrentSourceInstallationId { get; set; }
        public string CurrentStoreGlobalId { get; set; }
        public string CurrentStoreName { get; set; }
        public bool IdentityChanged { get; set; }
    }
}
