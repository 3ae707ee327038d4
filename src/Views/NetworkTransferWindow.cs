/*
 * Lists inter-store stock transfers for the current user and lets them dispatch or cancel outgoing
 * drafts and receive incoming shipments. Reload fetches the register and restores the previous
 * selection. Select then loads the chosen document's review lines and enables only the actions
 * that fit its direction and state. Match and Batches edit those lines in place; Send, Receive and
 * Cancel pass the whole edited list to the repository, then reload. The selected document and its
 * lines are shared window state, and every handler reports failures in the status text instead of
 * throwing.
 */
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OutPOSt.Views;

public sealed class NetworkTransferWindow : Window
{
    /// <summary>
    /// The user who opened the window; it is passed to every repository call.
    /// </summary>
    private readonly User actor;
    /// <summary>
    /// Each column is given as a triple of header, bound property name and width.
    /// </summary>
    private readonly DataGrid documents = ReplenishmentUi.Table("NetworkTransferRegister", new[]
    {
        "№ обміну", nameof(NetworkTransferLocalRow.TransferId), "285",
        "Напрямок", nameof(NetworkTransferLocalRow.Direction), "130",
        "Магазин", nameof(NetworkTransferLocalRow.OtherStore), "260",
        "Стан", nameof(NetworkTransferLocalRow.StateDisplay), "160"
    });
    /// <summary>
    /// The quantity columns append a "|N3" suffix to the property name. The editable QuantityNow
    /// column is added separately in the constructor.
    /// </summary>
    private readonly DataGrid items = ReplenishmentUi.Table("NetworkTransferReview", new[]
    {
        "Код відправника", nameof(NetworkTransferReviewLine.Code), "140",
        "Товар", nameof(NetworkTransferReviewLine.Name), "220",
        "Од.", nameof(NetworkTransferReviewLine.Unit), "50",
        "Відправлено / план", nameof(NetworkTransferReviewLine.Requested) + "|N3", "155",
        "Прийнято", nameof(NetworkTransferReviewLine.Received) + "|N3", "95",
        "Товар одержувача", nameof(NetworkTransferReviewLine.Match), "240"
    });
    private readonly ComboBox receivingWarehouse = TransferUi.Choice("Склад фактичного приймання");
    private readonly TextBlock status = ModernWorkspaceUi.Text("", 12, false, "TextBrush", false);
    private readonly Button send, receive, cancel;
    /// <summary>
    /// The document row currently selected in the register, or null when the list is empty.
    /// </summary>
    private NetworkTransferLocalRow? selected;
    /// <summary>
    /// Review lines of the selected document, bound to the items grid. Match and Batches change
    /// them in place, and Send, Receive and Cancel submit the same list.
    /// </summary>
    private List<NetworkTransferReviewLine> lines = [];

