/*
 * Covers backup creation, verification and restore, startup recovery from a damaged or
 * half-swapped database, session markers and the once-a-day backup schedule, all on a temporary
 * data folder. The data folder is set for the whole process, so the collection defined here stops
 * these tests from running in parallel. Damage is made directly on files. DamageHeader overwrites
 * the start of the live database, and DamageArchivedDatabase does the same to the copy inside a
 * backup zip. CountCategories reads through an unpooled connection, so the result reflects the
 * file on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using Xunit;

namespace OutPOSt.Tests
{
    /// <summary>
    /// The data folder is process-wide (OUTPOST_QA_DATA_DIRECTORY), so these tests run alone.
    /// </summary>
    [CollectionDefinition("BackupRecovery", DisableParallelization = true)]
    public sealed class BackupRecoveryCollection { }

    [Collection("BackupRecovery")]
    public sealed class BackupRecoveryTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh folder and database, and Dispose removes them.
        /// </summary>
        private readonly TempDataFolder _data = new TempDataFolder("OutPOSt-BackupTests-").WithDatabase(bindToContext: false);

        public void Dispose() => _data.Dispose();

        [Fact]
        public void BackupIsCreatedVerifiedAndRestored()
        {
            var service = new BackupService();
            InsertCategory("До копії");

            // A manual backup is written under the Local subfolder of the backup directory and
            // must verify as "ok".
            BackupInfo backup = service.CreateManualBackup();
            Assert.True(File.Exists(backup.FilePath));
            Assert.StartsWith(Path.Combine(AppPaths.BackupDirectory, "Local"), backup.FilePath);
            Assert.Equal("ok", service.VerifyBackup(backup.FilePath));
            Assert.Contains(service.GetBackups(), x => x.FilePath == backup.FilePath && x.Kind == "Ручна");

            InsertCategory("Після копії");
            // Restore returns the safety copy it made of the database it replaced.
            BackupInfo safety = service.Restore(backup.FilePath);

            Assert.True(File.Exists(safety.FilePath));
            Assert.Equal(1L, CountCategories("До копії"));
            Assert.Equal(0L, CountCategories("Після копії"));
            // The state replaced by the restore is kept in the safety copy.
            Assert.Equal("ok", service.VerifyBackup(safety.FilePath));
        }

        [Fact]
        public void RecoveryCheckFlagsDamagedDatabaseAndFindsLatestHealthyBackup()
        {
            var service = new BackupService();
            BackupInfo healthy = service.CreateManualBackup();
            // Pooled connections are released and the WAL is checkpointed into the main file, so
            // the damage below is made on a closed file that holds all the data.
            SqliteConnection.ClearAllPools();
            Database.CheckpointWalAndTruncate();
            SqliteConnection.ClearAllPools();
            DamageHeader(AppPaths.DatabasePath);

            var recovery = new StartupRecoveryService();
            // The damaged header makes the previous session's database count as unhealthy.
            StartupRecoveryResult result = recovery.InspectPreviousSession();

            Assert.False(result.DatabaseWasHealthy);
            BackupInfo found = recovery.FindLatestHealthyBackup();
            Assert.Equal(healthy.FilePath, found.FilePath);

            // Restore updates the result object in place and marks it as restored.
            recovery.Restore(result, found);
            Assert.True(result.DatabaseWasRestored);
            Assert.Equal("ok", new DatabaseHealthService().CheckStartupReadiness(AppPaths.DatabasePath));
            // The unreadable database went into a quarantine archive, not a normal backup.
            Assert.Contains(service.GetBackups(), x => x.FileName.StartsWith("OutPOSt_QUARANTINE_", StringComparison.Ordinal));
        }

        [Fact]
        public void LatestHealthyBackupSkipsNewerDamagedCopy()
        {
            var service = new BackupService();
            BackupInfo older = service.CreateManualBackup();
            BackupInfo newer = service.CreateManualBackup();
            // Only the newer copy is damaged, so the search has to skip it.
            DamageArchivedDatabase(newer.FilePath);

            Assert.NotEqual("ok", service.VerifyBackup(newer.FilePath));
            Assert.Equal(older.FilePath, service.FindLatestHealthyBackup().FilePath);
        }

        [Fact]
        public void RestoreRefusesDamagedBackupAndKeepsWorkingDatabase()
        {
            var service = new BackupService();
            BackupInfo backup = service.CreateManualBackup();
            DamageArchivedDatabase(backup.FilePath);
            InsertCategory("Поточна");

            // The damaged backup is rejected, and the working database keeps its new row.
            Assert.Throws<InvalidOperationException>(() => service.Restore(backup.FilePath));
            Assert.Equal(1L, CountCategories("Поточна"));
        }

        [Fact]
        public void RestoreQuarantinesADatabaseThatOnlyTheFullCheckFindsDamaged()
        {
            var service = new BackupService();
            BackupInfo backup = service.CreateManualBackup();
            // An index whose entries no longer match its table: quick_check passes, integrity_check does not.
            using (SqliteConnection connection = OpenRaw())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // writable_schema lets the stored index definition switch to column b while the
                // index entries still hold column a.
                command.CommandText = "CREATE TABLE qa_rows(a TEXT, b TEXT); CREATE INDEX qa_rows_a ON qa_rows(a); INSERT INTO qa_rows VALUES('x','y');"
                    + "PRAGMA writable_schema=ON; UPDATE sqlite_master SET sql='CREATE INDEX qa_rows_a ON qa_rows(b)' WHERE name='qa_rows_a';";
                command.ExecuteNonQuery();
            }
            SqliteConnection.ClearAllPools();
            // The quick check (false) still reports the file intact.
            Assert.True(new DatabaseHealthService().CheckFile(AppPaths.DatabasePath, false).IntegrityOk);

            // Restore runs the full check, so the replaced database goes into a quarantine archive
            // instead of a normal safety copy.
            BackupInfo safety = service.Restore(backup.FilePath);

            Assert.StartsWith("OutPOSt_QUARANTINE_", safety.FileName);
            Assert.True(new DatabaseHealthService().CheckFile(AppPaths.DatabasePath, true).IntegrityOk);
        }

        [Fact]
        public void InterruptedSwapIsPutBackBeforeTheCheck()
        {
            InsertCategory("Перед заміною");
            SqliteConnection.ClearAllPools();
            Database.CheckpointWalAndTruncate();
            SqliteConnection.ClearAllPools();
            // This reproduces a restore cut off mid-swap: the live database sits under the
            // incoming name, and the database path, WAL and SHM are gone.
            string incoming = AppPaths.DatabasePath + ".restore-incoming-test";
            File.Move(AppPaths.DatabasePath, incoming);
            File.Delete(AppPaths.DatabasePath + "-wal");
            File.Delete(AppPaths.DatabasePath + "-shm");

            // Inspection puts the moved file back before it checks health.
            StartupRecoveryResult result = new StartupRecoveryService().InspectPreviousSession();

            Assert.True(result.DatabaseWasHealthy);
            Assert.False(File.Exists(incoming));
            Assert.Equal(1L, CountCategories("Перед заміною"));
        }

        [Fact]
        public void SessionWithoutCleanExitCountsAsUnclean()
        {
            var recovery = new StartupRecoveryService();
            // BeginSession leaves a marker, and a new service instance reads it as an unclean
            // previous session until EndSession clears it.
            recovery.BeginSession();
            Assert.True(new StartupRecoveryService().PreviousSessionWasUnclean);

            recovery.EndSession();
            Assert.False(new StartupRecoveryService().PreviousSessionWasUnclean);
        }

        [Fact]
        public void DailyBackupIsMadeOncePerDay()
        {
            var service = new BackupService();
            // The first call makes today's daily copy, and the second call returns null.
            Assert.NotNull(service.EnsureDailyBackup());
            Assert.Null(service.EnsureDailyBackup());
            // A fresh daily copy also covers the intermediate (rolling) copy.
            Assert.Null(service.EnsureRollingBackup());
        }

        private static void InsertCategory(string name)
        {
            // The row is written through the program's own connection.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO product_categories(name) VALUES(@name);";
                command.Parameters.AddWithValue("@name", name);
                command.ExecuteNonQuery();
            }
        }

        private static long CountCategories(string name)
        {
            // The count goes through an unpooled connection, so it reads the file as it is after a
            // restore.
            using (SqliteConnection connection = OpenRaw())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM product_categories WHERE name=@name;";
                command.Parameters.AddWithValue("@name", name);
                return (long)command.ExecuteScalar();
            }
        }

        private static SqliteConnection OpenRaw()
        {
            // With Pooling=False, disposing the connection closes its file handle.
            var connection = new SqliteConnection("Data Source=" + AppPaths.DatabasePath + ";Pooling=False");
            connection.Open();
            return connection;
        }

        private static void DamageHeader(string path)
        {
            // Zeroes the first 16 bytes, where SQLite's file header begins, so the file no longer
            // opens as a database.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                stream.Write(new byte[16], 0, 16);
        }

        private static void DamageArchivedDatabase(string archive)
        {
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Update))
            {
                // The database copy inside each backup zip is the retailpos.db entry.
                ZipArchiveEntry entry = zip.GetEntry("retailpos.db");
                byte[] content;
                using (var memory = new MemoryStream())
                {
                    using (Stream input = entry.Open()) input.CopyTo(memory);
                    content = memory.ToArray();
                }
                // Zero the first 16 bytes of the archived copy, as DamageHeader does for the live
                // file.
                for (int i = 0; i < 16; i++) content[i] = 0;
                // The entry is deleted and created again under the same name with the damaged
                // bytes.
                entry.Delete();
                ZipArchiveEntry replaced = zip.CreateEntry("retailpos.db");
                using (Stream output = replaced.Open()) output.Write(content, 0, content.Length);
            }
        }
    }
}
