/*
 * Models supplier purchasing: replenishment rules per product, selectable rows of suggested
 * reorder quantities, and supplier orders with their items. Rows hold figures that are given to
 * them, except SuggestedTotal, which multiplies quantity by unit cost. Orders and items track
 * ordered, received and rejected quantities, from which an item derives what is still outstanding.
 */
namespace OutPOSt.Models;

/// <summary>
/// Defaults are pack size 1, lead time 1 day, method MinMax, 14 target days and enabled.
/// </summary>
public sealed class ReplenishmentRule { public long ProductId { get; set; } public long? SupplierId { get; set; } public string SupplierCode { get; set; } public decimal MinimumQuantity { get; set; } public decimal MaximumQuantity { get; set; } public decimal ReorderPoint { get; set; } public decimal ReorderQuantity { get; set; } public decimal PackSize { get; set; } = 1; public int LeadDays { get; set; } = 1; public string Method { get; set; } = "MinMax"; public int TargetDays { get; set; } = 14; public bool IsEnabled { get; set; } = true; }
/// <summary>
/// Only IsSelected raises PropertyChanged, so other fields do not notify a bound view when changed;
/// SuggestedTotal is not rounded, e.g. 3 × 12.345 gives 37.035.
/// </summary>
public sealed class ReplenishmentRow : System.ComponentModel.INotifyPropertyChanged { private bool _selected; public bool IsSelected { get => _selected; set { if (_selected == value) return; _selected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected))); } } public long ProductId { get; set; } public string InternalCode { get; set; } public string ProductName { get; set; } public string UnitName { get; set; } public long? SupplierId { get; set; } public string SupplierName { get; set; } public string SupplierCode { get; set; } public decimal CurrentStock { get; set; } public decimal IncomingQuantity { get; set; } public decimal Sold30Days { get; set; } public decimal AverageDailySales { get; set; } public decimal DaysCover { get; set; } public decimal SuggestedQuantity { get; set; } public decimal PackSize { get; set; } public decimal UnitCost { get; set; } public decimal SuggestedTotal => SuggestedQuantity*UnitCost; public string MethodDisplay { get; set; } public string Warning { get; set; } public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged; }
/// <summary>
/// StatusDisplay names Draft, Ordered, PartiallyReceived and Closed; every other value, null
/// included, is shown as cancelled.
/// </summary>
public sealed class SupplierOrder { public long Id { get; set; } public string Number { get; set; } public long SupplierId { get; set; } public string SupplierName { get; set; } public long WarehouseId { get; set; } public string WarehouseName { get; set; } public string Status { get; set; } public DateTime OrderDate { get; set; } public DateTime? ExpectedDate { get; set; } public string Comment { get; set; } public string CreatedByName { get; set; } public DateTime CreatedAt { get; set; } public decimal TotalCost { get; set; } public decimal OrderedQuantity { get; set; } public decimal ReceivedQuantity { get; set; } public decimal RejectedQuantity { get; set; } public string Revision { get; set; } public int ItemCount { get; set; } public string StatusDisplay => Infrastructure.LocalizationService.T(Status == "Draft" ? "Чернетка" : Status == "Ordered" ? "Замовлено" : Status == "PartiallyReceived" ? "Частково отримано" : Status == "Closed" ? "Закрито" : "Скасовано"); public List<SupplierOrderItem> Items { get; set; } = []; }
/// <summary>
/// RemainingQuantity clamps at zero, e.g. ordered 10, received 8, rejected 3 gives 0, not -1.
/// LineTotal uses the ordered quantity and rounds to two decimals away from zero, so 3 × 0.125 =
/// 0.375 becomes 0.38.
/// </summary>
public sealed class SupplierOrderItem { public long Id { get; set; } public long SupplierOrderId { get; set; } public long ProductId { get; set; } public string InternalCode { get; set; } public string ProductName { get; set; } public string UnitName { get; set; } public decimal OrderedQuantity { get; set; } public decimal ReceivedQuantity { get; set; } public decimal RejectedQuantity { get; set; } public decimal UnitCost { get; set; } public string SupplierCode { get; set; } public decimal RemainingQuantity => Math.Max(0, OrderedQuantity-ReceivedQuantity-RejectedQuantity); public decimal LineTotal => decimal.Round(OrderedQuantity*UnitCost,2,MidpointRounding.AwayFromZero); }
