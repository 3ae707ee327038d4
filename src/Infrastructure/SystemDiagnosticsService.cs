/*
 * Builds a SystemDiagnosticsReport by running a fixed series of checks, each appending one result
 * through Add with a code, area, severity and summary. The database checks run only when the file
 * exists and share one connection; backup and disk checks always run and turn their own errors
 * into warnings. When asked, the finished report is also written as a text file in the export
 * folder and its path kept on the report.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Read-only health report of the installation: database file, SQLite integrity and foreign
    /// keys, schema version, main administrator, backups, exchange outbox and free disk space.
    /// Nothing is repaired here.
    /// </summary>
    public sealed class SystemDiagnosticsService
    {
        public SystemDiagnosticsReport Run(bool includeIntegrityCheck, bool includeForeignKeyCheck, bool writeReportToDisk)
        {
            var report = new SystemDiagnosticsReport
            {
                StartedAt = DateTime.Now,
                ApplicationVersion = LiteEdition.ProductName + " " + LiteEdition.Version
            };
            string path = Database.EffectiveDatabasePath;
            if (!File.Exists(path))
            {
                Add(report, "db.file", "SQLite", DiagnosticSeverity.Failure, "Файл бази даних не знайдено.", path);
            }
            else
            {
                // Size uses invariant N0 grouping, e.g. 1234567 bytes shows as "1,234,567 B".
                Add(report, "db.file", "SQLite", DiagnosticSeverity.Pass, "Файл бази даних на місці.",
                    path + " · " + new FileInfo(path).Length.ToString("N0", CultureInfo.InvariantCulture) + " B");
                // This catch also covers every query inside CheckDatabase, so a failing query (for
                // example a missing table) is reported as db.open, results already added stay, and
                // the later database checks are skipped.
                try
                {
                    using (var connection = Database.OpenConnection())
                        CheckDatabase(report, connection, includeIntegrityCheck, includeForeignKeyCheck);
                }
                catch (Exception ex)
                {
                    Add(report, "db.open", "SQLite", DiagnosticSeverity.Failure, "Базу даних не вдалося відкрити.", ex.Message);
                }
            }
            CheckBackups(report);
            CheckDisk(report);
            report.FinishedAt = DateTime.Now;
            if (writeReportToDisk) report.ReportPath = WriteReport(report);
            return report;
        }

        private static void CheckDatabase(SystemDiagnosticsReport report, SqliteConnection connection, bool integrity, bool foreignKeys)
        {
            // Text gives null both for a missing row and for a NULL value, and either one fails
            // db.schema.
            report.SchemaVersion = Text(connection, "SELECT value FROM app_meta WHERE key='schema_version';");
            Add(report, "db.schema", "SQLite",
                string.IsNullOrEmpty(report.SchemaVersion) ? DiagnosticSeverity.Failure : DiagnosticSeverity.Pass,
                string.IsNullOrEmpty(report.SchemaVersion) ? "Версію схеми не записано." : "Версія схеми: " + report.SchemaVersion, null);
            if (integrity)
            {
                // Only the first column of the first row is read, so when the scan finds several
                // problems the details hold just the first one.
                string result = Text(connection, "PRAGMA integrity_check;");
                Add(report, "db.integrity", "SQLite", result == "ok" ? DiagnosticSeverity.Pass : DiagnosticSeverity.Failure,
                    result == "ok" ? "Цілісність бази підтверджено." : "Перевірка цілісності знайшла помилки.", result);
            }
            if (foreignKeys)
            {
                int violations = 0;
                var sample = new StringBuilder();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA foreign_key_check;";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            // Every row is counted but only the first ten go into the sample, as
                            // table, rowid and parent table.
                            if (violations++ < 10) sample.AppendLine(reader.GetString(0) + " rowid=" + Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) + " → " + reader.GetString(2));
                        }
                }
                Add(report, "db.foreign_keys", "SQLite", violations == 0 ? DiagnosticSeverity.Pass : DiagnosticSeverity.Failure,
                    violations == 0 ? "Зовнішні ключі узгоджені." : "Порушень зовнішніх ключів: " + violations, sample.ToString());
            }
            // An installation with no active main administrator is a failure, not a warning.
            long owners = Count(connection, "SELECT COUNT(*) FROM users WHERE is_super_admin=1 AND is_active=1;");
            Add(report, "security.owner", "Права", owners > 0 ? DiagnosticSeverity.Pass : DiagnosticSeverity.Failure,
                owners > 0 ? "Головний Адмін активний." : "Немає активного Головного Адміна.", null);
            long failed = Count(connection, "SELECT COUNT(*) FROM sync_outbox WHERE status='Failed';");
            Add(report, "sync.outbox", "Обмін", failed == 0 ? DiagnosticSeverity.Pass : DiagnosticSeverity.Warning,
                failed == 0 ? "Черга обміну без помилок." : "Подій обміну з помилкою: " + failed, null);
        }

        private static void CheckBackups(SystemDiagnosticsReport report)
        {
            try
            {
                // The first entry returned by GetBackups is taken as the newest copy.
                var latest = new BackupService().GetBackups().FirstOrDefault();
                if (latest == null)
                    Add(report, "backup.latest", "Резервні копії", DiagnosticSeverity.Warning, "Локальних резервних копій немає.", AppPaths.BackupDirectory);
                else
                {
                    // A copy counts as fresh for up to two days, e.g. one made 49 hours ago is
                    // reported as stale with a warning.
                    bool fresh = DateTime.Now - latest.CreatedAt <= TimeSpan.FromDays(2);
                    Add(report, "backup.latest", "Резервні копії", fresh ? DiagnosticSeverity.Pass : DiagnosticSeverity.Warning,
                        (fresh ? "Остання копія: " : "Остання копія застаріла: ") + latest.CreatedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), latest.FilePath);
                }
            }
            catch (Exception ex)
            {
                Add(report, "backup.latest", "Резервні копії", DiagnosticSeverity.Warning, "Не вдалося прочитати список копій.", ex.Message);
            }
        }

        private static void CheckDisk(SystemDiagnosticsReport report)
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(AppPaths.DataDirectory));
                long free = new DriveInfo(root).AvailableFreeSpace;
                // The threshold is 500 MiB (524,288,000 bytes); the shown figure is rounded down,
                // so 524,287,999 free bytes shows "499 МБ" with a warning.
                bool enough = free >= 500L * 1024 * 1024;
                Add(report, "disk.free", "Диск", enough ? DiagnosticSeverity.Pass : DiagnosticSeverity.Warning,
                    "Вільно на диску: " + (free / 1024 / 1024).ToString("N0", CultureInfo.InvariantCulture) + " МБ", root);
            }
            catch (Exception ex)
            {
                Add(report, "disk.free", "Диск", DiagnosticSeverity.Warning, "Не вдалося визначити вільне місце.", ex.Message);
            }
        }

        private static string WriteReport(SystemDiagnosticsReport report)
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The name carries the start time to the second, so two runs in the same second write
            // to the same file.
            string path = Path.Combine(AppPaths.ExportDirectory, "system-diagnostics-" + report.StartedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            var text = new StringBuilder();
            text.AppendLine(report.ApplicationVersion);
            text.AppendLine(report.ToDisplayText());
            foreach (var check in report.Checks)
            {
                text.AppendLine("[" + check.SeverityText + "] " + check.Area + " · " + check.Code + ": " + check.Summary);
                // Each line of the details, such as the multi-line foreign-key sample, is indented
                // by four spaces under its check line.
                if (!string.IsNullOrWhiteSpace(check.Details)) text.AppendLine("    " + check.Details.Trim().Replace(Environment.NewLine, Environment.NewLine + "    "));
            }
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            return path;
        }

        private static void Add(SystemDiagnosticsReport report, string code, string area, DiagnosticSeverity severity, string summary, string details)
        {
            report.Checks.Add(new DiagnosticCheckResult { Code = code, Area = area, Severity = severity, Summary = summary, Details = details });
        }

        private static string Text(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static long Count(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // COUNT(*) always yields one row, so the result is never null here.
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
    }
}
