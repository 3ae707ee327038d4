/*
 * Defines row and message shapes for supplier orders, receipts, payments, price history, purchases
 * and returns. The two editable line classes notify on every assignment, with no equality check.
 * They also announce the computed Total and Outstanding values that depend on the changed field,
 * so a grid updates sums as quantities are typed. The other classes only carry data, with a few
 * computed amounts.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OutPOSt.Models
{
    public sealed class SupplierOrderEditLine : INotifyPropertyChanged
    {
        decimal _quantity;
        decimal _cost;
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public string SupplierCode { get; set; }
        /// <summary>
        /// Property names are passed as string literals, so renaming a property means updating the
        /// matching strings.
        /// </summary>
        public decimal Quantity { get { return _quantity; } set { _quantity = value; Changed("Quantity"); Changed("Total"); } }
        public decimal UnitCost { get { return _cost; } set { _cost = value; Changed("UnitCost"); Changed("Total"); } }
        /// <summary>
        /// Rounded to two places with midpoints away from zero. 1 × 0.125 gives 0.13, and 3 × 1.115
        /// gives 3.345, which becomes 3.35.
        /// </summary>
        public decimal Total { get { return Math.Round(Quantity * UnitCost, 2, MidpointRounding.AwayFromZero); } }
        public event PropertyChangedEventHandler PropertyChanged;
        void Changed([CallerMemberName] string key = null) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(key)); }
    }

    /// <summary>
    /// A receipt row for one order item. Outstanding is whatever part of Remaining is neither
    /// received nor rejected in this entry.
    /// </summary>
    public sealed class SupplierOrderReceiptLine : INotifyPropertyChanged
    {
        decimal _receive;
        decimal _reject;
        decimal _cost;
        public long ItemId { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal Remaining { get; set; }
        public decimal ReceiveNow { get { return _receive; } set { _receive = value; Changed("ReceiveNow"); Changed("Total"); Changed("Outstanding"); } }
        /// <summary>
        /// A rejected quantity reduces Outstanding but not Total, because Total multiplies only
        /// ReceiveNow by the cost.
        /// </summary>
        public decimal RejectNow { get { return _reject; } set { _reject = value; Changed("RejectNow"); Changed("Outstanding"); } }
        public decimal UnitCost { get { return _cost; } set { _cost = value; Changed("UnitCost"); Changed("Total"); } }
        public decimal Total { get { return Math.Round(ReceiveNow * UnitCost, 2, MidpointRounding.AwayFromZero); } }
        /// <summary>
        /// Remaining 10 with 6 received and 1 rejected leaves 3. Nothing here clamps the result, so
        /// entering more than Remaining makes it negative.
        /// </summary>
        public decimal Outstanding { get { return Remaining - ReceiveNow - RejectNow; } }
        public event PropertyChangedEventHandler PropertyChanged;
        void Changed([CallerMemberName] string key = null) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(key)); }
    }

    public sealed class SupplierOrderReceiptRequest
    {
        public long OrderId { get; set; }
        public string Revision { get; set; }
        public Guid OperationId { get; set; }
        public string DocumentNumber { get; set; }
        /// <summary>
        /// Defaults to the current date, with no time part, when the request is constructed.
        /// </summary>
        public DateTime DocumentDate { get; set; } = DateTime.Today;
        public string Comment { get; set; }
        public System.Collections.Generic.List<SupplierOrderReceiptLine> Lines { get; set; } = new System.Collections.Generic.List<SupplierOrderReceiptLine>();
    }

    public sealed class SupplierOrderReceiptResult
    {
        public long SessionId { get; set; }
        public string OrderStatus { get; set; }
        public bool Repeated { get; set; }
    }

    public sealed class SupplierPayment
    {
        public long Id { get; set; }
        public long SupplierId { get; set; }
        public string SupplierName { get; set; }
        public long? PurchaseSessionId { get; set; }
        public string SessionNumber { get; set; }
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; }
        /// <summary>
        /// The five known method codes get localized captions. Any other value, null included,
        /// falls back to a generic caption that differs from the one for Other.
        /// </summary>
        public string PaymentMethodDisplay { get { return OutPOSt.Infrastructure.LocalizationService.T(PaymentMethod == "Cash" ? "Готівка" : PaymentMethod == "Card" ? "Картка" : PaymentMethod == "BankTransfer" ? "Переказ" : PaymentMethod == "External" ? "Інше джерело" : PaymentMethod == "Other" ? "Інший" : "Інше"); } }
        public long? CashMovementId { get; set; }
        public string Comment { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class SupplierProductPrice
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal LastUnitCost { get; set; }
        public decimal LastRetailPrice { get; set; }
        public decimal LastQuantity { get; set; }
        public string PurchaseNumber { get; set; }
        public string SessionNumber { get; set; }
        public DateTime LastPurchaseDate { get; set; }
    }

    public sealed class SupplierPurchaseRow
    {
        public long PurchaseId { get; set; }
        public string PurchaseNumber { get; set; }
        public long SessionId { get; set; }
        public string SessionNumber { get; set; }
        public DateTime Date { get; set; }
        public decimal Amount { get; set; }
        public decimal Paid { get; set; }
        /// <summary>
        /// An Amount of 500 with 200 paid leaves 300.
        /// </summary>
        public decimal Debt { get { return Amount - Paid; } }
        public string DocumentNumber { get; set; }
    }

    public sealed class SupplierReturn
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long SupplierId { get; set; }
        public string SupplierName { get; set; }
        /// <summary>
        /// New returns default to warehouse 1 and status Posted.
        /// </summary>
        public long WarehouseId { get; set; } = 1;
        public string WarehouseName { get; set; }
        public string Status { get; set; } = "Posted";
        public decimal TotalCost { get; set; }
        public string Comment { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public System.Collections.Generic.List<SupplierReturnItem> Items { get; set; } = new System.Collections.Generic.List<SupplierReturnItem>();
    }
}
