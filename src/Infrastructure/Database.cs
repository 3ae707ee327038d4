using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;
using OutPOSt.Data;
using OutPOSt.Security;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Every member is static, so each state override below lives in an AsyncLocal rather than an
    /// instance. Two async flows can therefore point at different database files at the same time
    /// without seeing each other's settings.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// Used only by the third callback passed to EntitlementSqlGuard.Attach. That callback
        /// returns true only when the action argument equals this value and the table name is
        /// exactly audit_log. Any other table, or any other action on audit_log, returns false.
        /// </summary>
        private const int SqliteInsertActionCode = 18;

        /// <summary>
        /// Null or whitespace means no override, and EffectiveDatabasePath then falls back to
        /// AppPaths.DatabasePath. Being AsyncLocal, a value set here flows into awaited calls and
        /// tasks started afterwards in the same flow. A value set inside such a child flow does not
        /// leak back to the caller.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<string?> ContextDatabasePath =
            new System.Threading.AsyncLocal<string?>();
        /// <summary>
        /// Nesting counter rather than a flag. Each SuppressSyncOutboxForCurrentContext call adds
        /// one and each scope dispose removes one, so capture resumes only when the outermost scope
        /// is disposed. Any value above zero makes the outpost_sync_capture_enabled SQL function
        /// return 0, and the outbox INSERT inside the sync triggers then selects no rows.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<int> SyncOutboxSuppressionDepth =
            new System.Threading.AsyncLocal<int>();
        /// <summary>
        /// Raised by the test-database scope and by QA initialization. Each of them restores the
        /// exact earlier value instead of decrementing, so an inner scope disposed out of order
        /// cannot push the count below what the outer scope saw.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<int> AutomatedTestDepth =
            new System.Threading.AsyncLocal<int>();
        /// <summary>
        /// Above zero only while Initialize runs in this flow. During that time OpenConnectionCore
        /// ignores DesktopEntitlement.IsPolicyEnabled, so the schema connection gets no entitlement
        /// guard and keeps pooling, unless a completion callback was passed.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<int> SchemaMaintenanceDepth =
            new System.Threading.AsyncLocal<int>();

        /// <summary>
        /// Read at the moment the SQL function runs, not when the connection is opened. A
        /// suppression scope entered after a connection was opened still affects triggers fired
        /// later on that connection from the same flow.
        /// </summary>
        internal static bool IsSyncOutboxCaptureSuppressed =>
            SyncOutboxSuppressionDepth.Value > 0;

        /// <summary>
        /// Callers must dispose the returned scope, typically with using. Nesting stacks: two calls
        /// give depth 2, the first dispose brings it to 1, and capture stays suppressed until the
        /// second dispose.
        /// </summary>
        public static IDisposable SuppressSyncOutboxForCurrentContext()
        {
            // The increment happens before the scope object exists, so capture is already
            // suppressed for this flow when the call returns.
            SyncOutboxSuppressionDepth.Value++;
            return new SyncOutboxSuppressionScope();
        }

        /// <summary>
        /// True for both plain path overrides and automated-test databases, since both write
        /// ContextDatabasePath. OpenConnectionCore uses this to skip the device-identity lookup.
        /// </summary>
        internal static bool IsDatabasePathOverridden =>
            !string.IsNullOrWhiteSpace(ContextDatabasePath.Value);

        /// <summary>
        /// Exposed so other code can tell test runs apart. Inside this class it is only raised and
        /// restored, never read.
        /// </summary>
        internal static bool IsAutomatedTestContext =>
            AutomatedTestDepth.Value > 0;

        /// <summary>
        /// Every connection string, checkpoint helper and migration backup call reads this
        /// property. An override therefore redirects schema creation and backups too, not only
        /// normal queries.
        /// </summary>
        public static string EffectiveDatabasePath =>
            string.IsNullOrWhiteSpace(ContextDatabasePath.Value)
                ? AppPaths.DatabasePath
                : ContextDatabasePath.Value!;

        /// <summary>
        /// The scope remembers the previous override, which may itself be another override, and
        /// writes it back on dispose. Nested scopes disposed in reverse order therefore end with
        /// the outer path active again.
        /// </summary>
        public static IDisposable UseDatabasePathForCurrentContext(string? databasePath)
        {
            // A blank path throws instead of quietly falling back to the default database file.
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("Не вказано шлях до ізольованої БД.", nameof(databasePath));

            var previous = ContextDatabasePath.Value;
            // GetFullPath resolves a relative path against the current directory at this moment.
            // The stored value is absolute, so later changes of the working directory do not move
            // the database.
            ContextDatabasePath.Value = Path.GetFullPath(databasePath);
            return new DatabasePathScope(previous);
        }

        /// <summary>
        /// Same override as UseDatabasePathForCurrentContext, but the target must lie inside the
        /// system temporary directory. This call also raises AutomatedTestDepth. Its scope restores
        /// both the path and the depth to their values from before the call.
        /// </summary>
        internal static IDisposable UseAutomatedTestDatabaseForCurrentContext(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("Не вказано шлях до тестової БД.",
                    nameof(databasePath));

            // Both paths are made absolute before comparing, so relative segments such as ".." are
            // resolved first and cannot pass the prefix check while pointing elsewhere.
            var fullPath = Path.GetFullPath(databasePath);
            var tempRoot = Path.GetFullPath(Path.GetTempPath());
            // A trailing separator is added so the check matches whole directory names. With a
            // temp root of /tmp the prefix becomes /tmp/, so /tmpdata/x.db is rejected while
            // /tmp/run1/x.db passes.
            var trustedPrefix = tempRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? tempRoot
                : tempRoot + Path.DirectorySeparatorChar;
            // The comparison ignores case, so a path differing from the temp root only in letter
            // case is accepted.
            if (!fullPath.StartsWith(trustedPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Автоматизовані тести дозволені лише у системному тимчасовому каталозі.");

            var previousPath = ContextDatabasePath.Value;
            var previousDepth = AutomatedTestDepth.Value;
            ContextDatabasePath.Value = fullPath;
            // The new depth is computed from the saved value, and the scope later writes that
            // saved value back rather than subtracting one.
            AutomatedTestDepth.Value = previousDepth + 1;
            return new AutomatedTestDatabaseScope(previousPath, previousDepth);
        }

        /// <summary>
        /// Returns an open test scope with the schema already created. If Initialize throws, the
        /// scope is disposed before the exception propagates, so this flow is not left pointing at
        /// a half-initialized test file. On success the caller owns the scope and must dispose it.
        /// </summary>
        internal static IDisposable InitializeAutomatedTestDatabaseForCurrentContext(
            string databasePath)
        {
            var scope = UseAutomatedTestDatabaseForCurrentContext(databasePath);
            // Initialize runs inside the scope, so all its backups and DDL target the test path
            // that was just set.
            try { Initialize(); return scope; }
            catch { scope.Dispose(); throw; }
        }

        /// <summary>
        /// No path override is set here. The method checks that OUTPOST_QA_DATA_DIRECTORY is under
        /// the system temp directory and that the current EffectiveDatabasePath lies inside it,
        /// then runs Initialize with AutomatedTestDepth raised for that call only.
        /// </summary>
        internal static void InitializeAutomatedQaDataDirectory()
        {
            // A missing or blank variable throws before any path work or database access happens.
            var configuredDirectory = Environment.GetEnvironmentVariable("OUTPOST_QA_DATA_DIRECTORY");
            if (string.IsNullOrWhiteSpace(configuredDirectory))
                throw new InvalidOperationException(
                    "OUTPOST_QA_DATA_DIRECTORY is required for automated QA initialization.");

            var separator = Path.DirectorySeparatorChar.ToString();
            var qaDirectory = Path.GetFullPath(configuredDirectory);
            var tempRoot = Path.GetFullPath(Path.GetTempPath());
            var trustedPrefix = tempRoot.EndsWith(separator, StringComparison.Ordinal)
                ? tempRoot
                : tempRoot + separator;
            // Same trailing-separator rule as the temp prefix. A QA directory /tmp/qa therefore
            // does not accept a database at /tmp/qa2/db.sqlite.
            var qaPrefix = qaDirectory.EndsWith(separator, StringComparison.Ordinal)
                ? qaDirectory
                : qaDirectory + separator;
            // Uses whatever path is in effect now, an override if one is active in this flow,
            // otherwise the application default. The QA directory must already contain that path.
            var databasePath = Path.GetFullPath(EffectiveDatabasePath);
            // Both conditions must hold, and either failure gives the same exception: the QA
            // directory sits under the temp root, and the database file sits under the QA
            // directory.
            if (!qaDirectory.StartsWith(trustedPrefix, StringComparison.OrdinalIgnoreCase)
                || !databasePath.StartsWith(qaPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Автоматизована QA-ініціалізація дозволена лише у власному каталозі всередині системної тимчасової папки.");

            // The depth is raised only around Initialize, and the finally block restores it even
            // if initialization throws.
            var previousDepth = AutomatedTestDepth.Value;
            AutomatedTestDepth.Value = previousDepth + 1;
            try { Initialize(); }
            finally { AutomatedTestDepth.Value = previousDepth; }
        }

        /// <summary>
        /// Returned by SuppressSyncOutboxForCurrentContext. It holds no state of its own except
        /// whether it has already run.
        /// </summary>
        private sealed class SyncOutboxSuppressionScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                // A second Dispose returns early, so disposing the same scope twice does not
                // release a suppression level held by some other scope.
                if (_disposed)
                    return;

                // Clamped at zero, so an unbalanced dispose cannot drive the counter negative. A
                // negative value would otherwise need extra scopes before suppression could take
                // effect again.
                SyncOutboxSuppressionDepth.Value = Math.Max(
                    0,
                    SyncOutboxSuppressionDepth.Value - 1);
                _disposed = true;
            }
        }

        /// <summary>
        /// Holds the path that was active before UseDatabasePathForCurrentContext. That may be
        /// null, meaning the application default.
        /// </summary>
        private sealed class DatabasePathScope : IDisposable
        {
            private readonly string? _previous;
            private bool _disposed;

            public DatabasePathScope(string? previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                if (_disposed) return;
                // Writes back the saved value rather than clearing it, which lets an inner
                // override hand control back to an outer one.
                ContextDatabasePath.Value = _previous;
                _disposed = true;
            }
        }

        /// <summary>
        /// Restores both the path and the test depth saved by
        /// UseAutomatedTestDatabaseForCurrentContext in a single dispose.
        /// </summary>
        private sealed class AutomatedTestDatabaseScope : IDisposable
        {
            private readonly string? _previousPath;
            private readonly int _previousDepth;
            private bool _disposed;

            public AutomatedTestDatabaseScope(string? previousPath, int previousDepth)
            {
                _previousPath = previousPath;
                _previousDepth = previousDepth;
            }

            public void Dispose()
            {
                if (_disposed) return;
                // Path and depth are restored together, so after dispose the flow is exactly as it
                // was before the test scope was opened.
                ContextDatabasePath.Value = _previousPath;
                AutomatedTestDepth.Value = _previousDepth;
                _disposed = true;
            }
        }

        /// <summary>
        /// General-purpose connection with no completion callback. Entitlement is enforced only
        /// when the policy is enabled and no schema maintenance is running in this flow. The caller
        /// owns the connection and must dispose it.
        /// </summary>
        public static SqliteConnection OpenConnection()
        {
            return OpenConnectionCore();
        }

        /// <summary>
        /// Each of these openers passes a different EntitlementCompletionPolicy callback. A
        /// non-null callback always turns enforcement on and opens the connection without pooling.
        /// The general business-write predicate handed to the guard evaluates to false for every
        /// such connection.
        /// </summary>
        internal static SqliteConnection OpenCashShiftCompletionConnection()
            => OpenConnectionCore(EntitlementCompletionPolicy.CashShiftClose);

        internal static SqliteConnection OpenAuthenticationMetadataConnection()
            => OpenConnectionCore(EntitlementCompletionPolicy.Authentication);

        internal static Microsoft.Data.Sqlite.SqliteConnection OpenMiniFiscalCompletionConnection()
            => OpenConnectionCore(EntitlementCompletionPolicy.MiniFiscalReceipt);

        internal static SqliteConnection OpenCheckboxFiscalCompletionConnection()
            => OpenConnectionCore(EntitlementCompletionPolicy.CheckboxFiscalReceipt);

        internal static SqliteConnection OpenCheckboxLegacyShiftRecoveryConnection()
            => OpenConnectionCore(EntitlementCompletionPolicy.CheckboxLegacyShiftRecovery);

        private static SqliteConnection OpenConnectionCore(
            Func<int, string, string, string, bool>? completionWrite = null)
        {
            // Called on every open, including the ones made by checkpoint helpers and by
            // Initialize.
            DatabaseStatisticsMaintenance.NotifyActivity();
            // Example: with the policy enabled and no Initialize running, a plain OpenConnection
            // is enforced. The same call made during Initialize, where the depth is 1, is not
            // enforced. A completion opener is always enforced, whatever the policy or depth.
            var shouldEnforceEntitlement = completionWrite is not null
                || (DesktopEntitlement.IsPolicyEnabled && SchemaMaintenanceDepth.Value == 0);
            // Shared cache is requested for every connection. Pooling=False is appended only when
            // enforcing, so each guarded connection gets a fresh native handle, while unguarded
            // ones use the provider's default pooling.
            var connection = new SqliteConnection(
                "Data Source=" + EffectiveDatabasePath + ";Cache=Shared" +
                (shouldEnforceEntitlement ? ";Pooling=False" : ""));
            connection.Open();

            // SQLite не надає нативний Unicode LIKE для кирилиці. Реєструємо нечутливий
            // до регістру матчер на кожному з'єднанні.
            connection.CreateFunction<string?, string?, long>(
                "contains_ci",
                static (source, term) =>
                {
                    // An empty or null search term matches everything (1). A missing source with a
                    // non-empty term never matches (0). The comparison uses the current thread
                    // culture at the time the SQL runs.
                    if (string.IsNullOrEmpty(term)) return 1;
                    if (string.IsNullOrEmpty(source)) return 0;
                    return source.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
                        ? 1
                        : 0;
                });
            // SQLite has no boolean type, so the matcher's bool result is mapped to 1 or 0 for use
            // in WHERE clauses.
            connection.CreateFunction<string?, string?, long>(
                "normalized_contains_ci",
                static (source, term) => SearchTextMatcher.NormalizedContains(source, term)
                    ? 1
                    : 0);
            // Returns the matcher's score directly, so SQL can sort or filter by it.
            connection.CreateFunction<string?, string?, long>(
                "fuzzy_score_ci",
                static (source, term) => SearchTextMatcher.FuzzyScore(source, term));
            // The device id is computed once per open and captured by the outpost_device_id
            // function registered below. Every trigger-generated outbox row on this connection
            // therefore carries the same id.
            string? syncDeviceId = null;
            if (IsDatabasePathOverridden)
            {
                // When a path override is active, a fixed identifier is used and
                // NetworkIdentityService is never called for this connection.
                syncDeviceId = "00000000-0000-0000-0000-000000000001";
            }
            else
            {
                try
                {
                    // Any failure in the identity service is swallowed and leaves the id null.
                    // Opening a connection therefore never fails because of device identity.
                    syncDeviceId = new Services.NetworkIdentityService()
                        .EnsureDeviceIdentity()?.DeviceId;
                }
                catch
                {
                    // With a null id, outpost_device_id returns SQL NULL. Outbox rows then store
                    // NULL in device_id, and the payload JSON gets an empty deviceId through
                    // COALESCE.
                    syncDeviceId = null;
                }
            }
            // The argument is ignored; SQL calls pass 0 only because the function takes one
            // parameter. Each call returns a new lowercase-hyphenated GUID. The same function
            // seeds accounting_source_installation_id during initialization.
            connection.CreateFunction<long, string>(
                "outpost_event_id",
                static _ => Guid.NewGuid().ToString("D"));
            // Not static because it captures the local syncDeviceId.
            connection.CreateFunction<long, string?>(
                "outpost_device_id",
                _ => syncDeviceId);
            // Evaluated on each call, so it reflects the suppression depth of the flow running the
            // statement at that moment. Initialize relies on this to keep migrations from writing
            // outbox rows.
            connection.CreateFunction<long, long>(
                "outpost_sync_capture_enabled",
                static _ => IsSyncOutboxCaptureSuppressed
                    ? 0
                    : 1);
            // Used by the outbox trigger SQL to hash payloads and by the legacy-row UPDATE in
            // EnsureNetworkReadinessSchema. Both need this connection's registration to be in
            // place.
            connection.CreateFunction<string?, string?>(
                "outpost_sha256",
                static text => SyncProtocol.SafeSha256Hex(text));
            using (var pragma = connection.CreateCommand())
                    {
                pragma.CommandText =
                    "PRAGMA foreign_keys = ON;"
                    + " PRAGMA busy_timeout = 5000;"
                    + " PRAGMA synchronous = FULL;"
                    + " PRAGMA wal_autocheckpoint = 1000;";
                pragma.ExecuteNonQuery();
            }

            // Only enforced connections get the guard. Unenforced ones, including those opened
            // during Initialize without a completion callback, allow writes freely.
            if (shouldEnforceEntitlement)
            {
                // Arguments, in order: the connection; a business-write predicate that is true
                // only without a completion callback and when DesktopEntitlement.CanBusinessWrite
                // allows; a callback that matches only inserts into audit_log; and the completion
                // callback itself, which may be null.
                EntitlementSqlGuard.Attach(
                    connection,
                    () => completionWrite is null && DesktopEntitlement.CanBusinessWrite(),
                    static (action, table, column) =>
                        action == SqliteInsertActionCode
                            && table == "audit_log",
                    completionWrite);
            }

            return connection;
        }

        /// <summary>
        /// deferred:false starts an immediate transaction, which takes the write lock at BEGIN. A
        /// competing writer is then met, after busy_timeout, at the start instead of at the first
        /// write halfway through the work.
        /// </summary>
        public static SqliteTransaction BeginWriteTransaction(SqliteConnection connection)
        {
            // Null is rejected here instead of failing later inside BeginTransaction.
            if (connection is null)
                throw new ArgumentNullException(nameof(connection));
            return connection.BeginTransaction(deferred: false);
        }

        /// <summary>
        /// FULL waits for writers and readers so that the whole WAL can be copied into the database
        /// file.
        /// </summary>
        public static WalCheckpointResult CheckpointWal()
            => ExecuteWalCheckpoint("FULL");

        /// <summary>
        /// PASSIVE checkpoints as much as it can without waiting on other connections, so a startup
        /// call never blocks.
        /// </summary>
        public static WalCheckpointResult CheckpointWalForStartup()
            => ExecuteWalCheckpoint("PASSIVE");

        /// <summary>
        /// Tries TRUNCATE up to three times and sleeps 120 ms after each busy result, including the
        /// last. The worst case is three attempts plus about 360 ms of sleep, then an exception
        /// that includes the last result.
        /// </summary>
        public static WalCheckpointResult CheckpointWalAndTruncate()
        {
            WalCheckpointResult? result = null;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                result = ExecuteWalCheckpoint("TRUNCATE");
                // Busy 0 means the checkpoint finished. The result is returned at once without
                // further attempts.
                if (result.Busy == 0) return result;
                System.Threading.Thread.Sleep(120);
            }
            // Reached only after all three attempts reported busy. The last result is appended to
            // the message.
            throw new InvalidOperationException(
                "SQLite WAL не вдалося повністю checkpoint/truncate перед завершенням роботи. "
                + result);
        }

        private static WalCheckpointResult ExecuteWalCheckpoint(string mode)
        {
            var result = new WalCheckpointResult { Mode = mode ?? "FULL" };
            // If the database file does not exist, the result is returned without opening a
            // connection, because opening would create an empty database file.
            if (!File.Exists(EffectiveDatabasePath)) return result;
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA wal_checkpoint(" + result.Mode + ");";
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                result.Busy = Convert.ToInt32(reader.GetValue(0));
                result.LogFrames = Convert.ToInt32(reader.GetValue(1));
                result.CheckpointedFrames = Convert.ToInt32(reader.GetValue(2));
            }
            return result;
        }

        /// <summary>
        /// Public entry point for schema creation and migration. The depth counter keeps
        /// entitlement enforcement off for the schema connection, and the finally block lowers it
        /// even if a migration throws.
        /// </summary>
        public static void Initialize()
        {
            SchemaMaintenanceDepth.Value++;
            try
            {
                // Nested Initialize calls from the same flow stack the depth, and each call
                // restores only its own increment.
                InitializeSchemaCore();
            }
            finally
            {
                SchemaMaintenanceDepth.Value--;
            }
        }

        /// <summary>
        /// Backups run before any schema connection is opened, so each one receives the file as it
        /// was before this run's DDL.
        /// </summary>
        private static void InitializeSchemaCore()
        {
            // Each backup helper receives the effective path, so an active path override backs up
            // the override file, not the default one.
            MiniT400DebtSchema.BackupBeforeMigration(EffectiveDatabasePath);
            MiniT400ProductQueueSchema.BackupBeforeMigration(EffectiveDatabasePath);
            AccountingMigrationBackupService.EnsureVerifiedBackup(EffectiveDatabasePath);
            PrroMigrationBackupService.EnsureVerifiedBackup(EffectiveDatabasePath);

            // Local schema maintenance replays historical migrations. Suppress
            // delivery-only outbox capture so startup repair cannot duplicate
            // already-synchronized rows before the user records new data.
            using var schemaMaintenance = SuppressSyncOutboxForCurrentContext();
            // Opened while the schema-maintenance depth is raised, so it carries no entitlement
            // guard unless DesktopEntitlement settings are bypassed elsewhere. The suppression
            // scope above is already active when the first trigger could fire.
            using var conn = OpenConnection();
            // This single command runs the base script. Every later step in this method uses its
            // own command on the same connection.
            using var cmd = conn.CreateCommand();
            // journal_mode WAL is stored in the database file, so setting it on each run is
            // harmless. Because every CREATE uses IF NOT EXISTS, existing tables keep their old
            // shape, which is why later EnsureColumn calls add columns that the script already
            // declares for new files. supplier_payments refers to purchase_sessions before that
            // table is created; SQLite accepts this because foreign keys are checked only when
            // rows are written.
            cmd.CommandText = @"
PRAGMA journal_mode = WAL;

CREATE TABLE IF NOT EXISTS app_meta (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS companies (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS stores (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    company_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(company_id) REFERENCES companies(id)
);

CREATE TABLE IF NOT EXISTS warehouses (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id)
);

CREATE TABLE IF NOT EXISTS cash_registers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id)
);

