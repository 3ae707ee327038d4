using System;

namespace OutPOSt.Models
{
    /// <summary>
    /// One row of the purchases list: a supplier with all its purchases, or a legacy purchase that
    /// has no linked supplier. Id is the view's supplier key: the supplier id, or the legacy
    /// purchase id with its sign flipped (purchase 42 without a supplier is -42).
    /// </summary>
    public sealed class PurchaseSupplierGroup
    {
        public long? SupplierId { get; set; }
        public long? LegacyPurchaseId { get; set; }
        public string SupplierName { get; set; }
        public DateTime? DocumentDate { get; set; }
        public int SessionCount { get; set; }
        public decimal TotalCost { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal TotalRetail { get; set; }
        public string WarehouseName { get; set; }
        public bool IsHidden { get; set; }

        public long Id
        {
            get { return SupplierId.HasValue ? SupplierId.Value : -(LegacyPurchaseId ?? 0); }
        }

        /// <summary>
        /// Supplier rows show SUP-000012; unlinked purchases show their purchase number,
        /// PUR-000042, which the repository derives from the purchase id the same way.
        /// </summary>
        public string Number
        {
            get
            {
                return SupplierId.HasValue
                    ? "SUP-" + SupplierId.Value.ToString("D6")
                    : "PUR-" + (LegacyPurchaseId ?? 0).ToString("D6");
            }
        }
    }
}