    public NetworkTransferWindow(User user)
    {
        actor = user;
        Title = "Переміщення між магазинами";
        Width = 1180; Height = 720; MinWidth = 800; MinHeight = 500; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new Grid { Margin = new Thickness(14) };
        // Six rows, top to bottom: header, register at a fixed 180 height, toolbar, line grid
        // taking the remaining space, status, and action buttons.
        foreach (var height in new GridLength[] { GridLength.Auto, new(180), GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        var header = new StackPanel();
        header.Children.Add(ModernWorkspaceUi.Text("Фактичне відправлення та приймання", 18, true));
        header.Children.Add(ModernWorkspaceUi.Text("Директор готує чернетку. Працівник відправника перевіряє відвантаження; працівник одержувача зіставляє товари й вводить отримані кількості. До приймання товар залишається в дорозі.", 12));
        header.Children.Add(ReplenishmentUi.Button("Оновити", Reload));
        root.Children.Add(header);
        Grid.SetRow(documents, 1); root.Children.Add(documents);
        var toolbar = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
        toolbar.Children.Add(ReplenishmentUi.Button("Зіставити товар…", Match));
        toolbar.Children.Add(ReplenishmentUi.Button("Обрати партії…", Batches));
        toolbar.Children.Add(ModernWorkspaceUi.Text("Приймання на склад:"));
        receivingWarehouse.Width = 220; toolbar.Children.Add(receivingWarehouse);
        Grid.SetRow(toolbar, 2); root.Children.Add(toolbar);
        // QuantityNow is the only column the user types into; it holds the amount to send or
        // receive now.
        TransferUi.Editable(items, "Кількість зараз", nameof(NetworkTransferReviewLine.QuantityNow), 150);
        Grid.SetRow(items, 3); root.Children.Add(items);
        Grid.SetRow(status, 4); status.Margin = new Thickness(0, 8, 0, 8); root.Children.Add(status);
        var actions = new WrapPanel();
        send = ReplenishmentUi.Button("Підтвердити відправлення", Send);
        receive = ReplenishmentUi.Button("Підтвердити фактичне приймання", Receive, true);
        cancel = ReplenishmentUi.Button("Скасувати невідправлену чернетку", Cancel);
        actions.Children.Add(send); actions.Children.Add(receive); actions.Children.Add(cancel);
        Grid.SetRow(actions, 5); root.Children.Add(actions);
        Content = root;
        // Changing the selected document rebuilds the line grid and the button states through
        // Select.
        documents.SelectionChanged += (_, _) => Select();
        Loaded += (_, _) => Reload();
        ReplenishmentUi.FitDialog(this);
    }

    private void Reload()
    {
        try
        {
            // Only the Id is kept, because the reload returns new row objects and the old instance
            // will not match any of them.
            var previous = selected?.Id;
            var rows = NetworkTransferRepository.List(actor);
            documents.ItemsSource = rows;
            // If the previous document is gone, the first row is selected instead; an empty list
            // leaves nothing selected.
            documents.SelectedItem = rows.FirstOrDefault(x => x.Id == previous) ?? rows.FirstOrDefault();
            // Select is also called directly because SelectionChanged does not fire when the
            // selection stays null, for example when an empty list is reloaded into an empty
            // register. Select may therefore run twice.
            Select();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void Select()
    {
        try
        {
            selected = documents.SelectedItem as NetworkTransferLocalRow;
            // Selecting nothing clears the line grid instead of keeping the previous document's
            // lines.
            lines = selected is null ? [] : NetworkTransferRepository.Review(actor, selected.Id);
            items.ItemsSource = lines;
            receivingWarehouse.ItemsSource = new StockTransferRepository().GetWarehouses();
            // For incoming documents, the warehouse stored on the transfer is preselected.
            if (selected?.Direction == "Надходження") receivingWarehouse.SelectedValue = NetworkTransferRepository.ReceivingWarehouse(actor, selected.Id);
            // The receiving warehouse can only be changed before anything is received. Once any
            // line has Received above 0, it stays locked.
            receivingWarehouse.IsEnabled = selected?.Direction == "Надходження" &&
                lines.All(x => x.Received == 0);
            // If no stored warehouse was found and the choice is editable, the first warehouse is
            // used as the default.
            if (receivingWarehouse.SelectedItem is null && receivingWarehouse.IsEnabled) receivingWarehouse.SelectedIndex = 0;
            var outgoing = selected?.Direction == "Відправлення";
            // Send and Cancel are only for outgoing drafts. When outgoing is false, && stops
            // before selected! is read, so a null selection is handled safely.
            send.IsEnabled = cancel.IsEnabled = outgoing && selected!.State == "Draft";
            // The "is … or …" pattern binds before &&. Receiving needs an incoming document that
            // is InTransit or PartiallyReceived; a null selection gives a null State and fails the
            // pattern.
            receive.IsEnabled = !outgoing && selected?.State is "InTransit" or "PartiallyReceived";
            status.Text = selected is null ? "Очікуємо чернетки з кабінету та підтверджені відправлення."
                : selected.State == "Draft" ? "Залишок і партії перевіряться ще раз перед відправленням."
                : "Вводьте тільки фактично отриману кількість; повторне передавання не дублює рух. Для партій оберіть кількості окремо.";
        }
        catch (Exception ex) { status.Text = ex.Message; send.IsEnabled = receive.IsEnabled = cancel.IsEnabled = false; }
    }

    private void Match()
    {
        try
        {
            // Receive being enabled stands for "incoming shipment awaiting receipt", so matching
            // is tied to that state.
            if (!receive.IsEnabled) throw new InvalidOperationException("Зіставлення доступне для приймання.");
            if (items.SelectedItem is not NetworkTransferReviewLine line) throw new InvalidOperationException("Оберіть товар.");
            // The product mapping is frozen once any quantity of the line has been received.
            if (line.Received > 0) throw new InvalidOperationException("Частково прийнятий товар уже зіставлено.");
            var picker = new ProductPickerWindow(line.Name, null, false, actor, false) { Owner = this };
            if (picker.ShowDialog() != true) return;
            using var db = Database.OpenConnection();
            var facts = RemotePurchaseDirectory.Product(db, null, picker.SelectedProduct!.Id, false);
            // Units are compared trimmed and case-insensitive, so "kg " matches "KG". A mismatch
            // rejects the chosen product before the line is changed.
            if (!Convert.ToString(facts["unit"]).Trim().Equals(line.Unit.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Одиниці виміру не збігаються.");
            // The product id, its revision and a "code · name" label are written onto the line and
            // travel with it to Receive.
            line.ProductId = picker.SelectedProduct.Id;
            line.ProductRevision = Convert.ToString(facts["revision"]);
            line.Match = facts["code"] + " · " + facts["name"];
            items.Items.Refresh();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void Batches()
    {
        try
        {
            // Pending grid edits are committed first, so values typed into cells are applied
            // before the line is read.
            TransferUi.Commit(items);
            if (items.SelectedItem is not NetworkTransferReviewLine line) throw new InvalidOperationException("Оберіть товар.");
            // Send being enabled means an outgoing draft. Here batches are picked from the source
            // warehouse's current stock, not from the shipment.
            if (send.IsEnabled)
            {
                var warehouse = NetworkTransferRepository.SourceWarehouse(actor, selected!.Id);
                var group = new BatchExpiryRepository().Load(actor).Groups.SingleOrDefault(x => x.ProductId == line.ProductId && x.WarehouseId == warehouse);
                // Batch picking needs a reconciled group whose registered batch quantity equals
                // the stock. For example, 12 registered against 15 in stock is rejected.
                if (group is null || !group.IsReconciled || group.Registered != group.Stock) throw new InvalidOperationException("Спочатку звірте та розподіліть партії цього товару.");
                // Only batches with positive quantity are offered. Each is prefilled with any
                // amount chosen for it earlier, so reopening the picker shows the previous choice.
                var rows = group.Active.Where(x => x.Quantity > 0).Select(b => new TransferBatchReceiveLine
                {
                    AllocationId = b.Id, BatchNumber = b.BatchNumber, ExpiryDisplay = b.ExpiryDisplay, UnitCost = b.UnitCost, Sent = b.Quantity,
                    ReceiveNow = line.SendBatches.SingleOrDefault(x => x.SourceBatchId == b.Id)?.Quantity ?? 0
                }).ToList();
                var picker = new StockTransferBatchWindow("Партії відправлення", line.Name, rows) { Owner = this };
                if (picker.ShowDialog() != true) return;
                var selectedQuantity = rows.Sum(x => x.ReceiveNow);
                // The chosen total may not exceed the director's requested quantity. For example,
                // 6 + 5 = 11 against 10 requested throws and leaves the line unchanged.
                if (selectedQuantity > line.Requested) throw new InvalidOperationException("Партії перевищують кількість у заявці директора.");
                // Zero rows are dropped. Each allocation records the group revision it was chosen
                // against.
                line.SendBatches = rows.Where(x => x.ReceiveNow > 0).Select(x => new TransferBatchAllocation { SourceBatchId = x.AllocationId, GroupRevision = group.Revision, Quantity = x.ReceiveNow }).ToList();
                // The amount to send becomes the batch total, replacing whatever was typed in the
                // cell.
                line.QuantityNow = selectedQuantity;
            }
            else if (receive.IsEnabled)
            {
                if (line.ReceiveBatches.Count == 0) throw new InvalidOperationException("У відправленні цього товару партій немає.");
                // The picker receives the line's own ReceiveBatches list, so the entered amounts
                // land directly on the line.
                var picker = new StockTransferBatchWindow("Партії приймання", line.Name, line.ReceiveBatches) { Owner = this };
                if (picker.ShowDialog() != true) return;
                // The amount received now is the sum of per-batch amounts entered in the picker.
                line.QuantityNow = line.ReceiveBatches.Sum(x => x.ReceiveNow);
            }
            items.Items.Refresh();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void Send()
    {
        try
        {
            TransferUi.Commit(items);
            if (MessageBox.Show(this, "Підтверджуєте перевірений товар і кількості? Вони будуть списані з вашого складу й залишаться в дорозі до фактичного приймання іншим магазином.",
                "Відправлення", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A new Guid is generated for each confirmed dispatch. The final false distinguishes
            // this call from Cancel, which passes true.
            NetworkTransferRepository.Dispatch(actor, selected!.Id, selected.Revision, lines, Guid.NewGuid(), false);
            Reload();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void Receive()
    {
        try
        {
            TransferUi.Commit(items);
            if (MessageBox.Show(this, "Підтверджуєте, що бачите й фактично отримали зазначений товар та кількості? На склад надійде лише введена кількість.",
                "Фактичне приймання", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // If no receiving warehouse is selected, 0 is passed as the warehouse id.
            NetworkTransferRepository.Receive(actor, selected!.Id, selected.Revision, lines, Guid.NewGuid(), receivingWarehouse.SelectedValue as long? ?? 0);
            Reload();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void Cancel()
    {
        try
        {
            if (MessageBox.Show(this, "Скасувати невідправлену чернетку? Залишки не зміняться.",
                "Переміщення", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Cancelling uses the same Dispatch call as sending, with the last argument set to
            // true.
            NetworkTransferRepository.Dispatch(actor, selected!.Id, selected.Revision, lines, Guid.NewGuid(), true);
            Reload();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
}
