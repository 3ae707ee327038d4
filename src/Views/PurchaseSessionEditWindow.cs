/*
 * Edits one purchase session in a WPF dialog. The session's items are copied into an observable
 * list bound to the grid, and lines are added, edited and removed through a child item dialog.
 * Each accepted change is saved at once as a draft, and so is closing. A session-level currency
 * and exchange rate are held in two controls; ApplySessionCurrencyInputs pushes them into the
 * session and recomputes every line's costs before the totals refresh. Posting saves the draft,
 * gathers reconciliation approval, settlement and any remote acceptance, calls the repository,
 * then offers a follow-up product sync before closing. The flags _postingSession, _itemEditorOpen
 * and _dialogCompletionStarted stop nested dialogs and handlers from overlapping.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PurchaseSessionEditWindow : Window
    {
        /// <summary>
        /// Set while this code itself writes to the currency combo or rate box, so the
        /// SelectionChanged handler and ApplySessionCurrencyInputs ignore those programmatic
        /// writes.
        /// </summary>
        private bool _currencyChanging;
        /// <summary>
        /// Created in InitializeSessionCurrency; UpdateCurrencyColumn checks it for null in case it
        /// runs before then.
        /// </summary>
        private DataGridTextColumn _foreignPriceColumn;

        /// <summary>
        /// Called from the constructor after the items are loaded. The controls are filled from the
        /// session under the _currencyChanging guard, the foreign price column is added, and only
        /// then are the handlers attached, so the initial fill does not trigger a recalculation.
        /// </summary>
        private void InitializeSessionCurrency()
        {
            _currencyChanging=true;
            SessionCurrencyCombo.SelectedValue=PurchaseCurrency.Normalize(_session.CurrencyCode);
            // The "0.######" format keeps up to six decimals and drops trailing zeros, e.g.
            // 41.250000 shows as 41.25 with the current culture's decimal separator.
            SessionRateBox.Text=_session.ExchangeRate.ToString("0.######",CultureInfo.CurrentCulture);
            _currencyChanging=false;
            SessionCurrencyCombo.IsEnabled=_canEdit;
            // The rate box takes input only for a foreign currency; for the base currency
            // ApplySessionCurrencyInputs forces the rate to 1 whatever the box holds.
            SessionRateBox.IsEnabled=_canEdit&&_session.CurrencyCode!=_session.BaseCurrencyCode;
            // Read-only, so foreign costs change only through the item dialog or a currency
            // recalculation.
            _foreignPriceColumn=new DataGridTextColumn{Header="Ціна постачальника",Binding=new Binding("ForeignUnitCost"){StringFormat="0.######"},Width=130,IsReadOnly=true};
            ItemsGrid.Columns.Add(_foreignPriceColumn);
            UpdateCurrencyColumn();
            // Picking a currency loads that currency's stored rate into the box and applies the
            // pair at once, so every line is recalculated. Lookup or validation errors appear in
            // ErrorText.
            SessionCurrencyCombo.SelectionChanged+=(s,e)=>{
                if(_currencyChanging)return;
                try{
                    string next=PurchaseCurrency.Normalize(SessionCurrencyCombo.SelectedValue as string);
                    _currencyChanging=true;
                    SessionRateBox.Text=new PurchaseCurrencySettingsRepository().GetRate(next).ToString("0.######",CultureInfo.CurrentCulture);
                    // The catch below also clears the guard; if it stayed set, every later apply
                    // would return without doing anything.
                    _currencyChanging=false;
                    SessionRateBox.IsEnabled=_canEdit&&next!=_session.BaseCurrencyCode;
                    ApplySessionCurrencyInputs();ErrorText.Text="";
                }catch(Exception ex){_currencyChanging=false;ErrorText.Text=ex.Message;}
            };
            // A typed rate takes effect only when the box loses focus. Invalid text shows an error
            // and leaves the session and its lines unchanged.
            SessionRateBox.LostFocus+=(s,e)=>{
                try{ApplySessionCurrencyInputs();ErrorText.Text="";}catch(Exception ex){ErrorText.Text=ex.Message;}
            };
        }

        /// <summary>
        /// Compares the combo and rate box with the session and, if either differs, recomputes
        /// every line before storing the new code and rate. It runs from the currency handlers,
        /// before the item editor opens and at the start of each SaveDraft, so the session carries
        /// the visible inputs. It throws on an unparsable rate, and callers report the message.
        /// </summary>
        private void ApplySessionCurrencyInputs()
        {
            if(_currencyChanging)return;
            string code=PurchaseCurrency.Normalize(SessionCurrencyCombo.SelectedValue as string);
            decimal rate;
            if(code==_session.BaseCurrencyCode)rate=1m;
            else if(!DecimalInput.TryParse(SessionRateBox.Text,out rate))throw new InvalidOperationException("Перевірте курс валюти сесії.");
            // A zero rate skips validation and is stored, so a foreign currency can be picked
            // before its rate is known. The status text then asks for a rate, and OpenItemEditor
            // validates the rate again before any item is added.
            if(rate!=0m)PurchaseCurrency.ValidateRate(code,rate,_session.BaseCurrencyCode);
            bool changed=code!=_session.CurrencyCode,rateChanged=rate!=_session.ExchangeRate;
            // When neither the code nor the rate differs, nothing is touched, so the repeated
            // calls from SaveDraft leave lines as they are.
            if(!changed&&!rateChanged)return;
            // All new values are projected first and applied afterwards, so each line is computed
            // from its old state. Foreign cost is null in the base currency. It is kept when only
            // the rate changed and a foreign cost exists. Otherwise it is derived as base cost
            // divided by rate, and becomes null when the rate is 0. Example: switching currency
            // with UnitCost 410 at rate 41 gives foreign 10; if the rate then becomes 42, foreign
            // stays 10 and the base cost is recomputed from 10 and 42 through ToBase.
            foreach(var item in _items.Select(item=>{
                decimal? foreign=code==_session.BaseCurrencyCode?null:
                    (!changed&&item.ForeignUnitCost.HasValue?item.ForeignUnitCost:(rate>0m?(decimal?)(item.UnitCost/rate):null));
                return new{
                    Item=item,
                    Foreign=foreign,
                    Cost=code!=_session.BaseCurrencyCode&&rate>0m&&foreign.HasValue?PurchaseCurrency.ToBase(foreign.Value,code,rate,_session.BaseCurrencyCode):item.UnitCost,
                    Retail=item.RetailPrice
                };
            }).ToList()){
                item.Item.ForeignUnitCost=item.Foreign;
                item.Item.UnitCost=item.Cost;
                // The unchanged retail price is passed together with a markup recomputed from the
                // new cost, so a rate change moves the margin rather than the shelf price.
                item.Item.RestoreDraftPricing(item.Retail,PricingRules.MarkupFromPrice(item.Cost,item.Retail));
            }
            // Stored only after every line is updated. If parsing or ValidateRate threw earlier,
            // neither the session nor any line was changed.
            _session.CurrencyCode=code;_session.ExchangeRate=rate;
            SessionRateBox.IsEnabled=_canEdit&&code!=_session.BaseCurrencyCode;
            UpdateCurrencyColumn();ItemsGrid.Items.Refresh();RecalculateTotals();
            // The zero-rate message takes priority, then the currency-switch message, then the
            // rate-only message.
            SaveStateText.Text=rate==0m?"Вкажіть курс перед додаванням товарів або проведенням сесії.":
                changed?"Валюта сесії змінена. Собівартість у базовій валюті збережено з точністю 4 знаки.":
                "Закупівельну собівартість перераховано за курсом сесії. Роздрібні ціни збережено.";
        }

        /// <summary>
        /// The header names the current currency code. The column is hidden for the base currency,
        /// where every foreign cost is null.
        /// </summary>
        private void UpdateCurrencyColumn()
        {
            if(_foreignPriceColumn==null)return;
            _foreignPriceColumn.Header="Ціна, "+_session.CurrencyCode;
            _foreignPriceColumn.Visibility=_session.CurrencyCode==_session.BaseCurrencyCode?Visibility.Collapsed:Visibility.Visible;
        }

        private readonly PurchaseRepository _repository=new PurchaseRepository();
        private readonly MiniT400Service _miniT400Service=new MiniT400Service();
        private readonly ObservableCollection<PurchaseItem> _items=new ObservableCollection<PurchaseItem>();
        private readonly Purchase _purchase;
        private readonly User _currentUser;
        private PurchaseSession _session;
        /// <summary>
        /// Set after Save and close or after posting, so Window_OnClosing does not save the draft
        /// again.
        /// </summary>
        private bool _skipClosingSave;
        /// <summary>
        /// True from the start of the posting transaction. It blocks the item editor, removals and
        /// a second posting started from a nested message loop.
        /// </summary>
        private bool _postingSession;
        /// <summary>
        /// Makes CompleteDialog act only once.
        /// </summary>
        private bool _dialogCompletionStarted;
        /// <summary>
        /// Prevents a second item editor from opening, e.g. through a key press handled while the
        /// first dialog's loop is running.
        /// </summary>
        private bool _itemEditorOpen;
        /// <summary>
        /// _canEdit is read once from purchases.edit at construction; only the key handler rechecks
        /// the permission each time.
        /// </summary>
        private readonly bool _canEdit,_modernInterface;

        /// <summary>
        /// After posting, this is the copy reloaded from the repository rather than the session
        /// that was passed in.
        /// </summary>
        public PurchaseSession SavedSession{get{return _session;}}
        /// <summary>
        /// Nulls are rejected before InitializeComponent runs. Items are copied into _items before
        /// the CollectionChanged hook is attached, so loading does not recompute totals once per
        /// item. Currency setup comes after the items are loaded so its column and checks apply to
        /// them.
        /// </summary>
        public PurchaseSessionEditWindow(Purchase purchase,PurchaseSession session,User currentUser)
        {
            _purchase=purchase??throw new ArgumentNullException("purchase");
            _session=session??throw new ArgumentNullException("session");
            _currentUser=currentUser??throw new ArgumentNullException("currentUser");
            InitializeComponent();
            _modernInterface=AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            _canEdit=PermissionService.Has(_currentUser,"purchases.edit");
            AddItemButton.IsEnabled=_canEdit;
            EditItemButton.IsEnabled=_canEdit;
            RemoveItemButton.IsEnabled=_canEdit;
            SaveAndCloseButton.IsEnabled=_canEdit;
            PostButton.IsEnabled=_canEdit&&PermissionService.Has(_currentUser,"purchases.post");
            SessionDatePicker.IsEnabled=_canEdit;
            CommentBox.IsReadOnly=!_canEdit;
            // The grid is never edited in place; every change goes through the item dialog.
            ItemsGrid.IsReadOnly=true;
            ItemsGrid.DataContext=_items;

            // A session whose date is DateTime.MinValue is shown with today's date.
            SessionDatePicker.SelectedDate=_session.SessionDate==DateTime.MinValue?DateTime.Today:_session.SessionDate;
            UiLocalizationBehavior.SetDataText(CommentBox,_session.Comment??string.Empty);
            TitleText.Text=_session.Number+" · сесія закупівлі";
            UiLocalizationBehavior.SetDataText(PurchaseInfoText,
                LocalizationService.T("Створено: ")+session.CreatedAtDisplay+
                LocalizationService.T("   •   Постачальник: ")+(string.IsNullOrWhiteSpace(purchase.SupplierName)?"—":purchase.SupplierName)+
                LocalizationService.T("   •   Склад: ")+(string.IsNullOrWhiteSpace(purchase.WarehouseName)?"—":purchase.WarehouseName)+
                (string.IsNullOrWhiteSpace(session.DocumentNumber)?string.Empty:LocalizationService.T("   •   Накладна: ")+session.DocumentNumber));

            // A null Items list is treated as empty.
            foreach(var item in _session.Items??Enumerable.Empty<PurchaseItem>())_items.Add(item);
            _items.CollectionChanged+=(s,e)=>RecalculateTotals();
            InitializeSessionCurrency();
            RecalculateTotals();
            Closing+=Window_OnClosing;
        }

        /// <summary>
        /// Classic mode applies the compact layout and returns. Modern mode restyles controls from
        /// resources and keeps the header arrangement in step with the width through
        /// UpdateModernLayout. FindResource throws if a key is missing.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if(!_modernInterface){ApplyClassicCompactLayout();return;}
            Background=FindResource("BgBrush") as Brush;
            SessionPage.Margin=new Thickness(12);
            SessionPage.Background=FindResource("BgBrush") as Brush;
            SessionPage.RowDefinitions[1].Height=new GridLength(6);
            SessionPage.RowDefinitions[3].Height=new GridLength(6);
            SessionWorkspace.RowDefinitions[1].Height=new GridLength(6);
            TitleText.Style=FindResource("ModernPageTitleTextStyle") as Style;
            TitleText.FontSize=22;
            PurchaseInfoText.Margin=new Thickness(0,2,8,0);
            SessionMetadataCard.Background=FindResource("PanelBrush") as Brush;
            SessionMetadataCard.BorderBrush=FindResource("BorderBrush") as Brush;
            SessionMetadataCard.BorderThickness=new Thickness(1);
            SessionMetadataCard.CornerRadius=new CornerRadius(8);
            SessionMetadataCard.Padding=new Thickness(8,6,8,6);
            AddItemButton.Style=FindResource("ModernButtonStyle") as Style;
            EditItemButton.Style=FindResource("ModernSecondaryButtonStyle") as Style;
            RemoveItemButton.Style=FindResource("ModernDangerButtonStyle") as Style;
            SaveAndCloseButton.Style=FindResource("ModernSecondaryButtonStyle") as Style;
            PostButton.Style=FindResource("ModernButtonStyle") as Style;
            CommentBox.Style=FindResource("ModernTextBoxStyle") as Style;
            // Each button gets an icon glyph and a localized caption.
            AddItemButton.Content=ModernUi.IconContent("\uE710",LocalizationService.T("Додати товар  Пробіл"));
            EditItemButton.Content=ModernUi.IconContent("\uE70F",LocalizationService.T("Редагувати позицію"));
            RemoveItemButton.Content=ModernUi.IconContent("\uE74D",LocalizationService.T("Видалити позицію"));
            SaveAndCloseButton.Content=ModernUi.IconContent("\uE74E",LocalizationService.T("Зберегти і закрити"));
            PostButton.Content=ModernUi.IconContent("\uE73E",LocalizationService.T("Провести сесію"));
            foreach(var button in new[]{AddItemButton,EditItemButton,RemoveItemButton,SaveAndCloseButton,PostButton}){
                button.Padding=new Thickness(10,4,10,4);
                button.MinHeight=32;
                button.FontSize=13;
            }
            ItemsGrid.Style=FindResource("ModernDataGridStyle") as Style;
            ItemsGrid.CellStyle=FindResource("ModernDataGridCellStyle") as Style;
            ItemsGrid.ColumnHeaderStyle=FindResource("ModernDataGridColumnHeaderStyle") as Style;
            ItemsGrid.RowStyle=FindResource("ModernPurchaseItemRowStyle") as Style;
            ItemsGrid.BorderThickness=new Thickness(1);
            ApplyModernSummaryCard(TotalCostCard);
            ApplyModernSummaryCard(TotalRetailCard);
            TotalCostText.Foreground=FindResource("SuccessBrush") as Brush;
            TotalRetailText.Foreground=FindResource("AccentBrush") as Brush;
            // These handlers are hooked up only in modern mode, and UpdateModernLayout also
            // returns early otherwise.
            SizeChanged+=(sender,args)=>UpdateModernLayout();
            Loaded+=(sender,args)=>UpdateModernLayout();
        }

        /// <summary>
        /// Tightens spacing, font sizes and row heights for the classic look.
        /// </summary>
        private void ApplyClassicCompactLayout()
        {
            SessionPage.Margin=new Thickness(12);
            SessionPage.RowDefinitions[1].Height=new GridLength(4);
            SessionPage.RowDefinitions[3].Height=new GridLength(4);
            SessionWorkspace.RowDefinitions[1].Height=new GridLength(4);
            TitleText.FontSize=18;PurchaseInfoText.FontSize=11;
            PurchaseInfoText.Margin=new Thickness(0,2,8,0);
            DraftStatusBorder.Padding=new Thickness(8,3,8,3);SessionMetadataCard.Padding=new Thickness(8,6,8,6);
            CommentBox.Margin=new Thickness(0);CommentBox.MinHeight=26;
            foreach(var button in new[]{AddItemButton,EditItemButton,RemoveItemButton,SaveAndCloseButton,PostButton}){
                button.Padding=new Thickness(10,4,10,4);
                button.MinHeight=28;
                button.FontSize=12;
            }
            ItemsGrid.RowHeight=28;ItemsGrid.ColumnHeaderHeight=28;ItemsGrid.FontSize=12;
            SessionFooterPanel.Margin=new Thickness(0,5,0,0);
            SessionFooterActions.Margin=new Thickness(0);
            TotalCostCard.Margin=new Thickness(0,0,14,0);TotalRetailCard.Margin=new Thickness(0,0,14,0);
            TotalCostText.FontSize=16;TotalRetailText.FontSize=16;
        }

        /// <summary>
        /// A null card is ignored.
        /// </summary>
        private void ApplyModernSummaryCard(Border card)
        {
            if(card==null)return;
            card.Style=FindResource("ModernSummaryCardStyle") as Style;
            card.Background=FindResource("PanelBrush") as Brush;
            card.BorderBrush=FindResource("BorderBrush") as Brush;
            card.BorderThickness=new Thickness(1);
            card.CornerRadius=new CornerRadius(8);
            card.Padding=new Thickness(10,4,10,4);
            card.Margin=new Thickness(0,0,8,0);
        }
        /// <summary>
        /// Below 1100 px wide the save hint is hidden and positions are left as they are. At 1100
        /// px or more, the status border and the hint are both placed in row 0, column 1,
        /// right-aligned. An ActualWidth of 0, before layout, counts as wide.
        /// </summary>
        private void UpdateModernLayout()
        {
            if(!_modernInterface||SessionHeaderGrid==null||SessionToolbarGrid==null)return;
            bool narrow=ActualWidth>0&&ActualWidth<1100;
            DraftSaveHintText.Visibility=narrow?Visibility.Collapsed:Visibility.Visible;
            if(narrow)return;
            Grid.SetRow(DraftStatusBorder,0);Grid.SetColumn(DraftStatusBorder,1);
            Grid.SetColumnSpan(DraftStatusBorder,1);
            DraftStatusBorder.HorizontalAlignment=HorizontalAlignment.Right;
            DraftStatusBorder.Margin=new Thickness(0);
            Grid.SetRow(DraftSaveHintText,0);Grid.SetColumn(DraftSaveHintText,1);
            Grid.SetColumnSpan(DraftSaveHintText,1);
            DraftSaveHintText.HorizontalAlignment=HorizontalAlignment.Right;
            DraftSaveHintText.Margin=new Thickness(12,0,0,0);
        }

        /// <summary>
        /// The edit permission is rechecked on every key press. Delete removes the selected line
        /// and Enter opens it. Space opens a new item everywhere except text boxes, combo boxes,
        /// buttons and date pickers, which keep Space for their own input.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender,KeyEventArgs e)
        {
            if(!PermissionService.Has(_currentUser,"purchases.edit"))return;
            if(e.Key==Key.Delete&&Keyboard.Modifiers==ModifierKeys.None&&ItemsGrid.IsKeyboardFocusWithin)
            {e.Handled=true;RemoveSelectedItem();return;}
            if(e.Key==Key.Return&&ItemsGrid.IsKeyboardFocusWithin&&ItemsGrid.SelectedItem is PurchaseItem)
            {e.Handled=true;OpenSelectedItem();return;}
            if(e.Key!=Key.Space)return;
            var focused=Keyboard.FocusedElement;
            if(focused is TextBoxBase||focused is ComboBox||focused is Button||focused is DatePicker)return;
            e.Handled=true;OpenItemEditor(null);
        }
        private void AddProductButton_OnClick(object sender,RoutedEventArgs e){OpenItemEditor(null);}
        private void EditItemButton_OnClick(object sender,RoutedEventArgs e){OpenSelectedItem();}

        private void ItemsGrid_OnMouseDoubleClick(object sender,MouseButtonEventArgs e){OpenSelectedItem();}
        /// <summary>
        /// Double-click, Enter and the Edit button all route here; nothing happens when no line is
        /// selected.
        /// </summary>
        private void OpenSelectedItem()
        {
            if(!_canEdit)return;
            var item=ItemsGrid.SelectedItem as PurchaseItem;
            if(item!=null)OpenItemEditor(item);
        }

        /// <summary>
        /// Opens the item dialog for a new line when source is null, or for an existing line.
        /// Currency inputs are applied and validated first, so the dialog receives the session's
        /// current code and rate, and a zero rate stops here. The finally block clears
        /// _itemEditorOpen, so a cancel or an exception does not lock the editor.
        /// </summary>
        private void OpenItemEditor(PurchaseItem source)
        {
            if(!_canEdit)return;
            if(_itemEditorOpen||_postingSession||_dialogCompletionStarted)return;
            ErrorText.Text=string.Empty;SaveStateText.Text=string.Empty;
            PurchaseSessionItemWindow dialog=null;
            try{
                _itemEditorOpen=true;
                ApplySessionCurrencyInputs();
                PurchaseCurrency.ValidateRate(_session.CurrencyCode,_session.ExchangeRate,_session.BaseCurrencyCode);
                dialog=new PurchaseSessionItemWindow(_currentUser,source,_session.CurrencyCode,_session.ExchangeRate,_session.BaseCurrencyCode){Owner=this};
                if(dialog.ShowDialog()!=true||dialog.ResultItem==null){ItemsGrid.Focus();return;}
            }finally{_itemEditorOpen=false;}
            var result=dialog.ResultItem;
            PurchaseItem itemToReveal=result;
            // For a new line, an existing line counts as the same product if it has the same
            // product id, or, when both ids are 0 or less, the same internal code ignoring case. A
            // match is merged instead of being added as a duplicate.
            if(source==null)
            {
                PurchaseItem existing=_items.FirstOrDefault(x=>(result.ProductId>0&&x.ProductId==result.ProductId)||
                    (result.ProductId<=0&&x.ProductId<=0&&!string.IsNullOrWhiteSpace(result.InternalCode)&&string.Equals(x.InternalCode,result.InternalCode,StringComparison.OrdinalIgnoreCase)));
                if(existing!=null)
                {
                    // Two different actual-stock counts for one product would make the stock
                    // correction ambiguous, so the merge is refused and the existing line is
                    // selected.
                    if(ReconciliationSnapshotsConflict(existing,result))
                    {
                        ErrorText.Text="Для цього товару вже вказано інший фактичний залишок. Відредагуйте наявну позицію, щоб корекція була однозначною.";
                        ItemsGrid.SelectedItem=existing;ItemsGrid.Focus();return;
                    }
                    itemToReveal=existing;
                    // Quantities add up and prices take the new values. Example: an existing 5 at
                    // cost 10 plus a new 3 at cost 12 becomes 8 at cost 12.
                    existing.Quantity+=result.Quantity;existing.UnitCost=result.UnitCost;
                    existing.ForeignUnitCost=result.ForeignUnitCost;existing.RetailPrice=result.RetailPrice;
                    existing.MarkupPercent=result.MarkupPercent;existing.CurrentRetailPrice=result.CurrentRetailPrice;
                    // The stock snapshot is replaced only when the new entry carries an actual
                    // count. Otherwise a book quantity is filled in only if the existing line has
                    // none.
                    if(result.ActualStockQuantity.HasValue)
                    {existing.BookStockQuantity=result.BookStockQuantity;existing.ActualStockQuantity=result.ActualStockQuantity;}
                    else if(!existing.BookStockQuantity.HasValue)existing.BookStockQuantity=result.BookStockQuantity;
                    // The first barcode becomes the primary one. With an empty list, the result's
                    // own Barcode is used.
                    existing.Barcodes=result.Barcodes??new System.Collections.Generic.List<string>();
                    existing.Barcode=existing.Barcodes.FirstOrDefault()??result.Barcode;
                    SaveStateText.Text="Товар уже був у сесії — кількість збільшено.";
                }
                else _items.Add(result);
            }
            else
            {
                // An edit uses the same matching rules but skips the line being edited. A match is
                // refused rather than merged.
                PurchaseItem duplicate=_items.FirstOrDefault(x=>!ReferenceEquals(x,source)&&((result.ProductId>0&&x.ProductId==result.ProductId)||
                    (result.ProductId<=0&&x.ProductId<=0&&!string.IsNullOrWhiteSpace(result.InternalCode)&&string.Equals(x.InternalCode,result.InternalCode,StringComparison.OrdinalIgnoreCase))));
                if(duplicate!=null)
                {
                    ErrorText.Text="Такий товар уже є в іншій позиції цієї сесії. Змініть кількість у наявній позиції або видаліть одну з них.";
                    ItemsGrid.SelectedItem=source;ItemsGrid.Focus();
                    return;
                }
                int index=_items.IndexOf(source);
                // Replacing the line by index raises a collection change, which refreshes the grid
                // and totals. If the edited line is no longer in the list, nothing is replaced.
                if(index>=0)_items[index]=result;
            }
            RecalculateTotals();
            // Every accepted add, merge or edit is saved as a draft immediately.
            SaveDraft(true);
            // Selection is deferred to Background priority so it runs after the grid has generated
            // rows for the changed collection.
            Dispatcher.BeginInvoke(new Action(()=>{
                ItemsGrid.SelectedItem=itemToReveal;
                ItemsGrid.ScrollIntoView(itemToReveal);
                ItemsGrid.Focus();
            }),System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RemoveItemButton_OnClick(object sender,RoutedEventArgs e)
        {
            RemoveSelectedItem();
        }

        /// <summary>
        /// Works only on a draft session with no editor open and no posting under way. The
        /// confirmation defaults to No. After a removal, the row at the same index, or the new last
        /// row, is selected; removing index 4 of 5 lines selects the new index 3.
        /// </summary>
        private void RemoveSelectedItem()
        {
            if(!_canEdit||_postingSession||_dialogCompletionStarted||_itemEditorOpen||!string.Equals(_session.Status,"Draft",StringComparison.OrdinalIgnoreCase))return;
            var item=ItemsGrid.SelectedItem as PurchaseItem;
            if(item==null)return;
            if(MessageBox.Show(this,LocalizationService.T("Ви точно бажаєте видалити?")+"\n\n"+LocalizationService.Format("Позицію «{0}» буде видалено лише із цієї сесії закупівлі. Сам товар залишиться в каталозі.",item.ProductName),
                "OutPOSt",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
            int index=_items.IndexOf(item);
            _items.Remove(item);RecalculateTotals();SaveDraft(true);
            if(_items.Count>0)
            {
                ItemsGrid.SelectedItem=_items[Math.Min(index,_items.Count-1)];ItemsGrid.ScrollIntoView(ItemsGrid.SelectedItem);
            }
            ItemsGrid.Focus();
        }

        /// <summary>
        /// Applies the currency inputs, then copies the date, comment and items into the session,
        /// forces Draft status and saves. On failure it shows the error and returns false; closing
        /// and posting rely on that result to stop. Without edit permission it returns false and
        /// saves nothing.
        /// </summary>
        private bool SaveDraft(bool showSuccess)
        {
            if(!_canEdit)return false;
            ErrorText.Text=string.Empty;
            try
            {
                ApplySessionCurrencyInputs();
                _session.SessionDate=SessionDatePicker.SelectedDate??DateTime.Today;
                _session.Comment=CommentBox.Text;
                _session.Status="Draft";
                _session.Items=_items.ToList();
                _repository.SaveDraftSession(_session,_currentUser.Id);
                if(showSuccess)SaveStateText.Text="Збережено · можна закрити сесію і повернутися пізніше.";
                return true;
            }
            catch(Exception ex)
            {
                ErrorText.Text="Не вдалося зберегти чернетку: "+ex.Message;
                SaveStateText.Text=string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Both sums use the current culture's N2 format, e.g. 1234.5 becomes 1,234.50 under an
        /// English culture.
        /// </summary>
        private void RecalculateTotals()
        {
            TotalCostText.Text=_items.Sum(x=>x.LineTotal).ToString("N2")+LocalizationService.T(" грн");
            TotalRetailText.Text=_items.Sum(x=>x.RetailLineTotal).ToString("N2")+LocalizationService.T(" грн");
        }

        /// <summary>
        /// A conflict exists only when both lines carry an actual count and either the book or the
        /// actual quantities differ. If either line lacks a count, the merge goes ahead.
        /// </summary>
        private static bool ReconciliationSnapshotsConflict(PurchaseItem current,PurchaseItem incoming)
        {
            if(current==null||incoming==null||!current.ActualStockQuantity.HasValue||!incoming.ActualStockQuantity.HasValue)
                return false;
            return current.BookStockQuantity!=incoming.BookStockQuantity ||
                current.ActualStockQuantity!=incoming.ActualStockQuantity;
        }

        private void SaveAndCloseButton_OnClick(object sender,RoutedEventArgs e)
        {
            // A failed save keeps the window open with the error shown. After a successful save,
            // the skip flag stops Closing from saving a second time.
            if(!SaveDraft(false))return;
            _skipClosingSave=true;
            CompleteDialog(true);
        }

        /// <summary>
        /// Steps run in this order: permission and non-empty checks, draft save, a reconciliation
        /// preview when there are rows, confirmation, settlement, an optional remote acceptance
        /// review, then PostSession. Cancelling any dialog before PostSession returns with nothing
        /// posted.
        /// </summary>
        private async void PostButton_OnClick(object sender,RoutedEventArgs e)
        {
            if(!PermissionService.Has(_currentUser,"purchases.post")){MessageBox.Show("Недостатньо прав для проведення сесії.");return;}
            ErrorText.Text=string.Empty;
            if(_items.Count==0){ErrorText.Text="Додайте хоча б один товар.";return;}
            if(!SaveDraft(false))return;
            OutPOSt.Infrastructure.PurchaseReconciliationApproval reconciliationApproval=null;
            try
            {
                var reconciliationRows=_repository.GetReconciliationPreview(_session.Id);
                if(reconciliationRows.Count>0)
                {
                    var reconciliation=new PurchaseReconciliationPreviewWindow(_session.Id,_session.Number,_currentUser.Id,reconciliationRows){Owner=this};
                    if(reconciliation.ShowDialog()!=true)return;
                    reconciliationApproval=reconciliation.Approval;
                }
            }
            catch(Exception ex)
            {
                ErrorText.Text="Не вдалося перевірити складські корекції: "+ex.Message;
                return;
            }
            if(MessageBox.Show("Провести сесію "+_session.Number+"?\n\nПісля проведення нові товари будуть створені в загальній базі, а всі позиції будуть зараховані на склад. Поки сесія проведена, редагування заблоковане; після безпечного розпроведення її можна змінити та провести повторно.","OutPOSt",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
            bool sessionPosted=false;
            try{
                // The total is rounded to accounting money before the settlement is resolved, so
                // the settlement and the prompt use the same amount.
                decimal total=PricingRules.ToAccountingMoney(_items.Sum(x=>x.LineTotal));
                // The callback runs only when ResolveSettlement invokes it. Yes opens the
                // settlement dialog, where cancelling yields null. No records an external
                // settlement for the full total.
                var settlement=new PurchasePostingSettingsRepository().ResolveSettlement(_purchase.SupplierId,total,
                    ()=>
                    {
                        string supplier=string.IsNullOrWhiteSpace(_purchase.SupplierName)?"Постачальник":_purchase.SupplierName;
                        if(MessageBox.Show(
                            "Розрахуватися з постачальником з каси?\n\nТак — OutPOSt вилучить оплату з поточної касової зміни.\nНі — чек буде вважатися повністю оплаченим з іншого джерела, а каса не зміниться.",
                            "OutPOSt · "+supplier,MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes)
                        {
                            var dialog=new SupplierSettlementWindow(_purchase.SupplierId.Value,supplier,total){Owner=this};
                            return dialog.ShowDialog()==true?dialog.Settlement:null;
                        }
                        return PurchasePostingSettingsRepository.ExternalSettlement(_purchase.SupplierId.Value,total);
                    });
                // With a supplier set, a null settlement means the user cancelled, so posting
                // stops.
                if(_purchase.SupplierId.HasValue&&settlement==null)return;
                // The settlement prompt above is a nested message loop. Do not
                // start another posting transaction after the user returns.
                if(_postingSession)return;
                _postingSession=true;PostButton.IsEnabled=false;
                // For an incoming session, a null result from the review means it was cancelled.
                // The flag and button are restored, and nothing is posted.
                RemotePurchaseAcceptance remoteAcceptance=RemoteReceiptRepository.IsIncoming(_session.Id)?
                    RemotePurchaseReviewWindow.Review(this,_session.Id,_currentUser):null;
                if(RemoteReceiptRepository.IsIncoming(_session.Id)&&remoteAcceptance==null)
                {_postingSession=false;PostButton.IsEnabled=true;return;}
                _repository.PostSession(_session.Id,_currentUser.Id,settlement,reconciliationApproval,remoteAcceptance);
                sessionPosted=true;
                // Reloaded so that Status and DebtAmount reflect the posted state.
                _session=_repository.GetSessionById(_session.Id);
                _skipClosingSave=true;
                // A debt of 0.004 or less is treated as settled and gets no warning.
                if(_session.DebtAmount>0.004m)
                    MessageBox.Show(
                        "Сесію та склад успішно проведено. Неоплачений залишок "+
                        _session.DebtAmount.ToString("N2")+LocalizationService.T(" грн залишено боргом постачальнику. Помилка або нестача коштів під час розрахунку більше не скасовує надходження товару."),
                        "Сесію проведено · залишився борг",MessageBoxButton.OK,MessageBoxImage.Warning);
                // Exceptions from here land in the catch below after sessionPosted is set, so they
                // are reported as post-posting failures.
                await OfferMiniT400SyncAfterPostingAsync();
                CompleteDialog(true);
            }catch(Exception ex){
                // Once posted, a later error does not undo anything: the dialog still closes with
                // true and without a draft save. Otherwise the flag and button are restored and
                // the error is shown.
                if(sessionPosted||(_session!=null&&string.Equals(_session.Status,"Posted",StringComparison.OrdinalIgnoreCase)))
                {
                    _skipClosingSave=true;
                    MessageBox.Show(
                        "Сесію успішно проведено, але післяпровідну перевірку MINI-T400ME не вдалося завершити. Складські зміни збережені; дані РРО не змінено.\n\n"+ex.Message,
                        "MINI-T400ME",MessageBoxButton.OK,MessageBoxImage.Warning);
                    CompleteDialog(true);
                    return;
                }
                _postingSession=false;
                PostButton.IsEnabled=PermissionService.Has(_currentUser,"purchases.post");
                ErrorText.Text="Не вдалося провести сесію. Жодних складських змін не виконано: "+ex.Message;
            }
        }

        /// <summary>
        /// When auto-sync is enabled and the session is not incoming, this only signals the
        /// background queue. Otherwise it checks permission and settings, previews differences,
        /// asks the user, and pushes. Each outcome is recorded on the session through SetMiniState.
        /// Preview and push run through Task.Run, and the awaits resume on the UI thread.
        /// </summary>
        private async System.Threading.Tasks.Task OfferMiniT400SyncAfterPostingAsync()
        {
            // This Load call is outside any try block, so its exceptions reach
            // PostButton_OnClick's catch.
            var queueSettings=new OutPOSt.Infrastructure.MiniT400SettingsService().Load();
            if(queueSettings.Enabled&&queueSettings.AutoSyncPurchaseProducts && !RemoteReceiptRepository.IsIncoming(_session.Id))
            {SaveStateText.Text="Сесію проведено · товари та ціни додано в фонову чергу MINI.";OutPOSt.Infrastructure.MiniT400ProductBackgroundQueue.Shared.Signal();return;}
            if(!PermissionService.Has(_currentUser,"rro.minit400.sync")){RemoteReceiptRepository.SetMiniState(_session.Id,"noPermission");MessageBox.Show("Сесію проведено. Товари додані в базу та на склад.","OutPOSt",MessageBoxButton.OK,MessageBoxImage.Information);return;}

            OutPOSt.Models.MiniT400Settings settings;
            OutPOSt.Models.MiniT400PurchaseSessionPreviewResult preview;
            try{settings=new OutPOSt.Infrastructure.MiniT400SettingsService().Load();}
            catch(Exception ex){MessageBox.Show("Сесію проведено. Товари додані в базу та на склад.\n\nНе вдалося перевірити налаштування MINI-T400ME: "+ex.Message,"OutPOSt",MessageBoxButton.OK,MessageBoxImage.Warning);return;}
            if(!settings.Enabled){RemoteReceiptRepository.SetMiniState(_session.Id,"notConfigured");MessageBox.Show("Сесію проведено. Товари додані в базу та на склад.","OutPOSt",MessageBoxButton.OK,MessageBoxImage.Information);return;}

            try
            {
                SaveStateText.Text="Сесію проведено · перевіряю ціни товарів у MINI-T400ME…";
                preview=await System.Threading.Tasks.Task.Run(()=>_miniT400Service.PreviewPostedPurchaseSession(_session.Id));
            }
            catch(Exception ex)
            {
                MessageBox.Show("Сесію проведено. Товари додані в базу та на склад.\n\nПеревірити товари в MINI-T400ME не вдалося. Сесія залишається успішно проведеною, дані РРО не змінено.\n\n"+ex.Message,"MINI-T400ME",MessageBoxButton.OK,MessageBoxImage.Warning);
                return;
            }
            // With nothing to update, the session is marked synced and no push is made.
            if(preview.Affected==0)
            {
                RemoteReceiptRepository.SetMiniState(_session.Id,"synced");
                MessageBox.Show("Сесію проведено. Товари додані в базу та на склад.\n\nУсі "+preview.Total+" товарів цієї сесії вже мають актуальні ціни, ознаки вагового товару та податкові групи в MINI-T400ME.","OutPOSt",MessageBoxButton.OK,MessageBoxImage.Information);
                return;
            }

            var answer=MessageBox.Show(
                "Сесію проведено. Товари додані в базу та на склад.\n\nВиявлено товари, які потрібно оновити в MINI-T400ME: "+preview.Affected+".\n"+
                "• нових карток: "+preview.MissingInRro+"\n"+
                "• відмінних цін: "+preview.PriceDifferences+"\n"+
                "• відмінних ознак вагового товару: "+preview.WeightDifferences+"\n\n"+
                "• відмінних податкових груп: "+preview.TaxDifferences+"\n\n"+
                "Оновити ці товари в РРО зараз?\n\nБуде передано лише товари щойно проведеної сесії. Інші картки РРО не змінюються.",
                "Виявлено зміни цін",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.Yes);
            // Declining the update records the deferred state.
            if(answer!=MessageBoxResult.Yes)
            {RemoteReceiptRepository.SetMiniState(_session.Id,"deferred");return;}

            try
            {
                SaveStateText.Text="Сесію проведено · оновлюю товари в MINI-T400ME…";
                // The approved state is set before the push, so a failure is then recorded as
                // attention.
                RemoteReceiptRepository.SetMiniState(_session.Id,"approved");
                var result=await System.Threading.Tasks.Task.Run(()=>_miniT400Service.PushPostedPurchaseSession(_session.Id,_currentUser.Id));
                RemoteReceiptRepository.SetMiniState(_session.Id,"synced");
                MessageBox.Show(
                    "Сесію проведено. Товари додані в базу та на склад.\n\nMINI-T400ME успішно оновлено:\n"+
                    "• додано: "+result.Created+"\n"+
                    "• оновлено: "+result.Updated+"\n"+
                    "• уже відповідали OutPOSt: "+result.Unchanged+".",
                    "MINI-T400ME",MessageBoxButton.OK,MessageBoxImage.Information);
            }
            catch(Exception ex)
            {
                RemoteReceiptRepository.SetMiniState(_session.Id,"attention");
                MessageBox.Show("Сесію проведено. Товари додані в базу та на склад.\n\nПередавання в MINI-T400ME не завершено. Сесія залишається проведеною; уже підтверджені картки РРО не відкочуються.\n\n"+ex.Message,"MINI-T400ME",MessageBoxButton.OK,MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was not shown as a
        /// dialog, and Close is used instead.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if(_dialogCompletionStarted)return;
            _dialogCompletionStarted=true;
            try{DialogResult=result;}
            catch(InvalidOperationException){Close();}
        }

        /// <summary>
        /// Closing a draft with edit rights saves it first, and a failed save cancels the close so
        /// edits are kept. Nothing is saved after Save and close or posting, for users without edit
        /// rights, or for sessions that are not drafts.
        /// </summary>
        private void Window_OnClosing(object sender,System.ComponentModel.CancelEventArgs e)
        {
            if(_skipClosingSave||!_canEdit||_session==null||!string.Equals(_session.Status,"Draft",StringComparison.OrdinalIgnoreCase))return;
            if(!SaveDraft(false))e.Cancel=true;
        }
    }
}
