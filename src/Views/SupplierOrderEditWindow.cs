/*
 * Loads a draft supplier order into an editable grid and writes the edited draft back through the
 * repository. The constructor checks the permission and the Draft status, then copies each order
 * item into a SupplierOrderEditLine. The edits therefore touch only these copies, never
 * order.Items. The grid, the summary and the buttons all share the Rows collection. Change events
 * on each row and on the collection keep the footer total current. Add, remove and save first
 * commit any pending grid edit, and only a successful save closes the dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    /// <summary>
    /// Edits a draft supplier order: quantities, prices and supplier codes of its lines, lines
    /// added or removed, the expected delivery date and the comment. Saving replaces the draft's
    /// lines as a whole and closes the dialog with DialogResult true.
    /// </summary>
    public sealed class SupplierOrderEditWindow : Window
    {
        readonly User _user;
        readonly SupplierOrder _order;
        readonly TextBox _comment = ReplenishmentUi.Input("");
        readonly DatePicker _expected = new DatePicker { MinHeight = 30, Height = 30, Padding = new Thickness(0), Width = 125 };
        readonly TextBlock _summary = ModernWorkspaceUi.Text("", 12, true);
        bool _saving;
        public ObservableCollection<SupplierOrderEditLine> Rows { get; }
        public DataGrid ItemsGrid { get; }

        public SupplierOrderEditWindow(SupplierOrder order, User user)
        {
            // The permission check runs before any state is set, so a denied user never gets a
            // window.
            PermissionService.Demand(user, "purchases.edit", "редагувати чернетку замовлення");
            // A null order is rejected by the same check. Any status other than exactly "Draft" is
            // refused as well.
            if (order == null || order.Status != "Draft") throw new InvalidOperationException("Редагувати можна лише чернетку замовлення.");
            _user = user;
            _order = order;
            Rows = new ObservableCollection<SupplierOrderEditLine>(order.Items.Select(x => new SupplierOrderEditLine
            {
                ProductId = x.ProductId, InternalCode = x.InternalCode, ProductName = x.ProductName, UnitName = x.UnitName,
                SupplierCode = x.SupplierCode, Quantity = x.OrderedQuantity, UnitCost = x.UnitCost
            }));
            // Only the rows that exist now are subscribed here. Rows added later subscribe
            // themselves in AddProduct.
            foreach (var row in Rows) row.PropertyChanged += delegate { Summary(); };
            // This handler covers adds and removes, so the count and sum refresh when lines enter
            // or leave.
            Rows.CollectionChanged += delegate { Summary(); };

            ItemsGrid = ReplenishmentUi.Table("SupplierOrderEdit_" + user.Id, "Код", "InternalCode", "70", "Товар", "ProductName", "*", "Од.", "UnitName", "50",
                "Код постачальника", "SupplierCode", "140", "Кількість", "Quantity|N3", "100", "Ціна", "UnitCost|N4", "110", "Сума", "Total|N2", "100");
            // Column index 1 is the product name column, which has the star width.
            ItemsGrid.Columns[1].MinWidth = 180;
            // Of the columns, only the supplier code, quantity and unit cost can be edited.
            SupplierOrderWindowUi.Editable(ItemsGrid, "SupplierCode", "Quantity", "UnitCost");
            ItemsGrid.ItemsSource = Rows;

            _expected.SelectedDate = order.ExpectedDate;
            _comment.Text = order.Comment ?? string.Empty;
            _comment.MaxLength = 2000;
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var dateLabel = ModernWorkspaceUi.Text("Очікувана доставка", 12);
            dateLabel.Margin = new Thickness(0, 0, 6, 0);
            dateLabel.VerticalAlignment = VerticalAlignment.Center;
            top.Children.Add(dateLabel);
            Grid.SetColumn(_expected, 1); top.Children.Add(_expected);
            var commentLabel = ModernWorkspaceUi.Text("Коментар", 12);
            commentLabel.Margin = new Thickness(12, 0, 6, 0);
            commentLabel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(commentLabel, 2); top.Children.Add(commentLabel);
            Grid.SetColumn(_comment, 3); top.Children.Add(_comment);
            var lineActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
            lineActions.Children.Add(ReplenishmentUi.Button("Додати товар", AddProduct));
            lineActions.Children.Add(ReplenishmentUi.Button("Видалити рядок", RemoveSelected));
            Grid.SetColumn(lineActions, 4); top.Children.Add(lineActions);
            ModernCompactUi.Date(_expected);
            // The compact date styling is applied again once the window has loaded.
            Loaded += delegate { ModernCompactUi.Date(_expected); };

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(ReplenishmentUi.Button("Скасувати", delegate { DialogResult = false; }));
            actions.Children.Add(ReplenishmentUi.Button("Зберегти чернетку", Save, true));
            SupplierOrderWindowUi.Root(this, "Чернетка " + order.Number, order.Number + " · " + order.SupplierName + " · " + order.WarehouseName + ". Змінюйте кількості, ціни та коди постачальника; збереження замінює всі рядки чернетки.",
                top, ItemsGrid, SupplierOrderWindowUi.Footer(_summary, actions));
            Summary();
        }

        void Summary()
        {
            // The footer is rebuilt from the rows' Total values and formatted with N2. For
            // example, two rows with totals 10 and 5.5 give "Позицій: 2 · сума 15.50 грн", with
            // separators depending on the culture.
            _summary.Text = "Позицій: " + Rows.Count + " · сума " + Rows.Sum(x => x.Total).ToString("N2") + LocalizationService.T(" грн");
        }

        void AddProduct()
        {
            // A pending cell edit must commit first. If Commit returns false, nothing is added.
            if (!SupplierOrderWindowUi.Commit(ItemsGrid)) return;
            var picker = new ProductPickerWindow(null, null, false, _user) { Owner = this };
            if (picker.ShowDialog() != true || picker.SelectedProduct == null) return;
            var product = picker.SelectedProduct;
            // Rows are matched by ProductId.
            var existing = Rows.FirstOrDefault(x => x.ProductId == product.Id);
            if (existing != null)
            {
                // A product appears once per order; picking it again selects its row.
                ItemsGrid.SelectedItem = existing;
                ItemsGrid.ScrollIntoView(existing);
                return;
            }
            var row = new SupplierOrderEditLine
            {
                ProductId = product.Id, InternalCode = product.InternalCode, ProductName = product.Name, UnitName = product.UnitName,
                Quantity = 1m, UnitCost = decimal.Round(product.PurchasePrice, 4)
            };
            row.PropertyChanged += delegate { Summary(); };
            Rows.Add(row);
            ItemsGrid.SelectedItem = row;
            ItemsGrid.ScrollIntoView(row);
        }

        void RemoveSelected()
        {
            if (!SupplierOrderWindowUi.Commit(ItemsGrid)) return;
            // The selection is copied with ToList before any removal. Removing rows changes
            // SelectedItems, which would break a live enumeration.
            foreach (var row in ItemsGrid.SelectedItems.OfType<SupplierOrderEditLine>().ToList()) Rows.Remove(row);
        }

        void Save()
        {
            // This flag stops a second click from starting another save while one is running.
            if (_saving) return;
            try
            {
                // Throwing here sends an invalid quantity or price to the shared error display in
                // the catch block.
                if (!SupplierOrderWindowUi.Commit(ItemsGrid)) throw new InvalidOperationException("Завершіть введення коректної кількості/ціни.");
                _saving = true;
                // The whole row list goes to the repository together with the order's Id and
                // Revision. This matches the stated rule that saving replaces all of the draft's
                // lines.
                new ReplenishmentRepository().SaveOrderDraft(_order.Id, _order.Revision, Rows.ToList(), _expected.SelectedDate, _comment.Text, _user);
                // DialogResult is set only after the repository call returns. If the call fails,
                // the window stays open with the user's edits.
                DialogResult = true;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
            finally { _saving = false; }
        }
    }
}
