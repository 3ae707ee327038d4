using System;
using System.IO;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Replaces the working database with a freshly created one (seeded with the default
    /// company, warehouse, register and the Адмін / 0000 account). A verified PRE_RESET copy of
    /// the current database is made first; settings and files outside SQLite are not touched.
    /// </summary>
    public sealed class DatabaseResetService
    {
        public BackupInfo ResetToCleanDatabase(User currentUser)
        {
            if (currentUser == null || !currentUser.IsSuperAdmin)
                throw new UnauthorizedAccessException("Очистити базу може лише Головний Адмін.");

            var backups = new BackupService();
            string incoming = BackupService.IncomingPath();
            try
            {
                // The clean database is built next to the working one through the regular schema
                // initialisation, so it has exactly the current structure.
                using (Database.UseDatabasePathForCurrentContext(incoming))
                    Database.Initialize();
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                if (File.Exists(incoming + "-wal") || File.Exists(incoming + "-shm")) CheckpointAway(incoming);

                BackupInfo safety = backups.ReplaceWorkingDatabase(incoming, "PRE_RESET");
                if (safety == null) throw new InvalidOperationException("Страховочну копію попередньої бази не створено.");
                return safety;
            }
            finally
            {
                if (File.Exists(incoming)) { try { File.Delete(incoming); } catch { } }
                foreach (string suffix in new[] { "-wal", "-shm" })
                    if (File.Exists(incoming + suffix)) { try { File.Delete(incoming + suffix); } catch { } }
            }
        }

        /// <summary>
        /// Folds the WAL of the new database into its main file, so the single file can be moved.
        /// </summary>
        private static void CheckpointAway(string path)
        {
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE;";
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
