/*
 * Packs the local database and an optional appearance settings file into a zip transfer package,
 * and restores such a package onto this machine. Create takes a snapshot through BackupService,
 * checks its integrity, records its size and SHA-256 in a key=value manifest, writes the zip, then
 * reopens the finished file and checks the stored database against those values. Import runs the
 * same checks in reverse order: entry names and sizes, manifest format, size and hash, SQLite
 * integrity and schema version, and only then restores. Temporary files go to the system temp
 * folder under random names and are deleted in finally blocks whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public sealed class TransferPackageService
    {
        /// <summary>
        /// Written into every new manifest; Import accepts packages whose FormatVersion is from 1
        /// up to this value.
        /// </summary>
        private const int CurrentFormatVersion = 2;
        /// <summary>
        /// 4 GiB (4,294,967,296 bytes); checked against the zip file's size on disk before Import
        /// opens it.
        /// </summary>
        private const long MaxPackageBytes = 4L * 1024 * 1024 * 1024;
        /// <summary>
        /// 8 GiB limit for the uncompressed database. It is larger than the package limit because
        /// the stored entry is compressed.
        /// </summary>
        private const long MaxDatabaseBytes = 8L * 1024 * 1024 * 1024;
        private const long MaxAppearanceBytes = 1024 * 1024;
        private const long MaxTextEntryBytes = 256 * 1024;

        /// <summary>
        /// The only entry names a package may contain. Lookups ignore case, so "Manifest.TXT" also
        /// matches; ValidatePackageEntries rejects any other name.
        /// </summary>
        private static readonly HashSet<string> AllowedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "database/retailpos.db",
            "settings/appearance-settings.ini",
            "manifest.txt",
            "README.txt"
        };

        private readonly BackupService _backups = new BackupService();

        /// <summary>
        /// Returns the full path of the written package. A missing ".zip" is appended first, so
        /// "C:\out\pkg" becomes "C:\out\pkg.zip". Any existing file at that path is replaced.
        /// </summary>
        public TransferPackageResult Create(string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(destinationPath)) throw new ArgumentException("Не вказано файл пакета перенесення.", "destinationPath");
            if (!destinationPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) destinationPath += ".zip";

            string destination = Path.GetFullPath(destinationPath);
            string directory = Path.GetDirectoryName(destination);
            if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("Не вдалося визначити папку пакета перенесення.");
            Directory.CreateDirectory(directory);

            // The snapshot gets a random name so concurrent runs cannot collide. The finally block
            // deletes it whether packaging succeeds or throws.
            string snapshot = Path.Combine(Path.GetTempPath(), "OutPOSt-transfer-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                _backups.CreateBackupAt(snapshot);
                // VerifyBackup's result must be exactly "ok", ignoring case; any other text is
                // added to the exception message.
                string integrity = _backups.VerifyBackup(snapshot);
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Знімок бази не пройшов integrity_check: " + integrity);

                FileInfo snapshotInfo = new FileInfo(snapshot);
                if (snapshotInfo.Length <= 0 || snapshotInfo.Length > MaxDatabaseBytes)
                    throw new InvalidOperationException("Розмір бази для перенесення некоректний або перевищує ліміт.");

                // Hash and size are taken from the snapshot on disk. The later verification
                // compares the zipped entry against these same values.
                string databaseHash = ComputeSha256(snapshot);
                string schemaVersion = ReadSchemaVersion(snapshot);
                string appVersion = CurrentVersion();
                string packageId = Guid.NewGuid().ToString("N");

                // The old file is removed first because FileMode.CreateNew throws if the path
                // already exists.
                if (File.Exists(destination)) File.Delete(destination);
                using (FileStream stream = new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    AddFile(zip, snapshot, "database/retailpos.db");
                    // A missing settings file is skipped rather than treated as an error; one over
                    // 1 MiB aborts packaging.
                    AddOptionalFile(zip, AppPaths.AppearanceSettingsPath, "settings/appearance-settings.ini", MaxAppearanceBytes);
                    // Lines use CRLF and the key=value form that ReadManifest parses. The first
                    // line has no '=', so the parser skips it. DatabaseSize is written with
                    // invariant culture so ParseLongRequired reads it the same way on any locale.
                    AddText(zip, "manifest.txt",
                        "OutPOSt Transfer Package" + "\r\n" +
                        "FormatVersion=" + CurrentFormatVersion + "\r\n" +
                        "PackageId=" + packageId + "\r\n" +
                        "CreatedAtUtc=" + DateTime.UtcNow.ToString("O") + "\r\n" +
                        "AppVersion=" + appVersion + "\r\n" +
                        "SchemaVersion=" + schemaVersion + "\r\n" +
                        "DatabaseIntegrity=ok\r\n" +
                        "DatabaseSize=" + snapshotInfo.Length.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                        "DatabaseSha256=" + databaseHash + "\r\n" +
                        "SecretsIncluded=no\r\n");
                    AddText(zip, "README.txt",
                        "Цей пакет призначений для перенесення робочої бази OutPOSt на інший ПК." + "\r\n\r\n" +
                        "НЕ переносяться: паролі/секрети CheckBox, паролі MINI-T400ME, Google OAuth token. Вони захищені Windows DPAPI та після перенесення мають бути введені/підключені заново." + "\r\n" +
                        "COM-параметри MINI-T400ME також налаштуйте на новому ноутбуці окремо." + "\r\n" +
                        "Machine-local DeviceId для майбутньої OutPOSt Cloud синхронізації не входить у пакет: новий ПК отримає власний DeviceId." + "\r\n" +
                        "Company/Store GlobalId і глобальні ID бізнес-сутностей зберігаються у SQLite та переносяться разом із базою." + "\r\n" +
                        "Format v2 містить SHA-256 і точний розмір SQLite payload; OutPOSt перевіряє їх до Restore." + "\r\n");
                }

                // Runs only after the using blocks have closed the archive, because the zip's
                // central directory is written on dispose. This reopens the finished file and
                // rejects it if the stored database's size or hash differs from the snapshot's.
                VerifyPackagePayload(destination, databaseHash, snapshotInfo.Length, true);

                return new TransferPackageResult
                {
                    FilePath = destination,
                    DatabaseIntegrity = "ok",
                    DatabaseSha256 = databaseHash,
                    PackageSha256 = ComputeSha256(destination),
                    DatabaseSize = snapshotInfo.Length,
                    SchemaVersion = schemaVersion,
                    FormatVersion = CurrentFormatVersion
                };
            }
            finally
            {
                // Errors from deleting the snapshot are swallowed so they cannot replace the
                // exception or the result already produced.
                try { if (File.Exists(snapshot)) File.Delete(snapshot); } catch { }
            }
        }

        /// <summary>
        /// Replaces the current database with the package's copy. Every check on the package runs
        /// before _backups.Restore; Restore's BackupInfo is returned as SafetyBackup.
        /// </summary>
        public TransferImportResult Import(string packagePath)
        {
            // The entitlement demand runs before the package is touched.
            DesktopEntitlement.DemandBusinessWrite();
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
                throw new FileNotFoundException("Пакет перенесення не знайдено.", packagePath);

            FileInfo packageInfo = new FileInfo(packagePath);
            if (packageInfo.Length <= 0 || packageInfo.Length > MaxPackageBytes)
                throw new InvalidOperationException("Розмір пакета перенесення некоректний або перевищує допустимий ліміт.");

            string extractedDatabase = Path.Combine(Path.GetTempPath(), "OutPOSt-transfer-import-" + Guid.NewGuid().ToString("N") + ".db");
            string appearanceTemp = null;
            string sourceAppVersion = string.Empty;
            string sourceSchemaVersion = string.Empty;
            // Stays 1 when the manifest has no parseable FormatVersion. Such a package skips the
            // size-from-manifest and hash checks below.
            int packageFormat = 1;

            try
            {
                using (FileStream stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // Rejects the whole package up front if any entry has an unknown or unsafe
                    // name, a duplicate name, or an oversized length, before any data is
                    // extracted.
                    ValidatePackageEntries(zip);
                    Dictionary<string, string> manifest = ReadManifest(zip);
                    packageFormat = ParseInt(manifest, "FormatVersion", 1);
                    if (packageFormat < 1 || packageFormat > CurrentFormatVersion)
                        throw new InvalidOperationException("Непідтримувана версія формату пакета: " + packageFormat + ". Оновіть OutPOSt перед імпортом.");

                    sourceAppVersion = Get(manifest, "AppVersion");
                    // If either version string cannot be parsed, IsNewerVersion returns false, so
                    // the import is not blocked.
                    if (IsNewerVersion(sourceAppVersion, CurrentVersion()))
                        throw new InvalidOperationException("Пакет створено новішою версією OutPOSt (" + sourceAppVersion + "). Оновіть програму перед відновленням.");

                    ZipArchiveEntry database = zip.GetEntry("database/retailpos.db");
                    if (database == null) throw new InvalidOperationException("У пакеті немає database/retailpos.db. Це не пакет перенесення OutPOSt.");
                    if (database.Length <= 0 || database.Length > MaxDatabaseBytes) throw new InvalidOperationException("SQLite payload у пакеті має недопустимий розмір.");

                    // For format 1 the expected size is simply the entry's own header length.
                    // Format 2 overrides it with the manifest value, which must equal that header.
                    long expectedSize = database.Length;
                    string expectedHash = string.Empty;
                    if (packageFormat >= 2)
                    {
                        expectedSize = ParseLongRequired(manifest, "DatabaseSize");
                        // Upper-cased to match ComputeSha256's output. The comparison below also
                        // ignores case.
                        expectedHash = GetRequired(manifest, "DatabaseSha256").ToUpperInvariant();
                        if (expectedSize != database.Length)
                            throw new InvalidOperationException("Розмір database/retailpos.db не збігається з manifest. Пакет пошкоджено або змінено.");
                    }

                    CopyEntryToFile(database, extractedDatabase, MaxDatabaseBytes);
                    FileInfo extractedInfo = new FileInfo(extractedDatabase);
                    // Compares the copied bytes against the expected size; CopyEntryToFile has
                    // already rejected a copy whose byte count differs from the entry header.
                    if (extractedInfo.Length != expectedSize)
                        throw new InvalidOperationException("SQLite payload скопійовано не повністю.");
                    if (packageFormat >= 2 && !string.Equals(ComputeSha256(extractedDatabase), expectedHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("SHA-256 бази не збігається з manifest. Пакет пошкоджено або змінено.");

                    // The settings file goes to a temp file only. It is copied to its real
                    // location after the database restore succeeds, so a failed import leaves the
                    // current settings untouched.
                    ZipArchiveEntry appearance = zip.GetEntry("settings/appearance-settings.ini");
                    if (appearance != null)
                    {
                        if (appearance.Length > MaxAppearanceBytes) throw new InvalidOperationException("appearance-settings.ini у пакеті аномально великий.");
                        appearanceTemp = Path.Combine(Path.GetTempPath(), "OutPOSt-appearance-" + Guid.NewGuid().ToString("N") + ".ini");
                        CopyEntryToFile(appearance, appearanceTemp, MaxAppearanceBytes);
                    }
                }

                // Integrity is checked on the extracted file outside the zip's using block, so the
                // package file is already closed.
                string integrity = _backups.VerifyBackup(extractedDatabase);
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("База в пакеті пошкоджена: " + integrity);

                sourceSchemaVersion = ReadSchemaVersion(extractedDatabase);
                // The running installation's schema is read from the live database. A package
                // whose schema is newer than this one is refused, while an equal or older one is
                // allowed.
                string currentSchemaVersion = ReadSchemaVersion(AppPaths.DatabasePath);
                if (IsNewerVersion(sourceSchemaVersion, currentSchemaVersion))
                    throw new InvalidOperationException("Схема бази в пакеті новіша (" + sourceSchemaVersion + ") за підтримувану цією установкою (" + currentSchemaVersion + "). Оновіть OutPOSt.");

                // The first point where the live database changes. Every earlier failure leaves it
                // as it was.
                BackupInfo safety = _backups.Restore(extractedDatabase);

                if (!string.IsNullOrWhiteSpace(appearanceTemp) && File.Exists(appearanceTemp))
                {
                    string appearanceDirectory = Path.GetDirectoryName(AppPaths.AppearanceSettingsPath);
                    if (!string.IsNullOrWhiteSpace(appearanceDirectory)) Directory.CreateDirectory(appearanceDirectory);
                    File.Copy(appearanceTemp, AppPaths.AppearanceSettingsPath, true);
                }

                return new TransferImportResult
                {
                    SafetyBackup = safety,
                    DatabaseIntegrity = integrity,
                    PackageSha256 = ComputeSha256(packagePath),
                    SourceAppVersion = sourceAppVersion,
                    SourceSchemaVersion = sourceSchemaVersion,
                    FormatVersion = packageFormat
                };
            }
            finally
            {
                try { if (File.Exists(extractedDatabase)) File.Delete(extractedDatabase); } catch { }
                try { if (!string.IsNullOrWhiteSpace(appearanceTemp) && File.Exists(appearanceTemp)) File.Delete(appearanceTemp); } catch { }
            }
        }

        /// <summary>
        /// Validates names and declared uncompressed sizes across every entry: 1 to 16 entries,
        /// unique case-insensitive names, only allowed names, per-entry limits, and a running
        /// total.
        /// </summary>
        private static void ValidatePackageEntries(ZipArchive zip)
        {
            if (zip.Entries.Count < 1 || zip.Entries.Count > 16)
                throw new InvalidOperationException("Пакет має некоректну кількість ZIP-елементів.");

            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long uncompressedTotal = 0;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string normalized = NormalizeEntryName(entry.FullName);
                if (!names.Add(normalized)) throw new InvalidOperationException("Пакет містить дубльований ZIP-елемент: " + normalized);
                if (!AllowedEntries.Contains(normalized)) throw new InvalidOperationException("Пакет містить неочікуваний елемент: " + normalized);
                if (normalized == "database/retailpos.db" && entry.Length > MaxDatabaseBytes) throw new InvalidOperationException("База в пакеті завелика.");
                if (normalized == "settings/appearance-settings.ini" && entry.Length > MaxAppearanceBytes) throw new InvalidOperationException("appearance-settings.ini у пакеті завеликий.");
                if ((normalized == "manifest.txt" || normalized == "README.txt") && entry.Length > MaxTextEntryBytes)
                    throw new InvalidOperationException(normalized + " у пакеті завеликий.");
                // checked() turns a long overflow into OverflowException. The total may reach 8
                // GiB + 1 MiB + 2 × 256 KiB = 8,591,507,456 bytes.
                uncompressedTotal = checked(uncompressedTotal + entry.Length);
                if (uncompressedTotal > MaxDatabaseBytes + MaxAppearanceBytes + MaxTextEntryBytes * 2)
                    throw new InvalidOperationException("Пакет має аномально великий розпакований обсяг.");
            }
        }

        /// <summary>
        /// Returns the name with backslashes turned into slashes and leading slashes removed; for
        /// example "\database\retailpos.db" becomes "database/retailpos.db". Names containing ':'
        /// are rejected, as are names that climb above the archive root.
        /// </summary>
        private static string NormalizeEntryName(string name)
        {
            string normalized = (name ?? string.Empty).Replace('\\', '/').TrimStart('/');
            if (normalized.Length == 0 || normalized.IndexOf(':') >= 0) throw new InvalidOperationException("Пакет містить некоректний ZIP-шлях.");
            // Counts how deep the path goes, ignoring empty and "." segments. For "a/../../x" the
            // depth runs 1, 0, -1, and the path is rejected at -1.
            int depth = 0;
            foreach (string part in normalized.Split('/'))
            {
                if (part == "" || part == ".") continue;
                if (part == "..")
                {
                    depth--;
                    if (depth < 0) throw new InvalidOperationException("Пакет містить небезпечний ZIP-шлях.");
                }
                else depth++;
            }
            if (normalized.Contains("../")) throw new InvalidOperationException("Пакет містить небезпечний ZIP-шлях.");
            return normalized;
        }

        /// <summary>
        /// Returns an empty dictionary when there is no manifest, so the callers fall back to
        /// format 1. Lines with no '=' or a leading '=' are skipped. Keys and values are trimmed. A
        /// key repeated in any casing throws instead of silently overwriting.
        /// </summary>
        private static Dictionary<string, string> ReadManifest(ZipArchive zip)
        {
            ZipArchiveEntry entry = zip.GetEntry("manifest.txt");
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (entry == null) return values;
            if (entry.Length > MaxTextEntryBytes) throw new InvalidOperationException("manifest.txt завеликий.");

            // Reads UTF-8 and honours a byte order mark if present; AddText writes none.
            using (StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8, true, 4096))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int separator = line.IndexOf('=');
                    if (separator <= 0) continue;
                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();
                    if (key.Length > 0)
                    {
                        if (values.ContainsKey(key)) throw new InvalidOperationException("manifest.txt містить дубльований ключ: " + key);
                        values[key] = value;
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Create calls this with requireV2 true, so the manifest it just wrote must declare the
        /// current format. The stored database is extracted to a temp file and its hash compared,
        /// which proves the archive really holds what the manifest says.
        /// </summary>
        private static void VerifyPackagePayload(string packagePath, string expectedHash, long expectedSize, bool requireV2)
        {
            using (FileStream stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                ValidatePackageEntries(zip);
                Dictionary<string, string> manifest = ReadManifest(zip);
                int version = ParseInt(manifest, "FormatVersion", 1);
                if (requireV2 && version != CurrentFormatVersion)
                    throw new InvalidOperationException("Створений пакет має неочікувану версію формату.");

                ZipArchiveEntry entry = zip.GetEntry("database/retailpos.db");
                if (entry == null || entry.Length != expectedSize)
                    throw new InvalidOperationException("Створений пакет не пройшов перевірку розміру SQLite payload.");

                string temp = Path.Combine(Path.GetTempPath(), "OutPOSt-transfer-verify-" + Guid.NewGuid().ToString("N") + ".db");
                try
                {
                    CopyEntryToFile(entry, temp, MaxDatabaseBytes);
                    if (!string.Equals(ComputeSha256(temp), expectedHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Створений пакет не пройшов SHA-256 перевірку SQLite payload.");
                }
                finally
                {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }
        }

        /// <summary>
        /// Writes the entry to path and counts the bytes actually read instead of trusting the
        /// header. The copy aborts once the count passes maxBytes, and afterwards the count must
        /// equal entry.Length exactly.
        /// </summary>
        private static void CopyEntryToFile(ZipArchiveEntry entry, string path, long maxBytes)
        {
            if (entry.Length < 0 || entry.Length > maxBytes) throw new InvalidOperationException("ZIP-елемент перевищує допустимий розмір: " + entry.FullName);
            long written = 0;
            using (Stream input = entry.Open())
            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    written += read;
                    if (written > maxBytes) throw new InvalidOperationException("Розпакований ZIP-елемент перевищив допустимий розмір.");
                    output.Write(buffer, 0, read);
                }
                output.Flush(true);
            }
            if (written != entry.Length) throw new InvalidOperationException("ZIP-елемент скопійовано не повністю: " + entry.FullName);
        }

        private static void AddFile(ZipArchive zip, string source, string entryName)
        {
            ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Stream output = entry.Open()) input.CopyTo(output);
        }

        /// <summary>
        /// A missing source file is skipped. An existing one larger than maxBytes throws, so the
        /// package never holds an entry that Import's size limits would reject.
        /// </summary>
        private static void AddOptionalFile(ZipArchive zip, string source, string entryName, long maxBytes)
        {
            if (!File.Exists(source)) return;
            FileInfo info = new FileInfo(source);
            if (info.Length > maxBytes) throw new InvalidOperationException(Path.GetFileName(source) + " завеликий для пакета перенесення.");
            AddFile(zip, source, entryName);
        }

        private static void AddText(ZipArchive zip, string entryName, string text)
        {
            // UTF-8 without a byte order mark. The 256 KiB limit is the same one
            // ValidatePackageEntries applies to text entries on import.
            byte[] bytes = new UTF8Encoding(false).GetBytes(text ?? string.Empty);
            if (bytes.Length > MaxTextEntryBytes) throw new InvalidOperationException(entryName + " завеликий.");
            using (Stream stream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open()) stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Returns 64 upper-case hex characters with the dashes that BitConverter inserts removed.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Opens the database read-only without pooling, so no pooled connection keeps the file
        /// locked afterwards. Returns "0.0.0" when the file is missing or has no app_meta table,
        /// which makes such a database compare as the oldest schema.
        /// </summary>
        private static string ReadSchemaVersion(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return "0.0.0";
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + databasePath + ";Mode=ReadOnly;Pooling=False;Cache=Private"))
            {
                connection.Open();
                using (SqliteCommand exists = connection.CreateCommand())
                {
                    exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='app_meta';";
                    if (Convert.ToInt32(exists.ExecuteScalar()) == 0) return "0.0.0";
                }
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT value FROM app_meta WHERE key='schema_version' LIMIT 1;";
                    return Convert.ToString(command.ExecuteScalar()) ?? "0.0.0";
                }
            }
        }

        /// <summary>
        /// True only when both strings parse and candidate is strictly greater; for example
        /// "1.10.0" is newer than "1.9.3". Equal versions and any unparseable input give false.
        /// </summary>
        private static bool IsNewerVersion(string candidate, string current)
        {
            Version candidateVersion;
            Version currentVersion;
            if (!TryVersion(candidate, out candidateVersion) || !TryVersion(current, out currentVersion)) return false;
            return candidateVersion.CompareTo(currentVersion) > 0;
        }

        /// <summary>
        /// Drops a pre-release or build suffix before parsing, so "2.3.1-beta+abc" parses as 2.3.1.
        /// A single number with no dot, such as "5", does not parse.
        /// </summary>
        private static bool TryVersion(string value, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            string normalized = value.Trim();
            int dash = normalized.IndexOf('-');
            if (dash > 0) normalized = normalized.Substring(0, dash);
            int plus = normalized.IndexOf('+');
            if (plus > 0) normalized = normalized.Substring(0, plus);
            return Version.TryParse(normalized, out version);
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            string result;
            return values == null || !values.TryGetValue(key, out result) ? string.Empty : result;
        }

        /// <summary>
        /// Treats an empty or whitespace-only value the same as a missing key.
        /// </summary>
        private static string GetRequired(Dictionary<string, string> values, string key)
        {
            string result = Get(values, key);
            if (string.IsNullOrWhiteSpace(result)) throw new InvalidOperationException("У manifest.txt відсутній обов’язковий ключ " + key + ".");
            return result;
        }

        /// <summary>
        /// Any value that is missing or not an integer yields fallback.
        /// </summary>
        private static int ParseInt(Dictionary<string, string> values, string key, int fallback)
        {
            int value;
            return int.TryParse(Get(values, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Negative or non-numeric values throw rather than being used as a size.
        /// </summary>
        private static long ParseLongRequired(Dictionary<string, string> values, string key)
        {
            long value;
            if (!long.TryParse(GetRequired(values, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0)
                throw new InvalidOperationException("Некоректне числове значення " + key + " у manifest.txt.");
            return value;
        }

        /// <summary>
        /// Prefers the informational version, which can carry suffixes that TryVersion strips, and
        /// falls back to the numeric assembly version.
        /// </summary>
        private static string CurrentVersion()
        {
            AssemblyInformationalVersionAttribute attribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (attribute != null && !string.IsNullOrWhiteSpace(attribute.InformationalVersion)) return attribute.InformationalVersion;
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }

    /// <summary>
    /// Describes a package that Create has written and re-verified.
    /// </summary>
    public sealed class TransferPackageResult
    {
        public string FilePath { get; set; }
        public string DatabaseIntegrity { get; set; }
        public string DatabaseSha256 { get; set; }
        public string PackageSha256 { get; set; }
        public long DatabaseSize { get; set; }
        public string SchemaVersion { get; set; }
        public int FormatVersion { get; set; }
    }

    /// <summary>
    /// Describes an Import that finished, including the backup Restore made before replacing the
    /// database.
    /// </summary>
    public sealed class TransferImportResult
    {
        public BackupInfo SafetyBackup { get; set; }
        public string DatabaseIntegrity { get; set; }
        public string PackageSha256 { get; set; }
        public string SourceAppVersion { get; set; }
        public string SourceSchemaVersion { get; set; }
        public int FormatVersion { get; set; }
    }
}
