/*
 * Keeps a SQLite queue of reserve records received from the cloud, with their review and
 * acknowledgement state, a table of conflicting variants, an audit log that this class only
 * appends to, and an outbox of reviews still to acknowledge. Import sorts each incoming record
 * into added, duplicate or conflict by comparing payload digests, and Review then ConfirmAck move
 * a record from unreviewed to reviewed to acknowledged, each in one transaction that also writes
 * an audit row. A conflict is fingerprinted as a set digest over the original and all variant
 * digests, and inspection marks are audit events keyed by that digest, so adding a variant voids
 * earlier marks. After committed changes the backup coordinator is told the file changed.
 * ReserveCustomerEnrollment separately claims a cloud enrollment code and saves the resulting
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Infrastructure.ReserveCash
{
    public sealed class ReserveQueueStore
    {
        /// <summary>
        /// Inspection events read as this prefix, the 64-hex set digest, a slash and the 64-hex
        /// variant digest; InspectConflict writes them and the SQL below slices them by position.
        /// </summary>
        const string InspectionPrefix = "conflict_inspected/";
        readonly string _path;

        /// <summary>
        /// Splits an inspection event into its two digests. The regex admits only lowercase hex, so
        /// null or any other text returns false with both outputs null. The set starts right after
        /// the 19-character prefix; the variant starts 65 characters later, past the 64 set
        /// characters and the slash.
        /// </summary>
        public static bool InspectionEvent(string value, out string set, out string variant)
        {
            set = null; variant = null;
            if (value == null || !Regex.IsMatch(value, "^conflict_inspected/[a-f0-9]{64}/[a-f0-9]{64}$")) return false;
            set = value.Substring(InspectionPrefix.Length, 64);
            variant = value.Substring(InspectionPrefix.Length + 65, 64);
            return true;
        }

        /// <summary>
        /// Result of ConflictSet: the set digest and the number of stored variants.
        /// </summary>
        sealed class SetInfo { public string Digest; public int Count; }
        /// <summary>
        /// Hashes a header holding the original's digest, then each stored variant digest plus a
        /// newline in ascending order, so the result depends only on which variants exist, not on
        /// their arrival order, and it changes when a variant is added or the original differs.
        /// With no variants Count is 0 and the digest covers the header alone.
        /// </summary>
        static SetInfo ConflictSet(SqliteConnection db, SqliteTransaction tx, string shop, string id, string originalDigest)
        {
            var info = new SetInfo();
            using (var sha = SHA256.Create())
            {
                var header = Encoding.UTF8.GetBytes("OutPOSt.ConflictSet.v1\n" + originalDigest + "\n");
                sha.TransformBlock(header, 0, header.Length, header, 0);
                using (var command = Command(db, tx, "SELECT payload_sha256 FROM reserve_conflicts WHERE store_id=@p0 AND record_id=@p1 ORDER BY payload_sha256", shop, id))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var digest = reader.GetString(0);
                        // A malformed stored digest would make the fingerprint meaningless, so
                        // reading stops with an error instead.
                        if (!Regex.IsMatch(digest, "^[a-f0-9]{64}$")) throw new InvalidDataException("Пошкоджена контрольна сума конфлікту.");
                        var line = Encoding.ASCII.GetBytes(digest + "\n");
                        sha.TransformBlock(line, 0, line.Length, line, 0);
                        info.Count++;
                    }
                // Closes the hash; Hash can only be read after this final call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // Lowercase hex without dashes, the same 64-character form the regexes and stored
                // digests use.
                info.Digest = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
            return info;
        }

        sealed class InspectionInfo { public string Actor, Note, At; }
        /// <summary>
        /// Maps each variant digest to its latest mark recorded under exactly this set digest. The
        /// join keeps only events whose suffix matches a stored conflict row; SQLite substr is
        /// 1-based, so position prefix.Length + 1 is the first character after the prefix. Marks
        /// under an older set digest never match the LIKE, which is how adding a variant clears
        /// inspection.
        /// </summary>
        static Dictionary<string, InspectionInfo> InspectionMarks(SqliteConnection db, SqliteTransaction tx, string shop, string id, string set)
        {
            var result = new Dictionary<string, InspectionInfo>(StringComparer.Ordinal);
            var prefix = InspectionPrefix + set + "/";
            using (var command = Command(db, tx, "SELECT a.event,a.actor,a.note,a.created_at FROM reserve_audit a JOIN reserve_conflicts c ON c.store_id=a.store_id AND c.record_id=a.record_id AND c.payload_sha256=substr(a.event,@p3) WHERE a.store_id=@p0 AND a.record_id=@p1 AND a.event LIKE @p2 ORDER BY a.sequence", shop, id, prefix + "%", prefix.Length + 1))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    string eventSet, variant;
                    // LIKE treats the underscore as a wildcard and ignores ASCII case, so the
                    // exact form is checked again here; rows arrive in sequence order, so a later
                    // mark for the same variant replaces an earlier one.
                    if (InspectionEvent(reader.GetString(0), out eventSet, out variant) && eventSet == set)
                        result[variant] = new InspectionInfo { Actor = reader.GetString(1), Note = reader.GetString(2), At = reader.GetString(3) };
                }
            return result;
        }

        /// <summary>
        /// Parses stored JSON as a record for the given shop and rejects it unless its id and
        /// recomputed digest match what the row claims, so mismatched payloads surface as
        /// InvalidDataException.
        /// </summary>
        static ReserveRecord ReadConflictRecord(string json, string shop, string id, string digest)
        {
            var record = ReserveRecord.Parse(ReserveRecord.Serializer().DeserializeObject(json), shop);
            if (record.id != id || record.Digest() != digest) throw new InvalidDataException("Дані конфлікту пошкоджені. Потрібна перевірена резервна копія.");
            return record;
        }
        /// <summary>
        /// Loads the verified original payload kept in the inbox; a missing row, or a row whose
        /// conflict flag is not 1, is reported as having no conflict.
        /// </summary>
        static ReserveRecord ConflictOriginal(SqliteConnection db, SqliteTransaction tx, string shop, string id)
        {
            using (var first = Command(db, tx, "SELECT payload_json,payload_sha256,conflict FROM reserve_inbox WHERE store_id=@p0 AND record_id=@p1", shop, id))
            using (var reader = first.ExecuteReader())
            {
                if (!reader.Read() || reader.GetInt64(2) != 1) throw new InvalidOperationException("Конфлікт для цієї операції відсутній.");
                return ReadConflictRecord(reader.GetString(0), shop, id, reader.GetString(1));
            }
        }

        /// <summary>
        /// Builds one page of a conflict for display: the original, the current set digest and
        /// counts, up to limit variants with their marks, and the 50 newest inspection events.
        /// Callers pass SetDigest back to InspectConflict as expectedSet.
        /// </summary>
        public ReserveConflictCase ConflictCase(string shop, string id, int offset = 0, int limit = 50)
        {
            if (offset < 0 || limit < 1 || limit > 50) throw new ArgumentOutOfRangeException("Межі сторінки варіантів.");
            // A deferred transaction keeps the several reads below on one consistent state of the
            // file.
            using (var db = Open())
            using (var tx = db.BeginTransaction(true))
            {
                var original = ConflictOriginal(db, tx, shop, id);
                var set = ConflictSet(db, tx, shop, id, original.Digest());
                // A flagged conflict with no variant rows is treated as damaged data rather than
                // shown empty.
                if (set.Count == 0) throw new InvalidDataException("У конфлікті відсутні збережені варіанти.");
                var marks = InspectionMarks(db, tx, shop, id, set.Digest);
                // Clamps an offset past the end to the start of the last page: with 120 variants
                // and limit 50, (119 / 50) * 50 = 100, so offset 150 becomes 100; with exactly 50
                // variants any offset becomes 0.
                offset = Math.Min(offset, ((set.Count - 1) / limit) * limit);
                var result = new ReserveConflictCase { Original = original, OriginalDigest = original.Digest(), SetDigest = set.Digest, TotalVariants = set.Count, InspectedVariants = marks.Count, Offset = offset, PageSize = limit };
                // Pages in arrival order with digest as tie-break, unlike the digest order
                // ConflictSet hashes; each variant is verified again before it is returned.
                using (var command = Command(db, tx, "SELECT payload_json,payload_sha256,received_at FROM reserve_conflicts WHERE store_id=@p0 AND record_id=@p1 ORDER BY received_at,payload_sha256 LIMIT @p2 OFFSET @p3", shop, id, limit, offset))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var digest = reader.GetString(1);
                        InspectionInfo mark;
                        // A variant with no mark under the current set leaves mark null and is
                        // reported as not inspected.
                        marks.TryGetValue(digest, out mark);
                        result.Variants.Add(new ReserveConflictVariant { Record = ReadConflictRecord(reader.GetString(0), shop, id, digest), Digest = digest, ReceivedAt = reader.GetString(2), Inspected = mark != null, Inspector = mark != null ? mark.Actor : null, InspectionNote = mark != null ? mark.Note : null, InspectedAt = mark != null ? mark.At : null });
                    }
                // History is not limited to the current set: the pattern matches every inspection
                // event for the record. The variant digest begins at 1-based position 85, after
                // the 19-character prefix, 64 set characters and the slash, and the join drops
                // events whose variant row no longer exists.
                using (var command = Command(db, tx, "SELECT a.event,a.actor,a.note,a.created_at,c.received_at,c.payload_json,c.payload_sha256 FROM reserve_audit a JOIN reserve_conflicts c ON c.store_id=a.store_id AND c.record_id=a.record_id AND c.payload_sha256=substr(a.event,@p3) WHERE a.store_id=@p0 AND a.record_id=@p1 AND a.event LIKE @p2 ORDER BY a.sequence DESC LIMIT 50", shop, id, "conflict_inspected/%", InspectionPrefix.Length + 66))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        string eventSet, variant;
                        // Skips rows the loose LIKE let through that are not well-formed
                        // inspection events.
                        if (!InspectionEvent(reader.GetString(0), out eventSet, out variant)) continue;
                        var record = ReadConflictRecord(reader.GetString(5), shop, id, reader.GetString(6));
                        // Labels the variant by its arrival time, parsed as invariant text and
                        // shown in local time, plus its total and the localized currency suffix.
                        result.History.Add(new ReserveConflictHistory { At = reader.GetString(3), Actor = reader.GetString(1), Note = reader.GetString(2), Variant = DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture).ToLocalTime().ToString("dd.MM HH:mm:ss") + " · " + record.total + LocalizationService.T(" грн") });
                    }
                // Nothing was written; the commit only ends the read transaction.
                tx.Commit();
                return result;
            }
        }

        /// <summary>
        /// Records that an operator inspected one variant of the current conflict set. Returns
        /// false without writing when that variant is already marked under this set, and true after
        /// a new mark is committed.
        /// </summary>
        public bool InspectConflict(string shop, string id, string expectedSet, string variantDigest, string actor, string note)
        {
            actor = (actor ?? "").Trim(); note = (note ?? "").Trim();
            // Both digests must be lowercase 64-hex, the form ConflictCase hands out.
            if (actor.Length < 1 || actor.Length > 200 || note.Length > 200 || !Regex.IsMatch(expectedSet ?? "", "^[a-f0-9]{64}$") || !Regex.IsMatch(variantDigest ?? "", "^[a-f0-9]{64}$"))
                throw new ArgumentException("Потрібен оператор і чинний варіант конфлікту; примітка — до 200 символів.");
            using (var db = Open())
            using (var tx = db.BeginTransaction())
            {
                var original = ConflictOriginal(db, tx, shop, id);
                var set = ConflictSet(db, tx, shop, id, original.Digest());
                // The caller's set digest comes from the page it viewed; if a variant has arrived
                // since, the digests differ and the mark is refused, so a mark never covers a set
                // the operator has not seen.
                if (set.Digest != expectedSet) throw new InvalidOperationException("Додано новий варіант конфлікту. Оновіть перегляд перед позначкою.");
                using (var command = Command(db, tx, "SELECT payload_json FROM reserve_conflicts WHERE store_id=@p0 AND record_id=@p1 AND payload_sha256=@p2", shop, id, variantDigest))
                {
                    var json = command.ExecuteScalar() as string;
                    if (json == null) throw new InvalidOperationException("Цей варіант відсутній у конфлікті.");
                    // Called only for its check: a stored variant whose id or digest does not
                    // match throws before anything is written.
                    ReadConflictRecord(json, shop, id, variantDigest);
                }
                // Marking the same variant twice adds no second audit row and skips the backup
                // notice; the commit just ends the transaction.
                if (InspectionMarks(db, tx, shop, id, set.Digest).ContainsKey(variantDigest)) { tx.Commit(); return false; }
                // This event text is the exact form InspectionEvent parses and InspectionMarks
                // looks up.
                Audit(db, tx, shop, id, InspectionPrefix + set.Digest + "/" + variantDigest, actor, note);
                tx.Commit();
            }
            // Runs only after the transaction has committed and the connection is disposed.
            ReserveBackupCoordinator.Changed(_path);
            return true;
        }

        /// <summary>
        /// Resolves the path once and creates its folder, refuses a file whose user_version is
        /// above 1, then runs the schema script, which creates only missing tables and stamps
        /// version 1 on a new file whose user_version is 0.
        /// </summary>
        public ReserveQueueStore(string path)
        {
            _path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var db = Open())
            {
                using (var version = Command(db, null, "PRAGMA user_version")) if (Convert.ToInt32(version.ExecuteScalar()) > 1) throw new InvalidOperationException("Сховище черги має новішу версію. Потрібна новіша програма.");
                Execute(db, null, SchemaSql);
            }
        }
        /// <summary>
        /// Each call opens a fresh, unpooled connection that may create the file; the caller
        /// disposes it. DefaultTimeout is the command timeout in seconds.
        /// </summary>
        SqliteConnection Open()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 5 }.ToString());
            connection.Open();
            return connection;
        }
        static SqliteCommand Command(SqliteConnection db, SqliteTransaction tx, string sql, params object[] values)
        {
            var command = db.CreateCommand();
            command.Transaction = tx; command.CommandText = sql;
            for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }
        /// <summary>
        /// Returns the affected row count, which callers use to tell whether a guarded UPDATE
        /// actually changed state.
        /// </summary>
        static int Execute(SqliteConnection db, SqliteTransaction tx, string sql, params object[] values) { using (var command = Command(db, tx, sql, values)) return command.ExecuteNonQuery(); }
        /// <summary>
        /// The round-trip format of a UTC time is fixed width, so these stored strings sort in time
        /// order, which the received_at ordering depends on.
        /// </summary>
        static string Now() { return DateTime.UtcNow.ToString("o"); }
        /// <summary>
        /// Audit rows get an increasing sequence, which InspectionMarks and ConflictCase use to
        /// order events.
        /// </summary>
        static void Audit(SqliteConnection db, SqliteTransaction tx, string shop, string id, string action, string actor, string note) {
            Execute(db, tx, "INSERT INTO reserve_audit(store_id,record_id,event,actor,note,created_at) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)", shop, id, action, actor, note, Now());
        }
        /// <summary>
        /// Files a batch in one transaction, so an exception on any record rolls all of it back.
        /// Every processed record adds to exactly one counter, so the coordinator is notified
        /// whenever the batch held at least one record.
        /// </summary>
        public ReserveImportResult Import(IEnumerable<ReserveRecord> records) {
            var result = new ReserveImportResult();
            using (var db = Open()) using (var tx = db.BeginTransaction()) {
                foreach (var incoming in records) {
                    // Round-trips through JSON, so the stored payload and digest come from the
                    // parsed form rather than from the incoming object.
                    var record = ReserveRecord.Parse(ReserveRecord.Serializer().DeserializeObject(incoming.Json()), incoming.storeId); var digest = record.Digest();
                    string existing; using (var command = Command(db, tx, "SELECT payload_sha256 FROM reserve_inbox WHERE store_id=@p0 AND record_id=@p1", record.storeId, record.id)) existing = command.ExecuteScalar() as string;
                    // A record not yet in the inbox is stored and audited as received. A different
                    // digest (the else branch below) stores the payload in reserve_conflicts,
                    // where OR IGNORE keeps one row per distinct digest, flags the inbox row, and
                    // audits only a newly added variant; Conflicts still counts each such record,
                    // and the original stays in the inbox.
                    if (existing == null) {
                        Execute(db, tx, "INSERT INTO reserve_inbox(store_id,record_id,payload_json,payload_sha256,received_at) VALUES(@p0,@p1,@p2,@p3,@p4)", record.storeId, record.id, record.Json(), digest, Now()); Audit(db, tx, record.storeId, record.id, "received", "cloud", ""); result.Added++;
                    } else if (existing == digest) {
                        // A resend of an already reviewed and acknowledged, unconflicted record
                        // clears acked_at and requeues its review note; OR IGNORE keeps an
                        // existing outbox row.
                        if (Execute(db, tx, "UPDATE reserve_inbox SET acked_at=NULL WHERE store_id=@p0 AND record_id=@p1 AND reviewed_at IS NOT NULL AND acked_at IS NOT NULL AND conflict=0", record.storeId, record.id) > 0) {
                            Execute(db, tx, "INSERT OR IGNORE INTO reserve_ack_outbox(store_id,record_id,review_note) SELECT store_id,record_id,review_note FROM reserve_inbox WHERE store_id=@p0 AND record_id=@p1", record.storeId, record.id);
                            Audit(db, tx, record.storeId, record.id, "server_review_missing", "cloud", "Позначку повторно поставлено в чергу.");
                        } result.Duplicates++;
                    } else { var added = Execute(db, tx, "INSERT OR IGNORE INTO reserve_conflicts(store_id,record_id,payload_sha256,payload_json,received_at) VALUES(@p0,@p1,@p2,@p3,@p4)", record.storeId, record.id, digest, record.Json(), Now()); Execute(db, tx, "UPDATE reserve_inbox SET conflict=1 WHERE store_id=@p0 AND record_id=@p1", record.storeId, record.id); if (added > 0) Audit(db, tx, record.storeId, record.id, "conflict", "cloud", "Оригінал збережено; звірку заблоковано."); result.Conflicts++; }
                } tx.Commit();
            } if (result.Added + result.Duplicates + result.Conflicts > 0) ReserveBackupCoordinator.Changed(_path); return result;
        }
        /// <summary>
        /// With onlyPending, returns rows still unreviewed or in conflict, which is wider than the
        /// Pending total, since that excludes conflicts.
        /// </summary>
        public List<ReserveQueueItem> List(string shop, bool onlyPending = false, int offset = 0, int limit = 50) {
            return ReadRows(shop, onlyPending ? " AND (reviewed_at IS NULL OR conflict=1)" : "", offset, limit);
        }

        /// <summary>
        /// Reads one page of the inbox, newest createdAt first, with record_id breaking ties.
        /// filter is pasted into the SQL text; only the fixed clauses from List and AwaitingAck are
        /// passed.
        /// </summary>
        List<ReserveQueueItem> ReadRows(string shop, string filter, int offset, int limit) {
            if (offset < 0 || limit < 1 || limit > 100) throw new ArgumentOutOfRangeException("Межі сторінки черги.");
            var result = new List<ReserveQueueItem>();
            using (var db = Open()) using (var command = Command(db, null, "SELECT payload_json,reviewed_at,reviewer,review_note,acked_at,conflict FROM reserve_inbox WHERE store_id=@p0" + filter + " ORDER BY json_extract(payload_json,'$.createdAt') DESC,record_id LIMIT @p1 OFFSET @p2", shop, limit, offset)) using (var reader = command.ExecuteReader()) while (reader.Read()) {
                var item = new ReserveQueueItem { Record = ReserveRecord.Parse(ReserveRecord.Serializer().DeserializeObject(reader.GetString(0)), shop), Reviewed = !reader.IsDBNull(1), ReviewedAt = reader.IsDBNull(1) ? "" : reader.GetString(1), Reviewer = reader.IsDBNull(2) ? "" : reader.GetString(2), ReviewNote = reader.IsDBNull(3) ? "" : reader.GetString(3), Acked = !reader.IsDBNull(4), Conflict = reader.GetInt64(5) != 0 };
                // A conflicted row counts as inspected only when it has at least one variant and
                // every variant has a mark under the current set digest; these lookups run on the
                // same connection without a transaction.
                if (item.Conflict) { var set = ConflictSet(db, null, shop, item.Id, item.Record.Digest()); item.ConflictInspected = set.Count > 0 && InspectionMarks(db, null, shop, item.Id, set.Digest).Count == set.Count; } result.Add(item);
            } return result;
        }
        /// <summary>
        /// COALESCE turns the NULL that SUM gives for a shop with no rows into 0. Conflicted rows
        /// are counted only in Conflicts, never in Pending or AwaitingAck.
        /// </summary>
        public ReserveQueueTotals Totals(string shop) { using (var db = Open()) using (var command = Command(db, null, "SELECT COUNT(*),COALESCE(SUM(reviewed_at IS NULL AND conflict=0),0),COALESCE(SUM(reviewed_at IS NOT NULL AND acked_at IS NULL AND conflict=0),0),COALESCE(SUM(conflict=1),0) FROM reserve_inbox WHERE store_id=@p0", shop)) using (var reader = command.ExecuteReader()) { reader.Read(); return new ReserveQueueTotals { Total = reader.GetInt32(0), Pending = reader.GetInt32(1), AwaitingAck = reader.GetInt32(2), Conflicts = reader.GetInt32(3) }; } }
        /// <summary>
        /// Marks an unreviewed, unconflicted record as reviewed, queues its note in the ack outbox
        /// and audits it in one transaction; any other state, or a missing record, updates 0 rows
        /// and throws before anything is written.
        /// </summary>
        public void Review(string shop, string id, string actor, string note) {
            note = (note ?? "").Trim(); actor = (actor ?? "").Trim();
            if (note.Length > 200 || actor.Length < 1 || actor.Length > 200) throw new ArgumentException("Примітка має містити до 200 символів; потрібне ім’я оператора.");
            using (var db = Open()) using (var tx = db.BeginTransaction()) {
                if (Execute(db, tx, "UPDATE reserve_inbox SET reviewed_at=@p0,reviewer=@p1,review_note=@p2 WHERE store_id=@p3 AND record_id=@p4 AND reviewed_at IS NULL AND conflict=0", Now(), actor, note, shop, id) != 1) throw new InvalidOperationException("Запис уже звірено, має конфлікт або відсутній.");
                Execute(db, tx, "INSERT INTO reserve_ack_outbox(store_id,record_id,review_note) VALUES(@p0,@p1,@p2)", shop, id, note); Audit(db, tx, shop, id, "reviewed_locally", actor, note); tx.Commit();
            } ReserveBackupCoordinator.Changed(_path);
        }
        /// <summary>
        /// Returns only the first 50 such rows, in the same createdAt order as List.
        /// </summary>
        public List<ReserveQueueItem> AwaitingAck(string shop) { return ReadRows(shop, " AND reviewed_at IS NOT NULL AND acked_at IS NULL AND conflict=0", 0, 50); }
        /// <summary>
        /// Completes what Review started: only a reviewed, unacknowledged, unconflicted record can
        /// be confirmed, and its outbox row is removed in the same transaction.
        /// </summary>
        public void ConfirmAck(string shop, string id) {
            using (var db = Open()) using (var tx = db.BeginTransaction()) { if (Execute(db, tx, "UPDATE reserve_inbox SET acked_at=@p0 WHERE store_id=@p1 AND record_id=@p2 AND reviewed_at IS NOT NULL AND acked_at IS NULL AND conflict=0", Now(), shop, id) != 1) throw new InvalidOperationException("Позначку не можна підтвердити."); Execute(db, tx, "DELETE FROM reserve_ack_outbox WHERE store_id=@p0 AND record_id=@p1", shop, id); Audit(db, tx, shop, id, "server_acknowledged", "cloud", ""); tx.Commit(); } ReserveBackupCoordinator.Changed(_path);
        }
        public int AuditCount(string shop, string id) { using (var db = Open()) using (var command = Command(db, null, "SELECT COUNT(*) FROM reserve_audit WHERE store_id=@p0 AND record_id=@p1", shop, id)) return Convert.ToInt32(command.ExecuteScalar()); }
        /// <summary>
        /// Each table is created only if missing. reserve_conflicts keys variants by digest, so
        /// each distinct variant is stored once; reserve_ack_outbox holds at most one row per
        /// record; the audit sequence only grows. The final user_version=1 is the value the
        /// constructor checks.
        /// </summary>
        internal const string SchemaSql = @"
CREATE TABLE IF NOT EXISTS reserve_inbox(store_id TEXT NOT NULL,record_id TEXT NOT NULL,payload_json TEXT NOT NULL,payload_sha256 TEXT NOT NULL,received_at TEXT NOT NULL,reviewed_at TEXT,reviewer TEXT,review_note TEXT,acked_at TEXT,conflict INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(store_id,record_id));
CREATE TABLE IF NOT EXISTS reserve_conflicts(store_id TEXT NOT NULL,record_id TEXT NOT NULL,payload_sha256 TEXT NOT NULL,payload_json TEXT NOT NULL,received_at TEXT NOT NULL,PRIMARY KEY(store_id,record_id,payload_sha256));
CREATE TABLE IF NOT EXISTS reserve_audit(sequence INTEGER PRIMARY KEY AUTOINCREMENT,store_id TEXT NOT NULL,record_id TEXT NOT NULL,event TEXT NOT NULL,actor TEXT NOT NULL,note TEXT NOT NULL,created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS reserve_ack_outbox(store_id TEXT NOT NULL,record_id TEXT NOT NULL,review_note TEXT NOT NULL,PRIMARY KEY(store_id,record_id));
PRAGMA user_version=1;";
    }

    /// <summary>
    /// Links this installation to the cloud once per settings path, using an enrollment code
    /// entered by the customer.
    /// </summary>
    public static class ReserveCustomerEnrollment
    {
        /// <summary>
        /// A pending file is reused only when it carries this origin.
        /// </summary>
        public const string Origin = "https://reserve.example";
        /// <summary>
        /// Checks the store id and code, then, under an exclusive lock file, reuses or creates a
        /// pending token, claims the code with it, calls Devices, and only then writes the real
        /// settings file.
        /// </summary>
        public static async System.Threading.Tasks.Task<ReserveCloudSettings> Connect(string settingsPath, string storeId, string code, CancellationToken cancellation, System.Net.Http.HttpMessageHandler handler = null)
        {
            Guid store;
            // The store id must be a hyphenated GUID, format D.
            if (!Guid.TryParseExact(storeId, "D", out store))
                throw new ArgumentException("Не вдалося визначити магазин поточної бази.");
            code = Regex.Replace((code ?? "").ToUpperInvariant(), "\\s|-", "").Replace('O','0').Replace('I','1').Replace('L','1');
            // The alphabet is digits and letters without I, L, O and U, so after the mapping U is
            // the only letter that can still fail; exactly 8 characters are required.
            if (!Regex.IsMatch(code, "^[0-9A-HJKMNP-TV-Z]{8}$")) throw new ArgumentException("Введіть код із 8 символів з особистого кабінету OutPOSt.");
            string pendingPath = settingsPath + ".enrollment-pending";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settingsPath)));
            // Opened with FileShare.None, so a concurrent enrollment for the same settings path
            // cannot open it while this one runs; the lock file itself stays on disk.
            using (new FileStream(pendingPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // Checked inside the lock so two attempts cannot both pass it.
                if (File.Exists(settingsPath)) throw new InvalidOperationException("Підключення вже збережене. Використайте «Підключити телефон».");
                var pending = ReserveSettingsStore.Load(pendingPath);
                // A leftover pending file for another origin or store is left untouched and
                // enrollment stops.
                if (pending != null && (pending.Origin != Origin || pending.StoreId != storeId)) throw new InvalidDataException("Незавершене підключення належить іншому магазину. Дані збережено.");
                if (pending == null) {
                    // A new token is 32 random bytes in URL-safe base64 without padding, 43
                    // characters; the byte array is cleared once encoded.
                    var secret = new byte[32]; using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(secret);
                    try { pending = new ReserveCloudSettings { Origin = Origin, StoreId = storeId, Token = Convert.ToBase64String(secret).TrimEnd('=').Replace('+','-').Replace('/','_') }; } finally { Array.Clear(secret,0,secret.Length); }
                    // Saved before any network call, so a retry after a failed claim reuses the
                    // same token.
                    ReserveSettingsStore.Save(pendingPath, pending);
                }
                // Both calls must succeed; if either throws, only the pending file remains and no
                // settings file is written.
                using (var client = new ReserveCloudClient(pending, handler)) { await client.ClaimEnrollment(code, cancellation).ConfigureAwait(false); await client.Devices(cancellation).ConfigureAwait(false); }
                ReserveSettingsStore.Save(settingsPath, pending);
                // Deleting the pending file is best effort; a leftover one does no harm, since the
                // settings file now exists and the check above stops later attempts first.
                try { File.Delete(pendingPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                return pending;
            }
        }
    }
}
