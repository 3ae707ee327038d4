using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace OutPOSt.Infrastructure
{
    internal static class DatabaseStatisticsMaintenance
    {
        /// <summary>
        /// Run writes the marker value under this key as "1|ticks|high|schema|identity", and IsDue
        /// parses it back.
        /// </summary>
        internal const string MarkerKey = "sqlite_outbox_statistics_v1";
        /// <summary>
        /// _activity counts NotifyActivity calls. _lastActivity holds the Stopwatch timestamp of
        /// the latest call and starts at type initialisation, so quiet time is measured from then
        /// until the first notification.
        /// </summary>
        private static long _activity, _lastActivity = Stopwatch.GetTimestamp();
        /// <summary>
        /// Holds 1 while a Run is in progress and 0 otherwise.
        /// </summary>
        private static int _running;
        internal static long ActivityVersion { get { return Interlocked.Read(ref _activity); } }

        internal static void NotifyActivity()
        {
            // Bumping the counter makes a Run in progress see a changed generation at its next
            // interruption check, so it backs off.
            Interlocked.Increment(ref _activity);
            Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Divides the elapsed Stopwatch ticks by Frequency to get seconds. For example, 3 s since
        /// the last notification against a 5 s duration returns false.
        /// </summary>
        internal static bool IsQuietFor(TimeSpan duration)
        {
            return (double)(Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastActivity))
                / Stopwatch.Frequency >= duration.TotalSeconds;
        }

        internal static bool IsDue(string marker, string identity, long high, long schema, DateTime now)
        {
            // The refresh is never due while the highest outbox id is below 1000.
            if (high < 1000) return false;
            if (marker != null && marker.Length > 200) return true; // corrupt/oversized marker is rebuildable
            // A null marker becomes "", which splits into a single element, fails the five-field
            // check and so counts as due.
            string[] p = (marker ?? "").Split('|');
            long ticks, lastHigh, lastSchema;
            // Any malformed field makes the refresh due. NumberStyles.None rejects signs and
            // whitespace, and the tick range check keeps the DateTime constructor below from
            // throwing.
            if (p.Length != 5 || p[0] != "1" || !long.TryParse(p[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out ticks) || ticks < DateTime.MinValue.Ticks
                || ticks > DateTime.MaxValue.Ticks || !long.TryParse(p[2], NumberStyles.None,
                CultureInfo.InvariantCulture, out lastHigh) || !long.TryParse(p[3], NumberStyles.None,
                CultureInfo.InvariantCulture, out lastSchema)) return true;
            TimeSpan age = now - new DateTime(ticks, DateTimeKind.Utc);
            // The refresh is due if the stored time lies in the future, the outbox's highest id
            // went down, the schema version differs, or the stored identity no longer matches.
            if (age < TimeSpan.Zero || lastHigh > high || lastSchema != schema || p[4] != (identity ?? ""))
                return true;
            // Refresh at least weekly, or after a day once the outbox grew by the larger of 50,000 rows or 10%.
            return age >= TimeSpan.FromDays(7) || (age >= TimeSpan.FromDays(1)
                && high - lastHigh >= Math.Max(50000, lastHigh / 10));
        }

        internal static StatisticsMaintenanceResult Run(string path, Func<bool> canWrite,
            Func<bool> shouldStop = null, int budgetMilliseconds = 5000)
        {
            // Only one Run proceeds at a time; a second caller gets AlreadyRunning at once and
            // must not touch the flag.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
                return new StatisticsMaintenanceResult("AlreadyRunning", 0, 0);
            Stopwatch clock = Stopwatch.StartNew();
            // Any NotifyActivity after this snapshot counts as an interruption.
            long generation = Interlocked.Read(ref _activity);
            // owned is true only while this connection holds an open transaction, which the
            // finally block then rolls back.
            IntPtr db = IntPtr.Zero; bool owned = false;
            // The delegates live in locals so the GC.KeepAlive calls at the end keep them
            // reachable while native code holds their function pointers.
            Native.Progress progress = null; Native.Authorizer authorize = null; Native.Commit commit = null;
            try
            {
                // The exception thrown here is caught by the general catch below and reported as
                // Unavailable.
                if (budgetMilliseconds < 100 || budgetMilliseconds > 10000)
                    throw new ArgumentOutOfRangeException("budgetMilliseconds");
                // This one predicate serves the pre-checks, the progress handler and the commit
                // hook.
                Func<bool> interrupted = () => clock.ElapsedMilliseconds >= budgetMilliseconds
                    || generation != Interlocked.Read(ref _activity) || (shouldStop != null && shouldStop());
                if (interrupted()) return new StatisticsMaintenanceResult("Interrupted", clock.ElapsedMilliseconds, 0);
                if (canWrite == null || !canWrite()) return new StatisticsMaintenanceResult("NotAllowed", clock.ElapsedMilliseconds, 0);
                if (!File.Exists(path)) return new StatisticsMaintenanceResult("NoDatabase", clock.ElapsedMilliseconds, 0);
                // There is no create flag, so the file must already exist. Utf8 appends the NUL
                // terminator that SQLite expects.
                Native.Demand(Native.Open(Native.Utf8(Path.GetFullPath(path)), out db,
                    Native.SQLITE_OPEN_READWRITE | Native.SQLITE_OPEN_FULLMUTEX | Native.SQLITE_OPEN_PRIVATECACHE, IntPtr.Zero));
                int ignored;
                // With NO_CKPT_ON_CLOSE set, closing this connection does not checkpoint the WAL.
                // DEFENSIVE turns off features that allow direct corruption of the database file.
                Native.Demand(Native.Configure(db, Native.SQLITE_DBCONFIG_NO_CKPT_ON_CLOSE, 1, out ignored));
                Native.Demand(Native.Configure(db, Native.SQLITE_DBCONFIG_DEFENSIVE, 1, out ignored));
                // A nonzero return aborts the running statement with SQLITE_INTERRUPT. Exceptions
                // must not cross into native code, so any exception is treated as a stop.
                progress = (state) =>
                {
                    try { return interrupted() ? 1 : 0; } catch { return 1; }
                };
                authorize = (state, action, first, second, database, trigger) =>
                {
                    try
                    {
                        return Authorize(action, Native.Text(first), Native.Text(second),
                            Native.Text(database), Native.Text(trigger));
                    }
                    catch { return Native.SQLITE_DENY; }
                };
                // A nonzero return turns COMMIT into a rollback that SQLite reports as a
                // constraint error, which the catch below maps to Interrupted.
                commit = (state) =>
                {
                    try { return interrupted() || !canWrite() ? 1 : 0; }
                    catch { return 1; }
                };
                // The handler is polled every 1000 virtual-machine instructions, so even a long
                // ANALYZE notices interruption.
                Native.ProgressHandler(db, 1000, progress, IntPtr.Zero);
                Native.Demand(Native.SetAuthorizer(db, authorize, IntPtr.Zero));
                Native.CommitHook(db, commit, IntPtr.Zero);
                // A zero busy timeout makes any lock contention fail at once with SQLITE_BUSY,
                // which Run reports as Busy.
                Native.Demand(Native.BusyTimeout(db, 0));
                if (!string.Equals(Native.Scalar(db, "PRAGMA journal_mode;"), "wal",
                    StringComparison.OrdinalIgnoreCase))
                    return new StatisticsMaintenanceResult("NotWal", clock.ElapsedMilliseconds, 0);
                Native.Execute(db, "PRAGMA synchronous=FULL;");
                Native.Execute(db, "PRAGMA wal_autocheckpoint=0;");
                Native.Execute(db, "PRAGMA analysis_limit=0;");
                // The count is 2 only when both tables exist; otherwise Run reports
                // SchemaNotReady.
                if (Native.Scalar(db, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('app_meta','sync_outbox');") != "2")
                    return new StatisticsMaintenanceResult("SchemaNotReady", clock.ElapsedMilliseconds, 0);
                // The highest id, or 0 for an empty outbox, stands in for outbox growth in IsDue.
                long high = Native.Integer(db, "SELECT COALESCE(MAX(id),0) FROM sync_outbox;");
                long schema = Native.Integer(db, "PRAGMA schema_version;");
                // An empty identity is allowed; a non-empty one must parse as a Guid.
                string source = Native.Scalar(db, "SELECT value FROM app_meta WHERE key='accounting_source_installation_id';") ?? "";
                Guid ignoredSource;
                if (source.Length != 0 && !Guid.TryParse(source, out ignoredSource))
                    return new StatisticsMaintenanceResult("InvalidSourceIdentity", clock.ElapsedMilliseconds, 0);
                // This first check runs without a lock, so Run does not take the write lock when
                // nothing is due.
                if (!IsDue(Native.Scalar(db, "SELECT value FROM app_meta WHERE key='" + MarkerKey + "';"),
                    source, high, schema, DateTime.UtcNow))
                    return new StatisticsMaintenanceResult("NotDue", clock.ElapsedMilliseconds, 0);
                if (interrupted() || !canWrite())
                    return new StatisticsMaintenanceResult("Interrupted", clock.ElapsedMilliseconds, 0);
                // BEGIN IMMEDIATE takes the write lock up front. owned is set only after it
                // succeeds.
                Native.Execute(db, "BEGIN IMMEDIATE;"); owned = true;
                // The values are read again under the lock because another writer may have changed
                // them since the first check.
                high = Native.Integer(db, "SELECT COALESCE(MAX(id),0) FROM sync_outbox;");
                schema = Native.Integer(db, "PRAGMA schema_version;");
                if ((Native.Scalar(db, "SELECT value FROM app_meta WHERE key='accounting_source_installation_id';") ?? "") != source)
                    return new StatisticsMaintenanceResult("Interrupted", clock.ElapsedMilliseconds, 0);
                if (!IsDue(Native.Scalar(db, "SELECT value FROM app_meta WHERE key='" + MarkerKey + "';"),
                    source, high, schema, DateTime.UtcNow))
                    return new StatisticsMaintenanceResult("NotDue", clock.ElapsedMilliseconds, 0);
                // ANALYZE fills sqlite_stat1 (and sqlite_stat4 where enabled) and can change
                // schema_version.
                Native.Execute(db, "ANALYZE main.sync_outbox;");
                // The schema version is read again so the marker stores the post-ANALYZE value;
                // otherwise the next IsDue would see a mismatch and analyse again.
                schema = Native.Integer(db, "PRAGMA schema_version;");
                if (interrupted() || !canWrite())
                    return new StatisticsMaintenanceResult("Interrupted", clock.ElapsedMilliseconds, 0);
                // Example marker: "1|<UTC ticks>|230000|42|" followed by the identity, or nothing
                // after the last bar when the identity is empty.
                string marker = "1|" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                    high.ToString(CultureInfo.InvariantCulture) + "|" + schema.ToString(CultureInfo.InvariantCulture) + "|" + source;
                // Execute binds the marker text to ?1.
                Native.Execute(db, "INSERT INTO app_meta(key,value) VALUES('" + MarkerKey +
                    "',?1) ON CONFLICT(key) DO UPDATE SET value=excluded.value;", marker);
                // owned is cleared only after COMMIT succeeds, so a failed commit is still rolled
                // back.
                Native.Execute(db, "COMMIT;"); owned = false;
                return new StatisticsMaintenanceResult("Completed", clock.ElapsedMilliseconds, 0);
            }
            catch (Native.Failure ex)
            {
                // Masking keeps the primary result code from an extended one; for example,
                // SQLITE_BUSY_SNAPSHOT (517) becomes 5.
                int primary = ex.Code & 0xff;
                string result = primary == Native.SQLITE_BUSY || primary == Native.SQLITE_LOCKED ? "Busy"
                    : primary == Native.SQLITE_INTERRUPT || primary == Native.SQLITE_CONSTRAINT ? "Interrupted" : "SqliteError";
                return new StatisticsMaintenanceResult(result, clock.ElapsedMilliseconds, ex.Code);
            }
            catch (Exception) { return new StatisticsMaintenanceResult("Unavailable", clock.ElapsedMilliseconds, 0); }
            finally
            {
                try
                {
                    if (db != IntPtr.Zero)
                    {
                        // The progress handler is removed first so it cannot interrupt the
                        // ROLLBACK.
                        Native.ProgressHandler(db, 0, null, IntPtr.Zero);
                        // Rollback errors are swallowed so that Close still runs.
                        if (owned) { try { Native.Execute(db, "ROLLBACK;"); } catch { } }
                        Native.Close(db);
                    }
                }
                catch { }
                finally
                {
                    // The flag is released last, after all native callbacks are gone, whatever
                    // happened above.
                    GC.KeepAlive(progress); GC.KeepAlive(authorize); GC.KeepAlive(commit);
                    Volatile.Write(ref _running, 0);
                }
            }
        }

        internal static int Authorize(int action, string first, string second, string database, string trigger)
        {
            // Any access from a trigger, or to a database other than main (for example temp), is
            // denied.
            if (!string.IsNullOrEmpty(trigger) || (!string.IsNullOrEmpty(database) && database != "main")) return Native.SQLITE_DENY;
            bool stat = first == "sqlite_stat1" || first == "sqlite_stat4";
            // Reads are allowed only on the two app tables, the stat tables and the schema table.
            if (action == Native.SQLITE_READ && (stat || first == "sync_outbox" || first == "app_meta"
                || first == "sqlite_master" || first == "sqlite_schema")) return Native.SQLITE_OK;
            if (action == Native.SQLITE_READ) return Native.SQLITE_DENY;
            if (action == Native.SQLITE_SELECT) return Native.SQLITE_OK;
            if (action == Native.SQLITE_TRANSACTION) return Native.SQLITE_OK;
            if (action == Native.SQLITE_FUNCTION) return Native.SQLITE_OK;
            // Only sync_outbox may be analysed.
            if (action == Native.SQLITE_ANALYZE) return first == "sync_outbox" ? Native.SQLITE_OK : Native.SQLITE_DENY;
            // The creating, inserting, deleting and updating that ANALYZE does on the stat and
            // schema tables, plus the marker upsert into app_meta, are allowed; on app_meta an
            // update may change only the value column.
            if (action == Native.SQLITE_CREATE_TABLE) return stat ? Native.SQLITE_OK : Native.SQLITE_DENY;
            if (action == Native.SQLITE_INSERT) return (stat || first == "app_meta" || first == "sqlite_master" || first == "sqlite_schema") ? Native.SQLITE_OK : Native.SQLITE_DENY;
            if (action == Native.SQLITE_DELETE) return stat ? Native.SQLITE_OK : Native.SQLITE_DENY;
            if (action == Native.SQLITE_UPDATE) return (stat || first == "sqlite_master" || first == "sqlite_schema" || (first == "app_meta" && second == "value")) ? Native.SQLITE_OK : Native.SQLITE_DENY;
            if (action == Native.SQLITE_PRAGMA)
            {
                if (second == null) return (first == "journal_mode" || first == "schema_version") ? Native.SQLITE_OK : Native.SQLITE_DENY;
                return ((first == "synchronous" && second == "FULL") || (first == "wal_autocheckpoint" && second == "0") || (first == "analysis_limit" && second == "0")) ? Native.SQLITE_OK : Native.SQLITE_DENY;
            }
            // Every action not listed above is denied.
            return Native.SQLITE_DENY;
        }

        /// <summary>
        /// A thin P/Invoke layer over e_sqlite3, whose constants match the SQLite C API values.
        /// </summary>
        private static class Native
        {
            internal const int SQLITE_OK = 0, SQLITE_DENY = 1;
            internal const int SQLITE_INTERRUPT = 9, SQLITE_BUSY = 5, SQLITE_LOCKED = 6, SQLITE_CONSTRAINT = 19;
            internal const int SQLITE_OPEN_READWRITE = 2, SQLITE_OPEN_FULLMUTEX = 0x10000, SQLITE_OPEN_PRIVATECACHE = 0x40000;
            internal const int SQLITE_CREATE_TABLE = 2, SQLITE_DELETE = 9, SQLITE_ANALYZE = 28, SQLITE_FUNCTION = 31;
            internal const int SQLITE_INSERT = 18, SQLITE_PRAGMA = 19, SQLITE_READ = 20, SQLITE_SELECT = 21;
            internal const int SQLITE_TRANSACTION = 22, SQLITE_UPDATE = 23;
            internal const int SQLITE_DBCONFIG_NO_CKPT_ON_CLOSE = 1006, SQLITE_DBCONFIG_DEFENSIVE = 1010;
            /// <summary>
            /// The callbacks use cdecl to match SQLite's C function pointers.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate int Authorizer(IntPtr state, int action, IntPtr first, IntPtr second, IntPtr database, IntPtr trigger);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate int Commit(IntPtr state);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate int Progress(IntPtr state);
            /// <summary>
            /// Carries the SQLite result code that caused the failure.
            /// </summary>
            internal sealed class Failure : Exception { internal readonly int Code; internal Failure(int code) { Code = code; } }
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_open_v2", CallingConvention = CallingConvention.Cdecl)] internal static extern int Open(byte[] path, out IntPtr db, int flags, IntPtr vfs);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_close_v2", CallingConvention = CallingConvention.Cdecl)] internal static extern int Close(IntPtr db);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_prepare_v2", CallingConvention = CallingConvention.Cdecl)] private static extern int Prepare(IntPtr db, byte[] sql, int size, out IntPtr statement, IntPtr tail);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl)] private static extern int Step(IntPtr statement);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_finalize", CallingConvention = CallingConvention.Cdecl)] private static extern int Finalize(IntPtr statement);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_bind_text", CallingConvention = CallingConvention.Cdecl)] private static extern int BindText(IntPtr statement, int index, byte[] value, int size, IntPtr destructor);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_column_text", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr ColumnText(IntPtr statement, int index);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_column_bytes", CallingConvention = CallingConvention.Cdecl)] private static extern int ColumnBytes(IntPtr statement, int index);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_busy_timeout", CallingConvention = CallingConvention.Cdecl)] internal static extern int BusyTimeout(IntPtr db, int ms);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_db_config", CallingConvention = CallingConvention.Cdecl)] internal static extern int Configure(IntPtr db, int option, int enabled, out int current);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_progress_handler", CallingConvention = CallingConvention.Cdecl)] internal static extern void ProgressHandler(IntPtr db, int instructions, Progress callback, IntPtr context);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_set_authorizer", CallingConvention = CallingConvention.Cdecl)] internal static extern int SetAuthorizer(IntPtr db, Authorizer callback, IntPtr context);
            [DllImport("e_sqlite3", EntryPoint = "sqlite3_commit_hook", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr CommitHook(IntPtr db, Commit callback, IntPtr context);
            internal static byte[] Utf8(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }
            /// <summary>
            /// A null pointer gives null.
            /// </summary>
            internal static string Text(IntPtr pointer) { return pointer == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(pointer); }
            internal static void Demand(int code) { if (code != SQLITE_OK) throw new Failure(code); }
            /// <summary>
            /// Prepares one statement, binds an optional ?1, steps once and returns the first
            /// column of the first row as UTF-8 text, or null when there is no row or the value is
            /// NULL.
            /// </summary>
            internal static string Scalar(IntPtr db, string sql, string parameter = null)
            {
                IntPtr statement = IntPtr.Zero;
                try
                {
                    Demand(Prepare(db, Utf8(sql), -1, out statement, IntPtr.Zero));
                    // A length of -1 reads up to the NUL. A destructor of -1 (SQLITE_TRANSIENT)
                    // makes SQLite copy the bytes.
                    if (parameter != null) Demand(BindText(statement, 1, Utf8(parameter), -1, new IntPtr(-1)));
                    int step = Step(statement);
                    // 101 is SQLITE_DONE, meaning no row. Any code other than 100 (SQLITE_ROW) is
                    // thrown as a Failure.
                    if (step == 101) return null;
                    if (step != 100) throw new Failure(step);
                    IntPtr value = ColumnText(statement, 0);
                    if (value == IntPtr.Zero) return null;
                    // Calling column_bytes after column_text gives the UTF-8 byte length of the
                    // text just fetched.
                    byte[] bytes = new byte[ColumnBytes(statement, 0)];
                    Marshal.Copy(value, bytes, 0, bytes.Length);
                    return Encoding.UTF8.GetString(bytes);
                }
                finally { if (statement != IntPtr.Zero) Finalize(statement); }
            }
            /// <summary>
            /// Assumes the query yields a non-null integer value; a null result makes long.Parse
            /// throw.
            /// </summary>
            internal static long Integer(IntPtr db, string sql) { return long.Parse(Scalar(db, sql), CultureInfo.InvariantCulture); }
            /// <summary>
            /// Steps the statement only once and discards any row.
            /// </summary>
            internal static void Execute(IntPtr db, string sql, string parameter = null) { Scalar(db, sql, parameter); }
        }
    }

    /// <summary>
    /// Holds Run's outcome: a state name, elapsed milliseconds, and the raw SQLite code for native
    /// failures (0 otherwise).
    /// </summary>
    internal sealed class StatisticsMaintenanceResult
    {
        internal readonly string State; internal readonly long ElapsedMilliseconds; internal readonly int NativeError;
        internal StatisticsMaintenanceResult(string state, long elapsed, int error = 0) { State = state; ElapsedMilliseconds = elapsed; NativeError = error; }
    }
}
