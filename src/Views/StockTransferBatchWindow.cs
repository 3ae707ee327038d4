/*
 * Builds, in code, a dialog for choosing how much of each transfer batch to take now, plus static
 * helpers for transfer screens. The dialog shows a read-only batch table with one editable "Обрати
 * зараз" column bound to ReceiveNow. Buttons fill or clear that value, and "Застосувати" commits
 * pending grid edits, checks every row and sets DialogResult. Because Rows is the caller's own
 * list, the chosen quantities end up in the objects the caller passed. TransferUi supplies the
 * combo box, label, editable-column, commit, confirmation and deep-copy helpers.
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
    public sealed class StockTransferBatchWindow : Window
    {
        /// <summary>
        /// This is the list object the caller passed, not a copy. The grid binding and the buttons
        /// write ReceiveNow into its items.
        /// </summary>
        public List<TransferBatchReceiveLine> Rows { get; }

        /// <summary>
        /// Opens the dialog in receiving mode, keeping the sent and already-received columns.
        /// </summary>
        public StockTransferBatchWindow(
            string title,
            string explanation,
            List<TransferBatchReceiveLine> rows)
            : this(title, explanation, rows, true)
        {
        }

        /// <summary>
        /// Created by the property initializer before the constructor body runs, so the column
        /// removal and the added editable column act on this instance's own grid. Columns are given
        /// as header, path and width triples, in the index order that the column removal relies on.
        /// </summary>
        public DataGrid ItemsGrid { get; } = ReplenishmentUi.Table(
            "TransferBatchQuantities",
            "Партія",
            "BatchNumber",
            "170",
            "Термін",
            "ExpiryDisplay",
            "110",
            "Джерело",
            "SourceDisplay",
            "*",
            "Собівартість",
            "UnitCost|N4",
            "105",
            "Всього",
            "Sent|N3",
            "95",
            "Вже прийнято",
            "Received|N3",
            "110",
            "Доступно / в дорозі",
            "Remaining|N3",
            "125");

        public StockTransferBatchWindow(
            string title,
            string explanation,
            List<TransferBatchReceiveLine> rows,
            bool showReceiving)
        {
            Title = title;
            Width = 1150;
            Height = 510;
            MinWidth = 560;
            MinHeight = 340;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Rows = rows;
            // Three rows: the note at its natural height, the grid filling the rest, and the
            // button bar at its natural height.
            var root = new Grid { Margin = new Thickness(10) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Without receiving, the "Вже прийнято" (index 5) and "Всього" (index 4) columns go,
            // highest index first so the other index stays valid, and the "Доступно / в дорозі"
            // column moves to index 4 and is renamed.
            if (!showReceiving)
            {
                ItemsGrid.Columns.RemoveAt(5);
                ItemsGrid.Columns.RemoveAt(4);
                ItemsGrid.Columns[4].Header = "Залишок партії";
            }
            var note = ModernWorkspaceUi.Text(
                (showReceiving ? "" : "Партії списання. ") +
                explanation,
                12,
                false,
                "TextBrush",
                false);

            note.Margin = new Thickness(0, 0, 0, 5);
            root.Children.Add(note);
            // Runs after the optional column removal, so the editable column is appended last and
            // the fixed indices above do not touch it.
            TransferUi.Editable(ItemsGrid, "Обрати зараз", "ReceiveNow", 125);
            ItemsGrid.ItemsSource = Rows;
            Grid.SetRow(ItemsGrid, 1);
            root.Children.Add(ItemsGrid);
            var buttons = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 5, 0, 0)
            };
            buttons.Children.Add(ReplenishmentUi.Button("Очистити", () =>
            {
                foreach (var row in Rows)
                    row.ReceiveNow = 0M;
            }, false));
            // Copies each row's Remaining into ReceiveNow, which is the largest value that
            // ValidateQuantities accepts.
            buttons.Children.Add(ReplenishmentUi.Button("Весь доступний залишок", () =>
            {
                foreach (var row in Rows)
                    row.ReceiveNow = row.Remaining;
            }, false));
            // Setting DialogResult closes a dialog shown with ShowDialog; false reports that
            // nothing was applied.
            buttons.Children.Add(ReplenishmentUi.Button("Скасувати", () => DialogResult = false, false));
            buttons.Children.Add(ReplenishmentUi.Button("Застосувати", Save, true));
            Grid.SetRow(buttons, 2);
            root.Children.Add(buttons);
            Content = root;
            ReplenishmentUi.FitDialog(this);
        }

        /// <summary>
        /// First commits any cell still being edited, since the binding writes only on lost focus.
        /// It then rejects a value below zero, a value above Remaining, or a value with more than
        /// three decimals. For example, 1.2345 rounds to 1.234, which differs, so the check fails,
        /// while 1.5 passes.
        /// </summary>
        public void ValidateQuantities()
        {
            TransferUi.Commit(ItemsGrid);

            if (Rows.Any(x =>
                x.ReceiveNow < 0M ||
                x.ReceiveNow > x.Remaining ||
                Math.Round(x.ReceiveNow, 3) != x.ReceiveNow))
            {
                throw new InvalidOperationException(
                    "Перевірте кількості кожної партії: не більше доступного, до трьох знаків після коми.");
            }
        }

        private void Save()
        {
            try
            {
                ValidateQuantities();
                // Reached only when validation throws nothing. Otherwise ReplenishmentUi.Error
                // shows the message and the dialog stays open so the quantities can be corrected.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ReplenishmentUi.Error(this, ex);
            }
        }
    }

    internal static class TransferUi
    {
        /// <summary>
        /// Items are shown by their Name, and SelectedValue reads their Id.
        /// </summary>
        public static ComboBox Choice(string tooltip)
        {
            return new ComboBox
            {
                DisplayMemberPath = "Name",
                SelectedValuePath = "Id",
                MinHeight = 28,
                FontSize = 12,
                ToolTip = tooltip
            };
        }

        public static DockPanel Label(
            string caption,
            FrameworkElement control)
        {
            var panel = new DockPanel();

            var text = ModernWorkspaceUi.Text(
                caption,
                12,
                false,
                "TextBrush",
                false);

            text.VerticalAlignment = VerticalAlignment.Center;
            text.Margin = new Thickness(0, 0, 6, 0);
            panel.Children.Add(text);
            // Added last, so under the DockPanel default LastChildFill the control takes the
            // remaining width beside the caption, which docks left.
            panel.Children.Add(control);
            return panel;
        }

        public static void Editable(
            DataGrid grid,
            string header,
            string path,
            int width)
        {
            grid.IsReadOnly = false;

            // Locks every existing column even though the grid itself becomes editable, so only
            // the column added below accepts input.
            foreach (var column in grid.Columns)
                column.IsReadOnly = true;

            // TwoWay with LostFocus writes a typed value to the row when the cell loses focus.
            // ValidatesOnExceptions marks the cell with an error when conversion or the setter
            // throws, and N3 shows three decimals.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Width = width,
                IsReadOnly = false,
                Binding = new System.Windows.Data.Binding(
                    path)
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger =
                        System.Windows.Data.UpdateSourceTrigger.LostFocus,
                    ValidatesOnExceptions = true,
                    StringFormat = "N3"
                }
            });
        }

        public static void Commit(DataGrid grid)
        {
            // Commits the current cell and then the row. It throws if either commit fails or if
            // any element in the grid's visual tree still reports a validation error.
            if (!grid.CommitEdit(
                    DataGridEditingUnit.Cell,
                    true) ||
                !grid.CommitEdit(
                    DataGridEditingUnit.Row,
                    true) ||
                Nodes(grid).Any(x =>
                    Validation.GetHasError(x)))
            {
                throw new InvalidOperationException(
                    "Виправте некоректну кількість у таблиці.");
            }
        }

        /// <summary>
        /// A depth-first walk that yields the root and then every visual descendant, recursing into
        /// each child in index order.
        /// </summary>
        private static IEnumerable<DependencyObject> Nodes(
            DependencyObject root)
        {
            yield return root;

            for (int i = 0;
                i < System.Windows.Media.VisualTreeHelper
                    .GetChildrenCount(root);
                i++)
            {
                foreach (var child in Nodes(
                    System.Windows.Media.VisualTreeHelper
                        .GetChild(root, i)))
                {
                    yield return child;
                }
            }
        }

        public static bool Confirm(
            DependencyObject owner,
            string text)
        {
            // With No as the default, pressing Enter declines, and only an explicit Yes returns
            // true. Window.GetWindow makes the box owned by the window that holds owner.
            return MessageBox.Show(
                Window.GetWindow(owner),
                text,
                "Перевірте переміщення",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// A deep copy: new transfer, item and batch objects and new lists, so changing the copy's
        /// collections or items leaves t as it was. Only the properties listed here are carried
        /// over.
        /// </summary>
        public static StockTransfer Copy(
            StockTransfer t)
        {
            return new StockTransfer
            {
                Id = t.Id,
                Revision = t.Revision,
                SourceWarehouseId = t.SourceWarehouseId,
                DestinationWarehouseId = t.DestinationWarehouseId,
                Comment = t.Comment,
                Items = t.Items.Select(x =>
                    new StockTransferItem
                    {
                        ProductId = x.ProductId,
                        InternalCode = x.InternalCode,
                        ProductName = x.ProductName,
                        Sku = x.Sku,
                        CategoryId = x.CategoryId,
                        CategoryName = x.CategoryName,
                        UnitName = x.UnitName,
                        SentQuantity = x.SentQuantity,
                        UnitCost = x.UnitCost,
                        Batches = x.Batches.Select(b =>
                            new TransferBatchAllocation
                            {
                                SourceBatchId = b.SourceBatchId,
                                GroupRevision = b.GroupRevision,
                                Quantity = b.Quantity,
                                BatchNumber = b.BatchNumber,
                                ExpiryDate = b.ExpiryDate,
                                UnitCost = b.UnitCost
                            }).ToList()
                    }).ToList()
            };
        }
    }
}
