/*
 * Takes a verified ZIP copy of the SQLite database before the Native PRRO schema changes, and
 * throws instead of returning if any check fails. EnsureVerifiedBackup first asks
 * RequiresMigration whether the stored schema marker differs from SchemaVersion, and does nothing
 * more when it matches. Otherwise it copies the live database to a snapshot, checks its integrity
 * and hash, and packs it with an info entry into a temporary archive. It then extracts that
 * archive again, re-checks integrity and hash, and only then renames the archive to its final
 * name.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using static OutPOSt.Infrastructure.AccountingMigrationBackupService;

namespace OutPOSt.Infrastructure;

/// <summary>
/// Verified backup taken before the Native PRRO schema is created or migrated. It runs before any
/// connection of Database.Initialize is opened, and a failing backup throws so the schema is never
/// touched without a verified copy.
/// </summary>
internal static class PrroMigrationBackupService
{
    /// <summary>
    /// Key of the app_meta row that RequiresMigration compares with SchemaVersion; the same version
    /// is written into backup-info.txt.
    /// </summary>
    internal const string SchemaMarker = "prro_schema_version";
    internal const string SchemaVersion = "0.65-unified";

    public static void EnsureVerifiedBackup(string databasePath)
    {
        // A missing file means there is nothing to preserve, so no backup is taken and no error is
        // raised.
        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return;
        if (!RequiresMigration(databasePath)) return;

        // A database that is not the configured application database (an isolated or test path)
        // keeps its migration backups next to itself, out of the normal backup folder.
        var directory = IsApplicationDatabase(databasePath) && !AppPaths.IsQaDataDirectoryOverridden
            ? AppPaths.BackupDirectory
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath)) ?? AppPaths.DataDirectory, "MigrationBackups");
        Directory.CreateDirectory(directory);

        // The millisecond stamp keeps successive backups in one folder apart, and invariant
        // culture keeps the digits and separators fixed.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        var backup = Path.Combine(directory, $"OutPOSt_before-native-prro_{stamp}.zip");
        // Working files carry a random GUID so parallel or leftover runs cannot collide; CreateNew
        // on the temporary and verification files throws rather than overwrite an existing file.
        var snapshot = Path.Combine(directory, $".prro-migration-{Guid.NewGuid():N}.db");
        var temporary = backup + ".tmp";
        var verification = Path.Combine(directory, $".prro-verify-{Guid.NewGuid():N}.db");

        try
        {
            using (var source = OpenRaw(databasePath))
            using (var destination = OpenRaw(snapshot))
            {
                // The copy goes through the SQLite backup API on open connections rather than
                // copying the file bytes.
                source.BackupDatabase(destination);
            }
            VerifyIntegrity(snapshot);
            // This hash of the checked snapshot is the reference value: it is written into
            // backup-info.txt and later compared with the re-extracted copy.
            var snapshotSha256 = Sha256(snapshot);

            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false))
            {
                // Stored under the application's database file name, which is also the name the
                // read-back step looks up.
                archive.CreateEntryFromFile(snapshot, AppPaths.DatabaseFileName, CompressionLevel.Optimal);
                var info = archive.CreateEntry("backup-info.txt", CompressionLevel.Fastest);
                using (var writer = new StreamWriter(info.Open()))
                {
                    writer.WriteLine("OutPOSt verified backup before Native PRRO schema migration");
                    writer.WriteLine("SchemaVersion=" + SchemaVersion);
                    writer.WriteLine($"CreatedAt={DateTime.Now.ToString("O", CultureInfo.InvariantCulture)}");
                    writer.WriteLine($"DatabaseSha256={snapshotSha256}");
                }
            }

            // The database is extracted again from the written archive, so the check covers the
            // bytes on disk.
            using (var input = File.OpenRead(temporary))
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: false))
            {
                var entry = archive.GetEntry(AppPaths.DatabaseFileName);
                // An absent or empty entry stops the backup before any integrity check or hashing
                // of the extracted copy.
                if (entry == null || entry.Length <= 0)
                    throw new InvalidDataException("Архів міграції Native ПРРО не містить " + AppPaths.DatabaseFileName + ".");
                using var stream = entry.Open();
                using var output = new FileStream(verification, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.CopyTo(output);
            }
            VerifyIntegrity(verification);
            // The case-insensitive comparison accepts either hex letter case from Sha256.
            if (!string.Equals(snapshotSha256, Sha256(verification), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 резервної копії Native ПРРО змінився після пакування.");

            // The rename comes last, so a file with the final .zip name appears only after both
            // integrity checks and the hash match passed; any earlier throw leaves only the .tmp,
            // which the finally block passes to SafeDelete.
            File.Move(temporary, backup);
        }
        finally
        {
            // Runs on success and on failure; an exception, if any, still propagates to the caller
            // after the working files are handed to SafeDelete.
            SafeDelete(snapshot);
            SafeDelete(verification);
            SafeDelete(temporary);
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively, so different spellings of the same path match; a
    /// path GetFullPath rejects counts as not the application database, and its backup goes beside
    /// it.
    /// </summary>
    private static bool IsApplicationDatabase(string databasePath)
    {
        try
        {
            return string.Equals(Path.GetFullPath(databasePath), Path.GetFullPath(AppPaths.DatabasePath), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false only when app_meta exists and its marker row equals SchemaVersion exactly. A
    /// missing table, a missing row (Convert.ToString turns null into an empty string) or a
    /// different value all return true.
    /// </summary>
    private static bool RequiresMigration(string databasePath)
    {
        try
        {
            using var db = OpenRaw(databasePath);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta';";
            if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return true;
            cmd.CommandText = "SELECT value FROM app_meta WHERE key=@key LIMIT 1;";
            cmd.Parameters.AddWithValue("@key", SchemaMarker);
            return !string.Equals(Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture),
                SchemaVersion, StringComparison.Ordinal);
        }
        catch
        {
            // An unreadable marker is treated as a pending migration, so a backup is taken.
            return true;
        }
    }

    /// <summary>
    /// integrity_check yields the single row ok for a sound file; otherwise the first row it
    /// reports becomes the exception message.
    /// </summary>
    private static void VerifyIntegrity(string path)
    {
        using var con = OpenRaw(path);
        using var cmd = con.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        var result = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SQLite integrity_check резервної копії Native ПРРО: " + result);
    }
}
