/*
 * Stores and queries two SQLite tables that drive cloud sync: an outbox of entity-change events
 * and one sync-state row per business date. Enqueue checks its input, builds the event type,
 * payload and dedupe key through SyncProtocol, and inserts a Pending row unless a row with the
 * same dedupe key already exists. Senders read due Pending or Retry rows, take a high watermark,
 * and then mark rows up to that watermark as Sent, so rows added during a send stay pending. Day
 * rows follow UpsertDayLocalHash and then MarkDayAttempt, after which MarkDaySuccess,
 * MarkDayFailure or MarkDayAwaitingExactAck sets the outcome. Every public method opens its own
 * connection, and multi-step writes commit their transaction before returning.
 */
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OutPOSt.Data
{
    /// <summary>
    /// Has no fields. Each call opens and disposes its own connection, so no state carries between
    /// calls.
    /// </summary>
    public sealed class SyncRepository
    {
        /// <summary>
        /// Returns the outbox id for this change's dedupe key. On a repeat call with the same
        /// entity type, id, operation and revision, that is the id of the row already stored,
        /// because INSERT OR IGNORE skips the conflicting insert and the SELECT then finds the
        /// existing row. If nothing matches the key, ExecuteScalar yields null and Convert.ToInt64
        /// turns that into 0.
        /// </summary>
        public long Enqueue(
            string entityType,
            string entityGlobalId,
            string operation,
            long revision,
            string payloadJson,
            string deviceId)
        {
            if (string.IsNullOrWhiteSpace(entityType))
            {
                throw new ArgumentException("Entity type is required.", nameof(entityType));
            }

            // Only checks that the text parses as a GUID. The stored value is the trimmed input
            // text, so a braced or undashed GUID is stored in that form, not in the canonical D
            // form.
            if (!Guid.TryParse(entityGlobalId, out _))
            {
                throw new ArgumentException("Entity GlobalId must be a GUID.", nameof(entityGlobalId));
            }

            // The same normalized operation goes into the event type, payload, dedupe key and
            // operation column, so all four agree with each other.
            string normalizedOperation = SyncProtocol.NormalizeOperation(operation);
            if (revision < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(revision));
            }

            // Read on a separate connection before the write transaction opens. It is an empty
            // string when no live Store identity exists, and in that case store_global_id is
            // written as NULL.
            string storeGlobalId = GetDefaultStoreGlobalId();
            string eventType = SyncProtocol.EventType(entityType, normalizedOperation);
            // A non-blank caller payload is stored verbatim. Otherwise a payload is built from the
            // same fields, using the untrimmed deviceId and the possibly empty store id.
            string resolvedPayload = string.IsNullOrWhiteSpace(payloadJson)
                ? SyncProtocol.BuildPayloadJson(entityType, entityGlobalId, normalizedOperation, revision, storeGlobalId, deviceId)
                : payloadJson;
            // The dedupe key receives only these four values, not the device or the payload. A
            // second enqueue of the same revision with a different payload therefore returns the
            // first row and does not store the new payload.
            string dedupeKey = SyncProtocol.BuildDedupeKey(entityType, entityGlobalId, normalizedOperation, revision);

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            using (var command = connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite rejects a command that runs on a connection with an open
                // transaction unless the command is bound to that transaction.
                command.Transaction = tx;
                // Two statements run in one command. ExecuteScalar returns the first column of the
                // first row produced, which comes from the SELECT, because the INSERT produces no
                // rows.
                command.CommandText = @"
INSERT OR IGNORE INTO sync_outbox(
    event_id,device_id,entity_type,entity_global_id,operation,revision,payload_json,occurred_at,status,attempt_count,
    event_type,contract_name,contract_version,store_global_id,payload_sha256,dedupe_key)
VALUES(@event,@device,@type,@global,@operation,@revision,@payload,@at,'Pending',0,
       @eventType,@contract,@contractVersion,@store,@hash,@dedupe);
SELECT id FROM sync_outbox WHERE dedupe_key=@dedupe LIMIT 1;";
                // A fresh event id is generated on every call. When the insert is ignored as a
                // duplicate, this id is discarded.
                command.Parameters.AddWithValue("@event", Guid.NewGuid().ToString("D"));
                // A blank device id becomes NULL. Any other value is stored trimmed.
                command.Parameters.AddWithValue("@device", string.IsNullOrWhiteSpace(deviceId) ? (object)DBNull.Value : deviceId.Trim());
                command.Parameters.AddWithValue("@type", entityType.Trim());
                command.Parameters.AddWithValue("@global", entityGlobalId.Trim());
                command.Parameters.AddWithValue("@operation", normalizedOperation);
                command.Parameters.AddWithValue("@revision", revision);
                command.Parameters.AddWithValue("@payload", resolvedPayload);
                // The round-trip "O" format gives fixed-width UTC text. That lets other queries
                // compare timestamps as plain strings, for example next_attempt_at<=@now.
                command.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("@eventType", eventType);
                // The same contract literal filters every other outbox query here. Rows written
                // under a different name would not appear in the stats, batches, recent lists or
                // watermarks.
                command.Parameters.AddWithValue("@contract", "outpost.entity-change");
                command.Parameters.AddWithValue("@contractVersion", 1);
                command.Parameters.AddWithValue("@store", string.IsNullOrWhiteSpace(storeGlobalId) ? (object)DBNull.Value : storeGlobalId);
                // The hash covers the payload that was actually chosen, so payload_sha256 matches
                // the stored payload_json, which is the rule ValidateLocalQueue checks.
                command.Parameters.AddWithValue("@hash", SyncProtocol.Sha256Hex(resolvedPayload));
                command.Parameters.AddWithValue("@dedupe", dedupeKey);
                long outboxId = Convert.ToInt64(command.ExecuteScalar());
                // The commit comes after the SELECT, so the insert and the id lookup share one
                // transaction.
                tx.Commit();
                return outboxId;
            }
        }

        /// <summary>
        /// Counts outbox rows for the entity-change contract, broken down by status. A status
        /// outside the five named ones adds to Total only.
        /// </summary>
        public SyncOutboxStats GetStats()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Over zero rows COUNT gives 0 but SUM gives NULL, which is why every column is
                // read through SafeInt. An empty outbox therefore yields all zeros.
                command.CommandText = @"
SELECT COUNT(*),
       SUM(CASE WHEN status='Pending' THEN 1 ELSE 0 END),
       SUM(CASE WHEN status='Sending' THEN 1 ELSE 0 END),
       SUM(CASE WHEN status='Retry' THEN 1 ELSE 0 END),
       SUM(CASE WHEN status='Sent' THEN 1 ELSE 0 END),
       SUM(CASE WHEN status='Failed' THEN 1 ELSE 0 END)
FROM sync_outbox
WHERE contract_name=@contract;";
                command.Parameters.AddWithValue("@contract", "outpost.entity-change");
                using (var reader = command.ExecuteReader())
                {
                    // An aggregate with no GROUP BY returns one row even for an empty table, so
                    // normal calls reach the mapping below.
                    if (!reader.Read())
                    {
                        return new SyncOutboxStats();
                    }

                    return new SyncOutboxStats
                    {
                        Total = SafeInt(reader, 0),
                        Pending = SafeInt(reader, 1),
                        Sending = SafeInt(reader, 2),
                        Retry = SafeInt(reader, 3),
                        Sent = SafeInt(reader, 4),
                        Failed = SafeInt(reader, 5)
                    };
                }
            }
        }

        /// <summary>
        /// Clamps limit to the range 1 to 1000. For example, 0 becomes 1 and 5000 becomes 1000. It
        /// returns due rows in enqueue order: a row is due when it is Pending or Retry and its
        /// next_attempt_at is empty or not later than now.
        /// </summary>
        public List<SyncOutboxEvent> GetPendingBatch(int limit = 100)
        {
            if (limit < 1)
            {
                limit = 1;
            }

            if (limit > 1000)
            {
                limit = 1000;
            }

            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The column order must match the indexes read by ReadEvent, from 0 for id to 16
                // for attempt_count.
                command.CommandText = @"
SELECT id,event_id,device_id,store_global_id,event_type,entity_type,entity_global_id,operation,revision,
       contract_name,contract_version,payload_json,payload_sha256,dedupe_key,occurred_at,status,attempt_count
FROM sync_outbox
WHERE status IN ('Pending','Retry')
  AND contract_name=@contract
  AND (next_attempt_at IS NULL OR next_attempt_at<=@now)
ORDER BY id
LIMIT @limit;";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("@limit", limit);
                command.Parameters.AddWithValue("@contract", "outpost.entity-change");
                var result = new List<SyncOutboxEvent>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(ReadEvent(reader));
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Clamps limit to the range 1 to 200 and returns the newest rows of any status first, for
        /// display rather than sending.
        /// </summary>
        public List<SyncOutboxEvent> GetRecent(int limit = 20)
        {
            if (limit < 1)
            {
                limit = 1;
            }

            if (limit > 200)
            {
                limit = 200;
            }

            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT id,event_id,device_id,store_global_id,event_type,entity_type,entity_global_id,operation,revision,
       contract_name,contract_version,payload_json,payload_sha256,dedupe_key,occurred_at,status,attempt_count
FROM sync_outbox WHERE contract_name=@contract ORDER BY id DESC LIMIT @limit;";
                command.Parameters.AddWithValue("@limit", limit);
                command.Parameters.AddWithValue("@contract", "outpost.entity-change");
                var result = new List<SyncOutboxEvent>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(ReadEvent(reader));
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the largest id still Pending or Retry, or 0 when none is left. Pass it to
        /// MarkSnapshotDelivered after sending so that rows enqueued later keep their status.
        /// </summary>
        public long GetPendingHighWatermark()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COALESCE(MAX(id),0) FROM sync_outbox WHERE contract_name=@contract AND status IN ('Pending','Retry');";
                command.Parameters.AddWithValue("@contract", "outpost.entity-change");
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Same watermark, limited to one business date, which is normalized first and throws if it
        /// is not in yyyy-MM-dd form.
        /// </summary>
        public long GetPendingHighWatermark(string businessDate)
        {
            businessDate = NormalizeBusinessDate(businessDate);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT COALESCE(MAX(id),0)
FROM sync_outbox
WHERE contract_name=@contract AND business_date=@date AND status IN ('Pending','Retry');";
                command.Parameters.AddWithValue("@contract", "outpost.entity-change");
                command.Parameters.AddWithValue("@date", businessDate);
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// A watermark of 0 or less returns 0 without opening the database, which matches the 0
        /// that an empty queue yields. For a watermark of 42, every Pending or Retry row with id up
        /// to 42 becomes Sent, including Retry rows not yet due, and row 43 is untouched. The
        /// return value is the number of rows changed.
        /// </summary>
        public int MarkSnapshotDelivered(long highWatermark)
        {
            if (highWatermark <= 0)
            {
                return 0;
            }

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Sent rows get their retry time and error cleared and their attempt count
                // increased by one. Rows already Sent or Failed are left alone because of the
                // status filter.
                command.CommandText = @"
UPDATE sync_outbox
SET status='Sent', sent_at=@now, next_attempt_at=NULL, last_error=NULL, attempt_count=attempt_count+1
WHERE id<=@high AND contract_name=@contract AND status IN ('Pending','Retry');";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("@high", highWatermark);
                command.Parameters.AddWithValue("@contract", "outpost.entity-change");
                int affected = command.ExecuteNonQuery();
                tx.Commit();
                return affected;
            }
        }

        /// <summary>
        /// Same as the overload above, restricted to rows whose business_date equals the normalized
        /// date.
        /// </summary>
        public int MarkSnapshotDelivered(long highWatermark, string businessDate)
        {
            if (highWatermark <= 0)
            {
                return 0;
            }

            businessDate = NormalizeBusinessDate(businessDate);
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
UPDATE sync_outbox
SET status='Sent', sent_at=@now, next_attempt_at=NULL, last_error=NULL, attempt_count=attempt_count+1
WHERE id<=@high AND contract_name=@contract AND business_date=@date AND status IN ('Pending','Retry');";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("@high", highWatermark);
                command.Parameters.AddWithValue("@contract", "outpost.entity-change");
                command.Parameters.AddWithValue("@date", businessDate);
                int affected = command.ExecuteNonQuery();
                tx.Commit();
                return affected;
            }
        }

        /// <summary>
        /// Records the latest local hash for a date and returns the stored state re-read after the
        /// commit. The check requires only a length of 64, not hex characters, and the hash is
        /// stored lowercased.
        /// </summary>
        public CloudDaySyncState UpsertDayLocalHash(string businessDate, string localHash, bool forcePending = false)
        {
            businessDate = NormalizeBusinessDate(businessDate);
            if (string.IsNullOrWhiteSpace(localHash) || localHash.Length != 64)
            {
                throw new ArgumentException("Cloud day SHA-256 is invalid.", nameof(localHash));
            }

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // A new date starts Pending with zero attempts. For an existing date, status is
                // compared with the last acknowledged hash, while the retry fields are compared
                // with the previous local hash. For example, with acked A, previous local B and
                // new A, the status becomes Synced and the counters reset. Passing forcePending
                // forces Pending and a reset.
                command.CommandText = @"
INSERT INTO cloud_day_sync_state(business_date,last_local_hash,status,attempt_count,updated_at)
VALUES(@date,@hash,'Pending',0,@now)
ON CONFLICT(business_date) DO UPDATE SET
 last_local_hash=excluded.last_local_hash,
 status=CASE WHEN @force=1 OR COALESCE(cloud_day_sync_state.last_acked_hash,'')<>excluded.last_local_hash
             THEN 'Pending' ELSE 'Synced' END,
 attempt_count=CASE WHEN @force=1 OR COALESCE(cloud_day_sync_state.last_local_hash,'')<>excluded.last_local_hash
                    THEN 0 ELSE cloud_day_sync_state.attempt_count END,
 next_attempt_at=CASE WHEN @force=1 OR COALESCE(cloud_day_sync_state.last_local_hash,'')<>excluded.last_local_hash
                      THEN NULL ELSE cloud_day_sync_state.next_attempt_at END,
 last_error=CASE WHEN @force=1 OR COALESCE(cloud_day_sync_state.last_local_hash,'')<>excluded.last_local_hash
                 THEN NULL ELSE cloud_day_sync_state.last_error END,
 updated_at=excluded.updated_at;";
                command.Parameters.AddWithValue("@date", businessDate);
                command.Parameters.AddWithValue("@hash", localHash.ToLowerInvariant());
                command.Parameters.AddWithValue("@force", forcePending ? 1 : 0);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                command.ExecuteNonQuery();
                tx.Commit();
            }

            // Read on a new connection after the commit, so the caller sees the state the CASE
            // rules produced.
            return GetDayState(businessDate);
        }

        /// <summary>
        /// Sets the date to Sending and raises attempt_count by one. MarkDayFailure later uses that
        /// count to choose its delay. If the date has no row, nothing happens.
        /// </summary>
        public void MarkDayAttempt(string businessDate)
        {
            businessDate = NormalizeBusinessDate(businessDate);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE cloud_day_sync_state
SET status='Sending',last_attempt_at=@now,attempt_count=attempt_count+1,updated_at=@now
WHERE business_date=@date;";
                command.Parameters.AddWithValue("@date", businessDate);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks the date Synced only when the acknowledged hash equals the current local hash,
        /// ignoring case. Otherwise no row changes and it throws, which covers a local snapshot
        /// that changed after it was sent. A null acknowledgement becomes an empty string and
        /// always fails the match against a stored 64-character hash.
        /// </summary>
        public void MarkDaySuccess(string businessDate, string acknowledgedHash)
        {
            businessDate = NormalizeBusinessDate(businessDate);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE cloud_day_sync_state
SET last_acked_hash=@hash,status='Synced',last_success_at=@now,next_attempt_at=NULL,last_error=NULL,updated_at=@now
WHERE business_date=@date AND lower(last_local_hash)=lower(@hash);";
                command.Parameters.AddWithValue("@date", businessDate);
                command.Parameters.AddWithValue("@hash", (acknowledgedHash ?? string.Empty).ToLowerInvariant());
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException("Сервер підтвердив не той хеш або локальний знімок дати вже змінився.");
                }
            }
        }

        /// <summary>
        /// Schedules a retry with a backoff based on the attempt count read beforehand. A count of
        /// 1 gives 5 minutes, 2 gives 15, 3 gives 30, and 4 or more gives 60. A missing row or a
        /// count of 0 is treated as 1.
        /// </summary>
        public void MarkDayFailure(string businessDate, string error)
        {
            businessDate = NormalizeBusinessDate(businessDate);
            // Read on its own connection before the update. When MarkDayAttempt ran first, the
            // first failure sees a count of 1 and waits 5 minutes.
            CloudDaySyncState current = GetDayState(businessDate);
            int attempt = Math.Max(1, current?.AttemptCount ?? 1);
            int delayMinutes = attempt == 1 ? 5 : attempt == 2 ? 15 : attempt == 3 ? 30 : 60;
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE cloud_day_sync_state
SET status='Retry',next_attempt_at=@next,last_error=@error,updated_at=@now
WHERE business_date=@date;";
                command.Parameters.AddWithValue("@date", businessDate);
                command.Parameters.AddWithValue("@next", DateTime.UtcNow.AddMinutes(delayMinutes).ToString("O"));
                // Long errors are cut to their first 500 characters, and a blank error gets a
                // fixed default text.
                command.Parameters.AddWithValue("@error", string.IsNullOrWhiteSpace(error) ? "Невідома помилка" : error.Substring(0, Math.Min(500, error.Length)));
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the date to Pending with no retry delay and keeps attempt_count. The message is
        /// stored in last_error, cut to 500 characters, with a default text when it is blank.
        /// </summary>
        public void MarkDayAwaitingExactAck(string businessDate, string message)
        {
            businessDate = NormalizeBusinessDate(businessDate);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE cloud_day_sync_state
SET status='Pending',next_attempt_at=NULL,last_error=@error,updated_at=@now
WHERE business_date=@date;";
                command.Parameters.AddWithValue("@date", businessDate);
                command.Parameters.AddWithValue("@error", string.IsNullOrWhiteSpace(message) ? "Сервер ще не підтримує точне підтвердження дня." : message.Substring(0, Math.Min(500, message.Length)));
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when the date has no row.
        /// </summary>
        public CloudDaySyncState GetDayState(string businessDate)
        {
            businessDate = NormalizeBusinessDate(businessDate);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT business_date,last_local_hash,last_acked_hash,status,attempt_count,last_attempt_at,last_success_at,next_attempt_at,last_error
FROM cloud_day_sync_state WHERE business_date=@date;";
                command.Parameters.AddWithValue("@date", businessDate);
                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() ? ReadDayState(reader) : null;
                }
            }
        }

        /// <summary>
        /// The time of day is dropped from both ends and the range is inclusive. Fixed-width
        /// yyyy-MM-dd text sorts the same way as dates. If fromDate is later than toDate, the
        /// result is empty.
        /// </summary>
        public List<CloudDaySyncState> GetDayStates(DateTime fromDate, DateTime toDate)
        {
            string from = fromDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string to = toDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var result = new List<CloudDaySyncState>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT business_date,last_local_hash,last_acked_hash,status,attempt_count,last_attempt_at,last_success_at,next_attempt_at,last_error
FROM cloud_day_sync_state WHERE business_date>=@from AND business_date<=@to ORDER BY business_date;";
                command.Parameters.AddWithValue("@from", from);
                command.Parameters.AddWithValue("@to", to);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(ReadDayState(reader));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the earliest business date before beforeDate, excluding beforeDate itself, that
        /// still has Pending or Retry outbox rows. With no match, MIN yields NULL and
        /// Convert.ToString turns the DBNull into an empty string.
        /// </summary>
        public string GetOldestPendingBusinessDate(string beforeDate)
        {
            beforeDate = NormalizeBusinessDate(beforeDate);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT MIN(business_date)
FROM sync_outbox
WHERE contract_name=@contract AND status IN ('Pending','Retry')
  AND business_date IS NOT NULL AND business_date<>'' AND business_date<@before;";
                command.Parameters.AddWithValue("@contract", "outpost.entity-change");
                command.Parameters.AddWithValue("@before", beforeDate);
                return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        /// <summary>
        /// Returns the earliest day before beforeDate whose local hash differs from its
        /// acknowledged hash and whose retry time has come, or null. A NULL acked hash counts as an
        /// empty string, so a day that was never acknowledged qualifies, while a row with both
        /// hashes NULL does not.
        /// </summary>
        public CloudDaySyncState GetOldestDueHistoricalDay(string beforeDate)
        {
            beforeDate = NormalizeBusinessDate(beforeDate);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT business_date,last_local_hash,last_acked_hash,status,attempt_count,last_attempt_at,last_success_at,next_attempt_at,last_error
FROM cloud_day_sync_state
WHERE business_date<@before
  AND COALESCE(last_local_hash,'')<>COALESCE(last_acked_hash,'')
  AND (next_attempt_at IS NULL OR next_attempt_at<=@now)
ORDER BY business_date LIMIT 1;";
                command.Parameters.AddWithValue("@before", beforeDate);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() ? ReadDayState(reader) : null;
                }
            }
        }

        /// <summary>
        /// Counts the days before beforeDate whose local and acknowledged hashes differ and returns
        /// the earliest of them, ignoring retry times. An aggregate always returns a row, so no
        /// match gives (0, "").
        /// </summary>
        public Tuple<int, string> GetHistoricalPendingSummary(string beforeDate)
        {
            beforeDate = NormalizeBusinessDate(beforeDate);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT COUNT(*),COALESCE(MIN(business_date),'')
FROM cloud_day_sync_state
WHERE business_date<@before
  AND COALESCE(last_local_hash,'')<>COALESCE(last_acked_hash,'');";
                command.Parameters.AddWithValue("@before", beforeDate);
                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() ? Tuple.Create(reader.GetInt32(0), Text(reader, 1)) : Tuple.Create(0, string.Empty);
                }
            }
        }

        /// <summary>
        /// Throws with the count of invalid outbox rows, checking every row whatever its status. An
        /// entity-change row must be contract version 1. An accounting-event row needs every source
        /// field filled and one of six listed event types. A row under any other contract name
        /// counts as invalid.
        /// </summary>
        public void ValidateLocalQueue()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The stored hash is checked against outpost_sha256, which is not a built-in
                // SQLite function, so the query fails unless that function is registered on the
                // connection.
                command.CommandText = @"
