/*
 * Defines the fixed set of main-menu keys and tracks which keys are hidden and in what order they
 * appear, plus a bindable row type for a menu editor. MainMenuKeys.All is the canonical list: the
 * core entries, then each module id with the "Module:" prefix, then the remaining entries ending
 * with Settings. MainMenuSettings starts from that order with every module entry hidden. SetOrder
 * rebuilds the order against All, and IsVisible and SetVisible keep Settings shown at all times.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace OutPOSt.Models
{
    public static class MainMenuKeys
    {
        public const string Dashboard = "Dashboard";
        public const string Sales = "Sales";
        public const string Purchases = "Purchases";
        public const string InventoryWriteOff = "InventoryWriteOff";
        public const string Products = "Products";
        public const string Customers = "Customers";
        public const string Finance = "Finance";
        public const string Reports = "Reports";
        public const string Modules = "Modules";
        public const string ReserveCash = "ReserveCash";
        public const string Settings = "Settings";
        public const string ModulePrefix = "Module:";
        public const string NativePrro = "NativePrro";
        public const string EExcise = "EExcise";
        public const string Fiscal = "Fiscal";
        public const string MiniT400 = "MiniT400";

        /// <summary>
        /// Each id here becomes a menu key through ModulePrefix in All, and the MainMenuSettings
        /// constructor hides it by default.
        /// </summary>
        public static readonly string[] ModuleIds =
        {
            "purchase-orders",
            "auto-replenishment",
            "multi-location-transfers",
            "promotions-loyalty",
            "labels-printing",
            "batch-expiry",
            "advanced-analytics",
            "director-network"
        };

        /// <summary>
        /// The concatenation order is both the default menu order and the baseline for
        /// HasCustomOrder; for example "Module:purchase-orders" comes right after Modules, and
        /// Settings comes last.
        /// </summary>
        public static readonly string[] All =
            new[] { Dashboard, Sales, Purchases, InventoryWriteOff, Products, Customers, Finance, Reports, Modules }
            .Concat(ModuleIds.Select(id => ModulePrefix + id))
            .Concat(new[] { ReserveCash, NativePrro, EExcise, Fiscal, MiniT400, Settings })
            .ToArray();
    }

    public sealed class MainMenuSettings
    {
        private readonly HashSet<string> _hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts as a copy of All, so a new instance reports HasCustomOrder as false.
        /// </summary>
        private List<string> _order = MainMenuKeys.All.ToList();

        public MainMenuSettings()
        {
            // A newly released optional module should not clutter the main
            // menu until the administrator intentionally enables it.
            foreach (var key in MainMenuKeys.All.Where(x => x.StartsWith(MainMenuKeys.ModulePrefix, StringComparison.Ordinal)))
                _hidden.Add(key);
        }

        public IReadOnlyList<string> OrderedKeys => _order.AsReadOnly();
        /// <summary>
        /// Comparison is ordinal, but SetOrder maps every key to its spelling in All, so a
        /// difference in letter case alone never makes the order count as custom.
        /// </summary>
        public bool HasCustomOrder => !_order.SequenceEqual(MainMenuKeys.All);
        public void SetOrder(IEnumerable<string> keys)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Caller keys come first and All is appended, so any key the caller left out still
            // appears. Each key is mapped to its canonical spelling in All; unknown keys become
            // null and are dropped, and seen drops repeats regardless of case. Example:
            // ["sales","Bogus","Sales"] gives Sales, Dashboard, Purchases and the rest of All,
            // with Sales listed once. Null input gives exactly All.
            _order = (keys ?? Enumerable.Empty<string>()).Concat(MainMenuKeys.All)
                .Select(key => MainMenuKeys.All.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)))
                .Where(key => key != null && seen.Add(key)).ToList();
        }
        /// <summary>
        /// Settings is always visible, and a null or blank key also counts as visible. Any other
        /// key is visible unless it is in _hidden, which compares without regard to case.
        /// </summary>
        public bool IsVisible(string key) => string.Equals(key, MainMenuKeys.Settings, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(key) || !_hidden.Contains(key);

        public void SetVisible(string key, bool visible)
        {
            // Blank keys and Settings are ignored, which keeps Settings from ever being hidden.
            // Keys are not checked against All, so any other string is stored as given.
            if (string.IsNullOrWhiteSpace(key) || string.Equals(key, MainMenuKeys.Settings, StringComparison.OrdinalIgnoreCase)) return;
            if (visible) _hidden.Remove(key);
            else _hidden.Add(key);
        }

        /// <summary>
        /// Returns the set itself, so it reflects later SetVisible calls. Its enumeration order is
        /// unrelated to the menu order.
        /// </summary>
        public IEnumerable<string> HiddenKeys => _hidden;
    }

    /// <summary>
    /// One editable row per menu key. CanChangeVisibility applies the same Settings rule as
    /// MainMenuSettings.
    /// </summary>
    public sealed class MainMenuOption : INotifyPropertyChanged
    {
        private bool _isVisible;
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool CanChangeVisibility => !string.Equals(Key, MainMenuKeys.Settings, StringComparison.OrdinalIgnoreCase);
        public bool IsAvailable { get; set; } = true;
        public bool IsVisible
        {
            get => _isVisible;
            // Raises PropertyChanged only when the value actually changes. The other properties
            // raise no notification when they are set.
            set { if (_isVisible == value) return; _isVisible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible))); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
