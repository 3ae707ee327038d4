using System;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// SQLite authorizer that refuses business writes on a connection unless the entitlement allows
    /// them. Reads, transactions, functions, pragmas, statistics and temp-schema work always pass.
    /// A write passes when it is one of the always-allowed writes (for example audit rows), when
    /// the business-write entitlement holds, or when the connection's completion policy allows it.
    /// A refused write fails with a SqliteException ("not authorized").
    /// </summary>
    internal static class EntitlementSqlGuard
    {
        internal const int SqliteOk = 0;
        internal const int SqliteDeny = 1;

        /// <param name="canBusinessWrite">Read at every check, so a changed entitlement applies at once.</param>
        /// <param name="alwaysAllowed">(action, table, column) writes that pass regardless of entitlement.</param>
        /// <param name="completionWrite">(action, table, column, trigger) writes of one completion flow.</param>
        internal static void Attach(
            SqliteConnection connection,
            Func<bool> canBusinessWrite,
            Func<int, string, string, bool> alwaysAllowed,
            Func<int, string, string, string, bool> completionWrite)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (canBusinessWrite == null) throw new ArgumentNullException("canBusinessWrite");
            strdelegate_authorizer authorizer = (state, action, first, second, database, trigger) =>
                Authorize(action, first, second, database, trigger, canBusinessWrite, alwaysAllowed, completionWrite);
            int rc = raw.sqlite3_set_authorizer(connection.Handle, authorizer, null);
            if (rc != raw.SQLITE_OK)
                throw new InvalidOperationException("SQLite authorizer could not be attached: " + rc);
        }

        internal static int Authorize(
            int action, string first, string second, string database, string trigger,
            Func<bool> canBusinessWrite,
            Func<int, string, string, bool> alwaysAllowed,
            Func<int, string, string, string, bool> completionWrite)
        {
            try
            {
                if (!IsBusinessWrite(action, database)) return SqliteOk;
                if (alwaysAllowed != null && alwaysAllowed(action, first, second)) return SqliteOk;
                if (canBusinessWrite()) return SqliteOk;
                if (completionWrite != null && completionWrite(action, first, second, trigger)) return SqliteOk;
                return SqliteDeny;
            }
            catch
            {
                // A failing policy never lets a write through.
                return SqliteDeny;
            }
        }

        /// <summary>Writes to the main (or an attached) database and schema changes; temp objects are not business data.</summary>
        internal static bool IsBusinessWrite(int action, string database)
        {
            if (string.Equals(database, "temp", StringComparison.OrdinalIgnoreCase)) return false;
            switch (action)
            {
                case raw.SQLITE_CREATE_INDEX:
                case raw.SQLITE_CREATE_TABLE:
                case raw.SQLITE_CREATE_TRIGGER:
                case raw.SQLITE_CREATE_VIEW:
                case raw.SQLITE_DELETE:
                case raw.SQLITE_DROP_INDEX:
                case raw.SQLITE_DROP_TABLE:
                case raw.SQLITE_DROP_TRIGGER:
                case raw.SQLITE_DROP_VIEW:
                case raw.SQLITE_INSERT:
                case raw.SQLITE_UPDATE:
                case raw.SQLITE_ATTACH:
                case raw.SQLITE_ALTER_TABLE:
                case raw.SQLITE_CREATE_VTABLE:
                case raw.SQLITE_DROP_VTABLE:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Narrow write policies of the completion flows that must finish even without a business-write
    /// entitlement (a receipt already sent to the fiscal device, a shift being closed, the login
    /// stamp). Each is (action, table, column, trigger) → allowed.
    /// </summary>
    internal static class EntitlementCompletionPolicy
    {
        private const int Insert = 18;
        private const int Update = 23;

        /// <summary>The login stamp of the user.</summary>
        internal static readonly Func<int, string, string, string, bool> Authentication =
            (action, table, column, trigger) =>
                SyncBookkeeping(action, table, trigger) ||
                action == Update && table == "users" && column == "last_login_at";

        /// <summary>Closing the shift: its closing figures, never who or when opened it.</summary>
        internal static readonly Func<int, string, string, string, bool> CashShiftClose =
            (action, table, column, trigger) =>
                SyncBookkeeping(action, table, trigger) ||
                action == Update && table == "cash_shifts" &&
                (column == "status" || column == "expected_closing_balance" || column == "actual_closing_balance" ||
                 column == "difference" || column == "closed_by" || column == "closed_at");

        /// <summary>State of a CheckBox receipt or shift already created; the link to the document stays fixed.</summary>
        internal static readonly Func<int, string, string, string, bool> CheckboxFiscalReceipt =
            (action, table, column, trigger) =>
                SyncBookkeeping(action, table, trigger) ||
                action == Update && table == "fiscal_receipts" &&
                column != "id" && column != "sale_id" && column != "return_id" && column != "document_type" &&
                column != "request_id" && column != "created_at" ||
                action == Update && table == "fiscal_shifts" &&
                column != "id" && column != "provider" && column != "provider_shift_id" && column != "created_at";

        /// <summary>Recording a CheckBox shift that the provider already has open.</summary>
        internal static readonly Func<int, string, string, string, bool> CheckboxLegacyShiftRecovery =
            (action, table, column, trigger) =>
                SyncBookkeeping(action, table, trigger) ||
                action == Insert && table == "fiscal_shifts";

        /// <summary>
        /// State of a MINI T400 receipt already queued; the debt record follows only through the
        /// schema trigger that mirrors the receipt state.
        /// </summary>
        internal static readonly Func<int, string, string, string, bool> MiniFiscalReceipt =
            (action, table, column, trigger) =>
                SyncBookkeeping(action, table, trigger) ||
                action == Update && (table == "mini_t400_receipts" || table == "mini_t400_return_receipts") &&
                (column == "status" || column == "receipt_before" || column == "receipt_after" ||
                 column == "last_error" || column == "updated_at") ||
                action == Update && table == "mini_t400_deferred_debt_sales" && column == "status" &&
                trigger == "mini_debt_receipt_state";

        /// <summary>Identity and outbox rows that the sync triggers write for an allowed change.</summary>
        private static bool SyncBookkeeping(int action, string table, string trigger)
        {
            if (string.IsNullOrEmpty(trigger)) return false;
            bool syncTrigger = trigger.StartsWith("sync_identity_", StringComparison.Ordinal) ||
                               trigger.StartsWith("trg_sync_outbox", StringComparison.Ordinal);
            return syncTrigger && (action == Insert || action == Update) &&
                   (table == "sync_entity_identity" || table == "sync_outbox");
        }
    }
}
