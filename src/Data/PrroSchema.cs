/*
 * Keeps the Native PRRO tables present in the SQLite database before PRRO queries run against it.
 * Open hands out a connection that has already passed EnsureSchema, and callers that hold a
 * connection and transaction call EnsureSchema themselves. EnsureSchema runs one multi-statement
 * script of CREATE ... IF NOT EXISTS statements and records the database path in a static,
 * thread-shared cache. After that, a later call costs a single sqlite_master lookup instead of the
 * whole script. Because every statement is conditional, running the script again on a database
 * that already has the tables creates nothing new.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;

namespace OutPOSt.Data
{
    /// <summary>
    /// Tables of the Native PRRO module beyond the routing, leg and job tables that
    /// Database.Initialize creates. Every PRRO repository calls EnsureSchema before it touches
    /// them; the statements run once per database file and process.
    /// </summary>
    internal static class PrroSchema
    {
        /// <summary>
        /// Process-wide record of database paths whose script has completed, used as a set: the
        /// bool value is always true. Path comparison ignores case, so "C:\Data\pos.db" and
        /// "c:\data\POS.db" share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> Ensured =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The caller owns the returned connection and must dispose it.
        /// </summary>
        public static SqliteConnection Open()
        {
            // The connection comes back from Database.OpenConnection, and EnsureSchema needs it to
            // be usable for commands.
            var connection = Database.OpenConnection();
            // Schema creation can fail after the connection exists, for example when the file is
            // read-only or locked.
            try
            {
                EnsureSchema(connection);
                return connection;
            }
            catch
            {
                // Disposing before rethrowing keeps a failed schema check from leaving an open
                // connection behind. The original exception propagates unchanged.
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Pass tx when the connection already has an active transaction. Microsoft.Data.Sqlite
        /// refuses to run a command on such a connection unless the command is enlisted in that
        /// transaction. The schema statements then commit or roll back together with the caller's
        /// work.
        /// </summary>
        public static void EnsureSchema(SqliteConnection connection, SqliteTransaction tx = null)
        {
            // Fails fast rather than failing later inside CreateCommand.
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            // The cache key is the connection's DataSource. EffectiveDatabasePath is used only
            // when DataSource is null, so a connection to another file is cached under its own
            // path.
            var key = connection.DataSource ?? Database.EffectiveDatabasePath;
            // An uncached path skips the probe and goes straight to the full script.
            if (Ensured.ContainsKey(key))
            {
                // A cached path is re-checked with one cheap lookup, so a database file replaced
                // at the same path (restore, tests) gets its tables again.
                using var check = connection.CreateCommand();
                // Enlisted for the same reason as the script command below: the connection may
                // carry the caller's transaction.
                check.Transaction = tx;
                // Probes only for prro_test_reconciliation_probe_runs, the last table the script
                // creates. Any later table appended to the script, or an earlier table dropped
                // from an existing file, is not detected by this lookup.
                check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='prro_test_reconciliation_probe_runs';";
                // Finding the table ends the call without running the script. A count of zero
                // falls through and reruns the whole script, after which the key is recorded
                // again.
                if (Convert.ToInt64(check.ExecuteScalar()) > 0) return;
            }
            // On an uncached path, and on a cached one whose probe table is gone, the full script
            // runs.
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // All statements go in one ExecuteNonQuery. If one of them fails, the exception
                // escapes before the key is recorded, so the next call tries the full script
                // again.
                command.CommandText = Sql;
                command.ExecuteNonQuery();
            }
            // Recorded only after the script has succeeded. Two threads that both miss the cache
            // may each run the script; the conditional CREATE statements make the second run
            // create nothing.
            Ensured[key] = true;
        }

        /// <summary>
        /// Every statement is conditional, so changing a column, CHECK or default here has no
        /// effect on a database that already has the table. The foreign keys name tables that this
        /// script does not create, such as stores, fiscal_profiles and prro_fiscal_jobs; SQLite
        /// accepts that at creation time. Partial unique indexes allow one active payment route per
        /// store, profile and payment type, one open service job per profile, one Armed session per
        /// fiscal job and one live transport handoff per fiscal job. A 'Debt' payment mapping can
        /// exist only when it is disabled.
        /// </summary>
        private const string Sql = @"
CREATE TABLE IF NOT EXISTS prro_fiscal_tax_groups (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    code TEXT NOT NULL,
    name TEXT NOT NULL,
    vat_mode TEXT NOT NULL DEFAULT 'None',
    vat_rate NUMERIC NULL,
    excise_mode TEXT NOT NULL DEFAULT 'None',
    excise_rate NUMERIC NULL,
    protocol_group_code TEXT NULL,
    protocol_mapping_verified INTEGER NOT NULL DEFAULT 0,
    requires_uktzed INTEGER NOT NULL DEFAULT 0,
    requires_product_barcode INTEGER NOT NULL DEFAULT 0,
    requires_excise_mark INTEGER NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    CHECK(vat_mode IN ('None','IncludedInPrice','External')),
    CHECK(excise_mode IN ('None','IncludedInPrice','External')),
    UNIQUE(store_id, code)
);

CREATE TABLE IF NOT EXISTS prro_store_fiscal_defaults (
    store_id INTEGER PRIMARY KEY,
    tax_group_id INTEGER NULL,
    marking_mode TEXT NOT NULL DEFAULT 'None',
    updated_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(tax_group_id) REFERENCES prro_fiscal_tax_groups(id),
    CHECK(marking_mode IN ('None','Optional','RequiredPerUnit'))
);

CREATE TABLE IF NOT EXISTS prro_category_fiscal_settings (
    store_id INTEGER NOT NULL,
    category_id INTEGER NOT NULL,
    tax_group_id INTEGER NULL,
    inherit_tax_group INTEGER NOT NULL DEFAULT 1,
    uktzed TEXT NULL,
    inherit_uktzed INTEGER NOT NULL DEFAULT 1,
    marking_mode TEXT NOT NULL DEFAULT 'None',
    inherit_marking_mode INTEGER NOT NULL DEFAULT 1,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(store_id, category_id),
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(category_id) REFERENCES product_categories(id) ON DELETE CASCADE,
    FOREIGN KEY(tax_group_id) REFERENCES prro_fiscal_tax_groups(id),
    CHECK(marking_mode IN ('None','Optional','RequiredPerUnit'))
);

CREATE TABLE IF NOT EXISTS prro_product_fiscal_settings (
    store_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    tax_group_id INTEGER NULL,
    inherit_tax_group INTEGER NOT NULL DEFAULT 1,
    uktzed TEXT NULL,
    inherit_uktzed INTEGER NOT NULL DEFAULT 1,
    marking_mode TEXT NOT NULL DEFAULT 'None',
    inherit_marking_mode INTEGER NOT NULL DEFAULT 1,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(store_id, product_id),
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    FOREIGN KEY(tax_group_id) REFERENCES prro_fiscal_tax_groups(id),
    CHECK(marking_mode IN ('None','Optional','RequiredPerUnit'))
);

CREATE TABLE IF NOT EXISTS prro_fiscal_payment_mappings (
    store_id INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    protocol_code TEXT NULL,
    protocol_name TEXT NULL,
    protocol_mapping_verified INTEGER NOT NULL DEFAULT 0,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(store_id, payment_type),
    FOREIGN KEY(store_id) REFERENCES stores(id),
    CHECK(payment_type <> 'Debt' OR is_enabled = 0)
);

CREATE TABLE IF NOT EXISTS prro_fiscal_source_marks (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    operation_type TEXT NOT NULL,
    source_line_id INTEGER NOT NULL,
    ordinal INTEGER NOT NULL,
    mark_code TEXT NOT NULL,
    created_at TEXT NOT NULL,
    CHECK(operation_type IN ('Sale','Return')),
    CHECK(length(trim(mark_code)) > 0),
    UNIQUE(operation_type, source_line_id, ordinal),
    UNIQUE(operation_type, source_line_id, mark_code)
);

CREATE TABLE IF NOT EXISTS prro_fiscal_payload_snapshots (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    fiscal_job_id INTEGER NOT NULL UNIQUE,
    store_id INTEGER NOT NULL,
    operation_type TEXT NOT NULL,
    source_document_id INTEGER NOT NULL,
    fiscal_leg_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    legal_entity_id INTEGER NOT NULL,
    fiscal_number TEXT NULL,
    total_amount NUMERIC NOT NULL,
    status TEXT NOT NULL,
    xml_schema_status TEXT NOT NULL DEFAULT 'Unverified',
    canonical_sha256 TEXT NULL,
    protocol_revision TEXT NULL,
    last_error TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(fiscal_job_id) REFERENCES prro_fiscal_jobs(id) ON DELETE CASCADE,
    CHECK(status IN ('Blocked','Prepared','Frozen'))
);

CREATE TABLE IF NOT EXISTS prro_fiscal_payload_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    snapshot_id INTEGER NOT NULL,
    ordinal INTEGER NOT NULL,
    source_line_id INTEGER NOT NULL,
    original_sale_line_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    product_name TEXT NOT NULL,
    product_barcode TEXT NULL,
    unit_name TEXT NULL,
    quantity NUMERIC NOT NULL,
    unit_price NUMERIC NOT NULL,
    discount_amount NUMERIC NOT NULL,
    line_total NUMERIC NOT NULL,
    tax_group_code TEXT NULL,
    vat_rate NUMERIC NULL,
    vat_mode TEXT NULL,
    excise_rate NUMERIC NULL,
    excise_mode TEXT NULL,
    protocol_group_code TEXT NULL,
    protocol_tax_mapping_verified INTEGER NOT NULL DEFAULT 0,
    uktzed TEXT NULL,
    requires_uktzed INTEGER NOT NULL DEFAULT 0,
    requires_product_barcode INTEGER NOT NULL DEFAULT 0,
    requires_excise_mark INTEGER NOT NULL DEFAULT 0,
    marking_mode TEXT NULL,
    excise_marks TEXT NULL,
    FOREIGN KEY(snapshot_id) REFERENCES prro_fiscal_payload_snapshots(id) ON DELETE CASCADE,
    UNIQUE(snapshot_id, ordinal)
);

CREATE TABLE IF NOT EXISTS prro_fiscal_payload_payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    snapshot_id INTEGER NOT NULL,
    ordinal INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    protocol_code TEXT NULL,
    protocol_name TEXT NULL,
    protocol_mapping_verified INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY(snapshot_id) REFERENCES prro_fiscal_payload_snapshots(id) ON DELETE CASCADE,
    UNIQUE(snapshot_id, ordinal)
);

CREATE TABLE IF NOT EXISTS prro_fiscal_payload_issues (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    snapshot_id INTEGER NOT NULL,
    severity TEXT NOT NULL,
    code TEXT NOT NULL,
    message TEXT NOT NULL,
    source_line_id INTEGER NULL,
    FOREIGN KEY(snapshot_id) REFERENCES prro_fiscal_payload_snapshots(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS prro_payment_fiscal_sagas (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    operation_type TEXT NOT NULL,
    source_document_id INTEGER NOT NULL,
    status TEXT NOT NULL,
    has_card INTEGER NOT NULL DEFAULT 0,
    last_error TEXT NULL,
    last_transition_note TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    completed_at TEXT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    CHECK(operation_type IN ('Sale','Return')),
    UNIQUE(operation_type, source_document_id)
);

CREATE TABLE IF NOT EXISTS prro_payment_fiscal_saga_jobs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    saga_id INTEGER NOT NULL,
    job_kind TEXT NOT NULL,
    job_id INTEGER NOT NULL,
    role TEXT NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(saga_id) REFERENCES prro_payment_fiscal_sagas(id) ON DELETE CASCADE,
    CHECK(job_kind IN ('Acquiring','Fiscal')),
    UNIQUE(job_kind, job_id)
);

CREATE TABLE IF NOT EXISTS prro_fiscal_preparation_runs (
    saga_id INTEGER PRIMARY KEY,
    store_id INTEGER NOT NULL,
    operation_type TEXT NOT NULL,
    source_document_id INTEGER NOT NULL,
    status TEXT NOT NULL,
    total_jobs INTEGER NOT NULL DEFAULT 0,
    frozen_jobs INTEGER NOT NULL DEFAULT 0,
    blocked_jobs INTEGER NOT NULL DEFAULT 0,
    needs_review_jobs INTEGER NOT NULL DEFAULT 0,
    last_error TEXT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(saga_id) REFERENCES prro_payment_fiscal_sagas(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS prro_fiscal_preparation_jobs (
    saga_id INTEGER NOT NULL,
    fiscal_job_id INTEGER NOT NULL,
    payload_snapshot_id INTEGER NULL,
    payload_sha256 TEXT NULL,
    status TEXT NOT NULL,
    last_error TEXT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(saga_id, fiscal_job_id),
    FOREIGN KEY(saga_id) REFERENCES prro_payment_fiscal_sagas(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS prro_cashier_status (
    operation_type TEXT NOT NULL,
    source_document_id INTEGER NOT NULL,
    store_id INTEGER NULL,
    saga_id INTEGER NULL,
    result_kind TEXT NOT NULL,
    workflow_status TEXT NULL,
    message TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(operation_type, source_document_id)
);

CREATE TABLE IF NOT EXISTS prro_merchant_profiles (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    legal_entity_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    provider_key TEXT NOT NULL,
    merchant_label TEXT NULL,
    terminal_label TEXT NULL,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(legal_entity_id) REFERENCES legal_entities(id)
);

CREATE TABLE IF NOT EXISTS prro_payment_routes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    merchant_profile_id INTEGER NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id),
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id),
    FOREIGN KEY(merchant_profile_id) REFERENCES prro_merchant_profiles(id)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_payment_routes_active
    ON prro_payment_routes(store_id, fiscal_profile_id, payment_type) WHERE is_active = 1;

CREATE TABLE IF NOT EXISTS prro_acquiring_jobs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    operation_type TEXT NOT NULL,
    source_job_id INTEGER NULL,
    sale_id INTEGER NULL,
    sale_leg_id INTEGER NULL,
    return_id INTEGER NULL,
    return_leg_id INTEGER NULL,
    fiscal_profile_id INTEGER NOT NULL,
    legal_entity_id INTEGER NOT NULL,
    merchant_profile_id INTEGER NOT NULL,
    provider_key TEXT NOT NULL,
    merchant_label TEXT NULL,
    terminal_label TEXT NULL,
    payment_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    currency TEXT NOT NULL DEFAULT 'UAH',
    idempotency_key TEXT NOT NULL UNIQUE,
    request_fingerprint TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'Pending',
    execution_gate TEXT NOT NULL DEFAULT 'Ready',
    attempt_count INTEGER NOT NULL DEFAULT 0,
    provider_operation_id TEXT NULL,
    approval_code TEXT NULL,
    receipt_reference TEXT NULL,
    provider_status TEXT NULL,
    last_error TEXT NULL,
    last_transition_note TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    preparing_at TEXT NULL,
    send_started_at TEXT NULL,
    completed_at TEXT NULL,
    FOREIGN KEY(merchant_profile_id) REFERENCES prro_merchant_profiles(id),
    FOREIGN KEY(source_job_id) REFERENCES prro_acquiring_jobs(id),
    CHECK(operation_type IN ('Sale','Refund','Reversal')),
    CHECK(status IN ('Pending','Preparing','Sending','Done','Declined','Error','NeedsReview','Cancelled')),
    CHECK(execution_gate IN ('Ready','AwaitFiscal','Blocked')),
    CHECK(amount > 0)
);
CREATE INDEX IF NOT EXISTS ix_prro_acquiring_jobs_store_status ON prro_acquiring_jobs(store_id, status, id);

CREATE TABLE IF NOT EXISTS prro_acquiring_attempts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    job_id INTEGER NOT NULL,
    attempt_number INTEGER NOT NULL,
    idempotency_key TEXT NOT NULL,
    request_fingerprint TEXT NOT NULL,
    delivery_state TEXT NOT NULL,
    provider_operation_id TEXT NULL,
    provider_status TEXT NULL,
    error TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    response_at TEXT NULL,
    FOREIGN KEY(job_id) REFERENCES prro_acquiring_jobs(id) ON DELETE CASCADE,
    CHECK(delivery_state IN ('Prepared','Sending','Response','Unknown','Reconciled')),
    UNIQUE(job_id, attempt_number)
);

CREATE TABLE IF NOT EXISTS prro_native_execution_settings (
    store_id INTEGER PRIMARY KEY,
    simulator_enabled INTEGER NOT NULL DEFAULT 0,
    cashier_preflight_mode TEXT NOT NULL DEFAULT 'Observe',
    lease_seconds INTEGER NOT NULL DEFAULT 90,
    updated_at TEXT NOT NULL,
    CHECK(cashier_preflight_mode IN ('Observe','Block')),
    CHECK(lease_seconds BETWEEN 15 AND 3600)
);

CREATE TABLE IF NOT EXISTS prro_native_shift_state (
    fiscal_profile_id INTEGER PRIMARY KEY,
    store_id INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'Closed',
    shift_token TEXT NULL,
    opened_at TEXT NULL,
    last_x_report_at TEXT NULL,
    closed_at TEXT NULL,
    last_error TEXT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id) ON DELETE CASCADE,
    CHECK(status IN ('Closed','Opening','Open','Closing','NeedsReview'))
);

CREATE TABLE IF NOT EXISTS prro_native_service_jobs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    operation_type TEXT NOT NULL,
    idempotency_key TEXT NOT NULL UNIQUE,
    status TEXT NOT NULL DEFAULT 'Pending',
    simulator_only INTEGER NOT NULL DEFAULT 0,
    last_error TEXT NULL,
    last_transition_note TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    preparing_at TEXT NULL,
    send_started_at TEXT NULL,
    completed_at TEXT NULL,
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id),
    CHECK(operation_type IN ('OpenShift','XReport','ZReport')),
    CHECK(status IN ('Pending','Preparing','Sending','Done','Error','NeedsReview','Cancelled'))
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_native_service_jobs_active
    ON prro_native_service_jobs(fiscal_profile_id) WHERE status IN ('Pending','Preparing','Sending','Error','NeedsReview');

CREATE TABLE IF NOT EXISTS prro_native_profile_leases (
    fiscal_profile_id INTEGER PRIMARY KEY,
    owner TEXT NOT NULL,
    expires_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS prro_chain_anchors (
    fiscal_profile_id INTEGER PRIMARY KEY,
    store_id INTEGER NOT NULL,
    trust_state TEXT NOT NULL DEFAULT 'Unknown',
    anchor_source TEXT NOT NULL DEFAULT 'None',
    confirmed_local_number INTEGER NULL,
    previous_xml_sha256 TEXT NULL,
    dps_id TEXT NULL,
    last_observed_at TEXT NULL,
    last_error TEXT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(fiscal_profile_id) REFERENCES fiscal_profiles(id) ON DELETE CASCADE,
    CHECK(trust_state IN ('Unknown','Trusted','NeedsReview')),
    CHECK(anchor_source IN ('None','LastChkValidated','AcceptedResponse'))
);

CREATE TABLE IF NOT EXISTS prro_check_envelopes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    fiscal_job_id INTEGER NOT NULL UNIQUE,
    store_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    payload_snapshot_id INTEGER NULL,
    payload_sha256 TEXT NULL,
    check_local_number INTEGER NULL,
    previous_xml_sha256 TEXT NULL,
    state TEXT NOT NULL DEFAULT 'Draft',
    block_reason TEXT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(fiscal_job_id) REFERENCES prro_fiscal_jobs(id) ON DELETE CASCADE,
    CHECK(state IN ('Draft','Blocked','Ready','Consumed','NeedsReview'))
);

CREATE TABLE IF NOT EXISTS prro_protocol_activation_state (
    fiscal_profile_id INTEGER PRIMARY KEY,
    store_id INTEGER NOT NULL,
    state TEXT NOT NULL,
    block_reason TEXT NULL,
    contract_fingerprint TEXT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS prro_protocol_activation_events (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    previous_state TEXT NULL,
    new_state TEXT NOT NULL,
    contract_fingerprint TEXT NULL,
    details TEXT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS prro_execution_plan_state (
    fiscal_job_id INTEGER PRIMARY KEY,
    store_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    state TEXT NOT NULL,
    plan_sha256 TEXT NOT NULL,
    contract_fingerprint TEXT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS prro_execution_plan_events (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_job_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    previous_state TEXT NULL,
    new_state TEXT NOT NULL,
    previous_plan_sha256 TEXT NULL,
    new_plan_sha256 TEXT NOT NULL,
    contract_fingerprint TEXT NULL,
    details TEXT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS prro_execution_evidence (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_job_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    evidence_state TEXT NOT NULL,
    evidence_sha256 TEXT NOT NULL,
    plan_sha256 TEXT NULL,
    contract_fingerprint TEXT NULL,
    block_reason TEXT NULL,
    canonical_evidence TEXT NOT NULL,
    captured_at TEXT NOT NULL,
    CHECK(length(evidence_sha256) = 64)
);
CREATE INDEX IF NOT EXISTS ix_prro_execution_evidence_job ON prro_execution_evidence(fiscal_job_id, id DESC);

CREATE TABLE IF NOT EXISTS prro_execution_sessions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_job_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    session_nonce TEXT NOT NULL UNIQUE,
    evidence_sha256 TEXT NOT NULL,
    plan_sha256 TEXT NOT NULL,
    contract_fingerprint TEXT NOT NULL,
    state TEXT NOT NULL,
    armed_by_user_id INTEGER NOT NULL,
    armed_at TEXT NOT NULL,
    expires_at TEXT NOT NULL,
    consumed_at TEXT NULL,
    invalidated_at TEXT NULL,
    reason TEXT NULL,
    CHECK(state IN ('Armed','Consumed','Expired','Invalidated','Cancelled','NeedsReview'))
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_execution_sessions_armed ON prro_execution_sessions(fiscal_job_id) WHERE state = 'Armed';

CREATE TABLE IF NOT EXISTS prro_execution_session_events (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_job_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    session_id INTEGER NULL,
    event_type TEXT NOT NULL,
    details TEXT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS prro_native_transport_handoffs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_job_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    session_id INTEGER NOT NULL UNIQUE,
    session_nonce TEXT NOT NULL,
    evidence_sha256 TEXT NOT NULL,
    plan_sha256 TEXT NOT NULL,
    contract_fingerprint TEXT NOT NULL,
    payload_sha256 TEXT NOT NULL,
    envelope_id INTEGER NOT NULL,
    check_local_number INTEGER NOT NULL,
    previous_xml_sha256 TEXT NULL,
    state TEXT NOT NULL DEFAULT 'Prepared',
    prepared_by_user_id INTEGER NOT NULL,
    prepared_at TEXT NOT NULL,
    transport_started_at TEXT NULL,
    cancelled_at TEXT NULL,
    request_sha256 TEXT NULL,
    reason TEXT NULL,
    FOREIGN KEY(session_id) REFERENCES prro_execution_sessions(id),
    CHECK(state IN ('Prepared','TransportStarted','Cancelled','NeedsReview','Completed')),
    CHECK(check_local_number > 0)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_prro_native_transport_handoffs_live
    ON prro_native_transport_handoffs(fiscal_job_id) WHERE state IN ('Prepared','TransportStarted','NeedsReview');

CREATE TABLE IF NOT EXISTS prro_native_transport_handoff_events (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    fiscal_job_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    handoff_id INTEGER NULL,
    event_type TEXT NOT NULL,
    details TEXT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS prro_native_transport_results (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    handoff_id INTEGER NOT NULL UNIQUE,
    store_id INTEGER NOT NULL,
    fiscal_job_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    executed_by_user_id INTEGER NOT NULL,
    classification TEXT NOT NULL,
    dps_status_code INTEGER NULL,
    external_request_id TEXT NULL,
    fiscal_code TEXT NULL,
    fiscal_receipt_number TEXT NULL,
    request_sha256 TEXT NOT NULL,
    response_sha256 TEXT NULL,
    accepted_xml_sha256 TEXT NULL,
    dps_id TEXT NULL,
    chain_proof_verified INTEGER NOT NULL DEFAULT 0,
    remote_save_definitively_false INTEGER NOT NULL DEFAULT 0,
    message TEXT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(handoff_id) REFERENCES prro_native_transport_handoffs(id),
    CHECK(classification IN ('Accepted','RejectedNoSave','NeedsReview')),
    CHECK(length(request_sha256) = 64)
);

CREATE TABLE IF NOT EXISTS prro_dps_test_profile_snapshots (
    fiscal_profile_id INTEGER PRIMARY KEY,
    store_id INTEGER NOT NULL,
    status_rro_code INTEGER NULL,
    remote_open_shift INTEGER NULL,
    remote_online INTEGER NULL,
    last_signer TEXT NULL,
    info_rro_code INTEGER NULL,
    last_check_code INTEGER NULL,
    ping_code INTEGER NULL,
    ping_success INTEGER NOT NULL DEFAULT 0,
    last_error TEXT NULL,
    last_probe_at TEXT NULL,
    last_open_shift_at TEXT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS prro_test_reconciliation_probe_runs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    case_id INTEGER NOT NULL,
    handoff_id INTEGER NOT NULL,
    store_id INTEGER NOT NULL,
    fiscal_profile_id INTEGER NOT NULL,
    environment TEXT NOT NULL DEFAULT 'TEST',
    probe_kind TEXT NOT NULL,
    adapter_id TEXT NULL,
    endpoint_display TEXT NULL,
    run_state TEXT NOT NULL,
    preview_decision TEXT NOT NULL,
    last_chk_status_code INTEGER NULL,
    status_rro_status_code INTEGER NULL,
    remote_document_found INTEGER NULL,
    observed_local_number INTEGER NULL,
    observed_xml_sha256 TEXT NULL,
    document_identity_verified INTEGER NOT NULL DEFAULT 0,
    observed_fiscal_number TEXT NULL,
    observed_previous_xml_sha256 TEXT NULL,
    observed_document_type TEXT NULL,
    observed_fiscal_document_number TEXT NULL,
    data_sign_signature_verified INTEGER NOT NULL DEFAULT 0,
    chain_proof_verified INTEGER NOT NULL DEFAULT 0,
    open_shift INTEGER NULL,
    online INTEGER NULL,
    last_signer TEXT NULL,
    evidence_sha256 TEXT NULL,
    message TEXT NULL,
    created_by_user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    CHECK(environment = 'TEST')
);
";
    }
}