SELECT COUNT(*)
FROM sync_outbox
WHERE event_id IS NULL OR event_id=''
   OR entity_global_id IS NULL OR entity_global_id=''
   OR revision<1
   OR event_type IS NULL OR event_type=''
   OR payload_sha256 IS NULL OR payload_sha256=''
   OR lower(payload_sha256)<>lower(outpost_sha256(payload_json))
   OR NOT (
       (contract_name=@cloudContract AND contract_version=@version)
       OR
       (contract_name=@accountingContract AND contract_version=1
        AND entity_type='AccountingEvent'
        AND source_installation_id IS NOT NULL AND source_installation_id<>''
        AND store_global_id IS NOT NULL AND store_global_id<>''
        AND source_entity_type IS NOT NULL AND source_entity_type<>''
        AND source_entity_id IS NOT NULL AND source_entity_id<>''
        AND source_entity_version IS NOT NULL AND source_entity_version>=1
        AND document_local_time IS NOT NULL AND document_local_time<>''
        AND event_type IN ('SALE_POSTED','SALE_RETURN_POSTED','PURCHASE_SESSION_POSTED',
                           'SUPPLIER_PAYMENT_POSTED','CUSTOMER_DEBT_PAYMENT_POSTED','CASH_MOVEMENT_POSTED'))
   );";
                command.Parameters.AddWithValue("@cloudContract", "outpost.entity-change");
                command.Parameters.AddWithValue("@accountingContract", "outpost.accounting-event");
                command.Parameters.AddWithValue("@version", 1);
                long invalid = Convert.ToInt64(command.ExecuteScalar());
                if (invalid != 0)
                {
                    throw new InvalidOperationException("SyncOutbox має " + invalid + " невалідних event envelope записів.");
                }
            }
        }

        /// <summary>
        /// Picks the non-deleted Store identity with the lowest local_id. It returns an empty
        /// string when there is none, because a NULL scalar converts to "".
        /// </summary>
        private string GetDefaultStoreGlobalId()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' AND deleted_at IS NULL ORDER BY local_id LIMIT 1;";
                return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        /// <summary>
        /// The indexes follow the column order of the SELECTs in GetPendingBatch and GetRecent.
        /// Revision, contract_version and attempt_count are read without NULL checks.
        /// </summary>
        private static SyncOutboxEvent ReadEvent(SqliteDataReader reader)
        {
            DateTime at;
            // The result is ignored. An occurred_at value that is NULL or unparseable leaves at as
            // default(DateTime). RoundtripKind keeps a trailing Z as Utc kind.
            DateTime.TryParse(
                reader.IsDBNull(14) ? string.Empty : reader.GetString(14),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out at);
            return new SyncOutboxEvent
            {
                Id = reader.GetInt64(0),
                EventId = Text(reader, 1),
                DeviceId = Text(reader, 2),
                StoreGlobalId = Text(reader, 3),
                EventType = Text(reader, 4),
                EntityType = Text(reader, 5),
                EntityGlobalId = Text(reader, 6),
                Operation = Text(reader, 7),
                Revision = reader.GetInt64(8),
                ContractName = Text(reader, 9),
                ContractVersion = reader.GetInt32(10),
                PayloadJson = Text(reader, 11),
                PayloadSha256 = Text(reader, 12),
                DedupeKey = Text(reader, 13),
                OccurredAtUtc = at,
                Status = Text(reader, 15),
                AttemptCount = reader.GetInt32(16)
            };
        }

        /// <summary>
        /// The indexes follow the shared column list of the three cloud_day_sync_state SELECTs,
        /// from business_date at 0 to last_error at 8.
        /// </summary>
        private static CloudDaySyncState ReadDayState(SqliteDataReader reader)
        {
            return new CloudDaySyncState
            {
                BusinessDate = Text(reader, 0),
                LastLocalHash = Text(reader, 1),
                LastAckedHash = Text(reader, 2),
                Status = Text(reader, 3),
                AttemptCount = reader.GetInt32(4),
                LastAttemptAtUtc = ParseNullableDate(reader, 5),
                LastSuccessAtUtc = ParseNullableDate(reader, 6),
                NextAttemptAtUtc = ParseNullableDate(reader, 7),
                LastError = Text(reader, 8)
            };
        }

        /// <summary>
        /// Returns null for NULL or unparseable text, and otherwise a UTC value. Text without an
        /// offset parses as unspecified kind, which ToUniversalTime treats as local time.
        /// </summary>
        private static DateTime? ParseNullableDate(SqliteDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return null;
            }

            DateTime value;
            return DateTime.TryParse(reader.GetString(index), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out value)
                ? value.ToUniversalTime()
                : (DateTime?)null;
        }

        /// <summary>
        /// Accepts only exact yyyy-MM-dd text. Single-digit months or days, surrounding spaces,
        /// times and null are all rejected with ArgumentException. Re-formatting the parsed value
        /// returns the canonical string that the SQL date comparisons depend on.
        /// </summary>
        private static string NormalizeBusinessDate(string value)
        {
            DateTime date;
            if (!DateTime.TryParseExact(value ?? string.Empty, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                throw new ArgumentException("Business date must use yyyy-MM-dd.", nameof(value));
            }
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps NULL to an empty string, so string properties built from these rows are never null.
        /// </summary>
        private static string Text(SqliteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
        }

        /// <summary>
        /// Maps NULL to 0, which covers SUM over zero rows. Reading through GetValue and Convert
        /// accepts SQLite's 64-bit integers, and Convert.ToInt32 throws OverflowException past the
        /// int range.
        /// </summary>
        private static int SafeInt(SqliteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? 0 : Convert.ToInt32(reader.GetValue(index));
        }
    }
}
