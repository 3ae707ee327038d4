/*
 * Shows a read-only dialog that summarises a list of replenishment plan rows before drafts are
 * created, and lets the user confirm or go back. The total comes from
 * ReplenishmentCalculator.ValidateSelection and is computed before any UI is built. The caller
 * reads the result from DialogResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public sealed class ReplenishmentDraftPreviewWindow : Window
    {
        public ReplenishmentDraftPreviewWindow(List<ReplenishmentPlanRow> rows, decimal budget)
        {
            // The value returned here is the sum shown in the header. It is not recomputed from
            // the rows.
            var total = ReplenishmentCalculator.ValidateSelection(rows, budget);
            Title = "Перевірка плану перед створенням чернеток";
            Width = 900; Height = 560;
            MinWidth = 620; MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var root = new Grid { Margin = new Thickness(10) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // One draft is counted per distinct SupplierId. Each per-supplier subtotal takes its
            // name from the first row in that group. For example, two rows from one supplier with
            // totals 100 and 50 show as "Name: 150.00 грн".
            root.Children.Add(ModernWorkspaceUi.Text("Чернеток: " + rows.Select(x => x.Rule.SupplierId).Distinct().Count() +
                                                    " · товарів: " + rows.Count + " · сума: " + total.ToString("N2") + OutPOSt.Infrastructure.LocalizationService.T(" грн\n") + string.Join(" · ",
                rows.GroupBy(x => x.Rule.SupplierId).Select(g => g.First().SupplierName + ": " + g.Sum(x => x.Total).ToString("N2") + OutPOSt.Infrastructure.LocalizationService.T(" грн"))), 13, true, "TextBrush", false));
            var grid = ReplenishmentUi.Table("ReplenishmentDraftPreview",
                "Постачальник", "SupplierName", "150", "Код", "InternalCode", "70", "Товар", "ProductName", "*",
                "Од.", "UnitName", "50", "Кількість", "OrderQuantity|N3", "100", "Ціна", "UnitCost|N2", "90",
                "Сума", "Total|N2", "100");
            // Sorting a new list leaves the caller's list in its original order.
            grid.ItemsSource = rows.OrderBy(x => x.SupplierName).ThenBy(x => x.ProductName).ToList();
            Grid.SetRow(grid, 1);
            root.Children.Add(grid);
            var buttons = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Setting DialogResult closes a window opened with ShowDialog and passes back false or
            // true.
            panel.Children.Add(ReplenishmentUi.Button("Назад", () => DialogResult = false, false));
            panel.Children.Add(ReplenishmentUi.Button("Створити чернетки", () => DialogResult = true, true));
            // The panel is docked right and added first, so the note added last fills the
            // remaining left space.
            DockPanel.SetDock(panel, System.Windows.Controls.Dock.Right);
            buttons.Children.Add(panel);
            buttons.Children.Add(ModernWorkspaceUi.Text("Не надсилає постачальникам, не проводить закупівлі, не змінює борги та склад.", 12, false, "TextBrush", false));
            Grid.SetRow(buttons, 2);
            root.Children.Add(buttons);
            Content = root;
            ReplenishmentUi.FitDialog(this);
        }
    }
}
