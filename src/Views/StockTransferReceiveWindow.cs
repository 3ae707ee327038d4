/*
 * Two WPF dialogs for stock transfers: one records how much of a transfer arrives now, the other
 * shows saved history snapshots. The receiving window copies the transfer's items and batch
 * allocations into editable `Rows`. Three things change those rows: the fill button, the batch
 * picker and direct grid edits. `Save` then runs `CreateRequest` for validation, asks for
 * confirmation, calls `StockTransferRepository.Receive` and closes with a true result. The history
 * window lists history rows. Selecting one deserializes its JSON snapshot and shows the "after"
 * state of the document and its items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public sealed class StockTransferReceiveWindow : Window
    {
        private readonly User _user;
        private readonly StockTransfer _transfer;
        public List<TransferReceiveLine> Rows { get; }
        /// <summary>
        /// Created once per window, so every request from this dialog, including a retry after a
        /// failed save, carries the same operation id.
        /// </summary>
        private readonly Guid _operation = Guid.NewGuid();
        /// <summary>
        /// Required: `CreateRequest` rejects empty or whitespace-only text.
        /// </summary>
        private readonly TextBox _reason = ReplenishmentUi.Input("");
        /// <summary>
        /// Arguments after the layout key come in triples: header, bound property, width.
        /// </summary>
        public DataGrid ItemsGrid { get; } = ReplenishmentUi.Table("TransferReceiving", "Код", "InternalCode", "65",
            "Товар", "ProductName", "*", "Од.", "UnitName", "50", "Відправлено", "Sent|N3", "115",
            "Вже прийнято", "Received|N3", "120", "У дорозі", "Remaining|N3", "100");

        public StockTransferReceiveWindow(User user, StockTransfer transfer)
        {
            _user = user; _transfer = transfer;
            // Permission is checked before any rows or controls are built.
            Security.PermissionService.Demand(user, "inventory.count", "приймати переміщення");
            Title = "Приймання " + transfer.Number; Width = 1080; Height = 510; MinWidth = 560; MinHeight = 340;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Each item becomes a row with its batches copied the same way. `ReceiveNow` starts at
            // zero for rows and batches, so nothing is received until a quantity is entered or
            // filled.
            Rows = transfer.Items.Select(x => new TransferReceiveLine { ItemId = x.Id, ProductId = x.ProductId, InternalCode = x.InternalCode, ProductName = x.ProductName,
                UnitName = x.UnitName, Sent = x.SentQuantity, Received = x.ReceivedQuantity, ReceiveNow = 0,
                Batches = x.Batches.Select(b => new TransferBatchReceiveLine { AllocationId = b.Id, BatchNumber = b.BatchNumber, ExpiryDisplay = b.ExpiryDisplay,
                    SourceDisplay = b.SourceDisplay, UnitCost = b.UnitCost, Sent = b.Quantity, Received = b.ReceivedQuantity }).ToList() }).ToList();
            var grid=new Grid{Margin=new Thickness(10)};grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            // The fill button sets every batch and every row to its own `Remaining`. The grid is
            // then refreshed because the values were changed in code rather than through cells.
            var head=new DockPanel{Margin=new Thickness(0,0,0,5)}; var fill=ReplenishmentUi.Button("Заповнити весь залишок", () => { foreach (var r in Rows){foreach(var b in r.Batches)b.ReceiveNow=b.Remaining;r.ReceiveNow=r.Remaining;} ItemsGrid.Items.Refresh(); }); DockPanel.SetDock(fill,Dock.Right); head.Children.Add(fill);
            var pick=ReplenishmentUi.Button("Партії приймання", PickReceivingBatches); DockPanel.SetDock(pick,Dock.Right); head.Children.Add(pick);
            head.Children.Add(OutPOSt.Infrastructure.ModernWorkspaceUi.Text(transfer.Number+" · "+transfer.SourceWarehouseName+" → "+transfer.DestinationWarehouseName
                +"\nНуль — ще не отримано. Для часткового приймання оберіть конкретні партії."));
            // Adds the editable "receive now" column bound to `ReceiveNow`.
            grid.Children.Add(head);TransferUi.Editable(ItemsGrid,"Прийняти зараз","ReceiveNow",135);
            ItemsGrid.Columns.Add(new DataGridTextColumn{Header="Далі чекати",Width=115,IsReadOnly=true,Binding=new System.Windows.Data.Binding("Outstanding"){Mode=System.Windows.Data.BindingMode.OneWay,StringFormat="N3"}});
            ItemsGrid.ItemsSource=Rows;Grid.SetRow(ItemsGrid,1);grid.Children.Add(ItemsGrid);
            ItemsGrid.Columns.Add(new DataGridTextColumn{Header="Вибрані партії",Width=220,IsReadOnly=true,Binding=new System.Windows.Data.Binding("BatchSummary")});
            var panel=new StackPanel();ReplenishmentUi.Field(panel,"Причина / коментар *",_reason);
            var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right}; actions.Children.Add(ReplenishmentUi.Button("Скасувати",()=>DialogResult=false)); actions.Children.Add(ReplenishmentUi.Button("Перевірити й прийняти",Save,true));panel.Children.Add(actions);Grid.SetRow(panel,2);grid.Children.Add(panel);Content=grid;ReplenishmentUi.FitDialog(this);
        }

        public TransferOperation CreateRequest()
        {
            // Pending grid edits are committed before `Rows` is read, so the checks below see what
            // the user typed.
            TransferUi.Commit(ItemsGrid);
            if (string.IsNullOrWhiteSpace(_reason.Text)) throw new InvalidOperationException("Укажіть примітку приймання.");
            // At least one row must be positive. Every row must lie between 0 and its `Remaining`
            // and have at most three decimals. For example, 1.2345 rounds to 1.235, which differs,
            // so it is rejected, while 2.5 passes.
            if (!Rows.Any(x => x.ReceiveNow > 0) || Rows.Any(x => x.ReceiveNow < 0 || x.ReceiveNow > x.Remaining || decimal.Round(x.ReceiveNow,3)!=x.ReceiveNow)) throw new InvalidOperationException("Перевірте кількості всіх товарів; приймання не може перевищувати залишок у дорозі.");
            // Only rows that have batches are checked here. Their batch quantities must each be
            // valid and must add up exactly to the row amount. For example, a row at 5 with
            // batches of 3 and 1 sums to 4, so it is rejected.
            if (Rows.Any(x => x.Batches.Count > 0 && (x.Batches.Sum(b => b.ReceiveNow) != x.ReceiveNow || x.Batches.Any(b => b.ReceiveNow < 0 || b.ReceiveNow > b.Remaining || decimal.Round(b.ReceiveNow, 3) != b.ReceiveNow)))) throw new InvalidOperationException("Відкрийте «Партії приймання» для вибраного товару та перевірте кожну кількість. Сума партій має дорівнювати прийнятій кількості товару.");
            // `Lines` is the same `Rows` list the grid shows, not a copy. `Revision` is taken from
            // the transfer passed into the constructor.
            return new TransferOperation { OperationId = _operation, TransferId = _transfer.Id, Revision = _transfer.Revision, Reason = _reason.Text, Lines = Rows };
        }
        private void PickReceivingBatches()
        {
            try
            {
                TransferUi.Commit(ItemsGrid);
                // The selected grid row decides which product's batches are edited. No selection
                // stops here with a message.
                var row = ItemsGrid.SelectedItem as TransferReceiveLine ?? throw new InvalidOperationException("Оберіть товар.");
                if (row.Batches.Count == 0) throw new InvalidOperationException("Цей рядок відправлено без партій.");
                // The picker edits a copy, so cancelling leaves the row's batches and quantity
                // exactly as they were.
                var batches = row.Batches.Select(b => new TransferBatchReceiveLine { AllocationId = b.AllocationId, BatchNumber = b.BatchNumber, ExpiryDisplay = b.ExpiryDisplay, SourceDisplay = b.SourceDisplay, UnitCost = b.UnitCost, Sent = b.Sent, Received = b.Received, ReceiveNow = b.ReceiveNow }).ToList();
                var picker = new StockTransferBatchWindow("Приймання партій · " + row.ProductName, "Укажіть, які партії фактично прибули. Неприйняті кількості залишаться в дорозі. Номер, термін і походження збережуться.",
                    batches)
                { Owner = this };
                // Only a true dialog result replaces the batches and recomputes the row amount.
                // For example, batches of 2 and 1.5 give `ReceiveNow` 3.5.
                if (picker.ShowDialog() != true) return;
                row.Batches = batches;
                row.ReceiveNow = batches.Sum(x => x.ReceiveNow);
                ItemsGrid.Items.Refresh();
            }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        private void Save()
        {
            try
            {
                // `CreateRequest` throws on invalid input, which the catch below shows as an
                // error. The confirmation counts only rows with a positive amount.
                var operation = CreateRequest(); if (!TransferUi.Confirm(this,"Прийняти " + Rows.Count(x=>x.ReceiveNow>0) + " позицій на склад «" + _transfer.DestinationWarehouseName + "»?\nВраховано всі рядки документа. Додається лише кількість «Прийняти зараз»; решта залишається в дорозі.\nКаса, ціни товарів і борги не змінюються.")) return;
                // `DialogResult` becomes true only after `Receive` returns. An exception leaves
                // the dialog open with the entered values intact.
                new StockTransferRepository().Receive(operation, _user.Id); DialogResult = true;
            }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
    }

    /// <summary>
    /// Shape of the JSON stored in a history row's `Snapshot`; this window reads only `After`.
    /// </summary>
    public sealed class TransferHistoryState
    {
        public StockTransfer Before { get; set; }
        public StockTransfer After { get; set; }
    }
    public sealed class StockTransferHistoryWindow : Window
    {
        public DataGrid HistoryGrid { get; } = ReplenishmentUi.Table("TransferHistory", "Дата", "AtDisplay", "165",
            "Дія", "Action", "145", "Користувач", "Author", "150", "Причина", "Reason", "*");
        public DataGrid ItemsGrid { get; } = ReplenishmentUi.Table("TransferHistorySnapshot", "Код", "InternalCode", "65",
            "Товар на момент дії", "ProductName", "*", "Од.", "UnitName", "50", "Кількість", "SentQuantity|N3", "110",
            "Прийнято", "ReceivedQuantity|N3", "100", "У дорозі", "RemainingQuantity|N3", "100", "Собівартість", "UnitCost|N4", "115");
        public TextBlock DetailsText { get; } = OutPOSt.Infrastructure.ModernWorkspaceUi.Text("");
        public StockTransferHistoryWindow(List<TransferHistoryRow> history)
        {
            Title = "Історія переміщення"; Width = 1050; Height = 620; MinWidth = 560; MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The batch summary column is appended after the columns defined by `Table`.
            ItemsGrid.Columns.Add(new DataGridTextColumn { Header = "Партії / терміни / приймання", Width = 280, Binding = new System.Windows.Data.Binding("BatchSummary") });
            var grid = new Grid { Margin = new Thickness(10) };
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(HistoryGrid);
            Grid.SetRow(DetailsText, 1); DetailsText.Margin = new Thickness(0, 5, 0, 5);
            grid.Children.Add(DetailsText);
            Grid.SetRow(ItemsGrid, 2); grid.Children.Add(ItemsGrid);
            var close = ReplenishmentUi.Button("Закрити", Close); close.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetRow(close, 3); grid.Children.Add(close);
            Content = grid;
            // Any selection that is not a history row shows the no-snapshot message. Any failure
            // while deserializing or reading the snapshot, including a null `After`, shows the
            // unreadable-snapshot message instead.
            HistoryGrid.SelectionChanged += delegate
            {
                if (!(HistoryGrid.SelectedItem is TransferHistoryRow row)) { DetailsText.Text = "Історія старих дій, які не зберігали знімки, не відновлюється припущеннями."; return; }
                try
                {
                    var saved = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<TransferHistoryState>(row.Snapshot);
                    var snapshot = saved.After;
                    OutPOSt.Infrastructure.UiLocalizationBehavior.SetDataText(DetailsText, snapshot.Number + " · " + snapshot.StatusDisplay + " · " + snapshot.SourceWarehouseName + " → " + snapshot.DestinationWarehouseName + "\n" + snapshot.Comment);
                    ItemsGrid.ItemsSource = snapshot.Items;
                }
                catch { DetailsText.Text = "Не вдалося прочитати знімок. Оригінальний запис збережено."; }
            };
            // The handler is attached before the items are set, so selecting index 0 immediately
            // fills the details and the items grid. An empty list leaves nothing selected, and the
            // next line supplies the message.
            HistoryGrid.ItemsSource = history; HistoryGrid.SelectedIndex = 0;
            if (history.Count == 0) DetailsText.Text = "Історія старих дій, які не зберігали знімки, не відновлюється припущеннями.";
            ReplenishmentUi.FitDialog(this);
        }
    }
}
