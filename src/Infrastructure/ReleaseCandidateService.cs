/*
 * Runs a fixed sequence of six release checks and collects them into a report; each check runs
 * even when an earlier one failed. Every check is a delegate run through Check, which turns an
 * exception into a FAIL entry. After the last check the finish time is set and a text copy is
 * written to the export folder. A failed write is only logged. The report is Ready when it holds
 * at least one check and none has failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public sealed class ReleaseCandidateCheck
    {
        public string Name { get; set; }
        /// <summary>PASS, WARN or FAIL.</summary>
        public string Status { get; set; }
        public string Details { get; set; }
        /// <summary>
        /// Gives lines such as "[WARN] Name: details"; the colon and details are left out when
        /// Details is blank.
        /// </summary>
        public override string ToString() => "[" + Status + "] " + Name + (string.IsNullOrWhiteSpace(Details) ? string.Empty : ": " + Details);
    }

    public sealed class ReleaseCandidateReport
    {
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        /// <summary>
        /// Holds checks in the order they were added, and that order is kept in the saved report.
        /// </summary>
        public List<ReleaseCandidateCheck> Checks { get; } = new List<ReleaseCandidateCheck>();
        public string ReportPath { get; set; }
        /// <summary>
        /// Status is compared exactly, so a status in any other spelling or case counts as neither
        /// FAIL nor WARN.
        /// </summary>
        public int FailCount => Checks.Count(x => x.Status == "FAIL");
        public int WarningCount => Checks.Count(x => x.Status == "WARN");
        /// <summary>Ready means no blocking FAIL; warnings still need a manual look.</summary>
        public bool Ready => Checks.Count > 0 && FailCount == 0;

        /// <summary>
        /// Gives, for example, "RC gate: READY · PASS 5 · WARN 1 · FAIL 0 · 12.3 с". The duration
        /// is FinishedAt minus StartedAt, so it only makes sense after Run has set both. A report
        /// with no checks shows NOT READY.
        /// </summary>
        public string ToDisplayText()
        {
            return (Ready ? "RC gate: READY" : "RC gate: NOT READY") +
                " · PASS " + Checks.Count(x => x.Status == "PASS") + " · WARN " + WarningCount + " · FAIL " + FailCount +
                " · " + (FinishedAt - StartedAt).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " с";
        }
    }

    /// <summary>
    /// The release-candidate gate: runtime files, the full self-test suite in its own sandbox,
    /// and read-only checks of the working database (SQLite integrity and foreign keys, business
    /// logic audit, newest verified backup). It never writes into the working database.
    /// </summary>
    public sealed class ReleaseCandidateService
    {
        /// <summary>
        /// Start and finish use local time. A check that throws still yields a FAIL entry, and the
        /// checks after it still run.
        /// </summary>
        public ReleaseCandidateReport Run()
        {
            var report = new ReleaseCandidateReport { StartedAt = DateTime.Now };
            Check(report, "Runtime: e_sqlite3", () =>
            {
                string native = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "e_sqlite3.dll");
                // The x64/x86 label shows the bitness of the running process, not of the DLL file
                // found.
                return File.Exists(native) ? Pass("x" + (Environment.Is64BitProcess ? "64" : "86")) : Fail("не знайдено " + native);
            });
            Check(report, "Runtime: версія збірки", () =>
            {
                Version version = typeof(ReleaseCandidateService).Assembly.GetName().Version;
                return version == null ? Warn("версію не визначено") : Pass(version.ToString());
            });
            Check(report, "Self-Test", () =>
            {
                SelfTestReport selfTest = new SelfTestService().Run();
                string text = selfTest.ToDisplayText();
                // When the self-test fails, the names of up to five failed cases are appended to
                // its summary.
                if (!selfTest.Passed)
                    text += " · " + string.Join("; ", selfTest.Cases.Where(x => !x.Passed).Take(5).Select(x => x.Name));
                return selfTest.Passed ? Pass(text) : Fail(text);
            });
            Check(report, "SQLite: integrity_check і foreign keys", () =>
            {
                DatabaseHealthReport health = new DatabaseHealthService().CheckWorkingDatabase(false);
                return health.IsHealthy ? Pass(health.VerificationStatus) : Fail(health.VerificationStatus);
            });
            Check(report, "Бізнес-логіка", () =>
            {
                BusinessLogicAuditReport audit = new BusinessLogicAuditService().CheckWorkingDatabase(false);
                if (audit.IsClean) return Pass(audit.ToDisplayText());
                // A clean audit passes; otherwise critical findings fail the gate and any other
                // findings only warn.
                return audit.CriticalCount > 0 ? Fail(audit.ToDisplayText()) : Warn(audit.ToDisplayText());
            });
            Check(report, "Резервні копії", () =>
            {
                // Takes the first backup that GetBackups lists; having none at all is only a
                // warning.
                BackupInfo latest = new BackupService().GetBackups().FirstOrDefault();
                if (latest == null) return Warn("локальних копій немає");
                string verification = new BackupService().VerifyBackup(latest.FilePath);
                // A verification result other than "ok", compared case-insensitively, fails the
                // gate with the file name.
                if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase)) return Fail(latest.FileName + ": " + verification);
                // A backup that verifies but is more than two days old warns with its date; one
                // created three days ago, for example, gives WARN.
                return latest.CreatedAt < DateTime.Now.AddDays(-2)
                    ? Warn("остання копія від " + latest.CreatedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture))
                    : Pass(latest.FileName);
            });
            report.FinishedAt = DateTime.Now;
            // If saving fails, ReportPath stays null and the report is still returned.
            try { report.ReportPath = SaveReport(report); }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("release-candidate-report", ex); }
            return report;
        }

        /// <summary>
        /// The name is set after run returns, so any name the delegate set is replaced. An
        /// exception becomes FAIL with its message.
        /// </summary>
        private static void Check(ReleaseCandidateReport report, string name, Func<ReleaseCandidateCheck> run)
        {
            ReleaseCandidateCheck check;
            try { check = run(); }
            catch (Exception ex) { check = Fail(ex.Message); }
            check.Name = name;
            report.Checks.Add(check);
        }

        private static ReleaseCandidateCheck Pass(string details) => new ReleaseCandidateCheck { Status = "PASS", Details = details };
        private static ReleaseCandidateCheck Warn(string details) => new ReleaseCandidateCheck { Status = "WARN", Details = details };
        private static ReleaseCandidateCheck Fail(string details) => new ReleaseCandidateCheck { Status = "FAIL", Details = details };

        private static string SaveReport(ReleaseCandidateReport report)
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The file name carries the save time to the second, taken separately from FinishedAt.
            string path = Path.Combine(AppPaths.ExportDirectory, "release-candidate-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            var text = new StringBuilder();
            text.AppendLine("OutPOSt Release Candidate gate");
            text.AppendLine("Started: " + report.StartedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            text.AppendLine(report.ToDisplayText());
            text.AppendLine();
            foreach (ReleaseCandidateCheck check in report.Checks) text.AppendLine(check.ToString());
            // Written as UTF-8 without a byte-order mark, header lines first and then one ToString
            // line per check.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            return path;
        }
    }
}
