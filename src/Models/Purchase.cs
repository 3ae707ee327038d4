/*
 * Purchase document header with defaults: warehouse 1, today's date and status "Draft". DebtAmount
 * is computed as TotalCost minus PaidAmount, so a total of 1000 with 400 paid gives 600, and
 * overpayment gives a negative debt. SessionCount is stored on its own and is not derived from
 * Sessions.Count.
 */
using System;
using System.Collections.Generic;

namespace OutPOSt.Models
{
    public sealed class Purchase
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long WarehouseId { get; set; } = 1;
        public DateTime DocumentDate { get; set; } = DateTime.Today;
        public long? SupplierId { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal DebtAmount => TotalCost - PaidAmount;
        public string SupplierName { get; set; }
        public string WarehouseName { get; set; }
        public string DocumentNumber { get; set; }
        public string Status { get; set; } = "Draft";
        public decimal TotalCost { get; set; }
        public decimal TotalRetail { get; set; }
        public int SessionCount { get; set; }
        public List<PurchaseSession> Sessions { get; set; } = new List<PurchaseSession>();
        public bool IsHidden { get; set; }
        public List<PurchaseItem> Items { get; set; } = new List<PurchaseItem>();
        public string Comment { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
