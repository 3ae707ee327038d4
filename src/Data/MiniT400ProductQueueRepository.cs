/*
 * Keeps a SQLite queue of per-product transfer jobs for a register, one row per session and
 * product pair. Posting calls EnqueueSession inside its own transaction, and start-up calls
 * RecoverToday. A worker takes Due jobs, reads ProductStamp before writing, and then calls Confirm
 * with that stamp or calls Fail. Operators use List, Summary and Retry. Every enqueue or legacy
 * recovery stores a new random generation, and Confirm, Fail and IsCurrent only match on id,
 * generation and Pending status together. Run days are local dates as yyyy-MM-dd text, and times
 * are fixed-width UTC text compared as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Data
{
    /// <summary>
    /// Durable jobs that carry the products of a posted purchase session to the MINI-T400ME
    /// cards. A job is queued in the posting transaction, runs on the day of posting, retries
    /// every five minutes, always writes the product's current catalog data (the latest price
    /// wins) and is confirmed only when the product did not change during the transfer. Each
    /// queueing gets a new generation, so a worker holding an older copy can never confirm it.
    /// </summary>
    public sealed class MiniT400ProductQueueRepository
    {
        /// <summary>
        /// Fail uses this to set the next attempt; for example, a failure reported at 10:00:00Z
        /// makes the job due again at 10:05:00Z.
        /// </summary>
        internal static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);
        /// <summary>
        /// RecoverToday searches last_error for this text, ignoring case, to find Attention jobs
        /// left by the former matching. If the text changes, those jobs stay in Attention.
        /// </summary>
        private const string LegacyCardMismatch = "іншу назву або штрихкод";

        /// <summary>Identity of the register a job was queued for: the COM port it is reached through.</summary>
        public static string DeviceKey(MiniT400Settings settings)
        {
            // A null settings object or port gives an empty key. Trimming and upper-casing make "
            // com3 " and "COM3" the same key, "COM3".
            return settings == null ? string.Empty : (settings.PortName ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Queues every product of the posted session inside the posting transaction. Nothing is
        /// queued while the register or automatic transfer is switched off.
        /// </summary>
        public static void EnqueueSession(SqliteConnection connection, SqliteTransaction tx, long sessionId, long userId, string postedAt, MiniT400Settings settings)
        {
            // Returns without queuing anything when these switches are off; RecoverToday can add
            // jobs later for sessions posted today.
            if (settings == null || !settings.Enabled || !settings.AutoSyncPurchaseProducts) return;
            // If postedAt does not parse, the current UTC time is used, so the run day is today
            // and the job is due at once.
            DateTime posted = ParseUtc(postedAt) ?? DateTime.UtcNow;
            List<long> products = new List<long>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction
                // unless the command is enlisted in it, so every command here sets Transaction.
                command.Transaction = tx;
                // DISTINCT gives one job for a product that appears on several lines, and
                // product_id>0 skips lines with no catalog product.
                command.CommandText = "SELECT DISTINCT product_id FROM purchase_items WHERE session_id=@session AND product_id>0 ORDER BY product_id;";
                command.Parameters.AddWithValue("@session", sessionId);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) products.Add(reader.GetInt64(0));
            }
            // The reader is closed before the upserts run. Posting a session again resets its
            // existing rows through the upsert's conflict clause.
            foreach (long productId in products)
                Upsert(connection, tx, sessionId, productId, userId, posted, settings);
        }

        /// <summary>Unposting a session cancels its unfinished jobs.</summary>
        public static void CancelSession(SqliteConnection connection, SqliteTransaction tx, long sessionId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Only unfinished rows are cancelled, so Confirmed rows keep their state. The
                // generation stays the same, but a worker's copy stops being current because the
                // status is no longer Pending.
                command.CommandText = "UPDATE mini_t400_product_jobs SET status='Cancelled',last_error=@reason WHERE session_id=@session AND status IN ('Pending','Attention');";
                command.Parameters.AddWithValue("@reason", "Сесію скасовано.");
                command.Parameters.AddWithValue("@session", sessionId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Today's pending jobs whose next attempt time has come, oldest first.</summary>
        public List<MiniT400ProductJob> Due(DateTime localNow, DateTime utcNow, int limit)
        {
            // next_attempt_at is compared as text, which works because Utc writes fixed-width
            // values. Jobs whose run_day is an earlier date are not returned until Retry moves
            // them to today.
            return Query("j.status='Pending' AND j.run_day=@day AND j.next_attempt_at<=@now ORDER BY j.id LIMIT @limit", command =>
            {
                command.Parameters.AddWithValue("@day", Day(localNow));
                command.Parameters.AddWithValue("@now", Utc(utcNow));
                // A limit of zero or less becomes 1.
                command.Parameters.AddWithValue("@limit", Math.Max(1, limit));
            });
        }

        public List<MiniT400ProductJob> List()
        {
            // Returns the newest 500 jobs of any status, day or device, without parameters.
            return Query("1=1 ORDER BY j.id DESC LIMIT 500", null);
        }

        /// <summary>True while the job is still pending in the same generation.</summary>
        public bool IsCurrent(MiniT400ProductJob job)
        {
            // The check uses its own connection, so the answer can change right after it returns;
            // Confirm repeats the check inside its write transaction.
            if (job == null) return false;
            using (SqliteConnection connection = Database.OpenConnection())
                return IsCurrent(connection, null, job);
        }

        /// <summary>Change stamp of the product row; any edit of the product gives a new value.</summary>
        public string ProductStamp(long productId)
        {
            // Opens a separate connection; the worker takes this value before writing and passes
            // it back to Confirm.
            using (SqliteConnection connection = Database.OpenConnection())
                return ProductStamp(connection, null, productId);
        }

        public uint? Mapping(long productId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT rro_code FROM mini_t400_product_map WHERE product_id=@id;";
                command.Parameters.AddWithValue("@id", productId);
                object value = command.ExecuteScalar();
                // Returns null when there is no mapping row or the code is NULL; otherwise the
                // stored integer is cast to uint.
                return value == null || value == DBNull.Value ? (uint?)null : (uint)Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }

        public long? CodeOwner(uint code)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT product_id FROM mini_t400_product_map WHERE rro_code=@code;";
                // The code is bound as long to match the integer column. If several rows hold the
                // code, ExecuteScalar returns the first one.
                command.Parameters.AddWithValue("@code", (long)code);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Marks the job done and saves the code mapping, but only if the job is still current and
        /// the product row is exactly the one that was written.
        /// </summary>
        public bool Confirm(MiniT400ProductJob job, string productStamp, uint code, DateTime utcNow)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                // Both checks run inside the write transaction. A stamp that differs means the
                // product was edited after the worker read it, so the job stays Pending and a
                // later attempt writes the newer data.
                if (!IsCurrent(connection, tx, job) || ProductStamp(connection, tx, job.ProductId) != productStamp)
                    return false;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "UPDATE mini_t400_product_jobs SET status='Confirmed',verified_at=@now,last_error='' WHERE id=@id AND generation=@generation AND status='Pending';";
                    command.Parameters.AddWithValue("@now", Utc(utcNow));
                    command.Parameters.AddWithValue("@id", job.Id);
                    command.Parameters.AddWithValue("@generation", job.Generation);
                    // The UPDATE repeats the conditions. If no row changes, the method returns
                    // without committing, so the transaction is disposed, rolled back, and no
                    // mapping is saved.
                    if (command.ExecuteNonQuery() != 1) return false;
                }
                // The mapping is written in the same transaction as the confirmation, so either
                // both are saved or neither is.
                MiniT400Repository.UpsertProductMap(connection, tx, job.ProductId, code, "PurchaseQueue");
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Records a failed attempt of the current generation. A retryable failure is tried again
        /// after five minutes; attention stops the job until an operator retries it.
        /// </summary>
        public void Fail(MiniT400ProductJob job, DateTime utcNow, string error, bool attention)
        {
            // A null job is ignored, with no error.
            if (job == null) return;
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Because of the generation and status conditions, a failure from an older
                // generation or from a job that is no longer Pending changes nothing. attempts
                // therefore counts only failures of the current row.
                command.CommandText = @"
UPDATE mini_t400_product_jobs SET attempts=attempts+1,last_error=@error,status=@status,next_attempt_at=@next
WHERE id=@id AND generation=@generation AND status='Pending';";
                command.Parameters.AddWithValue("@error", error ?? string.Empty);
                // A retryable failure stays Pending and is delayed. Attention takes the job out of
                // Due until Retry or RecoverToday reopens it.
                command.Parameters.AddWithValue("@status", attention ? "Attention" : "Pending");
                // next_attempt_at is also set for Attention jobs, but it has no effect until the
                // job becomes Pending again.
                command.Parameters.AddWithValue("@next", Utc(utcNow.ToUniversalTime() + RetryDelay));
                command.Parameters.AddWithValue("@id", job.Id);
                command.Parameters.AddWithValue("@generation", job.Generation ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Operator retry of selected jobs (also of earlier days or another device): they run
        /// today on the register of the current settings, keeping their generation.
        /// </summary>
        public void Retry(IEnumerable<long> ids, User actor, MiniT400Settings settings)
        {
            // The permission is checked before any database work; without it the method throws and
            // nothing changes.
            if (!PermissionService.Has(actor, "rro.minit400.sync"))
                throw new UnauthorizedAccessException("Недостатньо прав для повторного передавання товарів у MINI.");
            // A null ids list counts as empty. Duplicates are removed, so each id is updated and
            // audited once.
            List<long> selected = (ids ?? Enumerable.Empty<long>()).Distinct().ToList();
            if (selected.Count == 0) return;
            DateTime utcNow = DateTime.UtcNow;
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                foreach (long id in selected)
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Confirmed and Cancelled rows are skipped. A matching row gets today's
                        // run day, the current device key and an immediate due time. attempts and
                        // generation are kept.
                        command.CommandText = @"
UPDATE mini_t400_product_jobs SET status='Pending',run_day=@day,device_key=@device,next_attempt_at=@now,last_error=''
WHERE id=@id AND status IN ('Pending','Attention');";
                        // The run day is the local date of the same instant that is stored as the
                        // due time.
                        command.Parameters.AddWithValue("@day", Day(utcNow.ToLocalTime()));
                        command.Parameters.AddWithValue("@device", DeviceKey(settings));
                        command.Parameters.AddWithValue("@now", Utc(utcNow));
                        command.Parameters.AddWithValue("@id", id);
                        // An audit row is written only for a job that actually changed, inside the
                        // same transaction.
                        if (command.ExecuteNonQuery() == 1)
                            MiniT400Repository.Audit(connection, tx, actor?.Id, "MINI_T400_PRODUCT_JOB_RETRY", "MiniT400ProductJob", id, "Повтор передавання товару в MINI.");
                    }
                }
                // All selected jobs and their audit rows are committed together.
                tx.Commit();
            }
        }

        /// <summary>
        /// Start-up recovery of today's work on the current register: sessions posted today while
        /// automatic transfer was off get their jobs, and today's failures of the former
        /// name/barcode matching return with a fresh generation. Confirmed work, earlier days and
        /// other registers are left alone.
        /// </summary>
        public void RecoverToday(MiniT400Settings settings, DateTime localNow)
        {
            // Uses the same switches as EnqueueSession, so recovery does nothing while automatic
            // transfer is off.
            if (settings == null || !settings.Enabled || !settings.AutoSyncPurchaseProducts) return;
            string day = Day(localNow);
            string device = DeviceKey(settings);
            DateTime utcNow = DateTime.UtcNow;
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                var missing = new List<Tuple<long, long, long?, DateTime>>();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Finds posted pairs that have no job row in any status. A pair that was
                    // confirmed or cancelled is never queued again here.
                    command.CommandText = @"
SELECT DISTINCT s.id,i.product_id,s.created_by,s.posted_at FROM purchase_sessions s
JOIN purchase_items i ON i.session_id=s.id
WHERE s.status='Posted' AND s.posted_at IS NOT NULL AND i.product_id>0
  AND NOT EXISTS(SELECT 1 FROM mini_t400_product_jobs j WHERE j.session_id=s.id AND j.product_id=i.product_id)
ORDER BY s.id,i.product_id;";
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            DateTime? posted = ParseUtc(reader.GetString(3));
                            // The day filter runs in C# because a run day is the local date of a
                            // UTC posting time. For example, at UTC+2 a session posted at 23:30Z
                            // belongs to the next local day. Rows whose time does not parse are
                            // skipped.
                            if (!posted.HasValue || Day(posted.Value.ToLocalTime()) != day) continue;
                            // A NULL created_by stays null; Upsert also stores NULL for ids of
                            // zero or less.
                            missing.Add(Tuple.Create(reader.GetInt64(0), reader.GetInt64(1), reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2), posted.Value));
                        }
                    }
                }
                // The upserts run after the reader is closed. They use the current settings'
                // device key, so recovered jobs target this register.
                foreach (var item in missing)
                    Upsert(connection, tx, item.Item1, item.Item2, item.Item3, item.Item4, settings);

                var legacy = new List<long>();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Only today's Attention jobs for the current device are checked; earlier days
                    // and other registers stay as they are.
                    command.CommandText = "SELECT id,last_error FROM mini_t400_product_jobs WHERE status='Attention' AND run_day=@day AND device_key=@device;";
                    command.Parameters.AddWithValue("@day", day);
                    command.Parameters.AddWithValue("@device", device);
                    using (SqliteDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                            if (reader.GetString(1).IndexOf(LegacyCardMismatch, StringComparison.OrdinalIgnoreCase) >= 0)
                                legacy.Add(reader.GetInt64(0));
                }
                foreach (long id in legacy)
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // A new generation means no worker copy of the old job can confirm or fail
                        // it. attempts is kept, and the status condition is repeated in the WHERE
                        // clause.
                        command.CommandText = "UPDATE mini_t400_product_jobs SET status='Pending',generation=@generation,next_attempt_at=@now,last_error='' WHERE id=@id AND status='Attention';";
                        command.Parameters.AddWithValue("@generation", NewGeneration());
                        command.Parameters.AddWithValue("@now", Utc(utcNow));
                        command.Parameters.AddWithValue("@id", id);
                        command.ExecuteNonQuery();
                    }
                }
                // New jobs and reopened jobs are committed together.
                tx.Commit();
            }
        }

        public MiniT400ProductQueueSummary Summary(DateTime localNow)
        {
            var summary = new MiniT400ProductQueueSummary();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Pending and the next attempt cover today only. Attention counts every day and
                // device. Older counts Pending jobs of earlier days, since yyyy-MM-dd text sorts
                // by date. None of the counts is filtered by device.
                command.CommandText = @"
SELECT (SELECT COUNT(*) FROM mini_t400_product_jobs WHERE status='Pending' AND run_day=@day),
       (SELECT COUNT(*) FROM mini_t400_product_jobs WHERE status='Attention'),
       (SELECT COUNT(*) FROM mini_t400_product_jobs WHERE status='Pending' AND run_day<@day),
       (SELECT MIN(next_attempt_at) FROM mini_t400_product_jobs WHERE status='Pending' AND run_day=@day);";
                command.Parameters.AddWithValue("@day", Day(localNow));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // An aggregate SELECT without FROM always returns exactly one row, so Read
                    // needs no check.
                    reader.Read();
                    summary.Pending = reader.GetInt32(0);
                    summary.Attention = reader.GetInt32(1);
                    summary.Older = reader.GetInt32(2);
                    // MIN gives NULL when there is no Pending job today, so NextAttemptUtc stays
                    // null.
                    summary.NextAttemptUtc = reader.IsDBNull(3) ? null : ParseUtc(reader.GetString(3));
                }
            }
            return summary;
        }

        // ---- internals -------------------------------------------------------------------

        private static void Upsert(SqliteConnection connection, SqliteTransaction tx, long sessionId, long productId, long? userId, DateTime postedUtc, MiniT400Settings settings)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // SQLite accepts this conflict target only if (session_id,product_id) has a unique
                // constraint. On conflict, the row is fully reset, including a Confirmed or
                // Cancelled one: new generation, Pending, zero attempts, cleared error and
                // verification. The first attempt is due at the posting time.
                command.CommandText = @"
INSERT INTO mini_t400_product_jobs(session_id,product_id,generation,source_posted_at,run_day,device_key,created_by,status,attempts,next_attempt_at,last_error,verified_at)
VALUES(@session,@product,@generation,@posted,@day,@device,@user,'Pending',0,@posted,'',NULL)
ON CONFLICT(session_id,product_id) DO UPDATE SET
 generation=excluded.generation,source_posted_at=excluded.source_posted_at,run_day=excluded.run_day,device_key=excluded.device_key,
 created_by=excluded.created_by,status='Pending',attempts=0,next_attempt_at=excluded.next_attempt_at,last_error='',verified_at=NULL;";
                command.Parameters.AddWithValue("@session", sessionId);
                command.Parameters.AddWithValue("@product", productId);
                command.Parameters.AddWithValue("@generation", NewGeneration());
                command.Parameters.AddWithValue("@posted", Utc(postedUtc));
                // The run day is the local calendar date of the posting time.
                command.Parameters.AddWithValue("@day", Day(postedUtc.ToLocalTime()));
                command.Parameters.AddWithValue("@device", DeviceKey(settings));
                // The user is stored only when it is a positive id; otherwise the column is NULL.
                command.Parameters.AddWithValue("@user", userId.HasValue && userId.Value > 0 ? (object)userId.Value : DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        private static bool IsCurrent(SqliteConnection connection, SqliteTransaction tx, MiniT400ProductJob job)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The result is true only when exactly one row matches id, generation and Pending.
                command.CommandText = "SELECT COUNT(*) FROM mini_t400_product_jobs WHERE id=@id AND generation=@generation AND status='Pending';";
                command.Parameters.AddWithValue("@id", job.Id);
                command.Parameters.AddWithValue("@generation", job.Generation ?? string.Empty);
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
            }
        }

        private static string ProductStamp(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            var text = new StringBuilder();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // SELECT * puts every column into the stamp. Any edit changes it, and so does
                // adding a column to products, which makes confirmations already in flight fail
                // once.
                command.CommandText = "SELECT * FROM products WHERE id=@id;";
                command.Parameters.AddWithValue("@id", productId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // A missing product gives an empty stamp instead of a hash.
                    if (!reader.Read()) return string.Empty;
                    for (int i = 0; i < reader.FieldCount; i++)
                        text.Append(reader.GetName(i)).Append('=').Append(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).Append('\u001F');
                }
            }
            // The SHA-256 digest of the UTF-8 text is encoded as Base64, which always gives 44
            // characters.
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
        }

        /// <summary>
        /// The where text is joined into the SQL. Only Due and List call this, with fixed text, and
        /// their values go in as parameters.
        /// </summary>
        private static List<MiniT400ProductJob> Query(string where, Action<SqliteCommand> parameters)
        {
            var jobs = new List<MiniT400ProductJob>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // LEFT JOINs keep jobs whose session or product row is gone, showing an empty
                // number or name for them.
                command.CommandText = @"
SELECT j.id,j.session_id,COALESCE(s.number,''),j.product_id,COALESCE(p.name,''),j.generation,j.run_day,j.device_key,j.created_by,j.status,j.attempts,j.next_attempt_at,j.last_error
FROM mini_t400_product_jobs j
LEFT JOIN purchase_sessions s ON s.id=j.session_id
LEFT JOIN products p ON p.id=j.product_id
WHERE " + where + ";";
                parameters?.Invoke(command);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        jobs.Add(new MiniT400ProductJob
                        {
                            Id = reader.GetInt64(0),
                            SessionId = reader.GetInt64(1),
                            SessionNumber = reader.GetString(2),
                            ProductId = reader.GetInt64(3),
                            ProductName = reader.GetString(4),
                            Generation = reader.GetString(5),
                            RunDay = reader.GetString(6),
                            DeviceKey = reader.GetString(7),
                            UserId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                            Status = reader.GetString(9),
                            Attempts = reader.GetInt32(10),
                            NextAttemptUtc = ParseUtc(reader.GetString(11)) ?? DateTime.MinValue,
                            LastError = reader.GetString(12)
                        });
                    }
                }
            }
            return jobs;
        }

        private static string NewGeneration()
        {
            // Format "N" gives 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        private static string Day(DateTime local)
        {
            // Formats the date parts of the value as given, with no time-zone conversion, so
            // callers pass local time.
            return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Fixed-width UTC text, so the stored times compare correctly as text.</summary>
        private static string Utc(DateTime value)
        {
            // ToUniversalTime converts local or unspecified values first. Seven fractional digits
            // and a trailing Z keep the width fixed, for example "…T10:05:00.0000000Z".
            return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
