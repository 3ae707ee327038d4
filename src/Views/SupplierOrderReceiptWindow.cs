/*
 * Records receipt of a supplier order that is ordered or partially received. Each item still
 * expected gets one editable row, where the quantity to accept now, the quantity to reject and the
 * unit cost can be set. The search box only filters the grid view; the summary, validation and the
 * request built on save always cover every row, including rows the filter hides. Saving validates
 * the input and asks for confirmation. It then passes the request, carrying the order revision and
 * a per-window operation id, to ReplenishmentRepository.ReceiveOrder and closes the dialog with
 * the returned Result.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace OutPOSt.Views
{
    public sealed class SupplierOrderReceiptWindow : Window
    {
        /// <summary>
        /// _operation is generated once per window, so every save attempt from this dialog sends
        /// the same OperationId.
        /// </summary>
        readonly User _user; readonly SupplierOrder _order; readonly ICollectionView _view; readonly Guid _operation = Guid.NewGuid();
        readonly TextBox _search = ReplenishmentUi.Input(""), _comment = ReplenishmentUi.Input(""), _document = ReplenishmentUi.Input("");
        readonly DatePicker _date = new DatePicker { MinHeight = 30, Height = 30, Padding = new Thickness(0), Width = 125, SelectedDate = DateTime.Today };
        public ObservableCollection<SupplierOrderReceiptLine> Rows { get; }
        public DataGrid ItemsGrid { get; }
        public TextBlock SummaryText { get; } = ModernWorkspaceUi.Text("", 12, true);
        public SupplierOrderReceiptResult Result { get; private set; }
        public SupplierOrderReceiptWindow(SupplierOrder order, User user)
        {
            // The permission demand comes first, ahead of the order checks and all UI
            // construction.
            PermissionService.Demand(user, "purchases.post", "приймати замовлення постачальнику");
            // Only orders in status Ordered or PartiallyReceived are accepted; a null order or any
            // other status throws before any field is set.
            if (order==null || (order.Status!="Ordered" && order.Status!="PartiallyReceived")) throw new InvalidOperationException("Оберіть замовлену або частково отриману поставку.");
            _user=user; _order=order;
            // Items with a RemainingQuantity of zero or less get no row; each row starts from the
            // item's remaining quantity and current unit cost.
            Rows = new ObservableCollection<SupplierOrderReceiptLine>(order.Items.Where(x=>x.RemainingQuantity>0).Select(x=>new SupplierOrderReceiptLine { ItemId=x.Id, ProductId=x.ProductId, InternalCode=x.InternalCode, ProductName=x.ProductName, UnitName=x.UnitName, Remaining=x.RemainingQuantity, UnitCost=x.UnitCost }));
            // Any property change on a row refreshes the summary text, so both cell edits and the
            // bulk buttons keep the totals current.
            foreach(var r in Rows) r.PropertyChanged += delegate { Summary(); };
            // The filter matches the search text against product name and internal code joined
            // with a space. It only hides rows: the row objects and their entered quantities stay
            // in Rows.
            _view=CollectionViewSource.GetDefaultView(Rows); _view.Filter=x=>SearchTextMatcher.NormalizedContains(((SupplierOrderReceiptLine)x).ProductName + " " + ((SupplierOrderReceiptLine)x).InternalCode, _search.Text);
            ItemsGrid=ReplenishmentUi.Table("SupplierOrderReceipt_" + user.Id, "Код","InternalCode","70","Товар","ProductName","*","Од.","UnitName","50","Очікуємо","Remaining|N3","90","Прийняти зараз","ReceiveNow|N3","115","Відхилити","RejectNow|N3","95","Ціна поставки","UnitCost|N4","110","Сума","Total|N2","90","Далі чекати","Outstanding|N3","95");
            ItemsGrid.Columns[1].MinWidth = 180;
            // Only the receive, reject and cost columns are made editable.
            SupplierOrderWindowUi.Editable(ItemsGrid, "ReceiveNow","RejectNow","UnitCost");
            ItemsGrid.ItemsSource=_view;
            _search.ToolTip="Пошук назви або коду. Вибір кількостей зберігається при фільтрації.";
            // A pending grid edit is committed before the filter is reapplied; if the commit
            // fails, the filter is not reapplied.
            _search.TextChanged += delegate { if (SupplierOrderWindowUi.Commit(ItemsGrid)) _view.Refresh(); };

            var stack=new Grid();
            stack.ColumnDefinitions.Add(new ColumnDefinition());
            stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.Children.Add(_search);
            var quick=new StackPanel { Orientation = Orientation.Horizontal };
            // The buttons pass mode 1 to accept, 2 to reject and 0 to clear the visible rows.
            quick.Children.Add(ReplenishmentUi.Button("Прийняти видимі", delegate { SetVisible(1); }));
            quick.Children.Add(ReplenishmentUi.Button("Відхилити видимі", delegate { SetVisible(2); }));
            quick.Children.Add(ReplenishmentUi.Button("Скинути видимі", delegate { SetVisible(0); }));
            Grid.SetColumn(quick,1); stack.Children.Add(quick);
            var meta=new Grid { Margin=new Thickness(0,4,0,0) };
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width=GridLength.Auto });
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width=GridLength.Auto });
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width=GridLength.Auto });
            meta.ColumnDefinitions.Add(new ColumnDefinition());
            meta.Children.Add(ModernWorkspaceUi.Text("Дата накладної",12));
            Grid.SetColumn(_date,1);
            meta.Children.Add(_date);
            var docLbl=ModernWorkspaceUi.Text("Номер накладної",12);
            docLbl.Margin=new Thickness(8,0,4,0);
            Grid.SetColumn(docLbl,2);
            meta.Children.Add(docLbl);
            _document.MaxLength=100;
            Grid.SetColumn(_document,3);
            meta.Children.Add(_document);
            Grid.SetRow(meta,1); Grid.SetColumnSpan(meta,2); stack.Children.Add(meta);
            _comment.MaxLength=2000;
            _comment.ToolTip="Коментар. При відхиленні кількості причина обов’язкова.";
            var cmt=new Grid { Margin=new Thickness(0,4,0,0) };
            cmt.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cmt.ColumnDefinitions.Add(new ColumnDefinition());
            cmt.Children.Add(ModernWorkspaceUi.Text("Коментар / причина",12));
            Grid.SetColumn(_comment,1);
            cmt.Children.Add(_comment);
            Grid.SetRow(cmt,2); Grid.SetColumnSpan(cmt,2); stack.Children.Add(cmt);
            ModernCompactUi.Date(_date);
            Loaded += delegate { ModernCompactUi.Date(_date); };
            var actions=new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(ReplenishmentUi.Button("Назад", delegate { DialogResult=false; }));
            actions.Children.Add(ReplenishmentUi.Button("Перевірити й провести", Save, true));
            // Summary runs once after layout so the footer shows zero counts before any edit.
            SupplierOrderWindowUi.Root(this,"Приймання " + order.Number, order.Number + " · " + order.SupplierName + " · " + order.WarehouseName + ". Невказану кількість продовжуємо чекати; відхилена не потрапляє на склад.",stack,ItemsGrid,SupplierOrderWindowUi.Footer(SummaryText,actions)); Summary();
        }
        void Summary()
        {
            // Counts and sum run over Rows, not over the filtered view. For example, one row
            // accepting 2 with a Total of 20.00 and another row rejecting 1 give an accept count
            // of 1, a sum of 20.00 and a reject count of 1.
            SummaryText.Text="Прийняти позицій: " + Rows.Count(x=>x.ReceiveNow>0) + " · сума " + Rows.Sum(x=>x.Total).ToString("N2") + LocalizationService.T(" грн · відхилити: ") + Rows.Count(x=>x.RejectNow>0) + " (усі, також приховані)";
        }
        /// <summary>
        /// Applies one bulk choice only to rows that currently pass the filter, and does nothing if
        /// the pending grid edit cannot be committed. For a row with Remaining 5, mode 1 sets
        /// receive 5 and reject 0, mode 2 sets receive 0 and reject 5, and mode 0 sets both to 0.
        /// </summary>
        void SetVisible(int mode)
        {
            if(!SupplierOrderWindowUi.Commit(ItemsGrid)) return;
            foreach(SupplierOrderReceiptLine r in _view.Cast<SupplierOrderReceiptLine>())
            {
                // Both fields are assigned on every visible row, so a bulk action overwrites
                // quantities entered by hand.
                r.ReceiveNow=mode==1 ? r.Remaining : 0m; r.RejectNow=mode==2 ? r.Remaining : 0m;
            }
            Summary();
        }
        /// <summary>
        /// Throws InvalidOperationException when a grid edit cannot be committed or no invoice date
        /// is chosen. It also throws when any row has a negative receive, reject or Outstanding
        /// value; a negative Outstanding is reported as exceeding the expected remainder.
        /// </summary>
        public SupplierOrderReceiptRequest CreateRequest()
        {
            if (!SupplierOrderWindowUi.Commit(ItemsGrid)) throw new InvalidOperationException("Завершіть введення коректної кількості/ціни.");
            if(!_date.SelectedDate.HasValue) throw new InvalidOperationException("Оберіть дату накладної.");
            foreach(SupplierOrderReceiptLine r in Rows) if(r.ReceiveNow<0 || r.RejectNow<0 || r.Outstanding<0) throw new InvalidOperationException("Кількості не можуть бути від’ємними або перевищувати очікуваний залишок: " + r.ProductName);
            // Revision is taken from the order as loaded when the window opened. Lines copy only
            // ids, quantities and cost, and rows with both quantities at zero are included too.
            return new SupplierOrderReceiptRequest { OrderId=_order.Id, Revision=_order.Revision, OperationId=_operation, DocumentDate=_date.SelectedDate.Value, DocumentNumber=_document.Text, Comment=_comment.Text,
                Lines=Rows.Select(x=>new SupplierOrderReceiptLine { ItemId=x.ItemId, ProductId=x.ProductId, ReceiveNow=x.ReceiveNow, RejectNow=x.RejectNow, UnitCost=x.UnitCost }).ToList() };
        }
        /// <summary>
        /// Set only while ReceiveOrder runs and cleared in finally; while it is set, a nested Save
        /// call returns at once.
        /// </summary>
        bool _saving;
        void Save()
        {
            if (_saving) return;
            try {
                SupplierOrderReceiptRequest request=CreateRequest();
                // Checked after CreateRequest, so input errors are reported first; a request with
                // nothing to accept or reject is refused.
                if(!Rows.Any(x=>x.ReceiveNow>0 || x.RejectNow>0)) throw new InvalidOperationException("Укажіть кількість для приймання або відхилення.");
                // Any rejected quantity requires a non-blank comment as the reason.
                if(Rows.Any(x=>x.RejectNow>0) && string.IsNullOrWhiteSpace(_comment.Text)) throw new InvalidOperationException("Укажіть причину відхилення в коментарі.");
                // The confirmation defaults to No, and any answer other than Yes returns without
                // saving; its counts and sum cover all rows, as in Summary.
                if(MessageBox.Show(this,"Провести приймання " + _order.Number + "?\n\nПрийняти позицій: " + Rows.Count(x=>x.ReceiveNow>0) + ". Сума: " + Rows.Sum(x=>x.Total).ToString("N2") + LocalizationService.T(" грн.\nВідхилити позицій: ") + Rows.Count(x=>x.RejectNow>0) + ".\nВраховано весь список, зокрема приховані фільтром рядки.\n\nПрийняті товари збільшать склад; неоплачена сума стане боргом постачальнику. Оплата і передача в MINI-T400 не виконуються.","Підтвердження приймання",MessageBoxButton.YesNo,MessageBoxImage.Exclamation,MessageBoxResult.No)!=MessageBoxResult.Yes) return;
                // DialogResult true closes the dialog only after ReceiveOrder returns. Any
                // exception from validation or the repository is shown by ReplenishmentUi.Error,
                // and the window stays open.
                _saving=true; Result=new ReplenishmentRepository().ReceiveOrder(request,_user); DialogResult=true;
            } catch(Exception ex) { ReplenishmentUi.Error(this,ex); } finally { _saving=false; }
        }
    }
}
