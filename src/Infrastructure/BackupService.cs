/*
 * Makes, lists, verifies, prunes, restores and duplicates ZIP copies of the working SQLite
 * database. CreateKind and CreateBackupAt both end in WriteVerifiedArchive or
 * WriteVerifiedDatabase, which write to a temporary name and rename only after every check passes.
 * Restore verifies the source, extracts it into an incoming file next to the database, and
 * ReplaceWorkingDatabase saves a safety copy or quarantine archive before swapping files.
 * Creating, restoring and replacing hold the static Gate lock, which C# lets the same thread take
 * again, so CreateKind can run inside the Ensure methods and ReplaceWorkingDatabase. KindOf,
 * Describe and Prune all parse the file-name pattern OutPOSt_<KIND>_<stamp>.zip, and the network
 * and Google Drive sync only read the local list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;
using static OutPOSt.Infrastructure.AccountingMigrationBackupService;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Verified backups of the working SQLite database. Every copy is taken with the SQLite
    /// online backup API, checked with integrity_check, packed into a ZIP with its SHA-256,
    /// unpacked again and re-checked before it gets its final name, so a file named
    /// OutPOSt_*.zip in Backups\Local is always a verified copy. Remote duplicates go to a
    /// network folder (plain file copies) and to Google Drive.
    /// </summary>
    public sealed class BackupService
    {
        /// <summary>
        /// Name of the database entry in each archive; ExtractDatabase looks for it first and only
        /// then falls back to any entry ending in .db.
        /// </summary>
        internal const string EntryName = "retailpos.db";
        /// <summary>
        /// Text entry written next to the database; ExtractDatabase reads only its DatabaseSha256
        /// line back.
        /// </summary>
        private const string InfoEntryName = "backup-info.txt";
        /// <summary>
        /// GetBackups lists only files that start with this prefix and end in .zip, and KindOf
        /// returns an empty kind for any other name.
        /// </summary>
        private const string FilePrefix = "OutPOSt_";
        /// <summary>
        /// Fixed width of 23 characters with zero-padded fields from year down to millisecond, so
        /// KindOf and Describe can cut the stamp off the end of a name, and Prune's ordinal name
        /// sort equals time order within one kind.
        /// </summary>
        private const string StampFormat = "yyyy-MM-dd_HH-mm-ss-fff";
        /// <summary>
        /// Static, so one lock is shared by every BackupService instance in the process; it does
        /// not guard against another process.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Age limit used by EnsureRollingBackup for the newest DAILY or ROLLING copy.
        /// </summary>
        private static readonly TimeSpan RollingInterval = TimeSpan.FromHours(4);

        /// <summary>
        /// How many copies of each automatic or protective kind are kept; manual copies,
        /// quarantine archives and downloads are never removed automatically.
        /// </summary>
        private static readonly Dictionary<string, int> Retention = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "DAILY", 30 }, { "ROLLING", 6 }, { "RECOVERY", 10 }, { "PRE_REPAIR", 10 }, { "PRE_UNPOST", 20 },
            { "PRE_NEGATIVE_STOCK_AUDIT", 10 }, { "PRE_RESTORE", 10 }, { "PRE_RESET", 10 }
        };

        /// <summary>
        /// Display names for BackupInfo.Kind; PRE_IMPORT and PRE_BULK_PRODUCTS are in neither this
        /// map nor Retention, so their copies show the generic name and Prune keeps all of them.
        /// </summary>
        private static readonly Dictionary<string, string> KindNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "MANUAL", "Ручна" }, { "DAILY", "Автоматична" }, { "ROLLING", "Проміжна" }, { "END_OF_DAY", "Кінець дня" },
            { "RECOVERY", "Після збою" }, { "PRE_REPAIR", "Перед виправленням" }, { "PRE_UNPOST", "Перед розпроведенням" },
            { "PRE_NEGATIVE_STOCK_AUDIT", "Перед інвентаризацією мінусів" }, { "PRE_RESTORE", "Перед відновленням" },
            { "PRE_RESET", "Перед очисткою" },
            { "QUARANTINE", "Карантин пошкодженої бази" }, { "GDRIVE", "Google Drive" }
        };

        /// <summary>
        /// Settings are loaded again on every sync call, so a changed setting applies without a new
        /// service instance.
        /// </summary>
        private readonly BackupSettingsService _settings = new BackupSettingsService();

        /// <summary>The database that is copied and replaced.</summary>
        internal static string WorkingDatabasePath => Database.EffectiveDatabasePath;

        /// <summary>
        /// Local copies live in Backups\Local. An isolated database (self-test sandbox, automated
        /// tests) keeps its copies next to itself, away from the shop's own backups.
        /// </summary>
        public static string LocalBackupDirectory =>
            Database.IsDatabasePathOverridden
                ? Path.Combine(Path.GetDirectoryName(WorkingDatabasePath) ?? AppPaths.DataDirectory, "Backups")
                : Path.Combine(AppPaths.BackupDirectory, "Local");

        /// <summary>
        /// Each shortcut goes through CreateKind; the kind string becomes part of the file name and
        /// picks the retention count and display name.
        /// </summary>
        public BackupInfo CreateManualBackup() => CreateKind("MANUAL");
        public BackupInfo CreateRecoveryBackup() => CreateKind("RECOVERY");
        public BackupInfo CreatePreRepairBackup() => CreateKind("PRE_REPAIR");
        public BackupInfo CreatePreUnpostBackup() => CreateKind("PRE_UNPOST");
        public BackupInfo CreatePreNegativeStockAuditBackup() => CreateKind("PRE_NEGATIVE_STOCK_AUDIT");
        internal BackupInfo CreatePreResetBackup() => CreateKind("PRE_RESET");
        public BackupInfo CreatePreImportBackup() => CreateKind("PRE_IMPORT");
        public BackupInfo CreatePreBulkProductsBackup() => CreateKind("PRE_BULK_PRODUCTS");

        /// <summary>
        /// One automatic copy per calendar day. Returns the new copy, or null when today's copy
        /// exists or there is no database yet.
        /// </summary>
        public BackupInfo EnsureDailyBackup()
        {
            // Check and creation run under one lock, so two calls in this process cannot both find
            // no copy for today and both create one.
            lock (Gate)
            {
                if (!File.Exists(WorkingDatabasePath)) return null;
                // Only DAILY copies count, so a manual copy made earlier today does not stop the
                // daily one; both dates are local time, CreatedAt coming from the stamp in the
                // file name.
                if (GetBackups().Any(x => KindOf(x.FileName) == "DAILY" && x.CreatedAt.Date == DateTime.Now.Date)) return null;
                return CreateKind("DAILY");
            }
        }

        /// <summary>
        /// An intermediate copy when the newest automatic copy is older than four hours.
        /// </summary>
        public BackupInfo EnsureRollingBackup()
        {
            lock (Gate)
            {
                if (!File.Exists(WorkingDatabasePath)) return null;
                // Example: with a DAILY copy stamped 09:00, a call at 12:00 gives a threshold of
                // 08:00 and makes nothing; a call at 13:30 gives 09:30, nothing is newer, so a
                // ROLLING copy is made.
                DateTime threshold = DateTime.Now - RollingInterval;
                if (GetBackups().Any(x => (KindOf(x.FileName) == "DAILY" || KindOf(x.FileName) == "ROLLING") && x.CreatedAt > threshold)) return null;
                return CreateKind("ROLLING");
            }
        }

        /// <summary>
        /// A verified copy at a chosen path: a ZIP when the name ends with .zip, otherwise a plain
        /// SQLite file.
        /// </summary>
        public BackupInfo CreateBackupAt(string path)
        {
            // Validation and folder creation happen before the lock; CreateDirectory on an
            // existing folder does nothing, and it is skipped for a root path with no directory
            // part.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Не вказано файл резервної копії.", nameof(path));
            string destination = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            lock (Gate)
            {
                // The extension check ignores case, so .ZIP counts too; the archive is labelled
                // MANUAL, and an existing file at the destination is replaced only after the new
                // copy passes all checks.
                if (destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    WriteVerifiedArchive(WorkingDatabasePath, destination, "MANUAL");
                else
                    WriteVerifiedDatabase(WorkingDatabasePath, destination);
            }
            // A name outside the OutPOSt_ pattern gets an empty kind from KindOf, so Describe
            // shows the generic display name for it.
            return Describe(new FileInfo(destination), "Справна");
        }

        /// <summary>
        /// Local copies, newest first.
        /// </summary>
        public IEnumerable<BackupInfo> GetBackups()
        {
            // A missing folder gives an empty list rather than an exception.
            string directory = LocalBackupDirectory;
            if (!Directory.Exists(directory)) return new List<BackupInfo>();
            // Nothing is verified here, hence the "not checked" status; temporary names end in
            // .tmp or .download and so fall outside the *.zip pattern.
            return new DirectoryInfo(directory)
                .GetFiles(FilePrefix + "*.zip")
                .Select(file => Describe(file, "Не перевірено"))
                .OrderByDescending(x => x.CreatedAt)
                .ToList();
        }

        /// <summary>
        /// "ok" when the file (ZIP or SQLite) holds an intact database whose SHA-256 matches the
        /// one recorded at backup time; otherwise the reason.
        /// </summary>
        public string VerifyBackup(string path)
        {
            // Returns a reason string instead of throwing; callers compare the result with "ok".
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "файл резервної копії не знайдено";
            // The ZIP signature, not the extension, decides the path, so a plain SQLite file with
            // any name gets the database check directly.
            if (!IsZip(path)) return VerifyDatabaseFile(path);

            // Extraction goes to a GUID-named file in the system temp folder, so parallel
            // verifications do not collide.
            string temporary = Path.Combine(Path.GetTempPath(), "OutPOSt-verify-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                string expectedSha256;
                string extracted = ExtractDatabase(path, temporary, out expectedSha256);
                if (extracted != "ok") return extracted;
                // An archive without the info entry or without a DatabaseSha256 line skips the
                // hash comparison and relies on the integrity check alone.
                if (!string.IsNullOrEmpty(expectedSha256) && !string.Equals(expectedSha256, Sha256(temporary), StringComparison.OrdinalIgnoreCase))
                    return "контрольна сума бази в архіві не збігається";
                return VerifyDatabaseFile(temporary);
            }
            catch (Exception ex)
            {
                // Any exception, such as a damaged ZIP, is turned into the returned reason text.
                return ex.Message;
            }
            finally
            {
                // Runs on every return path, including the early returns above.
                SafeDelete(temporary);
            }
        }

        /// <summary>
        /// integrity_check of the working database; quickCheck uses quick_check instead.
        /// </summary>
        public string VerifyWorkingDatabase(bool quickCheck)
        {
            // Elsewhere in this class CheckFile's second argument is true for the full
            // integrity_check, so quickCheck is inverted when passed on.
            return new DatabaseHealthService().CheckFile(WorkingDatabasePath, !quickCheck).IntegrityStatus;
        }

        /// <summary>
        /// The newest local copy that passes verification, or null.
        /// </summary>
        public BackupInfo FindLatestHealthyBackup()
        {
            // At most the 30 newest non-quarantine copies are tried, newest first, because each
            // try extracts and checks a whole database.
            foreach (BackupInfo backup in GetBackups().Where(x => KindOf(x.FileName) != "QUARANTINE").Take(30))
            {
                if (string.Equals(VerifyBackup(backup.FilePath), "ok", StringComparison.OrdinalIgnoreCase))
                {
                    // Statuses are set only on the returned objects; nothing is written back to
                    // disk.
                    backup.IntegrityStatus = "Справна";
                    return backup;
                }
                backup.IntegrityStatus = "Помилка";
            }
            return null;
        }

        /// <summary>
        /// Replaces the working database with a verified copy. The current state is saved first
        /// as PRE_RESTORE, or, when SQLite cannot read it any more, its raw DB/WAL/SHM files go into
        /// a QUARANTINE archive. The swap goes through files named retailpos.db.restore-incoming-*
        /// and retailpos.db.restore-previous-*, which the startup recovery puts back in place if the
        /// swap is interrupted. Returns the safety copy (null when there was no database).
        /// </summary>
        public BackupInfo Restore(string path)
        {
            // The source is verified before the lock is taken and then extracted a second time
            // inside it.
            string check = VerifyBackup(path);
            if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Резервна копія не пройшла перевірку: " + check);

            lock (Gate)
            {
                // The incoming file is prepared and checked next to the database before anything
                // is touched.
                string incoming = IncomingPath();
                if (IsZip(path))
                {
                    string ignored;
                    // The expected SHA-256 is not needed again because VerifyBackup already
                    // compared it; ReplaceWorkingDatabase re-checks the extracted file.
                    string extracted = ExtractDatabase(path, incoming, out ignored);
                    if (extracted != "ok") { SafeDelete(incoming); throw new InvalidOperationException(extracted); }
                }
                else
                {
                    // A plain database source is copied through the online backup API with a
                    // read-only connection, so its WAL content is included and the chosen file is
                    // left unchanged.
                    CopyConsistent(path, incoming);
                }
                // From here the incoming file belongs to ReplaceWorkingDatabase, which deletes it
                // on a failed check or moves it into place.
                BackupInfo safety = ReplaceWorkingDatabase(incoming, "PRE_RESTORE");
                // A successful restore is written to the backup log too; AppendLog never throws.
                AppendLog("Database restored from " + path + (safety == null ? string.Empty : "; safety copy " + safety.FilePath));
                return safety;
            }
        }

        /// <summary>
        /// A free name for a database prepared next to the working one.
        /// </summary>
        internal static string IncomingPath()
        {
            // The database folder is created first so an incoming file can be written even when no
            // database exists yet.
            string database = WorkingDatabasePath;
            Directory.CreateDirectory(Path.GetDirectoryName(database));
            // A millisecond stamp plus six hex characters of a new GUID keep two preparations in
            // the same millisecond apart.
            return database + ".restore-incoming-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// Puts a prepared database file in place of the working one after a safety copy of the
        /// current state (safetyKind), or a QUARANTINE archive of its raw files when SQLite cannot
        /// read it. The old file stays as retailpos.db.restore-previous-* until the next clean
        /// start removes it.
        /// </summary>
        internal BackupInfo ReplaceWorkingDatabase(string incoming, string safetyKind)
        {
            lock (Gate)
            {
                // The file is checked again here even after Restore's check, since this method
                // also takes files its callers prepared themselves.
                string incomingCheck = VerifyDatabaseFile(incoming);
                if (incomingCheck != "ok")
                {
                    SafeDelete(incoming);
                    throw new InvalidOperationException("Підготовлена база не пройшла перевірку: " + incomingCheck);
                }

                string database = WorkingDatabasePath;
                // Only a millisecond stamp distinguishes previous files, unlike the GUID suffix of
                // incoming ones.
                string previous = database + ".restore-previous-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
                BackupInfo safety = null;
                // Closes idle pooled connections so the working file is not held open when it is
                // checked, copied and moved.
                SqliteConnection.ClearAllPools();
                if (File.Exists(database))
                {
                    // Full integrity_check; a healthy database gets a normal verified copy of
                    // safetyKind, which CreateKind also prunes to its retention count.
                    if (new DatabaseHealthService().CheckFile(database, true).IntegrityOk)
                    {
                        safety = CreateKind(safetyKind);
                        // Folds the WAL into the main file, so the file kept as previous still
                        // holds the committed WAL content once the WAL and SHM files are deleted
                        // below.
                        TryCheckpoint(database);
                    }
                    else
                    {
                        // A database that fails the check cannot be snapshotted through SQLite, so
                        // its raw files are archived instead.
                        safety = CreateQuarantine(database);
                    }
                }

                // Cleared again right before the move, in case a pooled connection was opened by
                // the checks and copies above.
                SqliteConnection.ClearAllPools();
                // Order matters: the old file is renamed aside, its WAL and SHM are removed so
                // SQLite cannot replay the old journal into the new file, and only then is the
                // incoming file moved into the working name.
                if (File.Exists(database)) File.Move(database, previous);
                SafeDelete(database + "-wal");
                SafeDelete(database + "-shm");
                File.Move(incoming, database);
                return safety;
            }
        }

        /// <summary>
        /// Writes, reads and deletes a probe file in the real target folder and returns that
        /// folder, which is the given path plus "OutPOSt Backups" and the machine name.
        /// </summary>
        public string TestNetworkPath(string path)
        {
            string target = NetworkTarget(path);
            Directory.CreateDirectory(target);
            string probe = Path.Combine(target, ".outpost-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "OutPOSt " + DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            if (File.ReadAllText(probe).Length == 0) throw new IOException("Не вдалося прочитати тестовий файл.");
            File.Delete(probe);
            return target;
        }

        /// <summary>
        /// Copies every verified local copy (except intermediate and quarantine ones) that the
        /// network folder does not hold yet.
        /// </summary>
        public string SyncPendingNetworkCopies()
        {
            // A disabled channel or an empty path returns a message rather than throwing.
            BackupSettings settings = _settings.Load();
            if (!settings.NetworkEnabled || string.IsNullOrWhiteSpace(settings.NetworkPath)) return "Мережеве дублювання вимкнено";
            string target = NetworkTarget(settings.NetworkPath);
            Directory.CreateDirectory(target);
            int copied = 0;
            // Oldest first, so the network folder receives copies in the order they were made.
            foreach (BackupInfo backup in RemoteCandidates())
            {
                string destination = Path.Combine(target, backup.FileName);
                // A copy counts as present when a file of the same name and byte length exists;
                // content is not compared.
                if (File.Exists(destination) && new FileInfo(destination).Length == backup.SizeBytes) continue;
                // Copying to .tmp and then renaming means an interrupted copy never leaves a
                // partial file under a final backup name.
                string temporary = destination + ".tmp";
                File.Copy(backup.FilePath, temporary, true);
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(temporary, destination);
                copied++;
            }
            return copied == 0 ? "Мережеві копії актуальні." : "У мережеву папку скопійовано копій: " + copied + ".";
        }

        /// <summary>
        /// Uploads the local copies Google Drive does not hold yet. Returns how many were sent.
        /// </summary>
        public async Task<int> SyncPendingGoogleDriveCopiesAsync()
        {
            var drive = new GoogleDriveBackupService();
            // Throws when Drive is not connected; SyncPendingRemoteCopiesAsync checks the same two
            // flags before calling, so it never reaches this throw.
            if (!drive.HasCredentials || !drive.HasToken) throw new InvalidOperationException("Google Drive не підключено.");
            // Remote names are compared ignoring case, and a copy counts as uploaded by name
            // alone.
            HashSet<string> remote = new HashSet<string>(
                (await drive.ListBackupsAsync().ConfigureAwait(false)).Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            int uploaded = 0;
            foreach (BackupInfo backup in RemoteCandidates())
            {
                if (remote.Contains(backup.FileName)) continue;
                // Uploads run one at a time; an exception stops the loop, and copies already sent
                // are skipped by name on the next run.
                await drive.UploadAsync(backup.FilePath).ConfigureAwait(false);
                uploaded++;
            }
            return uploaded;
        }

        /// <summary>
        /// Network and Google Drive duplicates after a new local copy; failures are reported in
        /// the text and never undo the local copy.
        /// </summary>
        public async Task<string> SyncPendingRemoteCopiesAsync()
        {
            var parts = new List<string>();
            BackupSettings settings = _settings.Load();
            // The network copy is synchronous file I/O, so it runs on the thread pool; each
            // channel has its own catch, so one failing does not stop the other.
            if (settings.NetworkEnabled)
            {
                try { parts.Add(await Task.Run(() => SyncPendingNetworkCopies()).ConfigureAwait(false)); }
                catch (Exception ex) { parts.Add("Мережеве дублювання: помилка — " + ex.Message); AppendLog("Network backup sync failed: " + ex); }
            }
            var drive = new GoogleDriveBackupService();
            // Drive runs only when enabled in settings and when credentials and a token exist.
            if (settings.GoogleDriveEnabled && drive.HasCredentials && drive.HasToken)
            {
                try
                {
                    int uploaded = await SyncPendingGoogleDriveCopiesAsync().ConfigureAwait(false);
                    parts.Add(uploaded == 0 ? "Google Drive: копії актуальні." : "Google Drive: передано копій: " + uploaded + ".");
                }
                catch (Exception ex) { parts.Add("Google Drive: помилка — " + ex.Message); AppendLog("Google Drive backup sync failed: " + ex); }
            }
            // Empty when neither channel ran; otherwise one line per channel.
            return parts.Count == 0 ? "Віддалене дублювання не налаштоване." : string.Join("\n", parts);
        }

        /// <summary>
        /// Downloads the newest Google Drive copy into Backups\Local and verifies it.
        /// </summary>
        public async Task<BackupInfo> DownloadLatestGoogleDriveBackupAsync()
        {
            var drive = new GoogleDriveBackupService();
            // Newest by the CreatedAt the Drive listing reports, not by file name.
            GoogleDriveBackupService.RemoteFile latest = (await drive.ListBackupsAsync().ConfigureAwait(false))
                .OrderByDescending(x => x.CreatedAt).FirstOrDefault();
            if (latest == null) throw new InvalidOperationException("У Google Drive немає резервних копій OutPOSt.");

            Directory.CreateDirectory(LocalBackupDirectory);
            // GetFileName drops any path part of the remote name; a name outside the OutPOSt_*.zip
            // pattern becomes OutPOSt_GDRIVE_<stamp>.zip, so GetBackups lists it and Describe
            // shows the Google Drive display name.
            string name = Path.GetFileName(latest.Name);
            if (!name.StartsWith(FilePrefix, StringComparison.Ordinal) || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                name = FilePrefix + "GDRIVE_" + DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture) + ".zip";
            string destination = Path.Combine(LocalBackupDirectory, name);
            // A file already present that passes verification is returned without downloading; one
            // that fails is downloaded again and replaced.
            if (File.Exists(destination) && string.Equals(VerifyBackup(destination), "ok", StringComparison.OrdinalIgnoreCase))
                return Describe(new FileInfo(destination), "Справна");

            string temporary = destination + ".download";
            try
            {
                // The download goes to a .download file and replaces the destination only after it
                // passes the same verification as a local copy.
                await drive.DownloadAsync(latest.Id, temporary).ConfigureAwait(false);
                string check = VerifyBackup(temporary);
                if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Завантажена копія пошкоджена: " + check);
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(temporary, destination);
            }
            finally
            {
                SafeDelete(temporary);
            }
            return Describe(new FileInfo(destination), "Справна");
        }

        private BackupInfo CreateKind(string kind)
        {
            lock (Gate)
            {
                string database = WorkingDatabasePath;
                // Throws when there is no database, unlike the Ensure methods, which return null
                // in that case.
                if (!File.Exists(database)) throw new InvalidOperationException("Робочу базу не знайдено: " + database);
                Directory.CreateDirectory(LocalBackupDirectory);
                string destination = UniquePath(kind);
                WriteVerifiedArchive(database, destination, kind);
                // Pruning runs only after the new archive is in place, so a failed backup throws
                // before any older copy is deleted.
                Prune(kind);
                return Describe(new FileInfo(destination), "Справна");
            }
        }

        private static string UniquePath(string kind)
        {
            DateTime now = DateTime.Now;
            // Adds one millisecond to the stamp per taken name; for example, if the name stamped
            // ...-123 exists, ...-124 is tried next, so a name stamp can run a few milliseconds
            // ahead of the real time.
            for (int i = 0; ; i++)
            {
                string path = Path.Combine(LocalBackupDirectory,
                    FilePrefix + kind + "_" + now.AddMilliseconds(i).ToString(StampFormat, CultureInfo.InvariantCulture) + ".zip");
                if (!File.Exists(path)) return path;
            }
        }

        /// <summary>
        /// Snapshot, check, pack, unpack, re-check and compare SHA-256; only then the archive gets
        /// its final name. All temporary files are removed on success and failure.
        /// </summary>
        private static void WriteVerifiedArchive(string database, string destination, string kind)
        {
            string directory = Path.GetDirectoryName(destination);
            // Working files sit in the destination folder with dot-prefixed GUID names, so the
            // final move is a rename within one folder.
            string snapshot = Path.Combine(directory, ".backup-snapshot-" + Guid.NewGuid().ToString("N") + ".db");
            string verification = Path.Combine(directory, ".backup-verify-" + Guid.NewGuid().ToString("N") + ".db");
            string temporary = destination + ".tmp";
            try
            {
                Snapshot(database, snapshot);
                string integrity = VerifyDatabaseFile(snapshot);
                if (integrity != "ok") throw new InvalidDataException("Знімок бази не пройшов перевірку цілісності: " + integrity);
                // The hash of the checked snapshot is taken before packing and compared with the
                // unpacked copy below.
                string sha256 = Sha256(snapshot);

                // A stale .tmp left by an interrupted run is removed first, because
                // FileMode.CreateNew fails when the file exists.
                SafeDelete(temporary);
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
                {
                    // Optimal compression for the database entry; the small info entry uses
                    // Fastest.
                    archive.CreateEntryFromFile(snapshot, EntryName, CompressionLevel.Optimal);
                    ZipArchiveEntry info = archive.CreateEntry(InfoEntryName, CompressionLevel.Fastest);
                    using (var writer = new StreamWriter(info.Open(), new UTF8Encoding(false)))
                    {
                        writer.WriteLine("OutPOSt verified backup");
                        writer.WriteLine("Kind=" + kind);
                        // This time is separate from the stamp in the file name; Describe uses the
                        // name stamp.
                        writer.WriteLine("CreatedAt=" + DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                        writer.WriteLine("Machine=" + Environment.MachineName);
                        writer.WriteLine("DatabaseSize=" + new FileInfo(snapshot).Length.ToString(CultureInfo.InvariantCulture));
                        writer.WriteLine("DatabaseSha256=" + sha256);
                        writer.WriteLine("Integrity=ok");
                    }
                }

                // Round trip through the written ZIP: extract, compare the SHA-256, run
                // integrity_check again; this catches damage done while packing.
                string ignored;
                string extracted = ExtractDatabase(temporary, verification, out ignored);
                if (extracted != "ok") throw new InvalidDataException("Архів резервної копії не читається: " + extracted);
                if (!string.Equals(sha256, Sha256(verification), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA-256 бази змінився після пакування резервної копії.");
                integrity = VerifyDatabaseFile(verification);
                if (integrity != "ok") throw new InvalidDataException("Розпакована копія не пройшла перевірку: " + integrity);

                // Reached only when every check above passed; on an exception the old destination
                // file stays untouched.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(temporary, destination);
            }
            finally
            {
                SafeDelete(snapshot);
                SafeDelete(verification);
                SafeDelete(temporary);
            }
        }

        private static void WriteVerifiedDatabase(string database, string destination)
        {
            // A GUID in the temporary name keeps it from clashing with other files next to the
            // destination.
            string temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                Snapshot(database, temporary);
                string integrity = VerifyDatabaseFile(temporary);
                if (integrity != "ok") throw new InvalidDataException("Знімок бази не пройшов перевірку цілісності: " + integrity);
                // The destination is replaced only after the snapshot passed integrity_check.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(temporary, destination);
            }
            finally
            {
                SafeDelete(temporary);
            }
        }

        /// <summary>
        /// The online backup API copies a consistent state, WAL content included, while the live
        /// database stays in use. The copy is left as a single file (journal_mode DELETE).
        /// </summary>
        private static void Snapshot(string database, string destination)
        {
            if (!File.Exists(database)) throw new FileNotFoundException("Робочу базу не знайдено.", database);
            SafeDelete(destination);
            // Both connections come from OpenRaw, so they are unpooled and release their files
            // when disposed.
            using (SqliteConnection source = OpenRaw(database, SqliteOpenMode.ReadWrite))
            using (SqliteConnection target = OpenRaw(destination, SqliteOpenMode.ReadWriteCreate))
            {
                source.BackupDatabase(target);
                using (SqliteCommand command = target.CreateCommand())
                {
                    // Switching the copy to DELETE journaling leaves a single self-contained file
                    // that can be hashed, zipped and moved without a WAL beside it.
                    command.CommandText = "PRAGMA journal_mode=DELETE;";
                    command.ExecuteNonQuery();
                }
            }
        }

        private static void CopyConsistent(string sourcePath, string destination)
        {
            SafeDelete(destination);
            // Read-only source, so the chosen backup file is never modified by the copy.
            using (SqliteConnection source = OpenRaw(sourcePath, SqliteOpenMode.ReadOnly))
            using (SqliteConnection target = OpenRaw(destination, SqliteOpenMode.ReadWriteCreate))
                source.BackupDatabase(target);
        }

        /// <summary>
        /// Full integrity_check plus a sanity check that this is an OutPOSt database.
        /// </summary>
        private static string VerifyDatabaseFile(string path)
        {
            // SQLite health first; a file that fails it returns the status text without the table
            // check.
            DatabaseHealthResult health = new DatabaseHealthService().CheckFile(path, true);
            if (!health.IntegrityOk) return health.IntegrityStatus;
            try
            {
                using (SqliteConnection connection = DatabaseHealthService.OpenReadOnly(path))
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // All three tables must exist; for example, a file with only products and
                    // users counts 2, which is below 3 and gives "not an OutPOSt database".
                    command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('products','sales','users');";
                    if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) < 3)
                        return "файл не є базою OutPOSt";
                }
            }
            catch (Exception ex)
            {
                // A file that passes integrity but cannot be queried yields the exception text as
                // its reason.
                return ex.Message;
            }
            return "ok";
        }

        private static string ExtractDatabase(string archivePath, string destination, out string expectedSha256)
        {
            // Null stays the result when the info entry or its hash line is missing, and
            // VerifyBackup then skips the hash comparison.
            expectedSha256 = null;
            SafeDelete(destination);
            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                // The fallback takes the first entry ending in .db, so an archive packed under
                // another entry name still opens; a missing or empty entry is refused.
                ZipArchiveEntry entry = archive.GetEntry(EntryName)
                    ?? archive.Entries.FirstOrDefault(x => x.FullName.EndsWith(".db", StringComparison.OrdinalIgnoreCase));
                if (entry == null || entry.Length <= 0) return "архів не містить бази " + EntryName;
                using (Stream input = entry.Open())
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);

                ZipArchiveEntry info = archive.GetEntry(InfoEntryName);
                if (info != null)
                {
                    using (var reader = new StreamReader(info.Open(), Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            if (line.StartsWith("DatabaseSha256=", StringComparison.Ordinal))
                                expectedSha256 = line.Substring("DatabaseSha256=".Length).Trim();
                    }
                }
            }
            return "ok";
        }

        /// <summary>
        /// Raw DB/WAL/SHM files of a database SQLite can no longer read, kept for investigation.
        /// </summary>
        private static BackupInfo CreateQuarantine(string database)
        {
            // No SQLite is used here, because the database is already known to be unreadable
            // through it.
            Directory.CreateDirectory(LocalBackupDirectory);
            string destination = UniquePath("QUARANTINE");
            string temporary = destination + ".tmp";
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
                {
                    // The main file, WAL and SHM each become an entry with a .raw suffix; a
                    // missing WAL or SHM is simply skipped.
                    foreach (string suffix in new[] { string.Empty, "-wal", "-shm" })
                    {
                        string file = database + suffix;
                        if (!File.Exists(file)) continue;
                        ZipArchiveEntry entry = archive.CreateEntry(Path.GetFileName(file) + ".raw", CompressionLevel.Optimal);
                        // Shared read, write and delete access lets the raw files be read even if
                        // another handle still holds them open.
                        using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (Stream target = entry.Open())
                            input.CopyTo(target);
                    }
                }
                // The name comes from UniquePath with the QUARANTINE kind, so GetBackups lists it
                // while FindLatestHealthyBackup and RemoteCandidates skip it.
                File.Move(temporary, destination);
            }
            finally
            {
                SafeDelete(temporary);
            }
            return Describe(new FileInfo(destination), "Карантин");
        }

        /// <summary>
        /// A failed checkpoint is only logged and the replacement goes on.
        /// </summary>
        private static void TryCheckpoint(string database)
        {
            try
            {
                using (SqliteConnection connection = OpenRaw(database, SqliteOpenMode.ReadWrite))
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                AppendLog("Checkpoint before restore failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Kinds not in Retention are never pruned.
        /// </summary>
        private static void Prune(string kind)
        {
            int keep;
            if (!Retention.TryGetValue(kind, out keep)) return;
            // Example: with keep 6 and eight ROLLING files, the ordinal descending name sort keeps
            // the six newest stamps and deletes the two oldest.
            foreach (FileInfo old in new DirectoryInfo(LocalBackupDirectory)
                .GetFiles(FilePrefix + kind + "_*.zip")
                .OrderByDescending(x => x.Name, StringComparer.Ordinal)
                .Skip(keep))
            {
                // A file that cannot be deleted is logged and skipped, so a locked old copy does
                // not fail the new backup.
                try { old.Delete(); }
                catch (Exception ex) { AppendLog("Old backup not removed: " + old.FullName + " — " + ex.Message); }
            }
        }

        private IEnumerable<BackupInfo> RemoteCandidates()
        {
            // ROLLING and QUARANTINE copies stay local only; the rest go out oldest first.
            return GetBackups()
                .Where(x => KindOf(x.FileName) != "ROLLING" && KindOf(x.FileName) != "QUARANTINE")
                .OrderBy(x => x.CreatedAt)
                .ToList();
        }

        private static string NetworkTarget(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Мережевий шлях не вказаний.");
            // A per-machine subfolder lets several PCs share one network path without mixing their
            // copies.
            return Path.Combine(path.Trim(), "OutPOSt Backups", Environment.MachineName);
        }

        internal static string KindOf(string fileName)
        {
            // Example: "OutPOSt_PRE_RESTORE_<stamp>.zip" loses extension and prefix, leaving 35
            // characters; 35 - 23 - 1 = 11, and name[11] is '_', so the kind is "PRE_RESTORE".
            string name = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            if (!name.StartsWith(FilePrefix, StringComparison.Ordinal)) return string.Empty;
            name = name.Substring(FilePrefix.Length);
            int stamp = name.Length - StampFormat.Length - 1;
            // A name too short for a stamp, or without '_' in front of it, returns everything
            // after the prefix.
            return stamp > 0 && name[stamp] == '_' ? name.Substring(0, stamp) : name;
        }

        private static BackupInfo Describe(FileInfo file, string status)
        {
            string kind = KindOf(file.Name);
            // The file's last write time is the fallback when the last 23 characters of the name
            // do not parse as a local-time stamp.
            DateTime created = file.LastWriteTime;
            string name = Path.GetFileNameWithoutExtension(file.Name);
            DateTime parsed;
            if (name.Length > StampFormat.Length
                && DateTime.TryParseExact(name.Substring(name.Length - StampFormat.Length), StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
                created = parsed;
            string display;
            return new BackupInfo
            {
                FilePath = file.FullName,
                FileName = file.Name,
                CreatedAt = created,
                SizeBytes = file.Exists ? file.Length : 0,
                Kind = KindNames.TryGetValue(kind, out display) ? display : "Резервна копія",
                IntegrityStatus = status
            };
        }

        private static bool IsZip(string path)
        {
            // Reads the first four bytes; a file shorter than that is not a ZIP.
            var signature = new byte[4];
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                if (stream.Read(signature, 0, 4) != 4) return false;
            // 50 4B 03 04 is the ZIP local file header signature, so a ZIP starting with any other
            // record is treated as a database file.
            return signature[0] == 0x50 && signature[1] == 0x4B && signature[2] == 0x03 && signature[3] == 0x04;
        }

        private static SqliteConnection OpenRaw(string path, SqliteOpenMode mode)
        {
            // No pooling, so the files are released when the connection closes and can be moved.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = mode,
                Cache = SqliteCacheMode.Private,
                Pooling = false
            }.ToString());
            // The caller owns the open connection and must dispose it.
            connection.Open();
            return connection;
        }

        private static void AppendLog(string message)
        {
            try
            {
                // Logging failures are swallowed, so writing the log can never hide or replace the
                // error being reported.
                File.AppendAllText(AppPaths.BackupErrorLogPath,
                    DateTime.Now.ToString("O", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
