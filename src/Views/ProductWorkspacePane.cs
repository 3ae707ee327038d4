/*
 * Renders a summary of the products selected elsewhere. It never acts on them itself: the edit,
 * bulk and movements buttons only raise EditRequested, BulkRequested and MovementRequested for the
 * owner to handle. ShowSelection is the single entry point. Each call clears the body, resets the
 * three buttons' enabled states and rebuilds the content for one of three cases: nothing selected,
 * several items, or exactly one item. The constructor calls it with an empty list, so the pane
 * starts in the empty state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// Right-hand details pane of the products page: the card of the one selected product, or the
    /// totals of a multiple selection, with the edit, bulk-edit and movements actions.
    /// </summary>
    public sealed class ProductWorkspacePane : Border
    {
        /// <summary>
        /// Fixed at construction. It gates the edit and bulk buttons but not the movements button.
        /// </summary>
        private readonly bool _canEdit;
        private readonly StackPanel _body = new StackPanel();
        private readonly Button _edit;
        private readonly Button _bulk;
        private readonly Button _movements;

        public event EventHandler EditRequested;
        public event EventHandler BulkRequested;
        public event EventHandler MovementRequested;

        public ProductWorkspacePane(bool canEdit)
        {
            _canEdit = canEdit;
            Padding = new Thickness(14);
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(8);
            SetResourceReference(BackgroundProperty, "PanelBrush");
            SetResourceReference(BorderBrushProperty, "BorderBrush");

            // Each handler invokes its event with ?., so a click with no subscriber does nothing.
            _edit = ModernWorkspaceUi.Button(LocalizationService.T("Редагувати"), () => EditRequested?.Invoke(this, EventArgs.Empty), true);
            _bulk = ModernWorkspaceUi.Button(LocalizationService.T("Масова зміна"), () => BulkRequested?.Invoke(this, EventArgs.Empty));
            _movements = ModernWorkspaceUi.Button(LocalizationService.T("Рух товару"), () => MovementRequested?.Invoke(this, EventArgs.Empty));
            var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            foreach (var button in new[] { _edit, _bulk, _movements })
            {
                button.Margin = new Thickness(0, 0, 8, 8);
                actions.Children.Add(button);
            }

            // The actions panel is docked to the bottom and added before the scroll viewer, so the
            // scroll viewer, as the last child, fills the remaining space above the buttons.
            var root = new DockPanel();
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);
            root.Children.Add(ModernWorkspaceUi.Scroll(_body));
            Child = root;
            ShowSelection(new List<Product>());
        }

        public void ShowSelection(IList<Product> products)
        {
            // A null list is treated as empty, and null entries are dropped, so the counts and
            // list[0] below never see a null product.
            var list = (products ?? new List<Product>()).Where(x => x != null).ToList();
            _body.Children.Clear();
            // Edit needs the permission and exactly one item. Bulk needs the permission and at
            // least one item. Movements needs exactly one non-service item, whatever the
            // permission. Short-circuiting means list[0] is read only when the count is 1, so an
            // empty list does not throw.
            _edit.IsEnabled = _canEdit && list.Count == 1;
            _bulk.IsEnabled = _canEdit && list.Count > 0;
            _movements.IsEnabled = list.Count == 1 && !list[0].IsService;

            if (list.Count == 0)
            {
                _body.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Оберіть товар у таблиці, щоб побачити його картку."), 13, false, "MutedBrush"));
                return;
            }
            if (list.Count > 1)
            {
                _body.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Обрано товарів:") + " " + list.Count, 17, true));
                // Services are left out of the stock and value sums but still counted. Example:
                // five selected items, two of them services, show "3 / 2".
                var goods = list.Where(x => !x.IsService).ToList();
                ModernWorkspaceUi.Field(_body, LocalizationService.T("Товари / послуги"), goods.Count + " / " + (list.Count - goods.Count));
                ModernWorkspaceUi.Field(_body, LocalizationService.T("Залишок разом"), goods.Sum(x => x.StockQuantity).ToString("0.###"));
                // Negative stock is clamped to zero in both value sums but not in the stock total
                // above. Example: quantities 10 and -4 at purchase price 2 give a total stock of 6
                // but a purchase value of 20.00.
                ModernWorkspaceUi.Field(_body, LocalizationService.T("Вартість за закупівлею"), goods.Sum(x => Math.Max(0m, x.StockQuantity) * x.PurchasePrice).ToString("N2"));
                ModernWorkspaceUi.Field(_body, LocalizationService.T("Вартість за роздрібом"), goods.Sum(x => Math.Max(0m, x.StockQuantity) * x.RetailPrice).ToString("N2"));
                // This counts hidden items among all selected items, services included.
                ModernWorkspaceUi.Field(_body, LocalizationService.T("Приховано"), list.Count(x => !x.IsActive).ToString());
                return;
            }

            var p = list[0];
            var title = ModernWorkspaceUi.Text(p.Name, 18, true);
            UiLocalizationBehavior.SetDataText(title, p.Name);
            _body.Children.Add(title);
            // The kind caption gets a "hidden" suffix only for inactive items.
            _body.Children.Add(ModernWorkspaceUi.Text(CatalogItemKinds.Caption(p.ItemKind) + (p.IsActive ? string.Empty : " · " + LocalizationService.T("прихований")), 12, false, "MutedBrush"));
            ModernWorkspaceUi.Field(_body, LocalizationService.T("Код"), p.InternalCode ?? string.Empty);
            // SKU and barcodes are optional lines, added only when they have content. The code
            // line always appears, empty if null.
            if (!string.IsNullOrWhiteSpace(p.Sku)) ModernWorkspaceUi.Field(_body, "SKU", p.Sku);
            if (p.Barcodes != null && p.Barcodes.Count > 0) ModernWorkspaceUi.Field(_body, LocalizationService.T("Штрих-коди"), p.BarcodeDisplay);
            ModernWorkspaceUi.Field(_body, LocalizationService.T("Категорія"), string.IsNullOrWhiteSpace(p.CategoryName) ? LocalizationService.T("Без категорії") : p.CategoryName);
            ModernWorkspaceUi.Field(_body, LocalizationService.T("Ціна"), p.RetailPrice.ToString("N2"));
            if (p.MinimumPrice > 0) ModernWorkspaceUi.Field(_body, LocalizationService.T("Мінімальна ціна"), p.MinimumPrice.ToString("N2"));
            // For a service the card ends after its price lines: no purchase price, margin, stock
            // or stock warnings.
            if (p.IsService)
            {
                if (p.ServiceEstimatedCost.HasValue) ModernWorkspaceUi.Field(_body, LocalizationService.T("Розрахункова собівартість"), p.ServiceEstimatedCost.Value.ToString("N2"));
                if (p.ServicePriceOnSale) ModernWorkspaceUi.Field(_body, LocalizationService.T("Ціна"), LocalizationService.T("вводиться при продажу"));
                return;
            }
            ModernWorkspaceUi.Field(_body, LocalizationService.T("Закупівельна ціна"), p.PurchasePrice.ToString("N2"));
            // This is margin as a share of the retail price, not markup on cost. Example: retail
            // 100 and purchase 80 give 20.0 %. A retail price of zero or below shows 0, which
            // avoids dividing by zero.
            var margin = p.RetailPrice > 0 ? (p.RetailPrice - p.PurchasePrice) / p.RetailPrice * 100m : 0m;
            ModernWorkspaceUi.Field(_body, LocalizationService.T("Націнка в ціні"), margin.ToString("N1") + " %");
            ModernWorkspaceUi.Field(_body, LocalizationService.T("Залишок"), p.StockQuantity.ToString("0.###") + " " + p.UnitName);
            if (p.MinimumStock > 0) ModernWorkspaceUi.Field(_body, LocalizationService.T("Мінімальний залишок"), p.MinimumStock.ToString("0.###") + " " + p.UnitName);
            // A negative-stock warning takes precedence over the minimum-stock warning. The
            // minimum warning needs a minimum above zero and stock at or below it. Example:
            // minimum 5 with stock 5 shows the warning.
            if (p.StockQuantity < 0)
                _body.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Від’ємний залишок: перевірте прихід або проведіть інвентаризацію."), 12, false, "ErrorBrush"));
            else if (p.MinimumStock > 0 && p.StockQuantity <= p.MinimumStock)
                _body.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Залишок на мінімумі або нижче — час замовити."), 12, false, "WarningBrush"));
        }
    }
}
