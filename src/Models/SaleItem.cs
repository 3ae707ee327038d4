/*
 * Holds the data shapes for sale lines, sale returns, sales-history totals, total recalculation
 * previews, stock balances and stock movements. SaleItem and SaleReturnItem implement
 * INotifyPropertyChanged. Each of their notifying setters stores the value, then raises the change
 * for itself and for the computed properties listed after it, so a bound grid re-reads derived
 * columns such as final price or projected stock. The other classes only carry data. Their
 * computed properties recalculate on every read, and several map status codes to localized
 * captions through LocalizationService.T.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OutPOSt.Models
{
    /// <summary>
    /// A sale row that raises change notifications. A notifying setter returns early when the new
    /// value equals the stored one, so assigning the same value raises nothing; otherwise the
    /// property itself is announced first, then its dependants. Properties without a backing field,
    /// such as names, codes and MinimumPrice, raise no event, so a bound view sees their new values
    /// only when it re-reads the row.
    /// </summary>
    public sealed class SaleItem : INotifyPropertyChanged
    {
        private decimal _quantity;
        private decimal _unitPrice;
        private decimal _discountAmount;
        private decimal _discountPercent;
        private decimal _lineTotal;
        private decimal _availableStock;
        private decimal _alreadyReturnedQuantity;
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string ItemKind { get; set; } = "Goods";
        public bool IsService => CatalogItemKinds.IsService(ItemKind);
        public string KindDisplay => CatalogItemKinds.Caption(ItemKind);
        /// <summary>
        /// Services show a dash instead of a number. The 0.### format keeps at most three decimals
        /// and drops trailing zeros, so 2.500 displays as 2.5 and 3 displays as 3.
        /// </summary>
        public string AvailableStockDisplay => IsService ? "—" : AvailableStock.ToString("0.###");
        public string ProjectedStockDisplay => IsService ? "—" : ProjectedStock.ToString("0.###");
        public string InternalCode { get; set; }
        public string Barcode { get; set; }
        public string ProductName { get; set; }
        public string Sku { get; set; }
        public string UnitName { get; set; }
        public long? CategoryId { get; set; }
        public long? PromotionId { get; set; }
        public string PromotionName { get; set; }
        public decimal PromotionDiscountAmount { get; set; }
        public decimal LoyaltyDiscountAmount { get; set; }
        /// <summary>
        /// A quantity change affects returnable quantity, final unit price, projected stock and the
        /// negative-stock flag, so all of them are announced along with the two stock display
        /// strings.
        /// </summary>
        public decimal Quantity
        {
            get => _quantity;
            set
            {
                if (_quantity == value)
                {
                    return;
                }

                _quantity = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ReturnableQuantity));
                OnPropertyChanged(nameof(FinalUnitPrice));
                OnPropertyChanged(nameof(ProjectedStock));
                OnPropertyChanged(nameof(AvailableStockDisplay));
                OnPropertyChanged(nameof(ProjectedStockDisplay));
                OnPropertyChanged(nameof(IsProjectedNegative));
            }
        }
        /// <summary>
        /// Only FinalUnitPrice reads UnitPrice, and only while Quantity is 0.
        /// </summary>
        public decimal UnitPrice
        {
            get => _unitPrice;
            set
            {
                if (_unitPrice == value)
                {
                    return;
                }

                _unitPrice = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(FinalUnitPrice));
            }
        }
        /// <summary>
        /// Also raises FinalUnitPrice, so bound views re-read the final price whenever a discount
        /// field changes. The price itself is derived from LineTotal, which is set separately.
        /// </summary>
        public decimal DiscountAmount
        {
            get => _discountAmount;
            set
            {
                if (_discountAmount == value)
                {
                    return;
                }

                _discountAmount = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(FinalUnitPrice));
            }
        }
        public decimal DiscountPercent
        {
            get => _discountPercent;
            set
            {
                if (_discountPercent == value)
                {
                    return;
                }

                _discountPercent = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(FinalUnitPrice));
            }
        }
        public decimal MinimumPrice { get; set; }
        /// <summary>
        /// The stored line amount. FinalUnitPrice divides it by Quantity, so it is announced on
        /// every change.
        /// </summary>
        public decimal LineTotal
        {
            get => _lineTotal;
            set
            {
                if (_lineTotal == value)
                {
                    return;
                }

                _lineTotal = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(FinalUnitPrice));
            }
        }
        public decimal UnitCost { get; set; }
        public bool ServiceCostKnown { get; set; } = true;
        /// <summary>
        /// Stock on hand before this row. ProjectedStock, its display string and the negative flag
        /// all subtract Quantity from this value, so they are raised together.
        /// </summary>
        public decimal AvailableStock
        {
            get => _availableStock;
            set
            {
                if (_availableStock == value)
                {
                    return;
                }

                _availableStock = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ProjectedStock));
                OnPropertyChanged(nameof(AvailableStockDisplay));
                OnPropertyChanged(nameof(ProjectedStockDisplay));
                OnPropertyChanged(nameof(IsProjectedNegative));
            }
        }
        /// <summary>
        /// Feeds ReturnableQuantity, which is announced with it.
        /// </summary>
        public decimal AlreadyReturnedQuantity
        {
            get => _alreadyReturnedQuantity;
            set
            {
                if (_alreadyReturnedQuantity == value)
                {
                    return;
                }

                _alreadyReturnedQuantity = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ReturnableQuantity));
            }
        }
        /// <summary>
        /// No clamping: with Quantity 5 and 2 already returned the result is 3, and if returns
        /// exceed Quantity the value goes negative.
        /// </summary>
        public decimal ReturnableQuantity => Quantity - AlreadyReturnedQuantity;
        /// <summary>
        /// A Quantity of 0 falls back to UnitPrice, which avoids dividing by zero. Otherwise the
        /// line total is spread over the quantity and rounded to two places with decimal.Round's
        /// default banker's rounding. LineTotal 10 over Quantity 3 gives 3.33; LineTotal 0.25 over
        /// Quantity 2 gives 0.125, which rounds to 0.12.
        /// </summary>
        public decimal FinalUnitPrice => Quantity == 0 ? UnitPrice : decimal.Round(LineTotal / Quantity, 2);

        /// <summary>
        /// Item balance after the row is added to the current cheque.
        /// </summary>
        public decimal ProjectedStock => AvailableStock - Quantity;

        /// <summary>
        /// Services are never flagged. The -0.0001 threshold ignores tiny residues from fractional
        /// quantities: AvailableStock 2 with Quantity 2.5 gives -0.5 and is flagged, while a
        /// projected -0.00005 is not.
        /// </summary>
        public bool IsProjectedNegative => !IsService && ProjectedStock < -0.0001m;
        /// <summary>
        /// UnitRules decides this from the unit name alone.
        /// </summary>
        public bool AllowsFractional => UnitRules.AllowsFractional(UnitName);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called without an argument, CallerMemberName supplies the calling setter's property
        /// name. The null-conditional invoke makes the call a no-op when nothing is subscribed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// A posted customer return with its lines and refunds. Items and Payments start as empty lists
    /// and Status starts as Posted, so a newly created return can be filled without null checks.
    /// </summary>
    public sealed class SaleReturn
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long SaleId { get; set; }
        public string SaleNumber { get; set; }
        public long WarehouseId { get; set; }
        public long CashRegisterId { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public decimal TotalAmount { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string PaymentSummary { get; set; }
        public string FiscalStatus { get; set; }
        public string FiscalCode { get; set; }
        public string FiscalRequestId { get; set; }
        public int FiscalAttemptCount { get; set; }
        public string FiscalLastError { get; set; }
        public string MiniT400Status { get; set; }
        public long? MiniT400ReceiptNumber { get; set; }
        public string MiniT400LastError { get; set; }
        public string MiniT400StatusDisplay
        {
            get
            {
                // Null is treated as empty, and the code is trimmed before matching. A Done status
                // with a receipt number shows the localized caption followed by that number. An
                // unknown code is shown as it is, and a blank one as a dash.
                switch ((MiniT400Status ?? string.Empty).Trim())
                {
                    case "Pending": return Infrastructure.LocalizationService.T("Очікує");
                    case "Sending": return Infrastructure.LocalizationService.T("Передача");
                    case "Done": return MiniT400ReceiptNumber.HasValue
                            ? Infrastructure.LocalizationService.T("Чек №") + MiniT400ReceiptNumber.Value
                            : Infrastructure.LocalizationService.T("Фіскалізовано");
                    case "NeedsReview": return Infrastructure.LocalizationService.T("Потрібна увага");
                    default: return string.IsNullOrWhiteSpace(MiniT400Status) ? "—" : MiniT400Status;
                }
            }
        }

        public string FiscalStatusDisplay
        {
            get
            {
                // Follows the same matching rules as the MiniT400 status. The code is trimmed and
                // null is treated as empty; seven known codes map to localized captions, and
                // anything else is shown raw, or as a dash when blank.
                switch ((FiscalStatus ?? string.Empty).Trim())
                {
                    case "Pending": return Infrastructure.LocalizationService.T("Очікує");
                    case "Sending": return Infrastructure.LocalizationService.T("Відправлення");
                    case "Created": return Infrastructure.LocalizationService.T("Обробляється");
                    case "Retry": return Infrastructure.LocalizationService.T("У черзі");
                    case "Done": return Infrastructure.LocalizationService.T("Фіскалізовано");
                    case "Error": return Infrastructure.LocalizationService.T("Помилка");
                    case "NeedsReview": return Infrastructure.LocalizationService.T("Потрібна увага");
                    default: return string.IsNullOrWhiteSpace(FiscalStatus) ? "—" : FiscalStatus;
                }
            }
        }
        public string Status { get; set; } = "Posted";
        public List<SaleReturnItem> Items { get; set; } = new List<SaleReturnItem>();
        public List<ReturnPayment> Payments { get; set; } = new List<ReturnPayment>();
    }

    /// <summary>
    /// A return row. Only the five fields with backing storage raise notifications, and each
    /// returns early on an unchanged value. UnitPrice, the original amounts and UnitCost are plain
    /// properties.
    /// </summary>
    public sealed class SaleReturnItem : INotifyPropertyChanged
    {
        private decimal _soldQuantity;
        private decimal _alreadyReturnedQuantity;
        private decimal _quantity;
        private decimal _lineTotal;
        private decimal _discountAmount;
        public long Id { get; set; }
        public long SaleItemId { get; set; }
        public long ProductId { get; set; }
        public string ItemKind { get; set; } = "Goods";
        public bool ServiceCostKnown { get; set; } = true;
        public bool IsService => CatalogItemKinds.IsService(ItemKind);
        public string KindDisplay => CatalogItemKinds.Caption(ItemKind);
        public string ProductName { get; set; }
        public string Sku { get; set; }
        public string UnitName { get; set; }
        public decimal SoldQuantity
        {
            get => _soldQuantity;
            set
            {
                if (_soldQuantity == value)
                {
                    return;
                }

                _soldQuantity = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AvailableToReturn));
            }
        }
        public decimal AlreadyReturnedQuantity
        {
            get => _alreadyReturnedQuantity;
            set
            {
                if (_alreadyReturnedQuantity == value)
                {
                    return;
                }

                _alreadyReturnedQuantity = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AvailableToReturn));
            }
        }
        /// <summary>
        /// Sold 5 with 2 already returned leaves 3. Quantity is not checked against this value
        /// here.
        /// </summary>
        public decimal AvailableToReturn => SoldQuantity - AlreadyReturnedQuantity;
        /// <summary>
        /// Announces only itself: nothing in this class derives from Quantity, and DiscountAmount
        /// and LineTotal are not recalculated when it changes.
        /// </summary>
        public decimal Quantity
        {
            get => _quantity;
            set
            {
                if (_quantity == value)
                {
                    return;
                }

                _quantity = value;
                OnPropertyChanged();
            }
        }
        public decimal UnitPrice { get; set; }
        public decimal OriginalDiscountAmount { get; set; }
        public decimal OriginalLineTotal { get; set; }
        public decimal AlreadyReturnedAmount { get; set; }
        public decimal DiscountAmount
        {
            get => _discountAmount;
            set
            {
                if (_discountAmount == value)
                {
                    return;
                }

                _discountAmount = value;
                OnPropertyChanged();
            }
        }
        public decimal LineTotal
        {
            get => _lineTotal;
            set
            {
                if (_lineTotal == value)
                {
                    return;
                }

                _lineTotal = value;
                OnPropertyChanged();
            }
        }

        public decimal UnitCost { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Aggregate amounts for a sales-history list. Nothing here makes the payment parts add up to
    /// TotalAmount.
    /// </summary>
    public sealed class SalesHistoryTotals
    {
        public long SaleCount { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal CashAmount { get; set; }
        public decimal CardAmount { get; set; }
        public decimal DebtAmount { get; set; }
        public decimal OtherAmount { get; set; }
    }

    public sealed class SaleLineTotalRecalculation
    {
        public long SaleItemId { get; set; }
        public string ProductName { get; set; }
        public decimal OldTotal { get; set; }
        public decimal NewTotal { get; set; }
    }

    /// <summary>
    /// Describes what recalculating a sale's total would change, before anything is written. When
    /// BlockReason is set, it stops the recalculation whatever differences were found.
    /// </summary>
    public sealed class SaleTotalRecalculationPreview
    {
        public long SaleId { get; set; }
        public string SaleNumber { get; set; }
        public decimal OldTotal { get; set; }
        public decimal NewTotal { get; set; }
        public decimal Difference { get { return NewTotal - OldTotal; } }
        public decimal NewSubtotal { get; set; }
        public decimal DiscountAmount { get; set; }
        public string PaymentType { get; set; }
        public string FiscalStatus { get; set; }
        public string MiniT400Status { get; set; }
        public bool RequiresMiniT400Reconciliation { get; set; }
        public List<SaleLineTotalRecalculation> Lines { get; } = new List<SaleLineTotalRecalculation>();
        public string BlockReason { get; set; }
        /// <summary>
        /// Recounted on every read. A line counts when its totals differ by at least 0.005, half of
        /// the smallest two-decimal unit: 10.00 to 10.004 is ignored, while 10.00 to 10.005 counts.
        /// </summary>
        public int ChangedLineCount { get { int n = 0; foreach (SaleLineTotalRecalculation line in Lines)
            if (Math.Abs(line.NewTotal - line.OldTotal) >= 0.005m)
                n++; return n; } }
        /// <summary>
        /// Either test is enough. Lines that shift amounts among themselves while the sale total
        /// stays the same still count as a difference.
        /// </summary>
        public bool HasDifference { get { return Math.Abs(Difference) >= 0.005m || ChangedLineCount > 0; } }
        /// <summary>
        /// Needs both a blank BlockReason and a difference. Null and whitespace-only reasons count
        /// as blank.
        /// </summary>
        public bool CanRecalculate { get { return string.IsNullOrWhiteSpace(BlockReason) && HasDifference; } }
    }

    public sealed class SaleTotalRecalculationResult
    {
        public SaleTotalRecalculationPreview Preview { get; set; }
        public string SafetyBackupPath { get; set; }
    }
    public sealed class StockBalance
    {
        public long ProductId { get; set; }
        public string Sku { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal AverageCost { get; set; }
        public decimal RetailPrice { get; set; }
        public decimal MinimumStock { get; set; }
        /// <summary>
        /// Negative stock gives a negative value: -2 at an average cost of 15 is -30.
        /// </summary>
        public decimal InventoryValue => Quantity * AverageCost;
        public bool IsNegativeStock => Quantity < 0;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so negative stock is always low. Otherwise stock is
        /// low only when MinimumStock is positive and Quantity has reached it. A minimum of 5 with
        /// quantity 5 is low; a minimum of 0 with quantity 0 is not.
        /// </summary>
        public bool IsLowStock => Quantity < 0 || MinimumStock > 0 && Quantity <= MinimumStock;

    }
    public sealed class StockDiscrepancyReportRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public decimal Difference { get; set; }
        public string UnitName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string SessionNumber { get; set; }
    }
    public sealed class StockMovement
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string WarehouseName { get; set; }
        public string MovementType { get; set; }
        public string MovementTypeDisplay
        {
            get
            {
                // Matches the raw code without trimming. The four known codes get localized
                // captions, and any other value, null included, is returned unchanged.
                switch (MovementType)
                {
                    case "WriteOffReversal":
                        return Infrastructure.LocalizationService.T("Скасування списання");

                    case "WriteOff":
                        return Infrastructure.LocalizationService.T("Списання");
                    case "InventoryReversal":
                        return Infrastructure.LocalizationService.T("Скасування інвентаризації");
                    case "InventoryCorrection":
                        return Infrastructure.LocalizationService.T("Коригування інвентаризації");
                    default:
                        return MovementType;

                }
            }
        }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public string ReferenceType { get; set; }
        public long? ReferenceId { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
