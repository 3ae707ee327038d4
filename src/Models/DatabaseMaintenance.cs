/*
 * Holds the outcome of a SQLite WAL checkpoint and of a database health check, and turns each into
 * text. The report counts as healthy only when the file exists, integrity_check returned "ok" and
 * no foreign key violations were counted.
 */
using System;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    public sealed class WalCheckpointResult
    {
        public string Mode { get; set; }
        public int Busy { get; set; }
        public int LogFrames { get; set; }
        public int CheckpointedFrames { get; set; }
        /// <summary>
        /// A checkpoint counts as complete only when busy is 0; the log and checkpointed frame
        /// counts are not compared.
        /// </summary>
        public bool Completed => Busy == 0;
        public override string ToString() =>
            (Mode ?? "WAL") + ": busy=" + Busy + ", log=" + LogFrames + ", checkpointed=" + CheckpointedFrames;
    }

    /// <summary>Результат локальної перевірки цілісності і службової інформації SQLite.</summary>
    public sealed class DatabaseHealthReport
    {
        public string DatabasePath { get; set; }
        public DateTime CheckedAt { get; set; }
        public bool Exists { get; set; }
        public string IntegrityStatus { get; set; }
        public int ForeignKeyViolationCount { get; set; }
        public string ForeignKeySample { get; set; }
        public string SchemaVersion { get; set; }
        public string JournalMode { get; set; }
        public long DatabaseBytes { get; set; }
        public long WalBytes { get; set; }
        public long ShmBytes { get; set; }
        public long PageCount { get; set; }
        public long FreePageCount { get; set; }
        public long PageSize { get; set; }
        public bool IntegrityOk =>
            string.Equals(IntegrityStatus, "ok", StringComparison.OrdinalIgnoreCase);
        public bool ForeignKeysOk => ForeignKeyViolationCount == 0;
        public bool IsHealthy => Exists && IntegrityOk && ForeignKeysOk;
        /// <summary>
        /// Names only the first failing check, in the order existence, integrity, foreign keys, and
        /// otherwise returns "ok".
        /// </summary>
        public string VerificationStatus
        {
            get
            {
                if (!Exists) return "database file not found";
                if (!IntegrityOk) return "integrity_check: " + (IntegrityStatus ?? "unknown");
                if (!ForeignKeysOk) return "foreign_key_check: " + ForeignKeyViolationCount + " violation(s)";
                return "ok";
            }
        }

        public string ToDisplayText()
        {
            if (!Exists) return "Файл бази не знайдено.";
            // Sizes use binary megabytes, so 5,242,880 bytes shows as 5.0.
            var dbMb = DatabaseBytes / 1048576d;
            var walMb = WalBytes / 1048576d;
            // Free pages as a share of all pages, so 50 free of 1,000 gives 5.0%; a page count of
            // zero or less gives 0 instead of dividing by zero.
            var free = PageCount <= 0 ? 0 : FreePageCount * 100d / PageCount;
            return (IsHealthy ? "База справна" : "Потрібна увага") +
                " · integrity_check: " + (IntegrityStatus ?? "unknown") +
                " · foreign_key_check: " + (ForeignKeysOk ? "ok" : ForeignKeyViolationCount + " порушень") +
                " · schema: " + (string.IsNullOrWhiteSpace(SchemaVersion) ? "unknown" : SchemaVersion) +
                " · journal: " + (string.IsNullOrWhiteSpace(JournalMode) ? "unknown" : JournalMode) +
                " · DB: " + dbMb.ToString("0.0") + " МБ · WAL: " + walMb.ToString("0.0") +
                " МБ · вільні сторінки: " + free.ToString("0.0") + "%";
        }
    }
}
