/*
 * Holds fixed values for an accounting connector: the names of probe readiness outcomes, protocol
 * limits, and event type codes plus the name and version of the event contract. Every member is a
 * compile-time constant, so these classes hold no state and need no call order.
 */
using System;

namespace OutPOSt.Infrastructure.Accounting
{
    internal static class AccountingConnectorProbeStates
    {
        public const string Ready = "Ready";
        public const string Unavailable = "Unavailable";
        public const string Invalid = "Invalid";
        public const string Ambiguous = "Ambiguous";
    }

    internal static class AccountingConnectorProtocol
    {
        public const string Version = "1";
        public const int MaximumBatchSize = 5000;
        /// <summary>
        /// 32 * 1024 * 1024 = 33,554,432 bytes (32 MiB), eight times the 4 MiB (4,194,304-byte)
        /// payload limit below.
        /// </summary>
        public const int MaximumResponseBytes = 32 * 1024 * 1024;
        public const int MaximumPayloadBytes = 4 * 1024 * 1024;
    }

    internal static class AccountingEventTypes
    {
        public const string SalePosted = "SALE_POSTED";
        public const string SaleReturnPosted = "SALE_RETURN_POSTED";
        public const string PurchaseSessionPosted = "PURCHASE_SESSION_POSTED";
        public const string SupplierPaymentPosted = "SUPPLIER_PAYMENT_POSTED";
        public const string CustomerDebtPaymentPosted = "CUSTOMER_DEBT_PAYMENT_POSTED";
        public const string CashMovementPosted = "CASH_MOVEMENT_POSTED";
        public const string ContractName = "outpost.accounting-event";
        public const int ContractVersion = 1;
    }
}
