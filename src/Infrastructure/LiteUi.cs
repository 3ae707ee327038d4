/*
 * Trims the WPF interface down to the Lite edition by hooking the Loaded event of every Window,
 * UserControl, Button and MenuItem through class handlers. When a window loads, a blocked type is
 * closed; otherwise its title gets a Lite prefix, and Ctrl+P and the print commands are disabled.
 * Apply then walks each loaded element's visual tree, localising elements and hiding customer,
 * discount, warehouse, fiscal and print-related columns and buttons. Windows and user controls get
 * a second pass at Loaded dispatcher priority to catch content built after the first pass. Only
 * elements loaded after Register has run are affected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Views;

namespace OutPOSt.Infrastructure
{
    public static class LiteUi
    {
        /// <summary>
        /// Guards against registering the class handlers twice, which would run every handler more
        /// than once.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Substrings matched case-insensitively against an element's Name, anywhere within it.
        /// </summary>
        private static readonly string[] HiddenNames = new[] { "Print", "Label", "Fiscal", "Mini", "ToRro", "Prro", "EExcise", "Remote", "Director", "Customer", "Debt", "WorkTime", "SwitchUser", "Discount", "Batch", "BarcodePrint", "CashIn", "CashOut", "CashMovement", "SupplierPayment", "ColumnsButton" };
        /// <summary>
        /// Substrings matched case-insensitively anywhere in a window's type name.
        /// </summary>
        private static readonly string[] BlockedWindows = new[] { "SettingsView", "DesktopUpdate", "Label", "Print", "Fiscal", "MiniT400", "Prro", "EExcise", "RemotePurchase", "Director", "Customer", "Debt", "WorkTime", "UsersWindow", "RolesWindow", "StockTransfer", "Inventory", "WriteOff", "ServicesWindow", "CashWithdraw", "CashMovement", "SupplierPayment" };

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(Loaded));
            EventManager.RegisterClassHandler(typeof(UserControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(Loaded));
            EventManager.RegisterClassHandler(typeof(Button), FrameworkElement.LoadedEvent, new RoutedEventHandler(Loaded));
            EventManager.RegisterClassHandler(typeof(MenuItem), FrameworkElement.LoadedEvent, new RoutedEventHandler(Loaded));
        }

        /// <summary>
        /// For example, a type named "CustomerEditWindow" contains "Customer" and is refused; a
        /// null type is refused too.
        /// </summary>
        public static bool AllowsWindow(Type type)
        {
            return type != null && !BlockedWindows.Any(x => type.Name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Acts only on the first ContentRendered, queued at Input priority. target is evaluated at
        /// that moment, so it can return a control created after this call.
        /// </summary>
        public static void FocusOnOpen(Window window, Func<Control> target)
        {
            bool scheduled = false;
            window.ContentRendered += (s, e) =>
            {
                if (scheduled) return; scheduled = true;
                window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    // Skipped when the window is hidden or no longer active by the time the queued
                    // action runs.
                    if (!window.IsVisible || !window.IsActive) return;
                    var control = target(); var focused = Keyboard.FocusedElement as Control;
                    // Leaves focus alone if the user has already focused another control inside
                    // this window.
                    if (focused != null && Window.GetWindow(focused) == window && focused != window && focused != control) return;
                    if (control != null) control.Focus(); if (control != null) Keyboard.Focus(control);
                }));
            };
        }
        private static void Loaded(object sender, RoutedEventArgs args)
        {
            var root = sender as FrameworkElement; if (root == null) return;
            var w = root as Window;
            if (w != null)
            {
                // A blocked window is closed as soon as it loads, and no further changes are
                // applied to it.
                if (!AllowsWindow(w.GetType())) { w.Close(); return; }
                if (!w.Title.Contains("Lite")) w.Title = "OutPOSt Lite — " + w.Title;
                // Loaded can fire more than once, so the handler is removed before being added to
                // keep a single subscription.
                w.PreviewKeyDown -= NoPrinting; w.PreviewKeyDown += NoPrinting;
                CommandManager.AddPreviewCanExecuteHandler(w, (s, e) => { if (e.Command == ApplicationCommands.Print || e.Command == ApplicationCommands.PrintPreview) { e.CanExecute = false; e.Handled = true; } });
            }
            Apply(root);
            // The second pass is skipped if the element has been unloaded in the meantime.
            if (root is Window || root is UserControl) root.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => { if (root.IsLoaded) Apply(root); }));
        }
        private static void NoPrinting(object sender, KeyEventArgs e)
        {
            // Tests only the Control bit, so Ctrl+P is swallowed even with Shift or Alt also held.
            if (e.Key == Key.P && (Keyboard.Modifiers & ModifierKeys.Control) != 0) e.Handled = true;
        }
        public static void Apply(DependencyObject root)
        {
            var fe = root as FrameworkElement;
            if (fe != null)
                UiLocalizationBehavior.LocalizeElement(fe);

            var sales = root as SalesView;
            if (sales != null)
            {
                // Hides customer-related parts of the sales screen and replaces the hotkey hint
                // text.
                var customer = sales.FindName("CustomerSummaryPanel") as FrameworkElement; if (customer != null) customer.Visibility = Visibility.Collapsed;
                var customerColumn = sales.FindName("TransactionCustomerColumn") as ColumnDefinition; if (customerColumn != null) customerColumn.Width = new GridLength(0);
                var hotkeys = sales.FindName("HotkeysText") as TextBlock;
                if (hotkeys != null)
                    hotkeys.Text = LocalizationService.T("F2 готівка · F3 картка · F4 комб. · F6 отримано · F7 пошук");
            }
            var grid = root as DataGrid;
            if (grid != null)
            {
                foreach (var column in grid.Columns)
                {
                    var bound = column as DataGridBoundColumn;
                    // Combines the binding path and SortMemberPath; a missing part contributes an
                    // empty string. For example, a binding to "Customer.Name" matches "Customer"
                    // and the column is hidden.
                    var property = ((bound == null ? null : bound.Binding as System.Windows.Data.Binding)?.Path?.Path) + " " + column.SortMemberPath;
                    string header = Convert.ToString(column.Header) ?? "";
                    // The header "%" must match exactly; the other header words match as
                    // substrings.
                    if (new[] { "Promotion", "Discount", "Fiscal", "MiniT400", "Customer", "WarehouseName" }.Any(x => property.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0) || new[] { "Склад", "Warehouse", "Склады", "Акція", "Акция", "Promotion", "Зниж", "Скид", "Discount", "MINI", "ПРРО", "PRRO" }.Any(x => header.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0) || header == "%") column.Visibility = Visibility.Collapsed;
                }
            }
            var button = root as FrameworkElement;
            if (button is Button || button is MenuItem)
            {
                string name = button.Name ?? "";
                string content = button is Button ? Convert.ToString(((Button)button).Content) : Convert.ToString(((MenuItem)button).Header);
                if (HiddenNames.Any(x => name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0) || new[] { "Друк", "Друкувати", "Print", "Печать", "Печатать", "Цінники", "Етикетки" }.Any(x => (content ?? "").IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0))
                { button.Visibility = Visibility.Collapsed; button.IsEnabled = false; }
            }
            // Recurses through all visual children, including 3D visuals, so the whole subtree is
            // processed even for elements whose own Loaded handler already ran.
            if (root is Visual || root is System.Windows.Media.Media3D.Visual3D) for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) Apply(VisualTreeHelper.GetChild(root, i));
        }
    }
}
