/*
 * Describes the cloud sync setup and the data it sends. There is an on/off setting and a device
 * token kept separately. A snapshot is built from daily totals, operational counters and optional
 * detail lists, and it carries a batch id, capture time, schema version, identity, currency and
 * payload hash. Per-day sync state compares the latest local hash with the last acknowledged one
 * to tell whether a day still needs sending, and a backfill preview sums a date range and lists
 * the pending days.
 */
namespace OutPOSt.Models
{
    public sealed class CloudSyncSettings
    {
        /// <summary>
        /// Enabled is the only setting here; the device token is kept apart in CloudSyncSecrets.
        /// </summary>
        public bool Enabled { get; set; }
    }

    public sealed class CloudSyncSecrets
    {
        public string DeviceToken { get; set; }
    }

    public sealed class CloudDailyMetric
    {
        /// <summary>
        /// The date is kept as a string, not a DateTime, so its text format is set by whatever code
        /// fills it.
        /// </summary>
        public string Date { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal CashTotal { get; set; }
        public decimal CardTotal { get; set; }
        public decimal DebtTotal { get; set; }
        public decimal ReturnTotal { get; set; }
        public int ReceiptCount { get; set; }
        public decimal PurchaseTotal { get; set; }
        public decimal InventoryCost { get; set; }
        public decimal RetailInventoryValue { get; set; }
        public decimal PotentialMargin { get; set; }
        public decimal CustomerDebt { get; set; }
        public decimal OverdueCustomerDebt { get; set; }
        public decimal SupplierDebt { get; set; }
        public decimal DebtCreatedTotal { get; set; }
        public decimal DebtPaidTotal { get; set; }
        public int ActiveProductCount { get; set; }
        public int DeadStockCount { get; set; }
        public decimal DeadStockCost { get; set; }
        public int NegativeStockCount { get; set; }
        public int LowStockCount { get; set; }
        public int OutOfStockCount { get; set; }
    }

    /// <summary>
    /// Open shifts, expected cash, fiscal and mini queues split into pending and needing review,
    /// and a nullable last backup time in UTC.
    /// </summary>
    public sealed class CloudOperationsMetric
    {
        public int OpenShiftCount { get; set; }
        public decimal ExpectedCashBalance { get; set; }
        public int FiscalPendingCount { get; set; }
        public int FiscalNeedsReviewCount { get; set; }
        public int MiniPendingCount { get; set; }
        public int MiniNeedsReviewCount { get; set; }
        public System.DateTime? LastBackupAtUtc { get; set; }
    }

    public sealed class CloudHourlyMetric
    {
        /// <summary>
        /// The hour is a plain int, and nothing in this class limits it to 0–23.
        /// </summary>
        public int Hour { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal ReturnTotal { get; set; }
        public int ReceiptCount { get; set; }
    }

    public sealed class CloudProductMetric
    {
        public string ProductId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal ReturnQuantity { get; set; }
    }

    public sealed class CloudCategoryMetric
    {
        public string CategoryId { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal InventoryCost { get; set; }
        public decimal RetailValue { get; set; }
        public int ProductCount { get; set; }
    }

    public sealed class CloudDeadStockItem
    {
        public string ProductId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
        public decimal StockCost { get; set; }
        public decimal RetailValue { get; set; }
        public string LastSoldDate { get; set; }
        public int DaysWithoutSales { get; set; }
    }

    public sealed class CloudStockAlert
    {
        public string ProductId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal MinQuantity { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Risk is free text, and this class places no limit on its values.
        /// </summary>
        public string Risk { get; set; }
    }

    public sealed class CloudSnapshotDetails
    {
        /// <summary>
        /// Each detail list starts empty rather than null, so readers can iterate over it at once;
        /// the setters still allow replacing a whole list.
        /// </summary>
        public System.Collections.Generic.List<CloudHourlyMetric> Hourly { get; set; } = new System.Collections.Generic.List<CloudHourlyMetric>();
        public System.Collections.Generic.List<CloudProductMetric> TopProducts { get; set; } = new System.Collections.Generic.List<CloudProductMetric>();
        public System.Collections.Generic.List<CloudCategoryMetric> Categories { get; set; } = new System.Collections.Generic.List<CloudCategoryMetric>();
        public System.Collections.Generic.List<CloudDeadStockItem> DeadStock { get; set; } = new System.Collections.Generic.List<CloudDeadStockItem>();
        public System.Collections.Generic.List<CloudStockAlert> Alerts { get; set; } = new System.Collections.Generic.List<CloudStockAlert>();
    }

    public sealed class CloudSnapshot
    {
        public string BatchId { get; set; }
        public System.DateTime CapturedAtUtc { get; set; }
        /// <summary>
        /// New snapshots default to schema version 2 and currency UAH. Operations starts as an
        /// empty object, while Daily and Details start as null.
        /// </summary>
        public int SchemaVersion { get; set; } = 2;
        public NetworkIdentitySnapshot Identity { get; set; }
        public string CurrencyCode { get; set; } = "UAH";
        public CloudDailyMetric Daily { get; set; }
        public CloudOperationsMetric Operations { get; set; } = new CloudOperationsMetric();
        public CloudSnapshotDetails Details { get; set; }
        public bool Historical { get; set; }
        /// <summary>
        /// The payload hash is kept as text.
        /// </summary>
        public string PayloadSha256 { get; set; }
    }

    public sealed class CloudDaySyncState
    {
        public string BusinessDate { get; set; }
        public string LastLocalHash { get; set; }
        public string LastAckedHash { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// AttemptCount and the nullable attempt times track sending attempts. Status is free text
        /// and does not affect IsPending, which depends only on the hashes.
        /// </summary>
        public int AttemptCount { get; set; }
        public System.DateTime? LastAttemptAtUtc { get; set; }
        public System.DateTime? LastSuccessAtUtc { get; set; }
        public System.DateTime? NextAttemptAtUtc { get; set; }
        public string LastError { get; set; }
        /// <summary>
        /// A day is pending whenever the local and acknowledged hashes differ, ignoring case. For
        /// example, "AB12" against "ab12" counts as synced, and so do two nulls, but a local hash
        /// with a null acknowledged hash is pending.
        /// </summary>
        public bool IsPending => !string.Equals(LastLocalHash, LastAckedHash, System.StringComparison.OrdinalIgnoreCase);
    }

    public sealed class CloudBackfillPreview
    {
        public System.DateTime FromDate { get; set; }
        public System.DateTime ToDate { get; set; }
        public int DayCount { get; set; }
        public int PendingDayCount { get; set; }
        /// <summary>
        /// PendingDates starts as an empty list of date strings; PendingDayCount is stored on its
        /// own and is not derived from the list.
        /// </summary>
        public System.Collections.Generic.List<string> PendingDates { get; set; } = new System.Collections.Generic.List<string>();
        public decimal SalesTotal { get; set; }
        public decimal PurchaseTotal { get; set; }
        public int ReceiptCount { get; set; }
    }

    public sealed class CloudEnrollmentResult
    {
        public bool Enrolled { get; set; }
        public string Message { get; set; }
    }
}
