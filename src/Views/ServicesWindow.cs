/*
 * Lists service-type products in a WPF window with search, a details card for the selected
 * service, and actions to create, edit or hide/restore a service. The constructor builds the whole
 * layout in code and wires its events. ReloadAsync queries the repository on a background thread
 * and refills the grid, then ShowSelection refreshes the card and the button states. The
 * _generation counter and _ready flag are shared by the search debounce, reloads and the Closed
 * handler so that stale or post-close results are dropped. Editing and toggling both end by
 * calling ReloadAsync.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace OutPOSt.Views
{
    public sealed class ServicesWindow : Window
    {
        private readonly User _user;
        private readonly ProductRepository _repository = new ProductRepository();
        private readonly TextBox _search = new TextBox();
        private readonly CheckBox _inactive = new CheckBox { Content="Показати приховані", VerticalAlignment=VerticalAlignment.Center };
        private readonly DataGrid _list = new DataGrid { IsReadOnly=true, AutoGenerateColumns=false, SelectionMode=DataGridSelectionMode.Single, CanUserAddRows=false };
        private readonly TextBlock _status = new TextBlock { TextWrapping=TextWrapping.Wrap };
        private readonly TextBlock _name = new TextBlock { FontSize=23, FontWeight=FontWeights.SemiBold, TextWrapping=TextWrapping.Wrap };
        private readonly TextBlock _details = new TextBlock { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,16,0,0) };
        private readonly Button _edit;
        private readonly Button _active;
        /// <summary>
        /// Every reload request, keystroke and close increments this, and a pending result is
        /// applied only if the value it captured still matches.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Set on Loaded and cleared on Closed, so text changes before the window loads trigger
        /// nothing and late results after closing are ignored.
        /// </summary>
        private bool _ready;

        private static string T(string value) => LocalizationService.T(value);

        public ServicesWindow(User user)
        {
            _user = user ?? throw new ArgumentNullException("user");
            // The view permission is checked before any part of the window is built.
            PermissionService.Demand(user, "products.view", "перегляд послуг");
            Title=T("Послуги"); Width=1180; Height=760; MinWidth=860; MinHeight=560;
            WindowStartupLocation=WindowStartupLocation.CenterOwner; SetResourceReference(BackgroundProperty, "BgBrush");

            // Rows hold, in order, the header, the search bar, the grid with the details card (the
            // only star row), and the status line.
            var root=new Grid { Margin=new Thickness(22) }; root.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto }); Content=root;
            var header=new StackPanel(); header.Children.Add(new TextBlock { Text=T("Послуги"), FontSize=27, FontWeight=FontWeights.SemiBold }); header.Children.Add(new TextBlock { Text=T("Створюйте послуги тут і додавайте їх у звичайний чек разом із товарами."), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,5,0,16) }); root.Children.Add(header);
            var top=new Grid { Margin=new Thickness(0,0,0,14) }; top.ColumnDefinitions.Add(new ColumnDefinition()); top.ColumnDefinitions.Add(new ColumnDefinition { Width=GridLength.Auto }); Grid.SetRow(top,1); root.Children.Add(top);
            _search.Margin=new Thickness(0,0,16,0); _search.ToolTip=T("Назва, код, SKU або штрихкод"); _search.MinHeight=34; top.Children.Add(_search);
            var actions=new StackPanel { Orientation=Orientation.Horizontal }; Grid.SetColumn(actions,1); top.Children.Add(actions); _inactive.Margin=new Thickness(0,0,16,0); actions.Children.Add(_inactive);
            // All three buttons get their enabled state from the edit permission in Button();
            // ShowSelection later also disables Edit and Hide/Restore while nothing is selected.
            actions.Children.Add(Button("Нова послуга", async()=>await EditAsync(true),true)); _edit=Button("Редагувати", async()=>await EditAsync(false)); actions.Children.Add(_edit); _active=Button("Приховати / відновити", async()=>await ToggleAsync()); actions.Children.Add(_active);

            var body=new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(2,GridUnitType.Star) }); body.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1,GridUnitType.Star), MinWidth=260 }); Grid.SetRow(body,2); root.Children.Add(body);
            // Each entry is header, binding path and width: "*" becomes one star share and any
            // other value is parsed as a fixed width, so "80" gives 80.
            foreach(var column in new[]{new[]{"Код","InternalCode","80"},new[]{"Назва","Name","*"},new[]{"Ціна","PriceDisplay","105"},new[]{"Од.","UnitName","65"}})
            {
                _list.Columns.Add(new DataGridTextColumn { Header=T(column[0]), Binding=new System.Windows.Data.Binding(column[1]), Width=column[2]=="*"?new DataGridLength(1,DataGridLengthUnitType.Star):new DataGridLength(Int32.Parse(column[2])) });
            }
            if(AppearanceSettingsService.IsModernInterfaceActive)
            {
                _list.Style=TryFindResource("ModernDataGridStyle") as Style;
                _list.RowStyle=TryFindResource("ModernDataGridRowStyle") as Style;
                _search.Style=TryFindResource("ModernTextBoxStyle") as Style;
            }
            body.Children.Add(_list);
            var detail=new Border { Margin=new Thickness(16,0,0,0), Padding=new Thickness(18), CornerRadius=new CornerRadius(9), BorderThickness=new Thickness(1) };
            detail.SetResourceReference(Border.BackgroundProperty,"PanelBrush"); detail.SetResourceReference(Border.BorderBrushProperty,"BorderBrush"); Grid.SetColumn(detail,1); body.Children.Add(detail);
            var inner=new StackPanel(); inner.Children.Add(new TextBlock { Text=T("Картка послуги"), FontWeight=FontWeights.SemiBold, Margin=new Thickness(0,0,0,12) }); inner.Children.Add(_name); inner.Children.Add(_details); detail.Child=new ScrollViewer { Content=inner, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
            _status.Margin=new Thickness(0,12,0,0); Grid.SetRow(_status,3); root.Children.Add(_status);

            // Debounce: each keystroke takes a new generation and waits 250 ms, and it reloads
            // only if nothing bumped the counter meanwhile. Typing "a" then "b" quickly gives them
            // generations 5 and 6, so when the "a" delay ends it sees 6 and skips, and only "b"
            // reloads.
            _search.TextChanged+=async(s,e)=>{if(!_ready)return;var generation=++_generation;await Task.Delay(250);if(_ready&&generation==_generation)await ReloadAsync();};
            _inactive.Click+=async(s,e)=>await ReloadAsync();
            _list.SelectionChanged+=(s,e)=>ShowSelection();
            _list.MouseDoubleClick+=async(s,e)=>await EditAsync(false);
            // _ready must be set before the first reload, or ReloadAsync would discard its own
            // results.
            Loaded+=async(s,e)=>{_ready=true;await ReloadAsync();_search.Focus();};
            // Bumping the counter makes any in-flight load or pending debounce see a mismatch and
            // drop its result.
            Closed+=(s,e)=>{_ready=false;_generation++;};
            PreviewKeyDown+=(s,e)=>{if(e.Key==System.Windows.Input.Key.Escape){Close();e.Handled=true;}};
        }

        /// <summary>
        /// The caption is localized, and the style key depends on both the interface mode and the
        /// primary flag. The style is applied only if that resource exists.
        /// </summary>
        private Button Button(string caption,Action action,bool primary=false)
        {
            var result=new Button { Content=T(caption), Margin=new Thickness(0,0,8,0), Padding=new Thickness(12,7,12,7) };
            var styleKey=AppearanceSettingsService.IsModernInterfaceActive ? (primary ? "ModernButtonStyle" : "ModernSecondaryButtonStyle") : (primary ? "PrimaryButton" : "SecondaryButton");
            if(TryFindResource(styleKey) is Style style) result.Style=style;
            result.IsEnabled=PermissionService.Has(_user,"products.edit");
            result.Click+=(s,e)=>action();
            return result;
        }

        private async Task ReloadAsync()
        {
            // The query, checkbox state and selected Id are read here on the UI thread before the
            // background search starts.
            var generation=++_generation;
            var query=_search.Text;
            var includeInactive=_inactive.IsChecked==true;
            var selected=(_list.SelectedItem as Product)?.Id;
            try
            {
                // The search is limited to services with at most 1000 results, and the last
                // argument is the inverse of the "show hidden" checkbox.
                var items=await Task.Run(()=>_repository.SearchAdvanced(new ProductSearchCriteria{AnyText=query,IncludeGoods=false,IncludeServices=true},1000,!includeInactive));
                // A newer reload or a close since this call began makes these results stale, so
                // they are discarded.
                if(!_ready||generation!=_generation) return;
                // The previously selected Id is reselected if it is still in the results.
                // Otherwise the first row is selected, or nothing when the list is empty.
                _list.ItemsSource=items; _list.SelectedItem=items.FirstOrDefault(p=>p.Id==selected)??items.FirstOrDefault(); _status.Text=T("Знайдено послуг: ")+items.Count; ShowSelection();
            }
            catch(Exception exception){ if(_ready&&generation==_generation) _status.Text=T("Не вдалося завантажити послуги: ")+T(exception.Message); }
        }

        private void ShowSelection()
        {
            var selected=_list.SelectedItem as Product;
            // Edit and Hide/Restore need both a selection and the edit permission.
            _edit.IsEnabled=_active.IsEnabled=selected!=null&&PermissionService.Has(_user,"products.edit");
            UiLocalizationBehavior.SetDataText(_name,selected?.Name ?? T("Оберіть послугу"));
            if(selected==null)
            {
                _details.Text=String.Empty;
                return;
            }
                // The estimated cost is shown with two decimals when it is set, otherwise a note
                // that costs are not counted. The service description comes last.
                UiLocalizationBehavior.SetDataText(_details,T("Код: ")+selected.InternalCode+"\n"+T("Ціна: ")+selected.PriceDisplay+" "+AccountingCurrency.Unit+"\n"+T("Одиниця: ")+selected.UnitName+"\n\n"+T("Без складського обліку")+"\n"+(selected.ServiceEstimatedCost.HasValue?T("Розрахункова собівартість: ")+selected.ServiceEstimatedCost.Value.ToString("N2")+" "+AccountingCurrency.Unit:T("Витрати на виконання не враховані"))+"\n"+T(selected.IsActive?"Активна послуга":"Прихована послуга")+"\n\n"+selected.ServiceDescription);
        }

        private async Task EditAsync(bool create)
        {
            if(!PermissionService.Has(_user,"products.edit"))return;
            // A new item starts as a "Service" with a default unit. Otherwise the item is fetched
            // fresh by Id, using 0 when nothing is selected, and a null result ends the method.
            var item=create?new Product{ItemKind="Service",UnitName="посл."}:_repository.GetById((_list.SelectedItem as Product)?.Id??0);
            if(item==null)return;
            var dialog=new ProductEditWindow(_user,item){Owner=this};
            // The list is reloaded only when the dialog is accepted.
            if(dialog.ShowDialog()==true)await ReloadAsync();
        }

        private async Task ToggleAsync()
        {
            var selected=_list.SelectedItem as Product; if(selected==null)return;
            // The state flip runs synchronously on the UI thread. ReloadAsync handles its own
            // errors, so the message box shows failures from SetServiceActive.
            try{_repository.SetServiceActive(selected.Id,!selected.IsActive,_user);await ReloadAsync();}
            catch(Exception exception){MessageBox.Show(this,exception.Message,T("Послуги"),MessageBoxButton.OK,MessageBoxImage.Error);}
        }
    }
}
