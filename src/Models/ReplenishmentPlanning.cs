using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    /// <summary>
    /// Parameters of a replenishment plan, saved per user.
    /// </summary>
    public sealed class ReplenishmentOptions
    {
        public long WarehouseId { get; set; } = 1;
        /// <summary>
        /// Days of sales history that measure demand (1–365).
        /// </summary>
        public int SalesDays { get; set; } = 30;
        /// <summary>
        /// Extra days of demand kept as safety stock (0–365).
        /// </summary>
        public int SafetyDays { get; set; } = 3;
        /// <summary>
        /// Limit of the selected order total; 0 means no limit.
        /// </summary>
        public decimal Budget { get; set; }
        /// <summary>
        /// Whether draft supplier orders count as incoming stock.
        /// </summary>
        public bool IncludeDrafts { get; set; }
        public List<string> VisibleColumns { get; set; }

        public ReplenishmentOptions Copy()
        {
            var copy = (ReplenishmentOptions)MemberwiseClone();
            copy.VisibleColumns = VisibleColumns == null ? null : new List<string>(VisibleColumns);
            return copy;
        }

        public void Validate()
        {
            if (WarehouseId <= 0) throw new InvalidOperationException(LocalizationService.T("Оберіть склад."));
            if (SalesDays < 1 || SalesDays > 365) throw new InvalidOperationException(LocalizationService.T("Період продажів: від 1 до 365 днів."));
            if (SafetyDays < 0 || SafetyDays > 365) throw new InvalidOperationException(LocalizationService.T("Страховий запас: від 0 до 365 днів."));
            if (Budget < 0 || Budget > 1000000000m) throw new InvalidOperationException(LocalizationService.T("Бюджет: від 0 до 1 000 000 000."));
        }
    }

    public sealed class ReplenishmentPlan
    {
        public ReplenishmentOptions Options { get; set; }
        public DateTime CalculatedLocal { get; set; }
        public List<ReplenishmentPlanRow> Rows { get; set; } = new List<ReplenishmentPlanRow>();
    }

    /// <summary>
    /// One product of a replenishment plan. The repository fills the facts, ReplenishmentCalculator
    /// the recommendation. Selection and the quantity to order are editable and notify.
    /// </summary>
    public sealed class ReplenishmentPlanRow : INotifyPropertyChanged
    {
        private bool _isSelected;
        private decimal _orderQuantity;

        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string Sku { get; set; }
        public string Barcodes { get; set; }
        public string UnitName { get; set; }
        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string SupplierName { get; set; }
        public bool SupplierActive { get; set; }
        public ReplenishmentRule Rule { get; set; } = new ReplenishmentRule();
        public decimal UnitCost { get; set; }
        public decimal Stock { get; set; }
        public decimal Incoming { get; set; }
        public decimal Drafts { get; set; }
        public decimal Sold { get; set; }
        public decimal Returned { get; set; }
        public DateTime CreatedLocal { get; set; }
        public DateTime? FirstSaleLocal { get; set; }

        public decimal DailySales { get; set; }
        public decimal EffectiveStock { get; set; }
        public decimal? DaysCover { get; set; }
        public decimal SuggestedQuantity { get; set; }
        public bool CanOrder { get; set; }
        public string MethodDisplay { get; set; }
        public string Explanation { get; set; }
        public string Warning { get; set; }
        /// <summary>
        /// Fingerprint of the facts and the recommendation; a draft is refused when it changed.
        /// </summary>
        public string SnapshotKey { get; set; }

        public string CoverDisplay => DaysCover.HasValue ? DaysCover.Value.ToString("0.#") : "—";

        public bool IsSelected
        {
            get { return _isSelected; }
            set { if (_isSelected == value) return; _isSelected = value; Changed(nameof(IsSelected)); }
        }

        public decimal OrderQuantity
        {
            get { return _orderQuantity; }
            set { if (_orderQuantity == value) return; _orderQuantity = value; Changed(nameof(OrderQuantity)); Changed(nameof(Total)); }
        }

        /// <summary>
        /// Order quantity × unit cost, to the kopeck.
        /// </summary>
        public decimal Total => Math.Round(OrderQuantity * UnitCost, 2, MidpointRounding.AwayFromZero);

        public event PropertyChangedEventHandler PropertyChanged;
        private void Changed(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }
}
