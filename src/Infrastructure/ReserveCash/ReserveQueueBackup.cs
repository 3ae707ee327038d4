/*
 * Packs a reserve queue SQLite database into a .reservebackup zip, inspects such packages and
 * restores them into a new folder. Create copies the live database through SQLite's backup API
 * into a work folder and validates the copy with ValidateDatabase, which builds a manifest of
 * hash, size and counts. It then zips the manifest and database and re-reads the zip through
 * Inspect before moving it into place. Inspect and Restore both go through Extract, which bounds
 * every size, rechecks the manifest binding, rebuilds the manifest from the extracted database and
 * requires it to match field by field. Work folders are created by Work and removed by Clean in
 * finally blocks.
 */
using Microsoft.Data.Sqlite;
using OutPOSt.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace OutPOSt.Infrastructure.ReserveCash {
    // Bounded inspection snapshots let restore validate an entire package before it creates a fresh directory.
    public static class ReserveQueueBackup {
        /// <summary>
        /// 256 MiB, that is 268,435,456 bytes; it caps the source page count times page size, the
        /// validated file size and the manifest's declared size, and with 1 MiB added it caps the
        /// package file.
        /// </summary>
        public const long MaxDatabaseBytes = 256L * 1024L * 1024L;
        /// <summary>
        /// Creates a uniquely named work folder under parent; Create and Restore place it beside
        /// their target, so the final File.Move or Directory.Move stays inside the same parent
        /// folder.
        /// </summary>
        static string Work(string parent) {
            var d = Path.Combine(parent, ".reserve-work-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d;
        }
        /// <summary>
        /// Deletes only the fixed set of file names this class writes, including SQLite journal and
        /// WAL sidecars, and then the folder itself; Directory.Delete without recursion throws if
        /// anything else remains.
        /// </summary>
        static void Clean(string work) {
            foreach (var c in new[] { "queue.sqlite", "queue.sqlite-wal", "queue.sqlite-shm", "queue.sqlite-journal",
                "reserve-cash.sqlite", "recovery-info.json", "archive.tmp" }) {
                var d = Path.Combine(work, c); if (File.Exists(d)) File.Delete(d);
            }
            if (Directory.Exists(work)) Directory.Delete(work);
        }
        /// <summary>
        /// Pooling is off so disposing the connection closes the file, which lets later moves and
        /// deletes of the snapshot go ahead. Every connection gets trusted_schema=OFF, and
        /// read-only connections also get query_only.
        /// </summary>
        static SqliteConnection Open(string path, bool readOnly) {
            var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 5 };
            var c = new SqliteConnection(b.ToString()); c.Open();
            using (var q = c.CreateCommand()) { q.CommandText = "PRAGMA trusted_schema=OFF;" + (readOnly ? "PRAGMA query_only=ON;" : ""); q.ExecuteNonQuery(); }
            return c;
        }
        static object Scalar(SqliteConnection db, string sql) { using (var q = db.CreateCommand()) { q.CommandText = sql; return q.ExecuteScalar(); } }
        static int Count(SqliteConnection db, string sql) { return Convert.ToInt32(Scalar(db, sql), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Lists each sqlite_master entry as type|name|table|sql with runs of whitespace collapsed
        /// to one space, ordered by type and name so two databases can be compared with
        /// SequenceEqual; entries without SQL text, such as automatic indexes, give an empty sql
        /// part.
        /// </summary>
        static List<string> Schema(SqliteConnection db) {
            var r = new List<string>();
            using (var q = db.CreateCommand()) {
                q.CommandText = "SELECT type,name,tbl_name,sql FROM sqlite_master ORDER BY type,name";
                using (var x = q.ExecuteReader()) while (x.Read()) r.Add(x.GetString(0) + "|" + x.GetString(1) + "|" + x.GetString(2) + "|" + (x.IsDBNull(3) ? "" : Regex.Replace(x.GetString(3), @"\s+", " ").Trim()));
            }
            return r;
        }
        /// <summary>
        /// All validation fails through here: any false condition becomes an InvalidDataException
        /// with one fixed message, so callers cannot tell which check failed.
        /// </summary>
        static void Check(bool condition) { if (!condition) throw new InvalidDataException("Копія черги пошкоджена або має непідтримуваний формат."); }
        /// <summary>
        /// Accepts a non-null string of at most 40 characters that parses as a date and time with
        /// invariant culture; the round-trip o format that Create writes for CreatedAt passes.
        /// </summary>
        static void Timestamp(string value) {
            DateTimeOffset parsed;
            Check(value != null && value.Length <= 40 && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed));
        }
        /// <summary>
        /// Returns the SHA-256 of the file as 64 lowercase hex characters, the form Extract later
        /// demands with its regex; the share flags let the hash be taken while other handles have
        /// the file open.
        /// </summary>
        public static string HashFile(string path) {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Checks that a database file has exactly the expected queue layout and that its rows
        /// agree with each other, and returns a manifest of hash, size and counts; any breach
        /// throws through Check.
        /// </summary>
        static ReserveBackupManifest ValidateDatabase(string path) {
            var size = new FileInfo(path).Length; Check(size >= 512 && size <= MaxDatabaseBytes);
            var manifest = new ReserveBackupManifest { DatabaseSha256 = HashFile(path), DatabaseBytes = size };
            using (var db = Open(path, true))
            using (var fresh = Open(":memory:", false)) {
                using (var q = fresh.CreateCommand()) {
                    q.CommandText = @"
CREATE TABLE IF NOT EXISTS reserve_inbox(store_id TEXT NOT NULL,record_id TEXT NOT NULL,payload_json TEXT NOT NULL,payload_sha256 TEXT NOT NULL,received_at TEXT NOT NULL,reviewed_at TEXT,reviewer TEXT,review_note TEXT,acked_at TEXT,conflict INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(store_id,record_id));
CREATE TABLE IF NOT EXISTS reserve_conflicts(store_id TEXT NOT NULL,record_id TEXT NOT NULL,payload_sha256 TEXT NOT NULL,payload_json TEXT NOT NULL,received_at TEXT NOT NULL,PRIMARY KEY(store_id,record_id,payload_sha256));
CREATE TABLE IF NOT EXISTS reserve_audit(sequence INTEGER PRIMARY KEY AUTOINCREMENT,store_id TEXT NOT NULL,record_id TEXT NOT NULL,event TEXT NOT NULL,actor TEXT NOT NULL,note TEXT NOT NULL,created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS reserve_ack_outbox(store_id TEXT NOT NULL,record_id TEXT NOT NULL,review_note TEXT NOT NULL,PRIMARY KEY(store_id,record_id));
PRAGMA user_version=1;";
                    q.ExecuteNonQuery();
                }
                Check(Count(db, "PRAGMA user_version") == 1);
                // The sqlite_sequence table that AUTOINCREMENT on reserve_audit creates appears on
                // both sides of this comparison.
                Check(Schema(db).SequenceEqual(Schema(fresh)));
                Check(Scalar(db, "PRAGMA quick_check") as string == "ok");
                using (var q = db.CreateCommand()) {
                    q.CommandText = "SELECT store_id,record_id,payload_json,payload_sha256,received_at,reviewed_at,reviewer,review_note,acked_at,conflict FROM reserve_inbox";
                    // Each inbox payload is parsed again for its store, and the parsed id and
                    // Digest must equal the stored record_id and payload_sha256, so a payload
                    // altered without its hash is rejected.
                    using (var reader = q.ExecuteReader()) while (reader.Read()) {
                        var shop = reader.GetString(0);
                        var record = ReserveRecord.Parse(ReserveRecord.Serializer().DeserializeObject(reader.GetString(2)), shop);
                        Check(record.id == reader.GetString(1) && record.Digest() == reader.GetString(3));
                        Timestamp(reader.GetString(4));
                        Check(reader.GetInt64(9) == 0 || reader.GetInt64(9) == 1);
                        // A reviewed row needs a reviewer of 1 to 200 characters and a note of up
                        // to 200; an unreviewed row must have no reviewer, note or ack time, so an
                        // ack can only follow a review.
                        if (!reader.IsDBNull(5)) {
                            Timestamp(reader.GetString(5));
                            Check(!reader.IsDBNull(6) && reader.GetString(6).Length >= 1 && reader.GetString(6).Length <= 200 && !reader.IsDBNull(7) && reader.GetString(7).Length <= 200);
                        } else {
                            Check(reader.IsDBNull(6) && reader.IsDBNull(7) && reader.IsDBNull(8));
                        }
                        if (!reader.IsDBNull(8)) Timestamp(reader.GetString(8));
                        manifest.Records++; if (!reader.IsDBNull(5)) manifest.Reviewed++; if (reader.GetInt64(9) == 1) manifest.Conflicts++;
                        // AwaitingAck counts reviewed, unacknowledged rows not flagged as
                        // conflicts; for example rows (reviewed, not acked, conflict 0) and
                        // (reviewed, acked) give Reviewed 2 and AwaitingAck 1.
                        if (!reader.IsDBNull(5) && reader.IsDBNull(8) && reader.GetInt64(9) == 0) manifest.AwaitingAck++;
                        if (!manifest.Stores.Contains(shop)) manifest.Stores.Add(shop);
                    }
                }
                using (var q = db.CreateCommand()) {
                    // Every stored conflict variant must parse to the id and hash it is stored
                    // under and must point at an inbox row flagged conflict=1 whose own hash
                    // differs from the variant's.
                    q.CommandText = "SELECT c.store_id,c.record_id,c.payload_json,c.payload_sha256,c.received_at,i.record_id,i.conflict,i.payload_sha256 FROM reserve_conflicts c LEFT JOIN reserve_inbox i ON i.store_id=c.store_id AND i.record_id=c.record_id";
                    using (var reader = q.ExecuteReader()) while (reader.Read()) {
                        var candidate = ReserveRecord.Parse(ReserveRecord.Serializer().DeserializeObject(reader.GetString(2)), reader.GetString(0));
                        Check(candidate.id == reader.GetString(1) && candidate.Digest() == reader.GetString(3) && !reader.IsDBNull(5) && reader.GetInt64(6) == 1 && reader.GetString(3) != reader.GetString(7));
                        Timestamp(reader.GetString(4));
                    }
                }
                // These three counts tie the tables both ways: each flagged inbox row has a stored
                // variant, each outbox row belongs to a reviewed, unacknowledged inbox row with
                // the same note, and each such inbox row has an outbox row.
                Check(Count(db, "SELECT COUNT(*) FROM reserve_inbox i WHERE conflict=1 AND NOT EXISTS(SELECT 1 FROM reserve_conflicts c WHERE c.store_id=i.store_id AND c.record_id=i.record_id)") == 0);
                Check(Count(db, "SELECT COUNT(*) FROM reserve_ack_outbox o LEFT JOIN reserve_inbox i ON i.store_id=o.store_id AND i.record_id=o.record_id WHERE i.record_id IS NULL OR i.reviewed_at IS NULL OR i.acked_at IS NOT NULL OR o.review_note<>i.review_note") == 0);
                Check(Count(db, "SELECT COUNT(*) FROM reserve_inbox i WHERE reviewed_at IS NOT NULL AND acked_at IS NULL AND NOT EXISTS(SELECT 1 FROM reserve_ack_outbox o WHERE o.store_id=i.store_id AND o.record_id=i.record_id)") == 0);
                // Audit events outside this set pass only when ReserveQueueStore.InspectionEvent
                // reports them as historical.
                var knownEvents = new HashSet<string>(StringComparer.Ordinal) { "received", "conflict", "reviewed_locally", "server_acknowledged", "server_review_missing" };
                using (var q = db.CreateCommand()) {
                    q.CommandText = "SELECT a.sequence,a.event,a.actor,a.note,a.created_at,i.record_id,i.conflict,a.store_id,a.record_id FROM reserve_audit a LEFT JOIN reserve_inbox i ON i.store_id=a.store_id AND i.record_id=a.record_id ORDER BY a.sequence";
                    using (var reader = q.ExecuteReader()) while (reader.Read()) {
                        string eventName, note;
                        // For a historical event, the note returned by InspectionEvent is used as
                        // a payload hash that must name exactly one stored conflict variant of a
                        // flagged inbox row; any such row sets the manifest to Version 2.
                        var isHistorical = ReserveQueueStore.InspectionEvent(reader.GetString(1), out eventName, out note);
                        Check(reader.GetInt64(0) > 0 && (knownEvents.Contains(reader.GetString(1)) || isHistorical));
                        // Every audit row must refer to an existing inbox row and have an actor of
                        // 1 to 200 characters and a note of at most 200.
                        Check(reader.GetString(2).Length >= 1 && reader.GetString(2).Length <= 200 && reader.GetString(3).Length <= 200 && !reader.IsDBNull(5));
                        Timestamp(reader.GetString(4)); manifest.AuditRows++;
                        if (isHistorical) {
                            Check(reader.GetInt64(6) == 1);
                            using (var exists = db.CreateCommand()) {
                                exists.CommandText = "SELECT COUNT(*) FROM reserve_conflicts WHERE store_id=@shop AND record_id=@id AND payload_sha256=@variant";
                                exists.Parameters.AddWithValue("@shop", reader.GetString(7));
                                exists.Parameters.AddWithValue("@id", reader.GetString(8));
                                exists.Parameters.AddWithValue("@variant", note);
                                Check(Convert.ToInt32(exists.ExecuteScalar()) == 1);
                            }
                            manifest.Version = 2;
                        }
                    }
                }
                // Each inbox row needs a received audit entry. Each reviewed row needs a
                // reviewed_locally entry whose actor and note equal its reviewer and review note,
                // and each acknowledged row needs a server_acknowledged entry.
                Check(Count(db, "SELECT COUNT(*) FROM reserve_inbox i WHERE NOT EXISTS(SELECT 1 FROM reserve_audit a WHERE a.store_id=i.store_id AND a.record_id=i.record_id AND a.event='received')") == 0);
                Check(Count(db, "SELECT COUNT(*) FROM reserve_inbox i WHERE reviewed_at IS NOT NULL AND NOT EXISTS(SELECT 1 FROM reserve_audit a WHERE a.store_id=i.store_id AND a.record_id=i.record_id AND a.event='reviewed_locally' AND a.actor=i.reviewer AND a.note=i.review_note)") == 0);
                Check(Count(db, "SELECT COUNT(*) FROM reserve_inbox i WHERE acked_at IS NOT NULL AND NOT EXISTS(SELECT 1 FROM reserve_audit a WHERE a.store_id=i.store_id AND a.record_id=i.record_id AND a.event='server_acknowledged')") == 0);
                // Stores are sorted ordinally so that Extract can compare them in order with the
                // manifest's list.
                manifest.OutboxRows = Count(db, "SELECT COUNT(*) FROM reserve_ack_outbox"); manifest.Stores.Sort(StringComparer.Ordinal);
            }
            return manifest;
        }
        /// <summary>
        /// Checks the manifest fields not derived from the database: origin and store id must pass
        /// ReserveCloudSettings.Validate with the origin left unchanged, Version must be 1 or 2,
        /// and CreatedAt must be a timestamp.
        /// </summary>
        static void Binding(ReserveBackupManifest manifest) {
            var settings = new ReserveCloudSettings { Origin = manifest.Origin, StoreId = manifest.StoreId, Token = new string('x', 48) };
            settings.Validate();
            Check(settings.Origin == manifest.Origin && (manifest.Version == 1 || manifest.Version == 2));
            Timestamp(manifest.CreatedAt);
        }
        /// <summary>
        /// Source and destination must differ, compared without regard to case, and the destination
        /// must end in .reservebackup; an existing destination is replaced only when overwrite is
        /// true.
        /// </summary>
        public static ReserveBackupManifest Create(string source, string destination, string origin, string shop, bool overwrite = false) {
            source = Path.GetFullPath(source); destination = Path.GetFullPath(destination);
            if (!File.Exists(source)) throw new FileNotFoundException("Локальну чергу не знайдено.");
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase) || !destination.EndsWith(".reservebackup", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Вкажіть окремий файл копії з розширенням .reservebackup.");
            if (File.Exists(destination) && !overwrite) throw new IOException("Такий файл копії вже існує.");
            var targetParent = Path.GetDirectoryName(destination); Directory.CreateDirectory(targetParent);
            var work = Work(targetParent); var archive = Path.Combine(work, "archive.tmp");
            try {
                var snapshot = Path.Combine(work, "queue.sqlite");
                using (var src = Open(source, true)) using (var dst = Open(snapshot, false)) {
                    // Before copying, a source whose page count times page size exceeds the cap is
                    // refused; 65,536 pages of 4,096 bytes is exactly 268,435,456 and passes,
                    // while one more page fails.
                    Check(Convert.ToInt64(Scalar(src, "PRAGMA page_count")) * Convert.ToInt64(Scalar(src, "PRAGMA page_size")) <= MaxDatabaseBytes);
                    // The backup API copies a consistent snapshot of the source. The snapshot is
                    // then switched to rollback journaling so its content sits in the single
                    // queue.sqlite file that gets zipped.
                    src.BackupDatabase(dst);
                    using (var q = dst.CreateCommand()) { q.CommandText = "PRAGMA journal_mode=DELETE"; q.ExecuteNonQuery(); }
                }
                // ValidateDatabase fills only the database-derived fields, so origin, store id and
                // creation time are set here, and Binding checks them before anything is written.
                var manifest = ValidateDatabase(snapshot); manifest.Origin = origin; manifest.StoreId = shop;
                manifest.CreatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                Binding(manifest);
                // CreateNew refuses a leftover archive.tmp; the zip is opened with leaveOpen so
                // the file stream can be flushed to disk after the archive is finalized.
                using (var f = new FileStream(archive, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                    using (var z = new ZipArchive(f, ZipArchiveMode.Create, true)) {
                        using (var w = new StreamWriter(z.CreateEntry("manifest.json").Open(), new UTF8Encoding(false))) w.Write(CatalogDisk.Serializer().Serialize(manifest));
                        using (var input = File.OpenRead(snapshot))
                        using (var output = z.CreateEntry("queue.sqlite", CompressionLevel.Optimal).Open()) input.CopyTo(output);
                    }
                    f.Flush(true);
                }
                // The finished archive is read back through Inspect, which re-extracts and
                // revalidates it in a temp folder, before it can reach the destination.
                Inspect(archive);
                // Existence is tested again here; File.Replace swaps the archive over an existing
                // destination, and File.Move places it when there is none.
                if (File.Exists(destination)) { if (!overwrite) throw new IOException("Такий файл копії вже існує."); File.Replace(archive, destination, null); }
                else File.Move(archive, destination);
                return manifest;
            } finally { if (File.Exists(archive)) File.Delete(archive); Clean(work); }
        }
        /// <summary>
        /// Copies in 80 KiB blocks and fails once the running total exceeds limit, before that
        /// block is written, so output never holds more than limit bytes even if an entry inflates
        /// beyond its declared length.
        /// </summary>
        static void CopyBounded(Stream input, Stream output, long limit) {
            byte[] buffer = new byte[81920]; long total = 0; int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { total += n; Check(total <= limit); output.Write(buffer, 0, n); }
        }
        /// <summary>
        /// Reads a package into snapshot and returns its manifest only when every check agrees;
        /// Inspect and Restore both depend on it.
        /// </summary>
        static ReserveBackupManifest Extract(string package, string snapshot) {
            // The package file may be at most 268,435,456 + 1,048,576 = 269,484,032 bytes.
            Check(new FileInfo(package).Length <= MaxDatabaseBytes + 1024L * 1024L);
            using (var file = File.OpenRead(package)) using (var z = new ZipArchive(file, ZipArchiveMode.Read)) {
                // The package must have exactly two entries, one named manifest.json and one named
                // queue.sqlite.
                Check(z.Entries.Count == 2 && z.Entries.Count(x => x.FullName == "manifest.json") == 1 && z.Entries.Count(x => x.FullName == "queue.sqlite") == 1);
                // The manifest is capped at 16 KiB twice, by the entry's declared length and by
                // the bounded copy, and it is decoded as strict UTF-8 that throws on invalid
                // bytes.
                var m = z.GetEntry("manifest.json"); Check(m.Length <= 16L * 1024L);
                ReserveBackupManifest manifest;
                using (var memory = new MemoryStream()) {
                    using (var stream = m.Open()) CopyBounded(stream, memory, 16L * 1024L);
                    manifest = CatalogDisk.Serializer().Deserialize<ReserveBackupManifest>(new UTF8Encoding(false, true).GetString(memory.ToArray()));
                }
                Check(manifest != null); Binding(manifest);
                // The declared size must lie in the same 512-byte to 256 MiB range that
                // ValidateDatabase enforces, and the hash must be 64 lowercase hex characters, the
                // form HashFile produces.
                Check(manifest.DatabaseBytes >= 512 && manifest.DatabaseBytes <= MaxDatabaseBytes && Regex.IsMatch(manifest.DatabaseSha256 ?? "", "^[a-f0-9]{64}$"));
                // The database entry's declared length must equal the manifest size, and the
                // bounded copy also stops at that size.
                var q = z.GetEntry("queue.sqlite"); Check(q.Length == manifest.DatabaseBytes);
                using (var output = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var input = q.Open()) { CopyBounded(input, output, manifest.DatabaseBytes); output.Flush(true); }
                // A manifest is rebuilt from the extracted bytes, and every database-derived field
                // must equal the packaged one, including the ordered store list; the package's own
                // manifest is returned.
                var actual = ValidateDatabase(snapshot);
                Check(actual.Version == manifest.Version && actual.DatabaseSha256 == manifest.DatabaseSha256 && actual.DatabaseBytes == manifest.DatabaseBytes &&
                    actual.Records == manifest.Records && actual.Reviewed == manifest.Reviewed && actual.AwaitingAck == manifest.AwaitingAck && actual.Conflicts == manifest.Conflicts && actual.AuditRows == manifest.AuditRows && actual.OutboxRows == manifest.OutboxRows && manifest.Stores != null && actual.Stores.SequenceEqual(manifest.Stores));
                return manifest;
            }
        }
        /// <summary>
        /// Validates a package in a fresh folder under the system temp path and cleans that folder
        /// afterwards, whatever the outcome.
        /// </summary>
        public static ReserveBackupManifest Inspect(string package) {
            var work = Work(Path.GetTempPath());
            try { return Extract(Path.GetFullPath(package), Path.Combine(work, "queue.sqlite")); } finally { Clean(work); }
        }
        /// <summary>
        /// Restores only into a path that does not yet exist. The package is extracted and
        /// validated in a work folder beside that path, the database is renamed reserve-cash.sqlite
        /// and the manifest saved as recovery-info.json. The whole folder is then moved to
        /// newDirectory in one step.
        /// </summary>
        public static ReserveBackupManifest Restore(string package, string newDirectory) {
            newDirectory = Path.GetFullPath(newDirectory);
            if (Directory.Exists(newDirectory) || File.Exists(newDirectory)) throw new IOException("Відновлення дозволене лише в нову окрему папку.");
            var parent = Path.GetDirectoryName(newDirectory); Directory.CreateDirectory(parent);
            var temp = Work(parent);
            try {
                var snapshot = Path.Combine(temp, "queue.sqlite");
                var manifest = Extract(Path.GetFullPath(package), snapshot);
                File.Move(snapshot, Path.Combine(temp, "reserve-cash.sqlite"));
                CatalogDisk.Save(Path.Combine(temp, "recovery-info.json"), manifest);
                Directory.Move(temp, newDirectory);
                return manifest;
            } finally { if (Directory.Exists(temp)) Clean(temp); }
        }
    }
}
