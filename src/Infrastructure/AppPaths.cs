using System;
using System.Globalization;
using System.IO;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Layout of the data folder. All paths are computed on each read, so a QA override set through
    /// the OUTPOST_QA_DATA_DIRECTORY environment variable takes effect at once and is gone once the
    /// variable is cleared. Without it the data live in the user's local profile, in the folder named
    /// by LiteEdition.DataFolder.
    /// </summary>
    public static class AppPaths
    {
        public const string QaDataDirectoryVariable = "OUTPOST_QA_DATA_DIRECTORY";
        public const string DatabaseFileName = "retailpos.db";

        public static bool IsQaDataDirectoryOverridden =>
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(QaDataDirectoryVariable));

        public static string DataDirectory
        {
            get
            {
                string qa = Environment.GetEnvironmentVariable(QaDataDirectoryVariable);
                if (!string.IsNullOrWhiteSpace(qa)) return Path.GetFullPath(qa.Trim());
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    LiteEdition.DataFolder);
            }
        }

        public static string DatabaseDirectory => Path.Combine(DataDirectory, "Database");
        public static string DatabasePath => Path.Combine(DatabaseDirectory, DatabaseFileName);
        public static string BackupDirectory => Path.Combine(DataDirectory, "Backups");
        public static string LogDirectory => Path.Combine(DataDirectory, "Logs");
        public static string ExportDirectory => Path.Combine(DataDirectory, "Exports");
        public static string SecretsDirectory => Path.Combine(DataDirectory, "Secrets");

        // Settings files lie in the data folder itself.
        public static string LanguageSettingsPath => Path.Combine(DataDirectory, "lite-language.ini");
        public static string AppearanceSettingsPath => Path.Combine(DataDirectory, "appearance-settings.ini");
        public static string BackupSettingsPath => Path.Combine(DataDirectory, "backup-settings.ini");
        public static string DataGridLayoutPath => Path.Combine(DataDirectory, "datagrid-layout.ini");
        public static string PurchasesViewLayoutPath => Path.Combine(DataDirectory, "purchases-view-layout.ini");
        public static string SalesCartColumnsSettingsPath => Path.Combine(DataDirectory, "sales-cart-columns.ini");
        public static string LicenseFilePath => Path.Combine(DataDirectory, "license.dat");
        public static string SessionMarkerPath => Path.Combine(DataDirectory, "session.marker");
        public static string MiniT400SettingsPath => Path.Combine(DataDirectory, "minit400-settings.json");
        public static string MiniT400SecretsPath => Path.Combine(SecretsDirectory, "minit400-secrets.bin");
        public static string AccountingConnectorRuntimeStatusPath => Path.Combine(DataDirectory, "accounting-connector-status.json");

        public static string DashboardSettingsPath(long userId)
        {
            return Path.Combine(DataDirectory, "dashboard-user-" + userId.ToString(CultureInfo.InvariantCulture) + ".ini");
        }

        public static string SidebarLayoutPath(long userId)
        {
            return Path.Combine(DataDirectory, "sidebar-user-" + userId.ToString(CultureInfo.InvariantCulture) + ".ini");
        }

        // Log files: the folder is created on read, because the callers append without creating it
        // (crash and recovery paths must not fail on a missing folder).
        public static string StartupErrorLogPath => LogFile("startup-error.log");
        public static string RecoveryLogPath => LogFile("recovery.log");
        public static string BackupErrorLogPath => LogFile("backup-errors.log");
        public static string MiniT400LogPath => LogFile("minit400.log");
        public static string NetworkSyncLogPath => LogFile("network-sync.log");
        public static string AccountingConnectorLogPath => LogFile("accounting-connector.log");
        internal static string OperationalLogPath => LogFile("operational.log");

        private static string LogFile(string name)
        {
            string directory = LogDirectory;
            try { Directory.CreateDirectory(directory); } catch { }
            return Path.Combine(directory, name);
        }

        /// <summary>
        /// Creates the folders of the layout. A database left by the earlier flat layout (the
        /// database file directly in the data folder) is moved into the Database folder together
        /// with its WAL and SHM files, but only when the Database folder holds no database yet, so
        /// a working database is never overwritten.
        /// </summary>
        public static void EnsureDataLayoutAndMigrateLegacy()
        {
            string data = DataDirectory;
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(DatabaseDirectory);
            Directory.CreateDirectory(BackupDirectory);
            Directory.CreateDirectory(LogDirectory);
            Directory.CreateDirectory(ExportDirectory);
            Directory.CreateDirectory(SecretsDirectory);

            string legacy = Path.Combine(data, DatabaseFileName);
            if (!File.Exists(legacy) || File.Exists(DatabasePath)) return;
            foreach (string suffix in new[] { "-wal", "-shm" })
            {
                string target = DatabasePath + suffix;
                if (File.Exists(target)) File.Delete(target);
            }
            // The main file moves last: while it stays in place, a repeated run redoes the move.
            foreach (string suffix in new[] { "-wal", "-shm" })
            {
                if (File.Exists(legacy + suffix)) File.Move(legacy + suffix, DatabasePath + suffix);
            }
            File.Move(legacy, DatabasePath);
        }
    }
}
