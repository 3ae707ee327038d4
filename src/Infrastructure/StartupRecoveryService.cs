/*
 * Detects crashed sessions and checks, repairs or restores the working SQLite database at startup.
 * BeginSession writes a session marker file; EndSession overwrites it with a clean-exit version
 * and deletes it. A marker that survives without CleanExit= therefore means the last run ended
 * uncleanly. InspectPreviousSession first puts back a database left behind by an interrupted
 * restore swap, then runs a fast readiness check. A failed check is left for the caller to handle
 * with FindLatestHealthyBackup and Restore. A healthy database after an unclean exit is flagged
 * for CompleteDeferredVerification, which runs a full integrity check and makes a recovery backup.
 * File and check failures inside these methods go to the recovery log instead of being thrown,
 * except in BeginSession and Restore.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OutPOSt.Models;
using BackupInfo = OutPOSt.Models.BackupInfo;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// InspectPreviousSession fills this in, and Restore updates it after a successful restore.
    /// </summary>
    public sealed class StartupRecoveryResult
    {
        public bool PreviousSessionWasUnclean { get; set; }
        public bool DatabaseWasHealthy { get; set; }
        public bool DatabaseWasRestored { get; set; }
        public BackupInfo RecoveryBackup { get; set; }
        public BackupInfo RestoredFrom { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// This is set only when the last session was unclean and the quick readiness check passed.
        /// </summary>
        public bool BackgroundFullCheckRequired { get; set; }
        /// <summary>
        /// Holds the raw readiness text, which is "ok" when healthy. It stays null when there is no
        /// database file or the check threw before returning.
        /// </summary>
        public string StartupReadinessStatus { get; set; }
    }

    /// <summary>
    /// Returned by CompleteDeferredVerification. IntegrityStatus starts as "unknown", and Duration
    /// is set on every path.
    /// </summary>
    public sealed class DeferredStartupVerificationResult
    {
        public bool IntegrityOk { get; set; }
        public string IntegrityStatus { get; set; }
        public BackupInfo RecoveryBackup { get; set; }
        public string BackupWarning { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public sealed class StartupRecoveryService
    {
        private readonly BackupService _backupService = new BackupService();

        /// <summary>
        /// With no marker file this is false. A marker containing CleanExit= is deleted and gives
        /// false. A marker without it, or one that cannot be read, gives true. Because of the
        /// deletion, a second read after a clean exit also returns false.
        /// </summary>
        public bool PreviousSessionWasUnclean
        {
            get
            {
                if (!File.Exists(AppPaths.SessionMarkerPath)) return false;

                try
                {
                    string content = File.ReadAllText(AppPaths.SessionMarkerPath);
                    if (content.IndexOf("CleanExit=", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        try { File.Delete(AppPaths.SessionMarkerPath); }
                        catch { }
                        return false;
                    }
                }
                catch { }

                return true;
            }
        }

        public StartupRecoveryResult InspectPreviousSession()
        {
            // The interrupted-swap repair must run first, because everything below tests whether
            // DatabasePath exists.
            RecoverInterruptedDatabaseSwap();

            StartupRecoveryResult result = new StartupRecoveryResult
            {
                PreviousSessionWasUnclean = PreviousSessionWasUnclean,
                DatabaseWasHealthy = true
            };

            // When there is no database file, the result reports healthy and sets no readiness
            // status.
            if (!File.Exists(AppPaths.DatabasePath))
            {
                return result;
            }

            try
            {
                string readiness = new DatabaseHealthService().CheckStartupReadiness(AppPaths.DatabasePath);
                result.StartupReadinessStatus = readiness;
                result.DatabaseWasHealthy = string.Equals(readiness, "ok", StringComparison.OrdinalIgnoreCase);
                result.BackgroundFullCheckRequired = result.PreviousSessionWasUnclean && result.DatabaseWasHealthy;
                // Restore leftovers are cleared right away only after a clean exit. After an
                // unclean exit, CompleteDeferredVerification clears them once the full check
                // passes.
                if (result.DatabaseWasHealthy && !result.PreviousSessionWasUnclean) CleanupRestoreArtifacts();

                if (!result.DatabaseWasHealthy)
                {
                    result.Message = (result.PreviousSessionWasUnclean
                        ? "Після аварійного завершення база не пройшла перевірку цілісності: "
                        : "Під час стартової перевірки база не пройшла перевірку цілісності: ") +
                        readiness;
                    return result;
                }

                if (result.BackgroundFullCheckRequired)
                {
                    result.Message = "Попередній запуск OutPOSt завершився некоректно. Коротка перевірка запуску пройдена; повна перевірка та страховочна копія виконуватимуться у фоні.";
                }
            }
            catch (Exception ex)
            {
                // A thrown check counts as unhealthy, so the caller takes the same restore path as
                // for a failed check.
                result.DatabaseWasHealthy = false;
                result.Message = "Не вдалося підтвердити цілісність робочої бази: " + ex.Message;
                Log("Startup integrity check failed", ex);
            }

            return result;
        }

        /// <summary>
        /// reportStage, if given, receives a title and a detail text for each stage.
        /// </summary>
        public DeferredStartupVerificationResult CompleteDeferredVerification(Action<string, string> reportStage = null)
        {
            DateTime started = DateTime.UtcNow;
            DeferredStartupVerificationResult result = new DeferredStartupVerificationResult { IntegrityStatus = "unknown" };
            try
            {
                if (reportStage != null) reportStage("Повна перевірка структури бази…", "OutPOSt перевіряє всі сторінки бази у фоні. Можна входити в програму та продовжувати роботу.");
                // A busy or failed checkpoint is only logged and does not stop the integrity
                // check.
                try { WalCheckpointResult checkpoint = Database.CheckpointWalForStartup(); if (checkpoint.Busy != 0) Log("Deferred startup WAL checkpoint remained busy: " + checkpoint, null); }
                catch (Exception ex) { Log("Deferred startup WAL checkpoint failed", ex); }
                string integrity = _backupService.VerifyWorkingDatabase(false);
                result.IntegrityStatus = integrity;
                result.IntegrityOk = string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase);
                // On a failed check the method returns without cleanup or backup, so restore
                // artifacts stay on disk.
                if (!result.IntegrityOk)
                {
                    Log("Deferred startup integrity check failed: " + integrity, null);
                    return result;
                }

                CleanupRestoreArtifacts();
                if (reportStage != null) reportStage("Створюємо страховочну копію…", "Повна перевірка завершена без помилок. У фоні зберігається окрема копія після некоректного завершення.");
                // A backup failure is recorded as a warning only, and IntegrityOk stays true.
                try { result.RecoveryBackup = _backupService.CreateRecoveryBackup(); }
                catch (Exception ex) { result.BackupWarning = ex.Message; Log("Deferred startup recovery backup failed", ex); }
                return result;
            }
            catch (Exception ex)
            {
                result.IntegrityOk = false;
                result.IntegrityStatus = ex.Message;
                Log("Deferred startup integrity check failed", ex);
                return result;
            }
            finally { result.Duration = DateTime.UtcNow - started; }
        }

        /// <summary>
        /// A local healthy backup is preferred. Google Drive is tried only when it is enabled and
        /// both credentials and a token exist. The method returns null if neither source gives a
        /// backup or the download throws.
        /// </summary>
        public BackupInfo FindLatestHealthyBackup()
        {
            BackupInfo local = _backupService.FindLatestHealthyBackup();
            if (local != null) return local;

            try
            {
                BackupSettingsService settingsService = new BackupSettingsService();
                BackupSettings settings = settingsService.Load();
                GoogleDriveBackupService driveService = new GoogleDriveBackupService();
                if (settings.GoogleDriveEnabled && driveService.HasCredentials && driveService.HasToken)
                {
                    // GetAwaiter().GetResult() blocks this thread until the download ends and
                    // rethrows its original exception, which the catch below logs.
                    return _backupService.DownloadLatestGoogleDriveBackupAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Log("Google Drive disaster-recovery download failed", ex);
            }

            return null;
        }

        /// <summary>
        /// Both arguments are checked before any file work. The flags are set only after
        /// BackupService.Restore returns, so if it throws the result is left unchanged.
        /// </summary>
        public void Restore(StartupRecoveryResult result, BackupInfo backup)
        {
            if (result == null) throw new ArgumentNullException("result");
            if (backup == null) throw new ArgumentNullException("backup");

            _backupService.Restore(backup.FilePath);
            result.DatabaseWasRestored = true;
            result.RestoredFrom = backup;
            result.DatabaseWasHealthy = true;
            Log("Database restored automatically from " + backup.FilePath, null);
        }

        private static void RecoverInterruptedDatabaseSwap()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DatabaseDirectory);
                // Recovery runs only when the main database file is missing, which is the state a
                // swap leaves behind between moving the old file away and moving the new one in.
                if (File.Exists(AppPaths.DatabasePath)) return;

                // A staged database is recovered only after it has passed an integrity check.
                DirectoryInfo directory = new DirectoryInfo(AppPaths.DatabaseDirectory);
                // Of the matching files, the one with the newest write time is chosen.
                FileInfo incoming = directory
                    .GetFiles("retailpos.db.restore-incoming-*")
                    .OrderByDescending(x => x.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (incoming != null)
                {
                    try
                    {
                        DatabaseHealthService healthService = new DatabaseHealthService();
                        // An incoming file that fails this check, or throws while being checked,
                        // is left where it is, and the preserved previous file is used below.
                        DatabaseHealthResult health = healthService.CheckFile(incoming.FullName, true);
                        if (health.IntegrityOk)
                        {
                            File.Move(incoming.FullName, AppPaths.DatabasePath);
                            Log("Recovered interrupted restore from validated incoming database: " + incoming.FullName, null);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Interrupted restore incoming database could not be recovered", ex);
                    }
                }

                // If the original database was moved away and the swap stopped before
                // staging completed, restore the newest preserved local database.
                FileInfo previous = directory
                    .GetFiles("retailpos.db.restore-previous-*")
                    .OrderByDescending(x => x.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (previous != null)
                {
                    // DatabasePath was shown to be absent above, so this move does not collide
                    // with an existing file.
                    File.Move(previous.FullName, AppPaths.DatabasePath);
                    Log("Recovered interrupted restore from previous database file: " + previous.FullName, null);
                }
            }
            catch (Exception ex)
            {
                Log("Interrupted database swap recovery failed", ex);
            }
        }

        /// <summary>
        /// Deletes files matching retailpos.db.restore-* whose last write is more than one hour
        /// old; newer ones are kept. Each file's failure is ignored on its own.
        /// </summary>
        private static void CleanupRestoreArtifacts()
        {
            try
            {
                if (!Directory.Exists(AppPaths.DatabaseDirectory)) return;
                DirectoryInfo directory = new DirectoryInfo(AppPaths.DatabaseDirectory);
                foreach (FileInfo file in directory.GetFiles("retailpos.db.restore-*")
                    .Where(x => DateTime.UtcNow - x.LastWriteTimeUtc > TimeSpan.FromHours(1)))
                {
                    try { file.Delete(); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Nothing here is caught, so a write failure reaches the caller. The marker has no
        /// CleanExit= line, so if the process dies, the next start reads it as unclean.
        /// </summary>
        public void BeginSession()
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            File.WriteAllText(
                AppPaths.SessionMarkerPath,
                "OutPOSt running" + Environment.NewLine +
                "StartedAt=" + DateTime.Now.ToString("O") + Environment.NewLine +
                "Machine=" + Environment.MachineName + Environment.NewLine +
                "PID=" + Process.GetCurrentProcess().Id.ToString());
        }

        /// <summary>
        /// If the delete fails, the file left behind contains CleanExit=, so the next start reads
        /// it as clean and removes it. If the write fails, the BeginSession marker remains and the
        /// next start is flagged unclean.
        /// </summary>
        public void EndSession()
        {
            try
            {
                // The clean-exit file is only a brief transition state. It is removed
                // immediately, leaving no runtime artefact in the user's profile.
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.WriteAllText(
                    AppPaths.SessionMarkerPath,
                    "OutPOSt clean exit" + Environment.NewLine +
                    "CleanExit=" + DateTime.Now.ToString("O") + Environment.NewLine +
                    "Machine=" + Environment.MachineName + Environment.NewLine +
                    "PID=" + Process.GetCurrentProcess().Id.ToString());
                try { File.Delete(AppPaths.SessionMarkerPath); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Writes to the recovery log first, then to a crash file named by local time down to the
        /// second.
        /// </summary>
        public void LogFatal(Exception ex)
        {
            Log("Fatal application exception", ex);
            try
            {
                string fatalPath = Path.Combine(
                    AppPaths.LogDirectory,
                    "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                string content =
                    "OutPOSt fatal exception" + Environment.NewLine +
                    "Time=" + DateTime.Now.ToString("O") + Environment.NewLine +
                    "Process=" + (Environment.Is64BitProcess ? "x64" : "x86") + Environment.NewLine +
                    "OS=" + Environment.OSVersion + Environment.NewLine +
                    "BaseDirectory=" + AppDomain.CurrentDomain.BaseDirectory + Environment.NewLine +
                    "DataDirectory=" + AppPaths.DataDirectory + Environment.NewLine + Environment.NewLine +
                    (ex == null ? "Unknown exception" : ex.ToString());
                File.WriteAllText(fatalPath, content);

                // Keep diagnostic storage bounded.
                foreach (FileInfo old in new DirectoryInfo(AppPaths.LogDirectory)
                    .GetFiles("crash-*.log")
                    .OrderByDescending(x => x.CreationTimeUtc)
                    .Skip(10)
                    .ToList())
                {
                    try { old.Delete(); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each entry is a local timestamp, " | ", the message, the exception text if any, and a
        /// blank line. Errors are swallowed so that logging never throws to the caller.
        /// </summary>
        private static void Log(string message, Exception ex)
        {
            try
            {
                File.AppendAllText(
                    AppPaths.RecoveryLogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine +
                    (ex == null ? string.Empty : ex.ToString() + Environment.NewLine) + Environment.NewLine);
            }
            catch { }
        }
    }
}
