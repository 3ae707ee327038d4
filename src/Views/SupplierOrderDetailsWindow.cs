/*
 * Builds a read-only dialog for one supplier order entirely in code: a summary line, a table of
 * its items, and a footer with CSV export and Close. Opening needs purchases.view. Export needs
 * reports.export, checked once to enable the button and again when it is clicked.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using Microsoft.Win32;

namespace OutPOSt.Views
{
    public sealed class SupplierOrderDetailsWindow : Window
    {
        public SupplierOrderDetailsWindow(SupplierOrder order, User user)
        {
            PermissionService.Demand(user, "purchases.view", "переглядати замовлення");
            // MinWidth and MinHeight keep the table usable when the window is shrunk.
            Title = "Замовлення " + order.Number; Width = 950; Height = 590; MinWidth = 620; MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var root = new Grid { Margin = new Thickness(10) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The summary joins number, status, supplier and warehouse, then item count and total.
            // A missing ExpectedDate shows "не задано" instead of a date.
            root.Children.Add(ModernWorkspaceUi.Text(order.Number + " · " + order.StatusDisplay + " · " + order.SupplierName + " · " + order.WarehouseName + "\nПозицій: " + order.Items.Count + " · сума: " + order.TotalCost.ToString("N2") + LocalizationService.T(" грн · очікується: ") + (order.ExpectedDate?.ToString("dd.MM.yyyy") ?? "не задано"), 14, true, "TextBrush", false));
            // The array is laid out in groups of three: caption, property name with an optional
            // |N3 or |N2 suffix, and width, where "*" takes the remaining space. The key includes
            // the user id.
            var grid = ReplenishmentUi.Table("SupplierOrderDetails_" + user.Id, new[] { "Код", "InternalCode", "80", "Товар", "ProductName", "*", "Код постачальника", "SupplierCode", "125", "Од.", "UnitName", "55", "Замовлено", "OrderedQuantity|N3", "100", "Отримано", "ReceivedQuantity|N3", "95", "Відхилено", "RejectedQuantity|N3", "95", "Залишилось", "RemainingQuantity|N3", "100", "Ціна", "UnitCost|N2", "90", "Сума", "LineTotal|N2", "100" });
            grid.ItemsSource = order.Items; Grid.SetRow(grid, 1); root.Children.Add(grid);
            var footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
            var export = ReplenishmentUi.Button("Експорт CSV", () => {
                try {
                    PermissionService.Demand(user, "reports.export", "експортувати замовлення");
                    // Suggests the order number as the file name; cancelling the dialog returns
                    // without writing anything.
                    var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = order.Number + ".csv" };
                    if (dialog.ShowDialog(this) != true) return;
                    // UTF8Encoding(true) writes a byte-order mark and false overwrites any
                    // existing file. The "sep=;" first line tells spreadsheet programs such as
                    // Excel that the separator is a semicolon.
                    using (var stream = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true))) {
                    stream.WriteLine("sep=;");
                    stream.WriteLine("Замовлення;Постачальник;Код;Товар;Код постачальника;Одиниця;Замовлено;Отримано;Відхилено;Залишилось;Ціна;Сума");
                    // Values follow the header's column order, and each is passed through
                    // AnalyticsCsvExporter.Cell before joining with ";".
                    foreach (var item in order.Items) stream.WriteLine(string.Join(";", new object[] { order.Number, order.SupplierName, item.InternalCode, item.ProductName, item.SupplierCode, item.UnitName, item.OrderedQuantity, item.ReceivedQuantity, item.RejectedQuantity, item.RemainingQuantity, item.UnitCost, item.LineTotal }.Select(AnalyticsCsvExporter.Cell)));
                }
                } catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
            }); export.IsEnabled = PermissionService.Has(user, "reports.export");
            footer.Children.Add(export); footer.Children.Add(ReplenishmentUi.Button("Закрити", Close));
            // FitDialog is called last, after Content is set.
            Grid.SetRow(footer, 2); root.Children.Add(footer); Content = root; ReplenishmentUi.FitDialog(this);
        }
    }
}
