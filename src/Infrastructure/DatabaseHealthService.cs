using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Infrastructure
{
    public sealed class DatabaseHealthResult
    {
        public string DatabasePath { get; set; }
        public bool Exists { get; set; }
        public string IntegrityStatus { get; set; }
        /// <summary>
        /// True only for the exact text "ok" in any letter case, so null, "no result", the
        /// not-found message or any error text all count as failure.
        /// </summary>
        public bool IntegrityOk => string.Equals(IntegrityStatus, "ok", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Read-only checks of SQLite files: a bounded startup gate, a quick or full integrity check
    /// of any file, and the detailed report of the working database.
    /// </summary>
    public sealed class DatabaseHealthService
    {
        /// <summary>
        /// Sixteen bytes: the ASCII text plus its trailing NUL, compared byte by byte with the
        /// start of the file.
        /// </summary>
        private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

        /// <summary>
        /// A fast gate for the start of the program: the file header, the page geometry and the
        /// schema must be readable. Returns "ok" or the reason. The full page-by-page check runs
        /// later in the background.
        /// </summary>
        public string CheckStartupReadiness(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return "database file not found";
            try
            {
                string header = CheckHeader(databasePath);
                // A header mismatch returns before SQLite is asked to open the file at all.
                if (header != "ok") return header;
                using (SqliteConnection connection = OpenReadOnly(databasePath))
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA page_size;";
                    long pageSize = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    command.CommandText = "PRAGMA page_count;";
                    long pageCount = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    long fileLength = new FileInfo(databasePath).Length;
                    // Pages committed only to the WAL may lie past the end of the main file.
                    long walLength = File.Exists(databasePath + "-wal") ? new FileInfo(databasePath + "-wal").Length : 0;
                    // Geometry is tested before size, so a zero page count reports "invalid page
                    // geometry" rather than a bogus truncation.
                    if (pageSize <= 0 || pageCount <= 0) return "invalid page geometry";
                    // Example: page size 4096 and page count 10 expect 40960 bytes, so a
                    // 32768-byte file with no WAL is reported truncated. With a non-empty WAL the
                    // size test is skipped.
                    if (walLength == 0 && pageSize * pageCount > fileLength) return "database file is truncated";

                    // The count is discarded; reading sqlite_master forces the schema to be
                    // parsed, so an unreadable schema throws into the catch below.
                    command.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
                    command.ExecuteScalar();
                    // quick_check(1) stops at the first problem it finds. The 2-second timeout is
                    // set only for this last statement.
                    command.CommandText = "PRAGMA quick_check(1);";
                    command.CommandTimeout = 2;
                    return NormalizeStatus(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                // Every failure, whether SQLite or I/O, becomes a returned reason instead of an
                // exception, so callers only compare with "ok".
                return ex.Message;
            }
        }

        /// <summary>
        /// integrity_check (full) or quick_check of a file, opened read-only.
        /// </summary>
        public DatabaseHealthResult CheckFile(string databasePath, bool fullCheck)
        {
            // The not-found status is set up front, so the early return carries that reason with
            // Exists left false.
            var result = new DatabaseHealthResult { DatabasePath = databasePath, IntegrityStatus = "database file not found" };
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return result;
            result.Exists = true;
            try
            {
                string header = CheckHeader(databasePath);
                if (header != "ok")
                {
                    result.IntegrityStatus = header;
                    return result;
                }
                using (SqliteConnection connection = OpenReadOnly(databasePath))
                    result.IntegrityStatus = RunIntegrityCheck(connection, fullCheck);
            }
            catch (Exception ex)
            {
                result.IntegrityStatus = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Full read-only check of the working database: integrity_check, foreign_key_check,
        /// schema version, journal mode and file/page sizes. Nothing is changed.
        /// </summary>
        public DatabaseHealthReport CheckWorkingDatabase(bool saveTextReport)
        {
            string path = BackupService.WorkingDatabasePath;
            var report = new DatabaseHealthReport { DatabasePath = path, CheckedAt = DateTime.Now, Exists = File.Exists(path) };
            // A missing file yields a report with only path, time and Exists false, and no text
            // report is saved.
            if (!report.Exists) return report;
            report.DatabaseBytes = new FileInfo(path).Length;
            report.WalBytes = File.Exists(path + "-wal") ? new FileInfo(path + "-wal").Length : 0;
            report.ShmBytes = File.Exists(path + "-shm") ? new FileInfo(path + "-shm").Length : 0;

            string header = CheckHeader(path);
            if (header != "ok")
            {
                report.IntegrityStatus = header;
                if (saveTextReport) SaveReport(report);
                return report;
            }

            using (SqliteConnection connection = OpenReadOnly(path))
            {
                report.IntegrityStatus = RunIntegrityCheck(connection, true);
                report.PageSize = ScalarLong(connection, "PRAGMA page_size;");
                report.PageCount = ScalarLong(connection, "PRAGMA page_count;");
                report.FreePageCount = ScalarLong(connection, "PRAGMA freelist_count;");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA journal_mode;";
                    report.JournalMode = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    // Looking up app_meta first means a database without that table leaves
                    // SchemaVersion unset instead of throwing.
                    command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta';";
                    if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                    {
                        command.CommandText = "SELECT value FROM app_meta WHERE key='schema_version' LIMIT 1;";
                        report.SchemaVersion = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                }

                var samples = new List<string>();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // No timeout, because foreign_key_check scans every table and may run long.
                    command.CommandTimeout = 0;
                    command.CommandText = "PRAGMA foreign_key_check;";
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Every row is counted, but only the first five are kept as "table
                            // #rowid → parent". For example, eight violations give a count of 8
                            // and five samples.
                            report.ForeignKeyViolationCount++;
                            if (samples.Count < 5)
                                samples.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) + " #" +
                                    Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) + " → " +
                                    Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture));
                        }
                    }
                }
                // With no violations this is an empty string, which SaveReport then leaves out.
                report.ForeignKeySample = string.Join("; ", samples);
            }
            if (saveTextReport) SaveReport(report);
            return report;
        }

        /// <summary>
        /// Writes a file named to the second without a BOM. Only I/O and access errors are
        /// swallowed, so a failed save does not fail the check, while any other exception still
        /// propagates.
        /// </summary>
        private static void SaveReport(DatabaseHealthReport report)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.ExportDirectory);
                string path = Path.Combine(AppPaths.ExportDirectory, "database-health-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                File.WriteAllText(path,
                    "OutPOSt database health" + Environment.NewLine +
                    "Checked: " + report.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "Database: " + report.DatabasePath + Environment.NewLine +
                    report.ToDisplayText() + Environment.NewLine +
                    (string.IsNullOrWhiteSpace(report.ForeignKeySample) ? string.Empty : "Foreign keys: " + report.ForeignKeySample + Environment.NewLine),
                    new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The limit of 20 caps the problem rows, and a healthy file returns the single row "ok".
        /// Two problems come back as "first; second".
        /// </summary>
        internal static string RunIntegrityCheck(SqliteConnection connection, bool fullCheck)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandTimeout = 0;
                command.CommandText = fullCheck ? "PRAGMA integrity_check(20);" : "PRAGMA quick_check(20);";
                var rows = new List<string>();
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) rows.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
                return NormalizeStatus(string.Join("; ", rows));
            }
        }

        /// <summary>
        /// The caller owns the opened connection and must dispose it; a private cache keeps this
        /// connection from sharing pages with others.
        /// </summary>
        internal static SqliteConnection OpenReadOnly(string databasePath)
        {
            // Pooling is off so the file is released as soon as the check ends.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
                Pooling = false
            }.ToString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// FileShare.ReadWrite and Delete let the header be read while other connections hold the
        /// database open.
        /// </summary>
        private static string CheckHeader(string databasePath)
        {
            var header = new byte[SqliteHeader.Length];
            using (var stream = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // An SQLite file header is 100 bytes, so anything shorter is rejected before
                // reading.
                if (stream.Length < 100) return "file is too small to be an SQLite database";
                int read = stream.Read(header, 0, header.Length);
                if (read != header.Length) return "file header is unreadable";
            }
            for (int i = 0; i < header.Length; i++)
                if (header[i] != SqliteHeader[i]) return "file is not an SQLite database (damaged header)";
            return "ok";
        }

        /// <summary>
        /// Null or whitespace-only output becomes "no result", and other text is returned trimmed.
        /// </summary>
        private static string NormalizeStatus(string status)
        {
            status = (status ?? string.Empty).Trim();
            return status.Length == 0 ? "no result" : status;
        }
    }
}
