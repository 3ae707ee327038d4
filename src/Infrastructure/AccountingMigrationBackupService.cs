/*
 * Makes a verified zip backup of the SQLite database before the accounting connector schema
 * migration. No backup is made when the file is missing or when app_meta already holds the
 * expected schema marker. Otherwise the live database is copied through SQLite's backup API into a
 * snapshot, which is integrity-checked and hashed. The snapshot is then zipped into a .tmp file
 * together with an info entry, extracted again into a separate file, checked again, and its hash
 * compared. Only after all of that is the .tmp renamed to the final .zip. All working files are
 * deleted in the finally block, so a failed run leaves no archive under the final name and the
 * exception goes on to the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Infrastructure;

internal static class AccountingMigrationBackupService
{
    /// <summary>
    /// This is the app_meta key whose value RequiresMigration compares with SchemaVersion.
    /// </summary>
    internal const string SchemaMarker = "accounting_connector_schema_version";
    internal const string SchemaVersion = "1";

    public static void EnsureVerifiedBackup(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return;
        if (!RequiresMigration(databasePath)) return;

        // When the database path or the data directory is overridden, backups go to a
        // MigrationBackups folder beside the database instead of the standard backup directory. If
        // the path has no directory part, the data directory is used.
        var directory = Database.IsDatabasePathOverridden || AppPaths.IsQaDataDirectoryOverridden
            ? Path.Combine(Path.GetDirectoryName(databasePath) ?? AppPaths.DataDirectory, "MigrationBackups")
            : AppPaths.BackupDirectory;
        Directory.CreateDirectory(directory);

        // The stamp includes milliseconds, so two runs within the same second still get different
        // archive names.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        var backup = Path.Combine(directory, $"OutPOSt_before-accounting-connector_{stamp}.zip");
        // Working files get random GUID names in the same directory, so concurrent or leftover
        // runs do not collide.
        var snapshot = Path.Combine(directory, $".accounting-migration-{Guid.NewGuid():N}.db");
        var temporary = backup + ".tmp";
        var verification = Path.Combine(directory, $".accounting-verify-{Guid.NewGuid():N}.db");

        try
        {
            using (var source = OpenRaw(databasePath))
            using (var destination = OpenRaw(snapshot))
            {
                // Copies the whole database through SQLite's backup API, so everything that
                // follows works on a consistent copy rather than on the live file.
                source.BackupDatabase(destination);
            }
            VerifyIntegrity(snapshot);
            var snapshotSha256 = Sha256(snapshot);

            // CreateNew makes this throw if the .tmp name already exists, rather than overwriting
            // it.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false))
            {
                archive.CreateEntryFromFile(snapshot, "retailpos.db", CompressionLevel.Optimal);
                var info = archive.CreateEntry("backup-info.txt", CompressionLevel.Fastest);
                // Disposing the writer closes the entry stream before the archive itself is
                // disposed and written out.
                using (var writer = new StreamWriter(info.Open()))
                {
                    writer.WriteLine("OutPOSt verified backup before Accounting Connector migration");
                    writer.WriteLine("SchemaVersion=1");
                    writer.WriteLine($"CreatedAt={DateTime.Now.ToString("O", CultureInfo.InvariantCulture)}");
                    writer.WriteLine($"DatabaseSha256={snapshotSha256}");
                }
            }

            // Reads the finished archive back and extracts the database entry, to prove that what
            // was packed can be recovered.
            using (var input = File.OpenRead(temporary))
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: false))
            {
                var entry = archive.GetEntry("retailpos.db");
                // An entry of zero length is treated the same as a missing one.
                if (entry == null || entry.Length <= 0)
                    throw new InvalidDataException("Архів міграції Бухгалтерії не містить retailpos.db.");
                using var stream = entry.Open();
                using var output = new FileStream(verification, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.CopyTo(output);
            }
            VerifyIntegrity(verification);
            if (!string.Equals(snapshotSha256, Sha256(verification), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 резервної копії Бухгалтерії змінився після пакування.");

            // The final name appears only after both integrity checks and the hash comparison
            // pass.
            File.Move(temporary, backup);
        }
        finally
        {
            SafeDelete(snapshot);
            SafeDelete(verification);
            SafeDelete(temporary);
        }
    }

    /// <summary>
    /// Errs toward making a backup. It returns true when app_meta is missing, when the marker row
    /// is absent (ExecuteScalar null turns into "", which is not "1"), when the value differs, or
    /// when opening or querying throws for any reason.
    /// </summary>
    private static bool RequiresMigration(string databasePath)
    {
        try
        {
            using var db = OpenRaw(databasePath);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta';";
            if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return true;
            cmd.CommandText = "SELECT value FROM app_meta WHERE key='accounting_connector_schema_version' LIMIT 1;";
            return !string.Equals(Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture),
                SchemaVersion, StringComparison.Ordinal);
        }
        catch
        {
            return true;
        }
    }

    internal static SqliteConnection OpenRaw(string path)
    {
        // Pooling is off, so disposing the connection really closes the file, and the finally
        // block can then delete the snapshot and verification files.
        var con = new SqliteConnection($"Data Source={path};Cache=Private;Pooling=False");
        con.Open();
        using var pragma = con.CreateCommand();
        // A busy database is waited on for up to 10 seconds before a lock error is raised.
        pragma.CommandText = "PRAGMA busy_timeout=10000; PRAGMA foreign_keys=ON;";
        pragma.ExecuteNonQuery();
        return con;
    }

    private static void VerifyIntegrity(string path)
    {
        using var con = OpenRaw(path);
        using var cmd = con.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        var result = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        // A healthy database returns the single row "ok". Otherwise the first reported problem is
        // put into the exception message.
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SQLite integrity_check резервної копії Бухгалтерії: " + result);
    }

    internal static string Sha256(string path)
    {
        using var input = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Produces 64 lowercase hex characters with no dashes, the form that is written into
        // backup-info.txt and compared after extraction.
        return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    internal static void SafeDelete(string path)
    {
        // Errors are swallowed so that cleanup in a finally block cannot replace the exception
        // that is already on its way out.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort cleanup only */ }
    }
}