CREATE TABLE IF NOT EXISTS roles (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS users (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    login TEXT NOT NULL UNIQUE COLLATE NOCASE,
    password_hash TEXT NOT NULL,
    display_name TEXT NOT NULL,
    role_id INTEGER NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    last_login_at TEXT NULL,
    FOREIGN KEY(role_id) REFERENCES roles(id)
);

CREATE TABLE IF NOT EXISTS user_permissions (
    user_id INTEGER NOT NULL,
    permission_key TEXT NOT NULL,
    is_allowed INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY(user_id, permission_key),
    FOREIGN KEY(user_id) REFERENCES users(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS legacy_entity_map (
    source_system TEXT NOT NULL,
    entity_type TEXT NOT NULL,
    source_id TEXT NOT NULL,
    target_id INTEGER NOT NULL,
    source_hash TEXT NULL,
    last_seen_at TEXT NOT NULL,
    last_imported_at TEXT NOT NULL,
    PRIMARY KEY(source_system, entity_type, source_id)
);

CREATE TABLE IF NOT EXISTS legacy_import_runs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    source_system TEXT NOT NULL,
    source_file TEXT NOT NULL,
    source_fingerprint TEXT NULL,
    source_latest_at TEXT NULL,
    options_json TEXT NULL,
    status TEXT NOT NULL,
    summary TEXT NULL,
    backup_path TEXT NULL,
    started_by INTEGER NULL,
    started_at TEXT NOT NULL,
    completed_at TEXT NULL,
    FOREIGN KEY(started_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS product_categories (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    parent_id INTEGER NULL,
    mini_t400_tax_number INTEGER NULL CHECK(mini_t400_tax_number BETWEEN 1 AND 5),
    FOREIGN KEY(parent_id) REFERENCES product_categories(id) ON DELETE SET NULL
);

CREATE TABLE IF NOT EXISTS products (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    internal_code TEXT NULL,
    sku TEXT NULL,
    name TEXT NOT NULL,
    category_id INTEGER NULL,
    unit_name TEXT NOT NULL DEFAULT 'шт',
    purchase_price NUMERIC NOT NULL DEFAULT 0,
    retail_price NUMERIC NOT NULL DEFAULT 0,
    minimum_price NUMERIC NOT NULL DEFAULT 0,
    minimum_stock NUMERIC NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1,
    is_weighted INTEGER NOT NULL DEFAULT 0,
    mini_t400_tax_number INTEGER NOT NULL DEFAULT 2 CHECK(mini_t400_tax_number BETWEEN 1 AND 5),
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(category_id) REFERENCES product_categories(id) ON DELETE SET NULL
);

CREATE TABLE IF NOT EXISTS product_barcodes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    barcode TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    UNIQUE(product_id, barcode)
);

CREATE TABLE IF NOT EXISTS negative_stock_settings (
    id INTEGER PRIMARY KEY CHECK(id=1),
    policy TEXT NOT NULL DEFAULT 'Monitor',
    show_cart_forecast INTEGER NOT NULL DEFAULT 1,
    updated_by INTEGER NULL,
    updated_at TEXT NULL,
    FOREIGN KEY(updated_by) REFERENCES users(id),
    CHECK(policy IN ('Monitor','Warn','Block','AdminOverride'))
);

CREATE TABLE IF NOT EXISTS negative_stock_exceptions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    scope_type TEXT NOT NULL,
    product_id INTEGER NULL,
    category_id INTEGER NULL,
    reason TEXT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    updated_by INTEGER NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    FOREIGN KEY(category_id) REFERENCES product_categories(id) ON DELETE CASCADE,
    FOREIGN KEY(created_by) REFERENCES users(id),
    FOREIGN KEY(updated_by) REFERENCES users(id),
    CHECK(scope_type IN ('Product','Category')),
    CHECK((scope_type='Product' AND product_id IS NOT NULL AND category_id IS NULL) OR
          (scope_type='Category' AND category_id IS NOT NULL AND product_id IS NULL))
);

CREATE TABLE IF NOT EXISTS stock_movements (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    warehouse_id INTEGER NOT NULL,
    movement_type TEXT NOT NULL,
    quantity NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    reference_type TEXT NULL,
    reference_id INTEGER NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS suppliers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    phone TEXT NULL,
    email TEXT NULL,
    address TEXT NULL,
    tax_id TEXT NULL,
    comment TEXT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS supplier_payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    supplier_id INTEGER NOT NULL,
    purchase_session_id INTEGER NULL,
    amount NUMERIC NOT NULL,
    payment_method TEXT NOT NULL,
    cash_movement_id INTEGER NULL,
    comment TEXT NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(supplier_id) REFERENCES suppliers(id),
    FOREIGN KEY(purchase_session_id) REFERENCES purchase_sessions(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS purchases (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    supplier_name TEXT NULL,
    warehouse_id INTEGER NOT NULL,
    document_number TEXT NULL,
    document_date TEXT NOT NULL,
    status TEXT NOT NULL,
    total_cost NUMERIC NOT NULL DEFAULT 0,
    total_retail NUMERIC NOT NULL DEFAULT 0,
    comment TEXT NULL,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS purchase_sessions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    purchase_id INTEGER NOT NULL,
    number TEXT NOT NULL UNIQUE,
    session_date TEXT NOT NULL,
    status TEXT NOT NULL,
    total_cost NUMERIC NOT NULL DEFAULT 0,
    total_retail NUMERIC NOT NULL DEFAULT 0,
    default_markup_percent NUMERIC NOT NULL DEFAULT 30,
    comment TEXT NULL,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(purchase_id) REFERENCES purchases(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS purchase_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    purchase_id INTEGER NOT NULL,
    session_id INTEGER NULL,
    product_id INTEGER NOT NULL,
    quantity NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL,
    markup_percent NUMERIC NOT NULL DEFAULT 30,
    retail_price NUMERIC NOT NULL DEFAULT 0,
    mini_t400_tax_number INTEGER NOT NULL DEFAULT 2 CHECK(mini_t400_tax_number BETWEEN 1 AND 5),
    line_total NUMERIC NOT NULL,
    FOREIGN KEY(purchase_id) REFERENCES purchases(id),
    FOREIGN KEY(session_id) REFERENCES purchase_sessions(id),
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS purchase_session_draft_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    session_id INTEGER NOT NULL,
    product_id INTEGER NULL,
    internal_code TEXT NULL,
    sku TEXT NULL,
    product_name TEXT NOT NULL,
    barcode TEXT NULL,
    category_id INTEGER NULL,
    unit_name TEXT NOT NULL DEFAULT 'шт',
    quantity NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL,
    current_retail_price NUMERIC NOT NULL DEFAULT 0,
    markup_percent NUMERIC NOT NULL DEFAULT 30,
    retail_price NUMERIC NOT NULL DEFAULT 0,
    mini_t400_tax_number INTEGER NOT NULL DEFAULT 2 CHECK(mini_t400_tax_number BETWEEN 1 AND 5),
    book_stock_quantity NUMERIC NULL,
    actual_stock_quantity NUMERIC NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(session_id) REFERENCES purchase_sessions(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(category_id) REFERENCES product_categories(id) ON DELETE SET NULL
);

CREATE TABLE IF NOT EXISTS purchase_session_draft_barcodes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    draft_item_id INTEGER NOT NULL,
    barcode TEXT NOT NULL,
    FOREIGN KEY(draft_item_id) REFERENCES purchase_session_draft_items(id) ON DELETE CASCADE,
    UNIQUE(draft_item_id, barcode)
);

CREATE TABLE IF NOT EXISTS product_price_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    purchase_price NUMERIC NOT NULL DEFAULT 0,
    retail_price NUMERIC NOT NULL DEFAULT 0,
    source_type TEXT NOT NULL,
    reference_id INTEGER NULL,
    changed_by INTEGER NULL,
    changed_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    FOREIGN KEY(changed_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS customers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    phone TEXT NULL,
    email TEXT NULL,
    comment TEXT NULL,
    discount_percent NUMERIC NOT NULL DEFAULT 0,
    credit_allowed INTEGER NOT NULL DEFAULT 1,
    credit_limit NUMERIC NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS sales (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    warehouse_id INTEGER NOT NULL,
    cash_register_id INTEGER NOT NULL,
    customer_id INTEGER NULL,
    status TEXT NOT NULL,
    subtotal NUMERIC NOT NULL DEFAULT 0,
    discount_amount NUMERIC NOT NULL DEFAULT 0,
    total_amount NUMERIC NOT NULL DEFAULT 0,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(cash_register_id) REFERENCES cash_registers(id),
    FOREIGN KEY(customer_id) REFERENCES customers(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS sale_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    product_code TEXT NULL,
    barcode TEXT NULL,
    product_name TEXT NOT NULL DEFAULT '',
    sku TEXT NULL,
    unit_name TEXT NOT NULL DEFAULT 'шт',
    quantity NUMERIC NOT NULL,
    unit_price NUMERIC NOT NULL,
    discount_amount NUMERIC NOT NULL DEFAULT 0,
    line_total NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id)
);

CREATE TABLE IF NOT EXISTS sale_returns (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    sale_id INTEGER NOT NULL,
    warehouse_id INTEGER NOT NULL,
    cash_register_id INTEGER NOT NULL,
    customer_id INTEGER NULL,
    status TEXT NOT NULL,
    total_amount NUMERIC NOT NULL DEFAULT 0,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(cash_register_id) REFERENCES cash_registers(id),
    FOREIGN KEY(customer_id) REFERENCES customers(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS sale_return_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_id INTEGER NOT NULL,
    sale_item_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    product_name TEXT NOT NULL DEFAULT '',
    sku TEXT NULL,
    unit_name TEXT NOT NULL DEFAULT 'шт',
    quantity NUMERIC NOT NULL,
    unit_price NUMERIC NOT NULL,
    discount_amount NUMERIC NOT NULL DEFAULT 0,
    line_total NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    FOREIGN KEY(return_id) REFERENCES sale_returns(id),
    FOREIGN KEY(sale_item_id) REFERENCES sale_items(id),
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS sale_return_payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_id INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(return_id) REFERENCES sale_returns(id)
);

CREATE TABLE IF NOT EXISTS customer_debt_transactions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    transaction_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    sale_id INTEGER NULL,
    payment_type TEXT NULL,
    due_date TEXT NULL,
    comment TEXT NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id),
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS cash_shifts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    cash_register_id INTEGER NOT NULL,
    status TEXT NOT NULL,
    opening_balance NUMERIC NOT NULL DEFAULT 0,
    opened_by INTEGER NOT NULL,
    opened_at TEXT NOT NULL,
    expected_closing_balance NUMERIC NULL,
    actual_closing_balance NUMERIC NULL,
    difference NUMERIC NULL,
    closed_by INTEGER NULL,
    closed_at TEXT NULL,
    FOREIGN KEY(cash_register_id) REFERENCES cash_registers(id),
    FOREIGN KEY(opened_by) REFERENCES users(id),
    FOREIGN KEY(closed_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS cash_movements (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    cash_shift_id INTEGER NOT NULL,
    cash_register_id INTEGER NOT NULL,
    movement_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    reference_type TEXT NULL,
    reference_id INTEGER NULL,
    comment TEXT NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(cash_shift_id) REFERENCES cash_shifts(id),
    FOREIGN KEY(cash_register_id) REFERENCES cash_registers(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS fiscal_shifts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    provider TEXT NOT NULL DEFAULT 'Checkbox',
    local_cash_shift_id INTEGER NULL,
    provider_shift_id TEXT NOT NULL,
    status TEXT NOT NULL,
    serial INTEGER NULL,
    cash_register_fiscal_number TEXT NULL,
    opened_at TEXT NULL,
    closed_at TEXT NULL,
    response_json TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(local_cash_shift_id) REFERENCES cash_shifts(id),
    UNIQUE(provider, provider_shift_id)
);

CREATE TABLE IF NOT EXISTS fiscal_receipts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    provider TEXT NOT NULL DEFAULT 'Checkbox',
    document_type TEXT NOT NULL,
    sale_id INTEGER NULL,
    return_id INTEGER NULL,
    local_cash_shift_id INTEGER NULL,
    provider_shift_id TEXT NULL,
    provider_receipt_id TEXT NULL,
    fiscal_code TEXT NULL,
    fiscal_date TEXT NULL,
    request_id TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'Pending',
    request_json TEXT NULL,
    response_json TEXT NULL,
    attempt_count INTEGER NOT NULL DEFAULT 0,
    last_error TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    next_attempt_at TEXT NULL,
    fiscalized_at TEXT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(return_id) REFERENCES sale_returns(id),
    FOREIGN KEY(local_cash_shift_id) REFERENCES cash_shifts(id),
    CHECK ((sale_id IS NOT NULL AND return_id IS NULL) OR (sale_id IS NULL AND return_id IS NOT NULL))
);

CREATE TABLE IF NOT EXISTS mini_t400_receipts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL UNIQUE,
    status TEXT NOT NULL DEFAULT 'Pending',
    receipt_before INTEGER NULL,
    receipt_after INTEGER NULL,
    last_error TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id)
);

CREATE TABLE IF NOT EXISTS mini_t400_return_receipts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_id INTEGER NOT NULL UNIQUE,
    sale_id INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'Pending',
    receipt_before INTEGER NULL,
    receipt_after INTEGER NULL,
    last_error TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(return_id) REFERENCES sale_returns(id),
    FOREIGN KEY(sale_id) REFERENCES sales(id)
);

CREATE TABLE IF NOT EXISTS mini_t400_product_map (
    product_id INTEGER PRIMARY KEY,
    rro_code INTEGER NOT NULL UNIQUE,
    match_source TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS mini_t400_sync_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NULL,
    rro_code TEXT NOT NULL,
    direction TEXT NOT NULL,
    old_price NUMERIC NULL,
    new_price NUMERIC NULL,
    status TEXT NOT NULL,
    details TEXT NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS audit_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER NULL,
    action TEXT NOT NULL,
    entity_type TEXT NULL,
    entity_id INTEGER NULL,
    details TEXT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS write_offs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    warehouse_id INTEGER NOT NULL,
    reason TEXT NOT NULL,
    comment TEXT NULL,
    status TEXT NOT NULL,
    total_cost NUMERIC NOT NULL DEFAULT 0,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS write_off_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    write_off_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    quantity NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    line_total NUMERIC NOT NULL DEFAULT 0,
    FOREIGN KEY(write_off_id) REFERENCES write_offs(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS inventories (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    warehouse_id INTEGER NOT NULL,
    status TEXT NOT NULL,
    snapshot_at TEXT NOT NULL,
    comment TEXT NULL,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS inventory_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    inventory_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    expected_quantity NUMERIC NOT NULL DEFAULT 0,
    actual_quantity NUMERIC NULL,
    counted_at TEXT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    FOREIGN KEY(inventory_id) REFERENCES inventories(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id),
    UNIQUE(inventory_id, product_id)
);

CREATE TABLE IF NOT EXISTS inventory_posting_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    inventory_id INTEGER NOT NULL REFERENCES inventories(id) ON DELETE CASCADE,
    posted_at TEXT NOT NULL,
    posted_by INTEGER NULL REFERENCES users(id),
    movement_start_id INTEGER NOT NULL,
    movement_end_id INTEGER NOT NULL,
    snapshot_json TEXT NOT NULL,
    is_legacy INTEGER NOT NULL DEFAULT 0,
    cancelled_at TEXT NULL,
    cancelled_by INTEGER NULL REFERENCES users(id),
    cancel_reason TEXT NULL
);
CREATE INDEX IF NOT EXISTS ix_inventory_posting_history ON inventory_posting_history(inventory_id,id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_inventory_posting_active ON inventory_posting_history(inventory_id) WHERE cancelled_at IS NULL;

CREATE INDEX IF NOT EXISTS ix_products_name ON products(name);
CREATE INDEX IF NOT EXISTS ix_products_sku ON products(sku);
CREATE INDEX IF NOT EXISTS ix_product_barcodes_barcode ON product_barcodes(barcode);
CREATE UNIQUE INDEX IF NOT EXISTS ux_negative_stock_exception_product ON negative_stock_exceptions(product_id) WHERE product_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_negative_stock_exception_category ON negative_stock_exceptions(category_id) WHERE category_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_negative_stock_exceptions_active ON negative_stock_exceptions(is_active,scope_type);
CREATE INDEX IF NOT EXISTS ix_stock_movements_product_date ON stock_movements(product_id, created_at);
CREATE INDEX IF NOT EXISTS ix_stock_movements_warehouse_product ON stock_movements(warehouse_id, product_id);
CREATE INDEX IF NOT EXISTS ix_stock_movements_type_date ON stock_movements(movement_type, created_at);
CREATE INDEX IF NOT EXISTS ix_purchases_document_date ON purchases(document_date);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_purchase ON purchase_sessions(purchase_id);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_date ON purchase_sessions(session_date);
CREATE INDEX IF NOT EXISTS ix_purchase_items_purchase ON purchase_items(purchase_id);
CREATE INDEX IF NOT EXISTS ix_purchase_items_product ON purchase_items(product_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_session ON purchase_session_draft_items(session_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_product ON purchase_session_draft_items(product_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_barcode ON purchase_session_draft_items(barcode);
CREATE INDEX IF NOT EXISTS ix_customers_name ON customers(name);
CREATE INDEX IF NOT EXISTS ix_customers_phone ON customers(phone);
CREATE INDEX IF NOT EXISTS ix_sales_created_at ON sales(created_at);
CREATE INDEX IF NOT EXISTS ix_sale_items_sale ON sale_items(sale_id);
CREATE INDEX IF NOT EXISTS ix_sale_items_product ON sale_items(product_id);
CREATE INDEX IF NOT EXISTS ix_payments_sale ON payments(sale_id);
CREATE INDEX IF NOT EXISTS ix_sale_returns_sale ON sale_returns(sale_id);
CREATE INDEX IF NOT EXISTS ix_sale_returns_created_at ON sale_returns(created_at);
CREATE INDEX IF NOT EXISTS ix_sale_return_items_return ON sale_return_items(return_id);
CREATE INDEX IF NOT EXISTS ix_sale_return_items_sale_item ON sale_return_items(sale_item_id);
CREATE INDEX IF NOT EXISTS ix_sale_return_payments_return ON sale_return_payments(return_id);
CREATE INDEX IF NOT EXISTS ix_customer_debt_customer_date ON customer_debt_transactions(customer_id, created_at);
CREATE INDEX IF NOT EXISTS ix_customer_debt_due_date ON customer_debt_transactions(due_date);
CREATE INDEX IF NOT EXISTS ix_cash_shifts_register_date ON cash_shifts(cash_register_id, opened_at);
CREATE UNIQUE INDEX IF NOT EXISTS ux_cash_shifts_open_register ON cash_shifts(cash_register_id) WHERE status='Open';
CREATE INDEX IF NOT EXISTS ix_cash_movements_shift_date ON cash_movements(cash_shift_id, created_at);
CREATE INDEX IF NOT EXISTS ix_cash_movements_reference ON cash_movements(reference_type, reference_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_shifts_local_cash_shift ON fiscal_shifts(local_cash_shift_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_shifts_local_cash_shift ON fiscal_shifts(provider,local_cash_shift_id) WHERE local_cash_shift_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_fiscal_shifts_status ON fiscal_shifts(status, updated_at);
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_receipts_request_id ON fiscal_receipts(request_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_receipts_sale ON fiscal_receipts(provider, sale_id) WHERE sale_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_receipts_return ON fiscal_receipts(provider, return_id) WHERE return_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_fiscal_receipts_status ON fiscal_receipts(status, updated_at);
CREATE INDEX IF NOT EXISTS ix_fiscal_receipts_local_shift_status ON fiscal_receipts(local_cash_shift_id,status,updated_at);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_barcodes_item ON purchase_session_draft_barcodes(draft_item_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_barcodes_code ON purchase_session_draft_barcodes(barcode);
CREATE INDEX IF NOT EXISTS ix_product_price_history_product_date ON product_price_history(product_id, changed_at);
CREATE INDEX IF NOT EXISTS ix_write_offs_created_at ON write_offs(created_at);
CREATE INDEX IF NOT EXISTS ix_write_off_items_document ON write_off_items(write_off_id);
CREATE INDEX IF NOT EXISTS ix_write_off_items_product ON write_off_items(product_id);
CREATE INDEX IF NOT EXISTS ix_inventories_created_at ON inventories(created_at);
CREATE INDEX IF NOT EXISTS ix_inventory_items_document ON inventory_items(inventory_id);
CREATE INDEX IF NOT EXISTS ix_inventory_items_product ON inventory_items(product_id);
CREATE INDEX IF NOT EXISTS ix_audit_log_date ON audit_log(created_at);
CREATE INDEX IF NOT EXISTS ix_audit_log_action_date ON audit_log(action,created_at);
CREATE INDEX IF NOT EXISTS ix_mini_t400_receipts_status ON mini_t400_receipts(status, updated_at);
CREATE INDEX IF NOT EXISTS ix_mini_t400_return_receipts_status ON mini_t400_return_receipts(status, updated_at);
CREATE INDEX IF NOT EXISTS ix_mini_t400_return_receipts_sale ON mini_t400_return_receipts(sale_id, created_at);
CREATE UNIQUE INDEX IF NOT EXISTS ux_mini_t400_product_map_code ON mini_t400_product_map(rro_code);
CREATE INDEX IF NOT EXISTS ix_mini_t400_sync_log_date ON mini_t400_sync_log(created_at);
CREATE INDEX IF NOT EXISTS ix_mini_t400_sync_log_product ON mini_t400_sync_log(product_id, created_at);
";
            // The whole multi-statement batch runs here without a transaction. A failure midway
            // leaves earlier statements applied, and a rerun skips them through IF NOT EXISTS.
            cmd.ExecuteNonQuery();

            // Runs before any step that writes to product_barcodes. On a file with the older
            // barcode constraint, the table is rebuilt here first.
            MigrateBarcodeUniqueness(conn);
            ServiceCatalogPolicy.EnsureSchema(conn);

            // The Seed step below writes roles.code and users.is_super_admin, so these two columns
            // must exist before it runs.
            EnsureColumn(conn, "roles", "code", "TEXT NULL");
            EnsureColumn(conn, "users", "is_super_admin", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(conn, "fiscal_receipts", "fiscal_date", "TEXT NULL");
            EnsureColumn(conn, "fiscal_receipts", "next_attempt_at", "TEXT NULL");
            // On a new file these columns already exist from the base script, so EnsureColumn
            // returns without altering anything.
            EnsureColumn(conn, "fiscal_receipts", "local_cash_shift_id", "INTEGER NULL");
            // Repeats DDL for tables the base script also creates. On files where the tables exist
            // this is a no-op, and it adds the user and legacy-map indexes.
            using (var accessCmd = conn.CreateCommand())
            {
                accessCmd.CommandText = @"
CREATE TABLE IF NOT EXISTS user_permissions (
    user_id INTEGER NOT NULL,
    permission_key TEXT NOT NULL,
    is_allowed INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY(user_id, permission_key),
    FOREIGN KEY(user_id) REFERENCES users(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_user_permissions_user ON user_permissions(user_id);
CREATE TABLE IF NOT EXISTS legacy_entity_map (
    source_system TEXT NOT NULL, entity_type TEXT NOT NULL, source_id TEXT NOT NULL, target_id INTEGER NOT NULL,
    source_hash TEXT NULL, last_seen_at TEXT NOT NULL, last_imported_at TEXT NOT NULL,
    PRIMARY KEY(source_system, entity_type, source_id)
);
CREATE TABLE IF NOT EXISTS legacy_import_runs (
    id INTEGER PRIMARY KEY AUTOINCREMENT, source_system TEXT NOT NULL, source_file TEXT NOT NULL,
    source_fingerprint TEXT NULL, source_latest_at TEXT NULL, options_json TEXT NULL, status TEXT NOT NULL,
    summary TEXT NULL, backup_path TEXT NULL, started_by INTEGER NULL, started_at TEXT NOT NULL, completed_at TEXT NULL,
    FOREIGN KEY(started_by) REFERENCES users(id)
);
CREATE INDEX IF NOT EXISTS ix_legacy_entity_target ON legacy_entity_map(source_system, entity_type, target_id);
CREATE INDEX IF NOT EXISTS ix_legacy_import_runs_date ON legacy_import_runs(started_at);";
                accessCmd.ExecuteNonQuery();
            }
            EnsureColumn(conn, "customers", "is_deleted", "INTEGER NOT NULL DEFAULT 0");
            // SQLite allows ADD COLUMN with a REFERENCES clause only when foreign keys are on if
            // the column's default is NULL. Each foreign-key column added here is nullable with no
            // other default.
            EnsureColumn(conn, "sales", "customer_id", "INTEGER NULL REFERENCES customers(id)");
            EnsureColumn(conn, "customer_debt_transactions", "return_id", "INTEGER NULL REFERENCES sale_returns(id)");
            EnsureColumn(conn, "purchases", "total_retail", "NUMERIC NOT NULL DEFAULT 0");
            // Needed before BackfillSuppliers, which fills this column from supplier_name.
            EnsureColumn(conn, "purchases", "supplier_id", "INTEGER NULL REFERENCES suppliers(id)");
            EnsureColumn(conn, "purchases", "is_hidden", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(conn, "purchase_sessions", "is_hidden", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(conn, "purchase_sessions", "document_number", "TEXT NULL");
            EnsureColumn(conn, "suppliers", "currency_code", "TEXT NOT NULL DEFAULT 'UAH'");
            EnsureColumn(conn, "purchase_sessions", "currency_code", "TEXT NOT NULL DEFAULT 'UAH'");
            // The exchange rate is stored as text with default '1', so existing sessions read as
            // base-currency purchases.
            EnsureColumn(conn, "purchase_sessions", "exchange_rate", "TEXT NOT NULL DEFAULT '1'");
            EnsureColumn(conn, "purchase_sessions", "base_currency_code", "TEXT NOT NULL DEFAULT 'UAH'");
            EnsureColumn(conn, "purchase_items", "foreign_unit_cost", "TEXT NULL");
            EnsureColumn(conn, "purchase_session_draft_items", "foreign_unit_cost", "TEXT NULL");
            EnsureColumn(conn, "cash_movements", "supplier_id", "INTEGER NULL REFERENCES suppliers(id)");
            // Needed before BackfillPurchaseSessions, which finds legacy items by a NULL
            // session_id in this column.
            EnsureColumn(conn, "purchase_items", "session_id", "INTEGER NULL REFERENCES purchase_sessions(id)");
            EnsureColumn(conn, "purchase_items", "markup_percent", "NUMERIC NOT NULL DEFAULT 30");
            // Both internal_code columns must exist before BackfillProductCodes runs a few lines
            // below.
            EnsureColumn(conn, "products", "internal_code", "TEXT NULL");
            EnsureColumn(conn, "purchase_session_draft_items", "internal_code", "TEXT NULL");
            EnsureColumn(conn, "purchase_session_draft_items", "book_stock_quantity", "NUMERIC NULL");
            EnsureColumn(conn, "purchase_session_draft_items", "actual_stock_quantity", "NUMERIC NULL");
            EnsureColumn(
                conn,
                "product_categories",
                "mini_t400_tax_number",
                "INTEGER NULL CHECK(mini_t400_tax_number BETWEEN 1 AND 5)");
            // Existing rows take the default 2, which lies inside the 1 to 5 range the CHECK
            // allows.
            EnsureColumn(
                conn,
                "products",
                "mini_t400_tax_number",
                "INTEGER NOT NULL DEFAULT 2"
                + " CHECK(mini_t400_tax_number BETWEEN 1 AND 5)");
            EnsureColumn(
                conn,
                "purchase_items",
                "mini_t400_tax_number",
                "INTEGER NOT NULL DEFAULT 2"
                + " CHECK(mini_t400_tax_number BETWEEN 1 AND 5)");
            EnsureColumn(
                conn,
                "purchase_session_draft_items",
                "mini_t400_tax_number",
                "INTEGER NOT NULL DEFAULT 2"
                + " CHECK(mini_t400_tax_number BETWEEN 1 AND 5)");
            EnsureColumn(conn, "sale_items", "product_code", "TEXT NULL");
            EnsureColumn(conn, "sale_items", "barcode", "TEXT NULL");
            // Fills empty internal codes before the next block creates ux_products_internal_code.
            // The backfill only issues codes not already present, so it adds no duplicates that
            // would make that unique index fail.
            BackfillProductCodes(conn);
            using (var indexCmd = conn.CreateCommand())
            {
                // Several of these indexes also appear in the base script. IF NOT EXISTS makes the
                // repeats no-ops, and on older files they create indexes that predate the columns
                // added above.
                indexCmd.CommandText = @"CREATE INDEX IF NOT EXISTS ix_customers_deleted ON customers(is_deleted);
CREATE INDEX IF NOT EXISTS ix_customers_picker ON customers(is_deleted, is_active, credit_allowed, name);
CREATE INDEX IF NOT EXISTS ix_sales_customer ON sales(customer_id);
CREATE INDEX IF NOT EXISTS ix_customer_debt_return ON customer_debt_transactions(return_id);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_purchase ON purchase_sessions(purchase_id);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_date ON purchase_sessions(session_date);
CREATE INDEX IF NOT EXISTS ix_purchase_items_session ON purchase_items(session_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_session ON purchase_session_draft_items(session_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_product ON purchase_session_draft_items(product_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_barcode ON purchase_session_draft_items(barcode);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_code ON purchase_session_draft_items(internal_code);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_barcodes_item ON purchase_session_draft_barcodes(draft_item_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_barcodes_code ON purchase_session_draft_barcodes(barcode);
CREATE INDEX IF NOT EXISTS ix_product_price_history_product_date ON product_price_history(product_id, changed_at);
CREATE INDEX IF NOT EXISTS ix_stock_movements_type_date ON stock_movements(movement_type, created_at);
CREATE INDEX IF NOT EXISTS ix_product_barcodes_barcode ON product_barcodes(barcode);
CREATE UNIQUE INDEX IF NOT EXISTS ux_products_internal_code ON products(internal_code) WHERE internal_code IS NOT NULL AND internal_code <> '';";
                indexCmd.ExecuteNonQuery();
            }

            // supplier_payment_allocations rejects amounts of zero or less by casting to REAL.
            // Each payment can be allocated to a given purchase session only once.
            using (var optimizeCmd = conn.CreateCommand())
            {
                optimizeCmd.CommandText = @"
CREATE TABLE IF NOT EXISTS supplier_payment_allocations (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    source_payment_id INTEGER NOT NULL,
    purchase_session_id INTEGER NOT NULL,
    amount NUMERIC NOT NULL CHECK(CAST(amount AS REAL)>0),
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(source_payment_id) REFERENCES supplier_payments(id),
    FOREIGN KEY(purchase_session_id) REFERENCES purchase_sessions(id),
    FOREIGN KEY(user_id) REFERENCES users(id),
    UNIQUE(source_payment_id, purchase_session_id)
);
CREATE INDEX IF NOT EXISTS ix_supplier_payments_supplier_date ON supplier_payments(supplier_id, created_at);
CREATE INDEX IF NOT EXISTS ix_supplier_payments_session ON supplier_payments(purchase_session_id);
CREATE INDEX IF NOT EXISTS ix_supplier_payment_allocations_session ON supplier_payment_allocations(purchase_session_id);
CREATE INDEX IF NOT EXISTS ix_supplier_payment_allocations_source ON supplier_payment_allocations(source_payment_id);
CREATE INDEX IF NOT EXISTS ix_purchases_supplier ON purchases(supplier_id);
CREATE INDEX IF NOT EXISTS ix_cash_movements_supplier ON cash_movements(supplier_id);
CREATE INDEX IF NOT EXISTS ix_cash_movements_created_at ON cash_movements(created_at);
CREATE INDEX IF NOT EXISTS ix_sales_status_created_at ON sales(status, created_at);
CREATE INDEX IF NOT EXISTS ix_sale_returns_status_created_at ON sale_returns(status, created_at);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_status_posted ON purchase_sessions(status, posted_at);
CREATE INDEX IF NOT EXISTS ix_write_offs_status_posted ON write_offs(status, posted_at);
CREATE INDEX IF NOT EXISTS ix_product_price_history_changed_at ON product_price_history(changed_at);";
                optimizeCmd.ExecuteNonQuery();
            }
            // Composite indexes matching specific lookups, such as active products by name, a
            // customer's sales by status and date, and a register's shifts by status with the
            // newest id first.
            using (var optimizeCmd = conn.CreateCommand())
            {
                optimizeCmd.CommandText = @"
CREATE INDEX IF NOT EXISTS ix_products_active_name ON products(is_active, name);
CREATE INDEX IF NOT EXISTS ix_sales_customer_status_created ON sales(customer_id, status, created_at);
CREATE INDEX IF NOT EXISTS ix_payments_type_sale ON payments(payment_type, sale_id);
CREATE INDEX IF NOT EXISTS ix_cash_shifts_register_status_id ON cash_shifts(cash_register_id, status, id DESC);
CREATE INDEX IF NOT EXISTS ix_customer_debt_customer_date_amount ON customer_debt_transactions(customer_id, created_at, amount);";
                optimizeCmd.ExecuteNonQuery();
            }
            // Repeats two fiscal indexes from the base script, so files created before those
            // indexes existed also get them.
            using (var optimizeCmd = conn.CreateCommand())
            {
                optimizeCmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_shifts_local_cash_shift ON fiscal_shifts(provider,local_cash_shift_id) WHERE local_cash_shift_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_fiscal_receipts_local_shift_status ON fiscal_receipts(local_cash_shift_id,status,updated_at);";
                optimizeCmd.ExecuteNonQuery();
            }
            // Depends on fiscal_receipts.local_cash_shift_id, which is ensured above.
            BackfillFiscalReceiptCashShifts(conn);
            // Must follow the purchase_items column additions. Its final UPDATE recomputes totals
            // of all posted sessions on every run.
            BackfillPurchaseSessions(conn);
            BackfillProductPriceHistory(conn);
            BackfillSuppliers(conn);
            // Runs before EnsureNetworkReadinessSchema, so seeded companies, stores and users get
            // sync identities from the bulk backfill there rather than from triggers.
            Seed(conn);
            // Must come before EnsureAccountingConnectorSchema, which adds columns to sync_outbox
            // and reads sync_entity_identity. Both are created here.
            EnsureNetworkReadinessSchema(conn);
            EnsureAccountingConnectorSchema(conn);
            MiniT400DebtSchema.EnsureSchema(conn);
            MiniT400ProductQueueSchema.EnsureSchema(conn);
            EnsureOptionalModulesSchema(conn);
            LoyaltyProgramRepository.EnsureSchema(conn);
            StockTransferRepository.EnsureSchema(conn);
            PayrollRepository.EnsureSchema(conn);
            BatchExpiryRepository.EnsureSchema(conn);
            BatchFlowRepository.EnsureSchema(conn);
            BatchTransferRepository.EnsureSchema(conn);
            ServiceCatalogPolicy.EnsureDocumentGuards(conn);
            InventoryRepository.EnsureWriteOffSchema(conn);
            // Creates fiscal_sale_legs and fiscal_return_legs. The EnsureColumn calls on those
            // tables below need them to exist, because table_info on a missing table returns no
            // rows and the ALTER would fail.
            EnsureFiscalRoutingSchema(conn);
            EExciseSchema.EnsureSchema(conn);

            // V0.3 additions were created before the return fiscal-snapshot contract.
            // SQLite ignores IF NOT EXISTS on existing tables, so keep an explicit one-way migration.
            EnsureColumn(conn, "fiscal_sale_legs", "legal_entity_id_snapshot", "INTEGER NULL");
            // The same snapshot columns are also declared in the CREATE statements, so on files
            // that got the tables in their current shape these calls do nothing.
            EnsureColumn(conn, "fiscal_sale_legs", "provider_type_snapshot", "TEXT NULL");
            EnsureColumn(conn, "fiscal_sale_legs", "provider_config_key_snapshot", "TEXT NULL");
            EnsureColumn(conn, "fiscal_sale_legs", "fiscal_number_snapshot", "TEXT NULL");
            EnsureColumn(conn, "fiscal_return_legs", "legal_entity_id_snapshot", "INTEGER NULL");
            EnsureColumn(conn, "fiscal_return_legs", "provider_type_snapshot", "TEXT NULL");
            EnsureColumn(conn, "fiscal_return_legs", "provider_config_key_snapshot", "TEXT NULL");
            EnsureColumn(conn, "fiscal_return_legs", "fiscal_number_snapshot", "TEXT NULL");
            // The CHECK on negative_stock_settings allows only id 1, so the table holds at most
            // one row. INSERT OR IGNORE keeps any policy already chosen.
            using (var negativeSettingsCommand = conn.CreateCommand())
            {
                negativeSettingsCommand.CommandText = @"
INSERT OR IGNORE INTO negative_stock_settings(id,policy,show_cart_forecast,updated_by,updated_at)
VALUES(1,'Monitor',1,NULL,NULL);";
                negativeSettingsCommand.ExecuteNonQuery();
            }

            // The last step of Initialize. Any exception earlier, such as an identity mismatch in
            // the accounting check, leaves these version values unchanged.
            using (var metaCmd = conn.CreateCommand())
            {
                metaCmd.CommandText =
                    "INSERT OR REPLACE INTO app_meta(key, value) VALUES('schema_version', '0.21.12');" +
                    "\r\nINSERT OR REPLACE INTO app_meta(key, value) VALUES('prro_schema_version', '0.65-unified');" +
                    "\r\nINSERT OR REPLACE INTO app_meta(key, value) VALUES('accounting_connector_schema_version', '1');" +
                    "\r\nINSERT OR REPLACE INTO app_meta(key, value) VALUES('eexcise_schema_version', '0.2-read-sandbox-acceptance');";
                metaCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the accounting columns and tables, seeds connector settings in app_meta once, then
        /// checks the stored identities. It throws if either identity is missing or not a GUID, or
        /// if the store identity no longer matches the first active Store.
        /// </summary>
        private static void EnsureAccountingConnectorSchema(SqliteConnection connection)
        {
            EnsureColumn(connection, "sync_outbox", "source_installation_id", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "source_entity_type", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "source_entity_id", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "source_entity_version", "INTEGER NULL");
            EnsureColumn(connection, "sync_outbox", "document_local_time", "TEXT NULL");
            using (var command = connection.CreateCommand())
            {
                // The INSERT OR IGNORE rows run only on the first call, so the installation id
                // generated by outpost_event_id stays fixed afterwards. The store id is copied
                // from the lowest-id non-deleted Store identity. If none exists, no row is written
                // and the GUID check below throws.
                command.CommandText = @"
CREATE INDEX IF NOT EXISTS ix_sync_outbox_accounting_cursor
ON sync_outbox(contract_name,id);
CREATE INDEX IF NOT EXISTS ix_sync_outbox_accounting_source
ON sync_outbox(source_installation_id,source_entity_type,source_entity_id,source_entity_version);

CREATE TABLE IF NOT EXISTS accounting_history_backfill_runs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    preview_id TEXT NOT NULL,
    source_installation_id TEXT NOT NULL,
    store_global_id TEXT NOT NULL,
    state TEXT NOT NULL,
    from_date_local TEXT NULL,
    sale_count INTEGER NOT NULL DEFAULT 0,
    return_count INTEGER NOT NULL DEFAULT 0,
    purchase_count INTEGER NOT NULL DEFAULT 0,
    supplier_payment_count INTEGER NOT NULL DEFAULT 0,
    debt_payment_count INTEGER NOT NULL DEFAULT 0,
    cash_movement_count INTEGER NOT NULL DEFAULT 0,
    max_sale_id INTEGER NOT NULL DEFAULT 0,
    max_return_id INTEGER NOT NULL DEFAULT 0,
    max_purchase_session_id INTEGER NOT NULL DEFAULT 0,
    max_supplier_payment_id INTEGER NOT NULL DEFAULT 0,
    max_debt_transaction_id INTEGER NOT NULL DEFAULT 0,
    max_cash_movement_id INTEGER NOT NULL DEFAULT 0,
    preview_sha256 TEXT NOT NULL,
    result_sha256 TEXT NULL,
    backup_path TEXT NULL,
    error_message TEXT NULL,
    started_by INTEGER NULL,
    started_at TEXT NOT NULL,
    completed_at TEXT NULL,
    FOREIGN KEY(started_by) REFERENCES users(id),
    CHECK(state IN ('Running','Completed','Failed'))
);
CREATE INDEX IF NOT EXISTS ix_accounting_history_backfill_runs_started
ON accounting_history_backfill_runs(started_at DESC);

INSERT OR IGNORE INTO app_meta(key,value) VALUES('accounting_connector_enabled','0');
INSERT OR IGNORE INTO app_meta(key,value) VALUES('accounting_connector_mode','Disabled');
INSERT OR IGNORE INTO app_meta(key,value) VALUES('accounting_protocol_version','1');
INSERT OR IGNORE INTO app_meta(key,value)
    VALUES('accounting_outbox_contract','outpost.accounting-event');
INSERT OR IGNORE INTO app_meta(key,value) VALUES('accounting_outbox_capture','1');
INSERT OR IGNORE INTO app_meta(key,value)
    VALUES('accounting_source_installation_id',lower(outpost_event_id(0)));
INSERT OR IGNORE INTO app_meta(key,value)
    SELECT 'accounting_store_global_id',lower(global_id)
    FROM sync_entity_identity
    WHERE entity_type='Store' AND deleted_at IS NULL
    ORDER BY local_id LIMIT 1;";
                command.ExecuteNonQuery();
            }

            // Covers files whose accounting_history_backfill_runs table was created before
            // from_date_local existed; CREATE IF NOT EXISTS would not add it.
            EnsureColumn(
                connection,
                "accounting_history_backfill_runs",
                "from_date_local",
                "TEXT NULL");

            string? source, store, currentStore;
            using (var command = connection.CreateCommand())
            {
                // Three scalar subqueries always produce exactly one row. Each column is NULL when
                // its source row is missing, so a false Read here would mean something unexpected.
                command.CommandText = @"
SELECT
  (SELECT value FROM app_meta WHERE key='accounting_source_installation_id'),
  (SELECT value FROM app_meta WHERE key='accounting_store_global_id'),
  (SELECT global_id FROM sync_entity_identity
   WHERE entity_type='Store' AND deleted_at IS NULL ORDER BY local_id LIMIT 1);";
                using var reader = command.ExecuteReader();
                if (!reader.Read())
                    throw new InvalidOperationException(
                        "Не вдалося прочитати ідентичність Accounting Connector.");
                source = reader.IsDBNull(0) ? null : reader.GetString(0);
                store = reader.IsDBNull(1) ? null : reader.GetString(1);
                currentStore = reader.IsDBNull(2) ? null : reader.GetString(2);
            }
            // Guid.TryParse fails on null, so a missing value and a malformed value both throw.
            // The all-zero GUID is rejected as well.
            if (!Guid.TryParse(source, out var sourceGuid) || sourceGuid == Guid.Empty)
                throw new InvalidOperationException(
                    "Accounting Connector не має стабільного SourceInstallationId.");
            if (!Guid.TryParse(store, out var storeGuid) || storeGuid == Guid.Empty)
                throw new InvalidOperationException(
                    "Accounting Connector не має стабільного StoreGlobalId.");
            // Both sides are generated in lowercase hex, and the comparison ignores case anyway.
            // Example: if the Store whose identity was stored is later deleted, the first active
            // Store changes, the values differ, and Initialize stops here.
            if (!string.Equals(store, currentStore, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Ідентичність магазину змінилася. Accounting Connector заблоковано до контрольованого перепідключення.");
        }

        /// <summary>
        /// One batch creates the fiscal routing and native fiscal job tables. Partial unique
        /// indexes allow one default profile per store, one routing rule per store and product or
        /// per store and category, and one job per sale leg or return leg. The CHECKs on
        /// prro_dps_profile_state pin environment, host and port to single values.
        /// </summary>
        private static void EnsureFiscalRoutingSchema(SqliteConnection connection)
        {
            // The batch has no transaction. Every statement uses IF NOT EXISTS, so rerunning after
            // a partial failure only creates what is still missing.
            using var command = connection.CreateCommand();
            command.CommandText = @"
CREATE TABLE IF NOT EXISTS legal_entities (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    entity_type TEXT NOT NULL DEFAULT 'FOP',
    tax_id TEXT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    CHECK(entity_type IN ('FOP','LegalEntity'))
);

CREATE TABLE IF NOT EXISTS fiscal_profiles (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    legal_entity_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    provider_type TEXT NOT NULL DEFAULT 'OutPOStPRRO',
    provider_config_key TEXT NULL,
    fiscal_number TEXT NULL,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    is_default INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(legal_entity_id) REFERENCES legal_entities(id)
);

CREATE TABLE IF NOT EXISTS fiscal_routing_rules (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    scope_type TEXT NOT NULL,
    product_id INTEGER NULL,
    category_id INTEGER NULL,
    fiscal_profile_id INTEGER NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    FOREIGN KEY(category_id) REFERENCES product_categories(id) ON DELETE CASCADE,
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id),
    CHECK(scope_type IN ('Product','Category')),
    CHECK((scope_type='Product' AND product_id IS NOT NULL AND category_id IS NULL) OR
          (scope_type='Category' AND category_id IS NOT NULL AND product_id IS NULL))
);

CREATE TABLE IF NOT EXISTS fiscal_sale_legs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    legal_entity_id_snapshot INTEGER NULL,
    provider_type_snapshot TEXT NULL,
    provider_config_key_snapshot TEXT NULL,
    fiscal_number_snapshot TEXT NULL,
    ordinal INTEGER NOT NULL,
    amount NUMERIC NOT NULL,
    status TEXT NOT NULL DEFAULT 'Planned',
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id) ON DELETE CASCADE,
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id),
    CHECK(status IN ('Planned','Pending','Sending','Done','Error','NeedsReview','Cancelled')),
    UNIQUE(sale_id,fiscal_profile_id),
    UNIQUE(sale_id,ordinal)
);

CREATE TABLE IF NOT EXISTS fiscal_sale_leg_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    leg_id INTEGER NOT NULL,
    sale_item_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    quantity NUMERIC NOT NULL,
    unit_price NUMERIC NOT NULL,
    discount_amount NUMERIC NOT NULL DEFAULT 0,
    line_total NUMERIC NOT NULL,
    route_source TEXT NOT NULL,
    route_rule_id INTEGER NULL,
    FOREIGN KEY(leg_id) REFERENCES fiscal_sale_legs(id) ON DELETE CASCADE,
    FOREIGN KEY(sale_item_id) REFERENCES sale_items(id),
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(route_rule_id) REFERENCES fiscal_routing_rules(id) ON DELETE SET NULL,
    CHECK(route_source IN ('Product','Category','Default')),
    UNIQUE(leg_id,sale_item_id)
);

CREATE TABLE IF NOT EXISTS fiscal_sale_leg_payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    leg_id INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    FOREIGN KEY(leg_id) REFERENCES fiscal_sale_legs(id) ON DELETE CASCADE
);

-- PRRO v0.2: a return is permanently tied to the fiscal leg/profile of the ORIGINAL sale.
-- Current product/category routing rules must never reroute a return to another legal entity.
CREATE TABLE IF NOT EXISTS fiscal_return_legs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_id INTEGER NOT NULL,
    original_sale_leg_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    legal_entity_id_snapshot INTEGER NULL,
    provider_type_snapshot TEXT NULL,
    provider_config_key_snapshot TEXT NULL,
    fiscal_number_snapshot TEXT NULL,
    ordinal INTEGER NOT NULL,
    amount NUMERIC NOT NULL,
    status TEXT NOT NULL DEFAULT 'Planned',
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(return_id) REFERENCES sale_returns(id) ON DELETE CASCADE,
    FOREIGN KEY(original_sale_leg_id) REFERENCES fiscal_sale_legs(id),
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id),
    CHECK(status IN ('Planned','Pending','Sending','Done','Error','NeedsReview','Cancelled')),
    UNIQUE(return_id,original_sale_leg_id),
    UNIQUE(return_id,ordinal)
);

CREATE TABLE IF NOT EXISTS fiscal_return_leg_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_leg_id INTEGER NOT NULL,
    sale_return_item_id INTEGER NOT NULL,
    sale_item_id INTEGER NOT NULL,
    original_sale_leg_item_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    quantity NUMERIC NOT NULL,
    unit_price NUMERIC NOT NULL,
    discount_amount NUMERIC NOT NULL DEFAULT 0,
    line_total NUMERIC NOT NULL,
    FOREIGN KEY(return_leg_id) REFERENCES fiscal_return_legs(id) ON DELETE CASCADE,
    FOREIGN KEY(sale_return_item_id) REFERENCES sale_return_items(id),
    FOREIGN KEY(sale_item_id) REFERENCES sale_items(id),
    FOREIGN KEY(original_sale_leg_item_id) REFERENCES fiscal_sale_leg_items(id),
    FOREIGN KEY(product_id) REFERENCES products(id),
    UNIQUE(return_leg_id,sale_return_item_id)
);

CREATE TABLE IF NOT EXISTS fiscal_return_leg_payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_leg_id INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    FOREIGN KEY(return_leg_id) REFERENCES fiscal_return_legs(id) ON DELETE CASCADE
);

-- Durable execution queue exclusively for the NEW native OutPOSt PRRO.
-- It does not replace legacy fiscal_receipts and does not touch MINI-T400ME queues.
CREATE TABLE IF NOT EXISTS prro_fiscal_jobs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    operation_type TEXT NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    legal_entity_id INTEGER NOT NULL,
    provider_type TEXT NOT NULL,
    provider_config_key TEXT NULL,
    fiscal_number TEXT NULL,
    sale_leg_id INTEGER NULL,
    return_leg_id INTEGER NULL,
    idempotency_key TEXT NOT NULL UNIQUE,
    status TEXT NOT NULL DEFAULT 'Pending',
    attempt_count INTEGER NOT NULL DEFAULT 0,
    external_request_id TEXT NULL,
    fiscal_code TEXT NULL,
    fiscal_receipt_number TEXT NULL,
    last_error TEXT NULL,
    last_transition_note TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    preparing_at TEXT NULL,
    send_started_at TEXT NULL,
    completed_at TEXT NULL,
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id),
    FOREIGN KEY(legal_entity_id) REFERENCES legal_entities(id),
    FOREIGN KEY(sale_leg_id) REFERENCES fiscal_sale_legs(id),
    FOREIGN KEY(return_leg_id) REFERENCES fiscal_return_legs(id),
    CHECK(operation_type IN ('Sale','Return')),
    CHECK(status IN ('Pending','Preparing','Sending','Done','Error','NeedsReview','Cancelled')),
    CHECK((operation_type='Sale' AND sale_leg_id IS NOT NULL AND return_leg_id IS NULL) OR
          (operation_type='Return' AND sale_leg_id IS NULL AND return_leg_id IS NOT NULL))
);

CREATE INDEX IF NOT EXISTS ix_legal_entities_store_active ON legal_entities(store_id,is_active,name);
CREATE INDEX IF NOT EXISTS ix_fiscal_profiles_store_enabled ON fiscal_profiles(store_id,is_enabled,is_default);
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_profiles_default_store ON fiscal_profiles(store_id) WHERE is_default=1;
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_routing_product ON fiscal_routing_rules(store_id,product_id) WHERE product_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_routing_category ON fiscal_routing_rules(store_id,category_id) WHERE category_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_fiscal_routing_profile ON fiscal_routing_rules(fiscal_profile_id,is_active);
CREATE INDEX IF NOT EXISTS ix_fiscal_sale_legs_sale_status ON fiscal_sale_legs(sale_id,status,ordinal);
CREATE INDEX IF NOT EXISTS ix_fiscal_sale_legs_profile_status ON fiscal_sale_legs(fiscal_profile_id,status,updated_at);
CREATE INDEX IF NOT EXISTS ix_fiscal_sale_leg_items_sale_item ON fiscal_sale_leg_items(sale_item_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_sale_leg_payments_leg ON fiscal_sale_leg_payments(leg_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_return_legs_return_status ON fiscal_return_legs(return_id,status,ordinal);
CREATE INDEX IF NOT EXISTS ix_fiscal_return_legs_original ON fiscal_return_legs(original_sale_leg_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_return_leg_items_sale_item ON fiscal_return_leg_items(sale_item_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_return_leg_payments_leg ON fiscal_return_leg_payments(return_leg_id);
CREATE INDEX IF NOT EXISTS ix_prro_fiscal_jobs_status ON prro_fiscal_jobs(provider_type,status,updated_at,id);
CREATE INDEX IF NOT EXISTS ix_prro_fiscal_jobs_sale_leg ON prro_fiscal_jobs(sale_leg_id);
CREATE INDEX IF NOT EXISTS ix_prro_fiscal_jobs_return_leg ON prro_fiscal_jobs(return_leg_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_fiscal_jobs_sale_leg ON prro_fiscal_jobs(sale_leg_id) WHERE sale_leg_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_fiscal_jobs_return_leg ON prro_fiscal_jobs(return_leg_id) WHERE return_leg_id IS NOT NULL;

-- PRRO v0.3: DPS TEST-only runtime state. One row per native fiscal profile.
CREATE TABLE IF NOT EXISTS prro_dps_profile_state (
    fiscal_profile_id INTEGER PRIMARY KEY,
    environment TEXT NOT NULL DEFAULT 'TEST',
    endpoint_host TEXT NOT NULL DEFAULT 'cabinet.tax.gov.ua',
    endpoint_port INTEGER NOT NULL DEFAULT 9443,
    shift_open INTEGER NOT NULL DEFAULT 0,
    next_local_number INTEGER NOT NULL DEFAULT 1,
    signer_public_key_id TEXT NULL,
    last_dps_document_id TEXT NULL,
    last_check_hash TEXT NULL,
    last_status_sync_at TEXT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id) ON DELETE CASCADE,
    CHECK(environment='TEST'),
    CHECK(endpoint_host='cabinet.tax.gov.ua'),
    CHECK(endpoint_port=9443),
    CHECK(next_local_number>=1)
);

-- PRRO v0.3: append-only-ish transport audit. It stores hashes/status, never a private KEP key.
CREATE TABLE IF NOT EXISTS prro_dps_exchanges (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    job_id INTEGER NULL,
    fiscal_profile_id INTEGER NOT NULL,
    attempt_number INTEGER NOT NULL,
    operation_name TEXT NOT NULL,
    local_number INTEGER NULL,
    request_sha256 TEXT NULL,
    signed_sha256 TEXT NULL,
    dps_id TEXT NULL,
    dps_status_code INTEGER NULL,
    dps_error TEXT NULL,
    delivery_state TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    response_at TEXT NULL,
    FOREIGN KEY(job_id) REFERENCES prro_fiscal_jobs(id) ON DELETE SET NULL,
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id),
    CHECK(attempt_number>=1),
    CHECK(delivery_state IN ('Prepared','Sending','Response','Unknown')),
    UNIQUE(job_id,attempt_number)
);

CREATE INDEX IF NOT EXISTS ix_prro_dps_exchanges_job ON prro_dps_exchanges(job_id,attempt_number DESC,id DESC);
CREATE INDEX IF NOT EXISTS ix_prro_dps_exchanges_profile ON prro_dps_exchanges(fiscal_profile_id,created_at,id);
";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Quantities and money in these module tables are stored as TEXT with string defaults such
        /// as '0' and '1'. The CHECKs limit the status, method, scope and discount-type values, and
        /// forbid a transfer whose source and destination warehouse are the same.
        /// </summary>
        private static void EnsureOptionalModulesSchema(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"
CREATE TABLE IF NOT EXISTS replenishment_rules (
    product_id INTEGER PRIMARY KEY,
    supplier_id INTEGER NULL,
    supplier_code TEXT NULL,
    pack_size TEXT NOT NULL DEFAULT '1',
    lead_days INTEGER NOT NULL DEFAULT 1,
    method TEXT NOT NULL DEFAULT 'MinMax',
    minimum_quantity TEXT NOT NULL DEFAULT '0',
    maximum_quantity TEXT NOT NULL DEFAULT '0',
    reorder_point TEXT NOT NULL DEFAULT '0',
    reorder_quantity TEXT NOT NULL DEFAULT '0',
    target_days INTEGER NOT NULL DEFAULT 14,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(supplier_id) REFERENCES suppliers(id),
    CHECK(method IN ('MinMax','ReorderPoint','DaysCover'))
);

CREATE TABLE IF NOT EXISTS supplier_orders (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    supplier_id INTEGER NOT NULL,
    warehouse_id INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'Draft',
    order_date TEXT NOT NULL,
    expected_date TEXT NULL,
    comment TEXT NULL,
    created_by INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    ordered_at TEXT NULL,
    closed_at TEXT NULL,
    FOREIGN KEY(supplier_id) REFERENCES suppliers(id),
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id),
    CHECK(status IN ('Draft','Ordered','PartiallyReceived','Closed','Cancelled'))
);

CREATE TABLE IF NOT EXISTS supplier_order_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    supplier_order_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    ordered_quantity TEXT NOT NULL,
    received_quantity TEXT NOT NULL DEFAULT '0',
    rejected_quantity TEXT NOT NULL DEFAULT '0',
    unit_cost TEXT NOT NULL,
    supplier_code TEXT NULL,
    FOREIGN KEY(supplier_order_id) REFERENCES supplier_orders(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id),
    UNIQUE(supplier_order_id, product_id)
);

CREATE TABLE IF NOT EXISTS stock_transfers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    source_warehouse_id INTEGER NOT NULL,
    destination_warehouse_id INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'Draft',
    comment TEXT NULL,
    created_by INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    dispatched_at TEXT NULL,
    received_at TEXT NULL,
    FOREIGN KEY(source_warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(destination_warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id),
    CHECK(source_warehouse_id<>destination_warehouse_id),
    CHECK(status IN ('Draft','InTransit','PartiallyReceived','Received','Cancelled'))
);

CREATE TABLE IF NOT EXISTS stock_transfer_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    stock_transfer_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    sent_quantity TEXT NOT NULL,
    received_quantity TEXT NOT NULL DEFAULT '0',
    unit_cost TEXT NOT NULL,
    FOREIGN KEY(stock_transfer_id) REFERENCES stock_transfers(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id),
    UNIQUE(stock_transfer_id, product_id)
);

CREATE TABLE IF NOT EXISTS customer_groups (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS customer_group_members (
    customer_id INTEGER PRIMARY KEY,
    customer_group_id INTEGER NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE CASCADE,
    FOREIGN KEY(customer_group_id) REFERENCES customer_groups(id)
);

CREATE TABLE IF NOT EXISTS promotions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    scope_type TEXT NOT NULL DEFAULT 'All',
    scope_id INTEGER NULL,
    discount_type TEXT NOT NULL DEFAULT 'Percent',
    discount_value TEXT NOT NULL,
    minimum_quantity TEXT NOT NULL DEFAULT '1',
    customer_group_id INTEGER NULL,
    promo_code TEXT NULL,
    starts_at TEXT NOT NULL,
    ends_at TEXT NULL,
    created_by INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(customer_group_id) REFERENCES customer_groups(id),
    FOREIGN KEY(created_by) REFERENCES users(id),
    CHECK(scope_type IN ('All','Category','Product')),
    CHECK(discount_type IN ('Percent','Amount','FixedPrice'))
);

CREATE TABLE IF NOT EXISTS sale_promotions (
    sale_id INTEGER NOT NULL,
    promotion_id INTEGER NOT NULL,
    discount_amount TEXT NOT NULL,
    PRIMARY KEY(sale_id,promotion_id),
    FOREIGN KEY(sale_id) REFERENCES sales(id) ON DELETE CASCADE,
    FOREIGN KEY(promotion_id) REFERENCES promotions(id)
);

CREATE TABLE IF NOT EXISTS loyalty_accounts (
    customer_id INTEGER PRIMARY KEY,
    balance TEXT NOT NULL DEFAULT '0',
    updated_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS loyalty_transactions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    transaction_type TEXT NOT NULL,
    amount TEXT NOT NULL,
    sale_id INTEGER NULL,
    comment TEXT NULL,
    user_id INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id),
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS inventory_batches (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    warehouse_id INTEGER NOT NULL,
    batch_number TEXT NULL,
    expiry_date TEXT NOT NULL,
    quantity TEXT NOT NULL,
    unit_cost TEXT NOT NULL DEFAULT '0',
    supplier_id INTEGER NULL,
    purchase_session_id INTEGER NULL,
    comment TEXT NULL,
    created_by INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(supplier_id) REFERENCES suppliers(id),
    FOREIGN KEY(purchase_session_id) REFERENCES purchase_sessions(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS label_print_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    copies INTEGER NOT NULL,
    retail_price TEXT NOT NULL,
    template_code TEXT NOT NULL,
    user_id INTEGER NOT NULL,
    printed_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE INDEX IF NOT EXISTS ix_replenishment_supplier ON replenishment_rules(supplier_id,is_enabled);
CREATE INDEX IF NOT EXISTS ix_supplier_orders_status_date ON supplier_orders(status,order_date);
CREATE INDEX IF NOT EXISTS ix_supplier_order_items_order ON supplier_order_items(supplier_order_id);
CREATE INDEX IF NOT EXISTS ix_stock_transfers_status_date ON stock_transfers(status,created_at);
CREATE INDEX IF NOT EXISTS ix_promotions_active_period ON promotions(is_active,starts_at,ends_at);
CREATE UNIQUE INDEX IF NOT EXISTS ux_promotions_code ON promotions(promo_code) WHERE promo_code IS NOT NULL AND promo_code<>'';
CREATE INDEX IF NOT EXISTS ix_loyalty_transactions_customer_date ON loyalty_transactions(customer_id,created_at);
CREATE INDEX IF NOT EXISTS ix_inventory_batches_expiry ON inventory_batches(expiry_date,warehouse_id,product_id);
CREATE INDEX IF NOT EXISTS ix_label_print_product_date ON label_print_log(product_id,printed_at);";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Creates the sync tables, upgrades sync_outbox, backfills a global identity for every row
        /// of the tracked tables, and recreates three triggers per tracked table. Those triggers
        /// maintain identities and write outbox events.
        /// </summary>
        private static void EnsureNetworkReadinessSchema(SqliteConnection connection)
        {
            // sync_entity_identity maps each entity type and local id to one global id and a
            // revision. The sync_outbox CHECK limits status to five values.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS sync_entity_identity (
    entity_type TEXT NOT NULL,
    local_id INTEGER NOT NULL,
    global_id TEXT NOT NULL,
    revision INTEGER NOT NULL DEFAULT 1,
    origin_store_global_id TEXT NULL,
    updated_at TEXT NOT NULL,
    deleted_at TEXT NULL,
    PRIMARY KEY(entity_type, local_id),
    UNIQUE(entity_type, global_id)
);

CREATE TABLE IF NOT EXISTS sync_outbox (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    event_id TEXT NOT NULL UNIQUE,
    device_id TEXT NULL,
    entity_type TEXT NOT NULL,
    entity_global_id TEXT NOT NULL,
    operation TEXT NOT NULL,
    revision INTEGER NOT NULL,
    payload_json TEXT NOT NULL,
    occurred_at TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'Pending',
    attempt_count INTEGER NOT NULL DEFAULT 0,
    last_attempt_at TEXT NULL,
    next_attempt_at TEXT NULL,
    last_error TEXT NULL,
    sent_at TEXT NULL,
    CHECK(status IN ('Pending','Sending','Retry','Sent','Failed'))
);

CREATE TABLE IF NOT EXISTS sync_inbox (
    event_id TEXT PRIMARY KEY,
    source_device_id TEXT NULL,
    source_store_global_id TEXT NULL,
    payload_sha256 TEXT NULL,
    received_at TEXT NOT NULL,
    applied_at TEXT NULL,
    status TEXT NOT NULL DEFAULT 'Received',
    last_error TEXT NULL,
    CHECK(status IN ('Received','Applying','Applied','NeedsReview','Rejected'))
);

CREATE TABLE IF NOT EXISTS sync_state (
    scope_key TEXT PRIMARY KEY,
    server_cursor TEXT NULL,
    last_push_at TEXT NULL,
    last_pull_at TEXT NULL,
    last_success_at TEXT NULL,
    last_error TEXT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS sync_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    direction TEXT NOT NULL,
    event_id TEXT NULL,
    entity_type TEXT NULL,
    entity_global_id TEXT NULL,
    level TEXT NOT NULL,
    message TEXT NOT NULL,
    created_at TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_sync_identity_global ON sync_entity_identity(global_id);
CREATE INDEX IF NOT EXISTS ix_sync_identity_type_revision ON sync_entity_identity(entity_type, revision);
CREATE INDEX IF NOT EXISTS ix_sync_outbox_status_due ON sync_outbox(status, next_attempt_at, id);
CREATE INDEX IF NOT EXISTS ix_sync_outbox_entity ON sync_outbox(entity_type, entity_global_id, revision);
CREATE INDEX IF NOT EXISTS ix_sync_inbox_status_date ON sync_inbox(status, received_at);
CREATE INDEX IF NOT EXISTS ix_sync_log_date ON sync_log(created_at);

INSERT OR IGNORE INTO app_meta(key,value) VALUES('network_sync_enabled','0');
INSERT OR IGNORE INTO app_meta(key,value) VALUES('network_sync_mode','Disabled');
INSERT OR IGNORE INTO sync_state(scope_key,updated_at) VALUES('default',strftime('%Y-%m-%dT%H:%M:%fZ','now'));
";
                command.ExecuteNonQuery();
            }

            // These columns must exist before the next batch, whose index, trigger and UPDATE
            // refer to them.
            EnsureColumn(connection, "sync_outbox", "event_type", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "contract_name", "TEXT NOT NULL DEFAULT 'outpost.entity-change'");
            EnsureColumn(connection, "sync_outbox", "contract_version", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(connection, "sync_outbox", "store_global_id", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "payload_sha256", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "dedupe_key", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "business_date", "TEXT NULL");

            using (var command = connection.CreateCommand())
            {
                // The trigger fills business_date from occurred_at converted to local time when an
                // insert leaves it empty. The closing UPDATE brings older outbox rows to the same
                // shape: it fills blanks, raises contract_version below 1 to 1, builds event_type
                // as entity_type joined to operation, and hashes payload_json through
                // outpost_sha256.
                command.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ux_sync_outbox_dedupe ON sync_outbox(dedupe_key) WHERE dedupe_key IS NOT NULL AND dedupe_key<>'';
CREATE INDEX IF NOT EXISTS ix_sync_outbox_event_status ON sync_outbox(event_type,status,id);
CREATE INDEX IF NOT EXISTS ix_sync_outbox_contract_date_status ON sync_outbox(contract_name,business_date,status,id);
CREATE TABLE IF NOT EXISTS cloud_day_sync_state (
    business_date TEXT PRIMARY KEY,
    last_local_hash TEXT NULL,
    last_acked_hash TEXT NULL,
    last_attempt_at TEXT NULL,
    last_success_at TEXT NULL,
    status TEXT NOT NULL DEFAULT 'Pending',
    attempt_count INTEGER NOT NULL DEFAULT 0,
    next_attempt_at TEXT NULL,
    last_error TEXT NULL,
    updated_at TEXT NOT NULL,
    CHECK(status IN ('Pending','Sending','Synced','Retry','Failed'))
);
CREATE INDEX IF NOT EXISTS ix_cloud_day_sync_due ON cloud_day_sync_state(status,next_attempt_at,business_date);
CREATE TRIGGER IF NOT EXISTS trg_sync_outbox_business_date
AFTER INSERT ON sync_outbox
WHEN NEW.business_date IS NULL OR NEW.business_date=''
BEGIN
  UPDATE sync_outbox
  SET business_date=date(datetime(NEW.occurred_at,'localtime'))
  WHERE id=NEW.id;
END;
INSERT OR REPLACE INTO app_meta(key,value) VALUES('sync_protocol_version','1');
INSERT OR REPLACE INTO app_meta(key,value) VALUES('sync_payload_contract','outpost.entity-change');
INSERT OR IGNORE INTO app_meta(key,value) VALUES('sync_outbox_capture','1');
UPDATE sync_outbox
SET business_date=CASE WHEN business_date IS NULL OR business_date=''
                       THEN date(datetime(occurred_at,'localtime')) ELSE business_date END,
    contract_name=COALESCE(NULLIF(contract_name,''),'outpost.entity-change'),
    contract_version=CASE WHEN contract_version IS NULL OR contract_version<1 THEN 1 ELSE contract_version END,
    event_type=COALESCE(NULLIF(event_type,''), entity_type || operation),
    payload_sha256=CASE WHEN payload_sha256 IS NULL OR payload_sha256='' THEN outpost_sha256(payload_json) ELSE payload_sha256 END
WHERE business_date IS NULL OR business_date=''
   OR contract_name IS NULL OR contract_name=''
   OR contract_version IS NULL OR contract_version<1
   OR event_type IS NULL OR event_type=''
   OR payload_sha256 IS NULL OR payload_sha256='';";
                command.ExecuteNonQuery();
            }

            // Twenty pairs of entity type and table name. Company and Store come first so that
            // Store identities exist before later tables copy the first Store's global id into
            // origin_store_global_id.
            var tracked = new[]
            {
                new[] { "Company", "companies" },
                new[] { "Store", "stores" },
                new[] { "Warehouse", "warehouses" },
                new[] { "CashRegister", "cash_registers" },
                new[] { "User", "users" },
                new[] { "ProductCategory", "product_categories" },
                new[] { "Product", "products" },
                new[] { "Supplier", "suppliers" },
                new[] { "Customer", "customers" },
                new[] { "Sale", "sales" },
                new[] { "SaleReturn", "sale_returns" },
                new[] { "Purchase", "purchases" },
                new[] { "PurchaseSession", "purchase_sessions" },
                new[] { "StockMovement", "stock_movements" },
                new[] { "CashShift", "cash_shifts" },
                new[] { "CashMovement", "cash_movements" },
                new[] { "SupplierPayment", "supplier_payments" },
                new[] { "DebtTransaction", "customer_debt_transactions" },
                new[] { "WriteOff", "write_offs" },
                new[] { "Inventory", "inventories" }
            };
            // One round-trip timestamp shared by every identity this backfill creates in this run.
            var nowText = DateTime.UtcNow.ToString("O");
            foreach (var item in tracked)
            {
                using var command = connection.CreateCommand();
                // Only rows without an identity are inserted, with revision 1. The global id is
                // made of random hex groups in an 8-4-4-4-12 layout, lowercased. Companies and
                // stores get a NULL origin; other types take the lowest-id Store identity, which
                // is NULL if no store exists yet.
                command.CommandText = "INSERT OR IGNORE INTO sync_entity_identity(entity_type,local_id,global_id,revision,origin_store_global_id,updated_at) " +
                    "SELECT @type,id,lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || " +
                    "hex(randomblob(2)) || '-' || hex(randomblob(6))),1," +
                    (item[0] == "Company" || item[0] == "Store"
                        ? "NULL"
                        : "(SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' ORDER BY local_id LIMIT 1)") +
                    ",@now FROM " + item[1] + " AS source WHERE NOT EXISTS(SELECT 1 FROM sync_entity_identity existing " +
                    "WHERE existing.entity_type=@type AND existing.local_id=source.id);";
                // Only the type and timestamp are parameters. Table names cannot be parameters in
                // SQL, so they are concatenated from the fixed list above.
                command.Parameters.AddWithValue("@type", item[0]);
                command.Parameters.AddWithValue("@now", nowText);
                command.ExecuteNonQuery();
            }

            // Fills origins left NULL by earlier runs. Store rows are included, so every store,
            // the first one too, ends up with the first Store's global id as origin; only
            // companies stay NULL.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE sync_entity_identity
SET origin_store_global_id=(SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' ORDER BY local_id LIMIT 1)
WHERE origin_store_global_id IS NULL AND entity_type<>'Company';";
                command.ExecuteNonQuery();
            }

            // Triggers are dropped and recreated on every Initialize, so their SQL always matches
            // the current BuildSyncOutboxInsertSql output. The hyphen replacement has no effect on
            // the listed table names.
            foreach (var item in tracked)
            {
                var trigger = item[1].Replace("-", "_");
                using var command = connection.CreateCommand();
                // Insert trigger: creates an identity (INSERT OR IGNORE keeps an existing one) and
                // queues a Created event. Update trigger: raises revision by one, clears
                // deleted_at, queues Updated. Delete trigger: raises revision, stamps deleted_at,
                // queues Deleted. Example: updating a product at revision 3 sets revision 4 and
                // queues one ProductUpdated event carrying revision 4.
                command.CommandText =
                    "DROP TRIGGER IF EXISTS sync_identity_" + trigger + "_ai; " +
                    "DROP TRIGGER IF EXISTS sync_identity_" + trigger + "_au; " +
                    "DROP TRIGGER IF EXISTS sync_identity_" + trigger + "_ad; " +
                    "CREATE TRIGGER sync_identity_" + trigger + "_ai AFTER INSERT ON " + item[1] +
                        " BEGIN INSERT OR IGNORE INTO sync_entity_identity(entity_type,local_id,global_id,revision,origin_store_global_id,updated_at) " +
                        "VALUES('" + item[0] + "',NEW.id,lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || " +
                        "hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6))),1," +
                        (item[0] == "Company" || item[0] == "Store"
                            ? "NULL"
                        : "(SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' ORDER BY local_id LIMIT 1)") +
                        ",strftime('%Y-%m-%dT%H:%M:%fZ','now')); " +
                        BuildSyncOutboxInsertSql(item[0], "NEW.id", "Created") + " END; " +
                    "CREATE TRIGGER sync_identity_" + trigger + "_au AFTER UPDATE ON " + item[1] +
                        " BEGIN UPDATE sync_entity_identity SET revision=revision+1,updated_at=strftime('%Y-%m-%dT%H:%M:%fZ','now'),deleted_at=NULL " +
                        "WHERE entity_type='" + item[0] + "' AND local_id=NEW.id; " +
                        BuildSyncOutboxInsertSql(item[0], "NEW.id", "Updated") + " END; " +
                    "CREATE TRIGGER sync_identity_" + trigger + "_ad AFTER DELETE ON " + item[1] +
                        " BEGIN UPDATE sync_entity_identity SET revision=revision+1,updated_at=strftime('%Y-%m-%dT%H:%M:%fZ','now'),deleted_at=strftime('%Y-%m-%dT%H:%M:%fZ','now') " +
                        "WHERE entity_type='" + item[0] + "' AND local_id=OLD.id; " +
                        BuildSyncOutboxInsertSql(item[0], "OLD.id", "Deleted") + " END;";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns a single INSERT OR IGNORE ... SELECT for use inside a trigger body. The JSON
        /// payload is assembled by SQL string concatenation from identity-row values and fixed
        /// literals. Rows are produced only when the identity exists, outpost_sync_capture_enabled
        /// returns 1, and app_meta sync_outbox_capture is '1' or absent.
        /// </summary>
        private static string BuildSyncOutboxInsertSql(string entityType, string localIdExpression, string operation)
        {
            // Example: entity type Product with operation Updated gives the event type
            // ProductUpdated. The same text goes into the payload and into the event_type column.
            var eventType = entityType + operation;
            // Computed in C# when the trigger is built and embedded as a literal. A different
            // policy result takes effect only after Initialize recreates the triggers.
            var authority = SyncProtocol.AuthorityPolicy(entityType);
            // Uses the identity's own origin store and falls back to the lowest-id Store identity
            // when that origin is NULL.
            var storeExpression = "COALESCE(i.origin_store_global_id,(SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' ORDER BY local_id LIMIT 1))";
            // The payload expression appears twice in the INSERT, once as payload_json and once
            // inside outpost_sha256, so the stored hash is computed over the same text that is
            // stored.
            var payloadExpression = "'{\"contract\":\"outpost.entity-change\",\"version\":1"
                + ",\"eventType\":\"" + eventType + "\",\"entityType\":\"" + entityType
                + "\",\"entityGlobalId\":\"' || i.global_id || '\",\"operation\":\"" + operation
                + "\",\"revision\":' || i.revision || ',\"storeGlobalId\":\"' || COALESCE(" + storeExpression
                + ", '') || '\",\"deviceId\":\"' || COALESCE(outpost_device_id(0), '')"
                + " || '\",\"authority\":\"" + authority + "\",\"snapshotMode\":\"DeferredAggregate\"}'";
            // Example: a product with global id ABC at revision 4, updated, gives the key
            // Product:abc:Updated:4. The unique partial index on dedupe_key then makes INSERT OR
            // IGNORE drop a second event for the same entity, operation and revision.
            var dedupeExpression = "'" + entityType + ":' || lower(i.global_id) || ':" + operation + ":' || i.revision";
            return "INSERT OR IGNORE INTO sync_outbox(event_id,device_id,entity_type,entity_global_id,operation,revision,payload_json,occurred_at,status,attempt_count,event_type,contract_name,contract_version,store_global_id,payload_sha256,dedupe_key) " +
                "SELECT outpost_event_id(0),outpost_device_id(0),'" + entityType + "',i.global_id,'" + operation + "',i.revision," +
                payloadExpression + ",strftime('%Y-%m-%dT%H:%M:%fZ','now'),'Pending',0,'" + eventType + "','outpost.entity-change'," +
                "1," + storeExpression + ",outpost_sha256(" + payloadExpression + ")," + dedupeExpression + " " +
                "FROM sync_entity_identity i WHERE i.entity_type='" + entityType + "' AND i.local_id=" + localIdExpression +
                " AND outpost_sync_capture_enabled(0)=1 " +
                "AND COALESCE((SELECT value FROM app_meta WHERE key='sync_outbox_capture'),'1')='1';";
        }

        /// <summary>
        /// Links fiscal receipts that have no cash shift. A receipt is linked only when exactly one
        /// shift of its sale's or return's register has an open time at or before the receipt's
        /// created_at and either no close time or a close time at or after it. With zero or two or
        /// more matching shifts, CASE yields NULL and the receipt stays unlinked.
        /// </summary>
        private static void BackfillFiscalReceiptCashShifts(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            // Two separate UPDATEs handle sale receipts and return receipts. The table's CHECK
            // guarantees that each receipt has exactly one of sale_id or return_id.
            command.CommandText = @"
UPDATE fiscal_receipts
SET local_cash_shift_id=(
    SELECT CASE WHEN COUNT(*)=1 THEN MAX(cs.id) ELSE NULL END
    FROM sales s
    JOIN cash_shifts cs ON cs.cash_register_id=s.cash_register_id
    WHERE s.id=fiscal_receipts.sale_id
      AND fiscal_receipts.created_at>=cs.opened_at
      AND (cs.closed_at IS NULL OR fiscal_receipts.created_at<=cs.closed_at)
)
WHERE local_cash_shift_id IS NULL AND sale_id IS NOT NULL;

UPDATE fiscal_receipts
SET local_cash_shift_id=(
    SELECT CASE WHEN COUNT(*)=1 THEN MAX(cs.id) ELSE NULL END
    FROM sale_returns r
    JOIN cash_shifts cs ON cs.cash_register_id=r.cash_register_id
    WHERE r.id=fiscal_receipts.return_id
      AND fiscal_receipts.created_at>=cs.opened_at
      AND (cs.closed_at IS NULL OR fiscal_receipts.created_at<=cs.closed_at)
)
WHERE local_cash_shift_id IS NULL AND return_id IS NOT NULL;";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Detects the older global-uniqueness form by searching the stored CREATE TABLE text.
        /// Files created from the current script lack that text and return early, so the rebuild
        /// runs at most once per file.
        /// </summary>
        private static void MigrateBarcodeUniqueness(SqliteConnection connection)
        {
            using var check = connection.CreateCommand();
            check.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='product_barcodes';";
            // If the table row is missing, ExecuteScalar yields null. The text becomes empty, the
            // search fails, and the method returns.
            var sql = Convert.ToString(check.ExecuteScalar()) ?? string.Empty;
            if (sql.IndexOf("barcode TEXT NOT NULL UNIQUE", StringComparison.OrdinalIgnoreCase) < 0) return;

            // The copy, drop and rename run in one transaction, so a failure leaves the original
            // table in place.
            using var tx = connection.BeginTransaction();
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            // Rows are copied with their ids. Because the old table allowed each barcode only
            // once, no pair can break the new UNIQUE(product_id, barcode); OR IGNORE only covers
            // that case.
            cmd.CommandText = @"
CREATE TABLE product_barcodes_v067 (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    barcode TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    UNIQUE(product_id, barcode)
);
INSERT OR IGNORE INTO product_barcodes_v067(id, product_id, barcode)
SELECT id, product_id, barcode FROM product_barcodes ORDER BY id;
DROP TABLE product_barcodes;
ALTER TABLE product_barcodes_v067 RENAME TO product_barcodes;";
            cmd.ExecuteNonQuery();
            tx.Commit();
        }

        /// <summary>
        /// Creates supplier rows from free-text purchase supplier names, then links purchases to
        /// them. Both statements share one transaction.
        /// </summary>
        private static void BackfillSuppliers(SqliteConnection connection)
        {
            using var tx = connection.BeginTransaction();
            var now = DateTime.UtcNow.ToString("o");
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // DISTINCT is case-sensitive, but suppliers.name is UNIQUE with NOCASE, so INSERT
                // OR IGNORE keeps only the first of names such as Acme and ACME. Only trimmed,
                // non-empty names are taken.
                cmd.CommandText = @"
INSERT OR IGNORE INTO suppliers(name, phone, email, address, tax_id, comment, is_active, created_at, updated_at)
SELECT DISTINCT TRIM(supplier_name), NULL, NULL, NULL, NULL, NULL, 1, @now, @now
FROM purchases p WHERE supplier_name IS NOT NULL AND TRIM(supplier_name) <> ''
  AND NOT EXISTS (SELECT 1 FROM suppliers s WHERE s.name = TRIM(p.supplier_name) COLLATE NOCASE);";
                cmd.Parameters.AddWithValue("@now", now);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Only purchases without a supplier_id are linked, matching on lower-cased trimmed
                // names and taking the first match. Purchases linked earlier are never changed.
                cmd.CommandText = @"UPDATE purchases SET supplier_id=(SELECT s.id FROM suppliers s WHERE lower(s.name)=lower(TRIM(purchases.supplier_name)) LIMIT 1) WHERE supplier_id IS NULL AND supplier_name IS NOT NULL AND TRIM(supplier_name) <> '';";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// One-time backfill guarded by an app_meta flag. The flag is written in the same
        /// transaction as the history rows, so a failure leaves it unset and the next Initialize
        /// starts the backfill over without partial rows.
        /// </summary>
        private static void BackfillProductPriceHistory(SqliteConnection connection)
        {
            using (var checkCmd = connection.CreateCommand())
            {
                checkCmd.CommandText = "SELECT value FROM app_meta WHERE key='price_history_backfilled_066';";
                var done = Convert.ToString(checkCmd.ExecuteScalar());
                // Any value other than exactly 1, including a missing row, lets the backfill run.
                if (string.Equals(done, "1", StringComparison.Ordinal)) return;
            }

            using var tx = connection.BeginTransaction();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Writes one history row per purchase item, dated by the session's posted time,
                // else its creation time, else the purchase's creation time. Items without a
                // session still get a row through the LEFT JOIN.
                cmd.CommandText = @"
INSERT INTO product_price_history(product_id, purchase_price, retail_price, source_type, reference_id, changed_by, changed_at)
SELECT pi.product_id, pi.unit_cost, pi.retail_price, 'PurchaseSession', pi.session_id, NULL,
       COALESCE(ps.posted_at, ps.created_at, p.created_at)
FROM purchase_items pi
JOIN purchases p ON p.id=pi.purchase_id
LEFT JOIN purchase_sessions ps ON ps.id=pi.session_id
ORDER BY pi.id;";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Then one Initial row per product with its current prices, dated by updated_at.
                cmd.CommandText = @"
INSERT INTO product_price_history(product_id, purchase_price, retail_price, source_type, reference_id, changed_by, changed_at)
SELECT p.id, p.purchase_price, p.retail_price, 'Initial', NULL, NULL, p.updated_at
FROM products p;";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES('price_history_backfilled_066','1');";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Gives every product and unlinked draft item with an empty internal code a unique
        /// five-digit code from 10000 to 99999, avoiding any code or barcode already in use. It
        /// then records the next free code in app_meta. Everything runs in one transaction, so
        /// hitting the end of the range rolls back all codes assigned in this run.
        /// </summary>
        private static void BackfillProductCodes(SqliteConnection connection)
        {
            using var tx = connection.BeginTransaction();
            // Case-insensitive, so a barcode differing only in letter case from a candidate still
            // counts as taken.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // UNION collects internal codes and barcodes from products, drafts and draft
                // barcodes into one set. A new code can then never equal an existing barcode.
                cmd.CommandText = @"SELECT internal_code FROM products WHERE internal_code IS NOT NULL AND internal_code <> ''
UNION
SELECT internal_code FROM purchase_session_draft_items WHERE internal_code IS NOT NULL AND internal_code <> ''
UNION
SELECT barcode FROM product_barcodes WHERE barcode IS NOT NULL AND barcode <> ''
UNION
SELECT barcode FROM purchase_session_draft_items WHERE barcode IS NOT NULL AND barcode <> ''
UNION
SELECT barcode FROM purchase_session_draft_barcodes WHERE barcode IS NOT NULL AND barcode <> '';";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) used.Add(reader.GetString(0));
            }

            var missingProductIds = new List<long>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT id FROM products WHERE internal_code IS NULL OR internal_code='' ORDER BY id;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) missingProductIds.Add(reader.GetInt64(0));
            }

            // One counter serves both loops, so draft codes continue after the last product code.
            // Example: with 10000 and 10001 already used, the first product without a code gets
            // 10002 and the next gets 10003.
            var counter = 10000;
            foreach (var id in missingProductIds)
            {
                while (counter <= 99999 && used.Contains(counter.ToString("D5"))) counter++;
                // Throws once the counter passes 99999. The transaction is then disposed without
                // commit, and no code from this run is kept.
                if (counter > 99999) throw new InvalidOperationException("Вичерпано діапазон 5-значних кодів товарів.");
                var code = counter.ToString("D5");
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE products SET internal_code=@code WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                // The new code is added to the set so later assignments in this run skip it, even
                // though the counter has also moved past it.
                used.Add(code);
                counter++;
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Drafts linked to a product copy that product's code, which the loop above has
                // just filled. They do not use up new numbers.
                cmd.CommandText = @"UPDATE purchase_session_draft_items
SET internal_code=(SELECT p.internal_code FROM products p WHERE p.id=purchase_session_draft_items.product_id)
WHERE product_id IS NOT NULL AND (internal_code IS NULL OR internal_code='');";
                cmd.ExecuteNonQuery();
            }
            var missingDraftIds = new List<long>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Only drafts with no product link and no code get fresh numbers.
                cmd.CommandText = "SELECT id FROM purchase_session_draft_items WHERE product_id IS NULL AND (internal_code IS NULL OR internal_code='') ORDER BY id;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) missingDraftIds.Add(reader.GetInt64(0));
            }
            foreach (var id in missingDraftIds)
            {
                while (counter <= 99999 && used.Contains(counter.ToString("D5"))) counter++;
                if (counter > 99999) throw new InvalidOperationException("Вичерпано діапазон 5-значних кодів товарів.");
                var code = counter.ToString("D5");
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE purchase_session_draft_items SET internal_code=@code WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                used.Add(code);
                counter++;
            }

            // Only five-character numeric entries count. Example: with 10005 and 123456 in use,
            // max is 10005 and the next code becomes 10006. With nothing in range, next stays at
            // 10000.
            var max = 9999;
            foreach (var c in used)
            {
                if (c.Length == 5 && int.TryParse(c, out var n) && n > max) max = n;
            }
            var next = Math.Max(10000, max + 1);
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Written on every Initialize, even when no codes were missing, so it always
                // reflects the largest code in use at the time of this run.
                cmd.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES('next_product_code', @next);";
                cmd.Parameters.AddWithValue("@next", next.ToString());
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Each purchase that has session-less items and no session gets one Posted session that
        /// adopts those items. A final pass then recomputes totals for all posted sessions and all
        /// purchases. All of it runs in one transaction.
        /// </summary>
        private static void BackfillPurchaseSessions(SqliteConnection connection)
        {
            using var tx = connection.BeginTransaction();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
SELECT p.id, p.document_date, COALESCE(p.total_cost, 0), COALESCE(p.total_retail, 0),
       p.created_by, p.created_at, p.posted_at
FROM purchases p
WHERE EXISTS (SELECT 1 FROM purchase_items pi WHERE pi.purchase_id=p.id AND pi.session_id IS NULL)
  AND NOT EXISTS (SELECT 1 FROM purchase_sessions ps WHERE ps.purchase_id=p.id);";
                // Rows are buffered into a list and the reader is closed before any insert, so the
                // query has finished before the tables it reads change.
                var legacy = new List<object[]>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read()) legacy.Add(new object[] { reader.GetInt64(0), reader.GetString(1), reader.GetValue(2), reader.GetValue(3), reader.IsDBNull(4) ? (object?)null : reader.GetInt64(4), reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6) });
                foreach (var row in legacy)
                {
                    long sessionId;
                    using (var insert = connection.CreateCommand())
                    {
                        insert.Transaction = tx;
                        // number is NOT NULL UNIQUE and the final number depends on the new id, so
                        // a placeholder is inserted first. Each row is renamed before the next
                        // insert, so the placeholder never exists twice.
                        insert.CommandText = @"
INSERT INTO purchase_sessions(purchase_id, number, session_date, status, total_cost, total_retail,
                              default_markup_percent, comment, created_by, created_at, posted_at)
VALUES(@purchaseId, 'PENDING-LEGACY', @date, 'Posted', @cost, @retail,
       30, 'Автоматично створено під час оновлення з попередньої версії', @userId, @createdAt, @postedAt);
SELECT last_insert_rowid();";
                        insert.Parameters.AddWithValue("@purchaseId", row[0]);
                        insert.Parameters.AddWithValue("@date", row[1]);
                        insert.Parameters.AddWithValue("@cost", row[2]);
                        insert.Parameters.AddWithValue("@retail", row[3]);
                        insert.Parameters.AddWithValue("@userId", row[4] ?? DBNull.Value);
                        insert.Parameters.AddWithValue("@createdAt", row[5]);
                        // A legacy purchase never posted takes its creation time as the session's
                        // posted time.
                        insert.Parameters.AddWithValue("@postedAt", row[6] ?? row[5]);
                        sessionId = Convert.ToInt64(insert.ExecuteScalar());
                    }
                    using (var number = connection.CreateCommand())
                    {
                        number.Transaction = tx;
                        number.CommandText = "UPDATE purchase_sessions SET number=@number WHERE id=@id;";
                        // Example: session id 42 becomes SES-000042.
                        number.Parameters.AddWithValue("@number", "SES-" + sessionId.ToString("D6"));
                        number.Parameters.AddWithValue("@id", sessionId);
                        number.ExecuteNonQuery();
                    }
                    using (var update = connection.CreateCommand())
                    {
                        update.Transaction = tx;
                        // Markup is derived from the item's prices: (retail / cost - 1) x 100,
                        // rounded to two places and floored at 0. Example: cost 80, retail 100
                        // gives 25.00; retail below cost gives 0; zero cost gives 0.
                        update.CommandText = @"
UPDATE purchase_items
SET session_id=@sessionId,
    markup_percent=CASE WHEN CAST(unit_cost AS REAL) > 0
        THEN ROUND(MAX(0, ((CAST(retail_price AS REAL) / CAST(unit_cost AS REAL)) - 1) * 100), 2)
        ELSE 0 END
WHERE purchase_id=@purchaseId AND session_id IS NULL;";
                        update.Parameters.AddWithValue("@sessionId", sessionId);
                        update.Parameters.AddWithValue("@purchaseId", row[0]);
                        update.ExecuteNonQuery();
                    }
                }
            }

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // IS NOT compares values null-safely, so only sessions and purchases whose stored
                // totals differ from the recomputed sums are rewritten. Example: a posted session
                // with two items at cost 10 and retail 13 gets total_cost 20 and total_retail 26.
                // A purchase then gets the sum over its posted sessions, or 0 if it has none.
                cmd.CommandText = @"
UPDATE purchase_sessions
SET total_cost=COALESCE((SELECT SUM(CAST(pi.quantity AS REAL) * CAST(pi.unit_cost AS REAL))
                         FROM purchase_items pi WHERE pi.session_id=purchase_sessions.id), 0),
    total_retail=COALESCE((SELECT SUM(CAST(pi.quantity AS REAL) * CAST(pi.retail_price AS REAL))
                           FROM purchase_items pi WHERE pi.session_id=purchase_sessions.id), 0)
WHERE status='Posted' AND (
    total_cost IS NOT COALESCE((SELECT SUM(CAST(pi.quantity AS REAL) * CAST(pi.unit_cost AS REAL))
                               FROM purchase_items pi WHERE pi.session_id=purchase_sessions.id), 0)
    OR total_retail IS NOT COALESCE((SELECT SUM(CAST(pi.quantity AS REAL) * CAST(pi.retail_price AS REAL))
                                     FROM purchase_items pi WHERE pi.session_id=purchase_sessions.id), 0));

UPDATE purchases
SET total_cost=COALESCE((SELECT SUM(CAST(ps.total_cost AS REAL)) FROM purchase_sessions ps WHERE ps.purchase_id=purchases.id AND ps.status='Posted'), 0),
    total_retail=COALESCE((SELECT SUM(CAST(ps.total_retail AS REAL)) FROM purchase_sessions ps WHERE ps.purchase_id=purchases.id AND ps.status='Posted'), 0)
WHERE total_cost IS NOT COALESCE((SELECT SUM(CAST(ps.total_cost AS REAL)) FROM purchase_sessions ps WHERE ps.purchase_id=purchases.id AND ps.status='Posted'), 0)
   OR total_retail IS NOT COALESCE((SELECT SUM(CAST(ps.total_retail AS REAL)) FROM purchase_sessions ps WHERE ps.purchase_id=purchases.id AND ps.status='Posted'), 0);";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Keeps three fixed roles with canonical names, creates a starter company chain when no
        /// company exists, and makes sure an administrator account exists. All of it runs in one
        /// transaction.
        /// </summary>
        private static void Seed(SqliteConnection connection)
        {
            using var tx = connection.BeginTransaction();

            Execute(connection, tx, "INSERT OR IGNORE INTO roles(id, name, code) VALUES (1, 'Адмін', 'Admin');");
            Execute(connection, tx, "INSERT OR IGNORE INTO roles(id, name, code) VALUES (2, 'Гість', 'Guest');");
            Execute(connection, tx, "INSERT OR IGNORE INTO roles(id, name, code) VALUES (3, 'Кастом', 'Custom');");
            // These UPDATEs rewrite names and codes every run, so renamed rows with ids 1 to 3 are
            // set back.
            Execute(connection, tx, "UPDATE roles SET name='Адмін', code='Admin' WHERE id=1;");
            Execute(connection, tx, "UPDATE roles SET name='Гість', code='Guest' WHERE id=2;");
            Execute(connection, tx, "UPDATE roles SET name='Кастом', code='Custom' WHERE id=3;");

            var companiesCount = ScalarLong(connection, tx, "SELECT COUNT(*) FROM companies;");
            if (companiesCount == 0)
            {
                Execute(connection, tx, "INSERT INTO companies(name, created_at) VALUES ('Моя компанія', @now);", ("@now", DateTime.UtcNow.ToString("o")));
                // The store, warehouse and register inserts refer to parent id 1, expecting the
                // company and store just inserted into empty tables to receive id 1.
                Execute(connection, tx, "INSERT INTO stores(company_id, name, created_at) VALUES (1, 'Основний магазин', @now);", ("@now", DateTime.UtcNow.ToString("o")));
                Execute(connection, tx, "INSERT INTO warehouses(store_id, name, created_at) VALUES (1, 'Основний склад', @now);", ("@now", DateTime.UtcNow.ToString("o")));
                Execute(connection, tx, "INSERT INTO cash_registers(store_id, name, created_at) VALUES (1, 'Каса 1', @now);", ("@now", DateTime.UtcNow.ToString("o")));
            }

            var usersCount = ScalarLong(connection, tx, "SELECT COUNT(*) FROM users;");
            if (usersCount == 0)
            {
                // Only when no user exists: creates a super-admin with role 1 and a hash of a
                // fixed initial password.
                Execute(connection,
                    tx,
                    @"INSERT INTO users(login, password_hash, display_name, role_id, is_active, is_super_admin, created_at)
                          VALUES ('Адмін', @hash, 'Адміністратор', 1, 1, 1, @now);",
                    ("@hash", PasswordHasher.Hash("0000")),
                    ("@now", DateTime.UtcNow.ToString("o")));
            }
            else if (usersCount == 1 && ScalarLong(connection, tx,
                "SELECT COUNT(*) FROM users WHERE login='admin' AND display_name='Адміністратор';") == 1)
            {
                // A file whose only user is the older default account gets it renamed, moved to
                // role 1, made super-admin, and given the same initial password hash as a new
                // file.
                Execute(connection, tx,
                    "UPDATE users SET login='Адмін', password_hash=@hash, role_id=1, is_super_admin=1 WHERE login='admin';",
                    ("@hash", PasswordHasher.Hash("0000")));
            }
            else if (ScalarLong(connection, tx, "SELECT COUNT(*) FROM users WHERE is_super_admin=1;") == 0)
            {
                // If no super-admin exists, the lowest-id user with role 1 is promoted. With no
                // such user the subquery is NULL and nothing changes.
                Execute(connection, tx,
                    "UPDATE users SET is_super_admin=1, role_id=1 WHERE id=(SELECT id FROM users WHERE role_id=1 ORDER BY id LIMIT 1);");
            }

            tx.Commit();
        }

        private static void EnsureColumn(SqliteConnection connection, string tableName, string columnName, string declaration)
        {
            using (var check = connection.CreateCommand())
            {
                check.CommandText = $"PRAGMA table_info({tableName});";
                using var reader = check.ExecuteReader();
                while (reader.Read())
                {
                    // Column 1 of table_info is the column name. The first match ends the method
                    // without altering the table.
                    if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase)) return;
                }
            }
            using var alter = connection.CreateCommand();
            alter.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {declaration};";
            alter.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs inside the caller's transaction. A NULL result converts to 0 through
        /// Convert.ToInt64.
        /// </summary>
        private static long ScalarLong(SqliteConnection connection, SqliteTransaction tx, string sql)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Runs one statement in the given transaction. A null parameter value is sent as DBNull so
        /// SQLite stores NULL.
        /// </summary>
        private static void Execute(SqliteConnection connection, SqliteTransaction tx, string sql, params (string name, object? value)[] values)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            foreach (var value in values)
                cmd.Parameters.AddWithValue(value.name, value.value ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }
}
