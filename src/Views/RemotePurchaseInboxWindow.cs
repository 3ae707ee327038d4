/*
 * Two windows handle purchase sessions that arrive from a remote sender and are not yet counted in
 * stock. The inbox grid lists RemoteReceiptRepository.Incoming rows as dictionaries. From it the
 * user can reject a session with a typed reason or open it in PurchaseSessionEditWindow, and the
 * grid reloads after each step. The review window, created only through its static Review method,
 * shows the lines to be accepted next to the original sent lines. Approval is enabled only while
 * the confirmation checkbox is ticked, and it passes the review fingerprint to the repository.
 */
using System; using System.Collections.Generic; using System.IO; using OutPOSt.Data; using OutPOSt.Infrastructure; using OutPOSt.Models; using OutPOSt.Security; using System.Windows; using System.Windows.Controls;
namespace OutPOSt.Views; public sealed class RemotePurchaseInboxWindow:Window{
 private readonly User _user;private readonly DataGrid _grid=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single};
 private readonly TextBox _reason=new TextBox{MinWidth=260,MaxLength=1000,Margin=new Thickness(0,0,10,0)};
 public RemotePurchaseInboxWindow(User user){_user=user;Title="Віддалені поставки: перевірка продавцем";Width=960;Height=600;MinWidth=680;MinHeight=420;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var root=new DockPanel{Margin=new Thickness(18)};var info=new TextBlock{Text="Товари ще не зараховано на склад. Відкрийте сесію, звірте фактичну поставку й підтвердьте приймання від свого імені. Неправильну поставку можна відхилити із поясненням.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)};DockPanel.SetDock(info,Dock.Top);root.Children.Add(info);
  var bottom=new StackPanel{Margin=new Thickness(0,12,0,0)};bottom.Children.Add(new TextBlock{Text="Причина відхилення",Margin=new Thickness(0,0,0,5)});
  var actions=new WrapPanel();actions.Children.Add(_reason);
  // The reason text goes to the repository as typed. The box is cleared only after a successful
  // reject, so a failed attempt keeps what the user wrote.
  var reject=new Button{Content="Відхилити поставку",Margin=new Thickness(0,0,10,0)};reject.Click+=(_,__)=>Act(()=>{RemoteReceiptRepository.Reject(Selected(),_user,_reason.Text);_reason.Clear();Reload();});actions.Children.Add(reject);
  var open=new Button{Content="Перевірити сесію",Margin=new Thickness(0,0,10,0)};open.Click+=(_,__)=>Act(Open);actions.Children.Add(open);
  var refresh=new Button{Content="Оновити"};refresh.Click+=(_,__)=>Act(Reload);actions.Children.Add(refresh);bottom.Children.Add(actions);DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);
  // Rows are dictionaries, so each binding uses an indexer path such as "[supplier_name]". The
  // supplier column takes the remaining width and the others size to content.
  foreach(var c in new[]{new[]{"Сесія","number"},new[]{"Постачальник","supplier_name"},new[]{"Сума","total_cost"},new[]{"Отримано","imported_at"}})_grid.Columns.Add(new DataGridTextColumn{Header=c[0],MinWidth=c[1]=="supplier_name"?240:c[1]=="imported_at"?190:115,Binding=new System.Windows.Data.Binding("["+c[1]+"]"),Width=c[1]=="supplier_name"?new DataGridLength(1,DataGridLengthUnitType.Star):DataGridLength.Auto});
  _grid.MouseDoubleClick+=(_,__)=>Act(Open);root.Children.Add(_grid);Content=root;OutPOSt.Infrastructure.AppearanceSettingsService.ApplyToWindow(this);Reload();}
 /// <summary>
 /// Reads the "id" key of the selected dictionary row. With no selection it throws, and Act shows
 /// the message.
 /// </summary>
 private long Selected(){if(!(_grid.SelectedItem is Dictionary<string,object> r))throw new InvalidOperationException("Оберіть поставку.");return Convert.ToInt64(r["id"]);}
 private void Reload(){_grid.ItemsSource=RemoteReceiptRepository.Incoming();}
 /// <summary>
 /// Permission is demanded before any data is read. The purchase is looked up from the session's
 /// PurchaseId, and the grid reloads once the editor closes, however it was closed.
 /// </summary>
 private void Open(){PermissionService.Demand(_user,"purchases.view","перегляд поставки"); var repository=new PurchaseRepository();var session=repository.GetSessionById(Selected());var purchase=repository.GetById(session.PurchaseId);new PurchaseSessionEditWindow(purchase,session,_user){Owner=this}.ShowDialog();Reload();}
 /// <summary>
 /// Every inbox action reports failures as a warning box owned by this window, so the window stays
 /// open.
 /// </summary>
 private void Act(Action action){try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Перевірте поставку",MessageBoxButton.OK,MessageBoxImage.Warning);}}}
public sealed class RemotePurchaseReviewWindow:Window{
 /// <summary>
 /// _approval stays null unless the accept handler succeeds. Review returns that value.
 /// </summary>
 private RemotePurchaseAcceptance _approval;private readonly CheckBox _verified=new CheckBox{Content=new TextBlock{Text="Я особисто перевірив фактичну поставку та приймаю ці товари на склад.",TextWrapping=TextWrapping.Wrap},Margin=new Thickness(0,12,0,12)};
 /// <summary>
 /// Starts disabled, and the checkbox handlers turn it on and off.
 /// </summary>
 private readonly Button _accept=new Button{Content="Підтвердити приймання",IsEnabled=false,MinWidth=180,Padding=new Thickness(12,7,12,7)};
 /// <summary>
 /// The constructor is private, so callers must go through Review. The review is loaded once here,
 /// and its Fingerprint is the one sent at approval.
 /// </summary>
 private RemotePurchaseReviewWindow(long session,User user){Title="Перевірка віддаленої поставки";Width=920;Height=650;MinWidth=650;MinHeight=480;WindowStartupLocation=WindowStartupLocation.CenterOwner;var review=RemoteReceiptRepository.Review(session);
  // DisplayName falls back to Login when it is null.
  var root=new DockPanel{Margin=new Thickness(18)};var header=new StackPanel();header.Children.Add(new TextBlock{Text="Приймання "+review.Number,FontSize=21,FontWeight=FontWeights.SemiBold});header.Children.Add(UiLocalizationBehavior.ProtectDataText(new TextBlock{Text=LocalizationService.T("Приймає: ")+(user.DisplayName??user.Login)+LocalizationService.T(". Перевірте товари, кількості та ціни. Залишок зміниться лише після вашого підтвердження."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,12)}));DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  var bottom=new StackPanel();bottom.Children.Add(_verified);var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};var back=new Button{Content="Повернутися до перевірки",Padding=new Thickness(12,7,12,7),Margin=new Thickness(0,0,8,0)};back.Click+=(_,__)=>DialogResult=false;actions.Children.Add(back);actions.Children.Add(_accept);bottom.Children.Add(actions);DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);
  var current=new DataGrid{ItemsSource=review.Lines,AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false};foreach(var c in new[]{new[]{"Код","internal_code"},new[]{"Товар","product_name"},new[]{"Кількість","quantity"},new[]{"Од.","unit_name"},new[]{"Закупівельна ціна","unit_cost"},new[]{"Ціна в каталозі","catalog_retail_price"},new[]{"Роздрібна ціна","retail_price"}})current.Columns.Add(new DataGridTextColumn{Header=c[0],MinWidth=c[1]=="product_name"?220:c[1]=="unit_name"?45:c[1]=="internal_code"?75:c[1]=="quantity"?95:110,Binding=new System.Windows.Data.Binding("["+c[1]+"]"),Width=c[1]=="product_name"?new DataGridLength(1,DataGridLengthUnitType.Star):DataGridLength.Auto});
  // The original lines are bound by plain property paths, not dictionary indexers like the
  // current-lines grid.
  var tabs=new TabControl();tabs.Items.Add(new TabItem{Header="Фактично приймаю",Content=current});var original=new DataGrid{ItemsSource=RemoteReceiptRepository.Original(session).lines,AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false};foreach(var c in new[]{new[]{"Код","code"},new[]{"Товар","name"},new[]{"Кількість","quantity"},new[]{"Закупівельна ціна","cost"},new[]{"Роздрібна ціна","retailPrice"}})original.Columns.Add(new DataGridTextColumn{Header=c[0],MinWidth=c[1]=="name"?240:c[1]=="code"?85:125,Binding=new System.Windows.Data.Binding(c[1]),Width=c[1]=="name"?new DataGridLength(1,DataGridLengthUnitType.Star):DataGridLength.Auto});
  tabs.Items.Add(new TabItem{Header="Надіслано директором (оригінал)",Content=original});root.Children.Add(tabs);Content=root;_verified.Checked+=(_,__)=>_accept.IsEnabled=true;_verified.Unchecked+=(_,__)=>_accept.IsEnabled=false;
  // The checkbox state is also passed to the repository. If approval throws, the window stays open
  // and DialogResult is not set.
  _accept.Click+=(_,__)=>{try{_approval=RemoteReceiptRepository.ApproveAfterLocalReview(session,user,_verified.IsChecked==true,review.Fingerprint);DialogResult=true;}catch(Exception ex){MessageBox.Show(this,ex.Message,"Перевірте поставку",MessageBoxButton.OK,MessageBoxImage.Warning);}};OutPOSt.Infrastructure.AppearanceSettingsService.ApplyToWindow(this);}
 /// <summary>
 /// Returns null when the dialog ends without a successful approval, for example through the back
 /// button or by closing the window.
 /// </summary>
 public static RemotePurchaseAcceptance Review(Window owner,long session,User user){var window=new RemotePurchaseReviewWindow(session,user){Owner=owner};return window.ShowDialog()==true?window._approval:null;}}
