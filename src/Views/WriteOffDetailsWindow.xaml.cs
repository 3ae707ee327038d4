/*
 * Shows one write-off document with its items, batches, reason and total cost. It lets permitted
 * users edit it, cancel it, or browse its change history. `Reload` fetches the document and sets
 * which actions are enabled from permissions and document status. Edit and cancel both reload the
 * document after they succeed. The history window takes ready history rows and renders the
 * document state stored in each row's JSON snapshot.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class WriteOffDetailsWindow : Window
    {
        private readonly long _documentId;
        private readonly User _currentUser;
        private readonly bool _modernInterface;
        private WriteOffDocument _document;
        /// <summary>
        /// Without a user the edit button is hidden; with one it is visible but enabled only with
        /// `writeoff.edit`. `Reload` narrows this further once the document is known. Selecting an
        /// item shows its batches; with no selection `Batches` is read from null and the grid is
        /// cleared.
        /// </summary>
        public WriteOffDetailsWindow(long documentId, User currentUser = null) { _documentId=documentId; _currentUser=currentUser; InitializeComponent();_modernInterface=AppearanceSettingsService.IsModernInterfaceActive;ApplyInterfaceMode();EditButton.Visibility=currentUser==null?Visibility.Collapsed:Visibility.Visible; EditButton.IsEnabled=currentUser!=null&&PermissionService.Has(currentUser,"writeoff.edit"); Loaded += (s,e)=>Reload(); ReplenishmentUi.FitDialog(this); ItemsGrid.SelectionChanged += (s,e)=>BatchesGrid.ItemsSource=(ItemsGrid.SelectedItem as WriteOffItem)?.Batches; }
        private void ApplyInterfaceMode()
        {
            if(!_modernInterface)return;var bg=FindResource("BgBrush") as System.Windows.Media.Brush;Background=bg;WriteOffDetailsPage.Background=bg;WriteOffDetailsPage.Margin=(Thickness)FindResource("ModernPageMargin");
            TitleText.Style=FindResource("ModernPageTitleTextStyle") as Style;TitleText.FontSize=26;MetaText.Style=FindResource("ModernCaptionTextStyle") as Style;
            WriteOffReasonCard.Style=FindResource("ModernSurfaceStyle") as Style;WriteOffReasonCard.Padding=new Thickness(14);ItemsGrid.Style=FindResource("ModernDataGridStyle") as Style;ItemsGrid.CellStyle=FindResource("ModernDataGridCellStyle") as Style;ItemsGrid.ColumnHeaderStyle=FindResource("ModernDataGridColumnHeaderStyle") as Style;ItemsGrid.RowStyle=FindResource("ModernDataGridRowStyle") as Style;TotalText.Foreground=FindResource("AccentBrush") as System.Windows.Media.Brush;
            // These later assignments take effect over the earlier ones: margin 10, title size 20,
            // padding 6. Every fixed-height row of the page is shrunk to 4.
            EditButton.Style=FindResource("ModernButtonStyle") as Style;CloseButton.Style=FindResource("ModernSecondaryButtonStyle") as Style;CancelDocumentButton.Style=FindResource("ModernSecondaryButtonStyle") as Style;HistoryButton.Style=FindResource("ModernSecondaryButtonStyle") as Style;WriteOffDetailsPage.Margin=new Thickness(10);TitleText.FontSize=20;WriteOffReasonCard.Padding=new Thickness(6);foreach(RowDefinition r in WriteOffDetailsPage.RowDefinitions)if(r.Height.IsAbsolute)r.Height=new GridLength(4);}
        /// <summary>
        /// If the document cannot be found, the window closes instead of showing stale data.
        /// </summary>
        private void Reload(){var result=new InventoryRepository().GetWriteOff(_documentId); if(result==null){Close();return;} _document=result;
// Editing is allowed only for a posted document without batches. Cancelling, on the next line,
// needs only posted status.
EditButton.IsEnabled=_currentUser!=null&&PermissionService.Has(_currentUser,"writeoff.edit")&&result.Status=="Posted"&&!result.HasBatches;
CancelDocumentButton.IsEnabled=_currentUser!=null&&PermissionService.Has(_currentUser,"writeoff.edit")&&result.Status=="Posted";HistoryButton.IsEnabled=_currentUser!=null&&PermissionService.Has(_currentUser,"inventory.view");
// Setting `SelectedIndex` to 0 raises the selection handler, so the first item's batches show
// right away. When the document has no batches, the batch row collapses to zero height.
TitleText.Text = result.Number+" · "+result.StatusDisplay; UiLocalizationBehavior.SetDataText(MetaText, result.CreatedAt.ToString("dd.MM.yyyy HH:mm")+" · "+result.WarehouseName+" · "+result.CreatedByName); ReasonText.Text="Причина: "+result.Reason; UiLocalizationBehavior.SetDataText(CommentText, string.IsNullOrWhiteSpace(result.Comment)?LocalizationService.T("Без коментаря"):result.Comment); ItemsGrid.ItemsSource=result.Items; BatchDetailRow.Height=result.HasBatches?new GridLength(1,GridUnitType.Star):new GridLength(0); BatchesGrid.Visibility=result.HasBatches?Visibility.Visible:Visibility.Collapsed; ItemsGrid.SelectedIndex=0; TotalText.Text="Собівартість: "+result.TotalCost.ToString("N2")+LocalizationService.T(" грн"); }
        private void EditButton_OnClick(object sender, RoutedEventArgs e){if(_currentUser==null)return;if(new WriteOffWindow(_currentUser,_documentId){Owner=this}.ShowDialog()==true)Reload();}
/// <summary>
/// Three steps must each succeed: a reason dialog, a Yes/No confirmation that defaults to No, and
/// then the cancellation. The revision read by the last `Reload` is sent along, and each attempt
/// gets a new `Guid`. Errors from the repository are shown through `ReplenishmentUi.Error`.
/// </summary>
private void CancelDocumentButton_OnClick(object sender,RoutedEventArgs e){try{if(_document==null||_currentUser==null)return;var dialog=new InventoryCancellationWindow("Причина скасування списання"){Owner=this};if(dialog.ShowDialog()!=true)return;if(MessageBox.Show(this,"Повернути на склад кількості документа "+_document.Number+"?\nВідновляться саме початкові партії, без зміни їхніх термінів. Пізніша інвентаризація або зміна реквізитів партії може заблокувати операцію.\nПричина: "+dialog.Reason,"Скасувати списання?",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;new InventoryRepository().CancelWriteOff(_documentId,_document.Revision,dialog.Reason,_currentUser.Id,Guid.NewGuid());Reload();}catch(Exception ex){ReplenishmentUi.Error(this,ex);}}
/// <summary>
/// The history is loaded for the current user before the window opens; errors loading it are shown
/// and no window appears.
/// </summary>
private void HistoryButton_OnClick(object sender,RoutedEventArgs e){try{new WriteOffHistoryWindow(new InventoryRepository().WriteOffHistory(_documentId,_currentUser)){Owner=this}.ShowDialog();}catch(Exception ex){ReplenishmentUi.Error(this,ex);}}
        private void HelpButton_OnClick(object sender,RoutedEventArgs e){var win=new HelpWindow(null){Owner=this};win.SelectTopic("write-off");ReplenishmentUi.FitDialog(win);win.ShowDialog();}
        private void CloseButton_OnClick(object sender, RoutedEventArgs e){Close();}
    }

    /// <summary>
    /// Shape of a history snapshot: the document before and after the recorded action. Only `After`
    /// is displayed.
    /// </summary>
    public sealed class WriteOffHistoryState
    {
        public WriteOffDocument Before { get; set; }
        public WriteOffDocument After { get; set; }
    }

    public sealed class WriteOffHistoryWindow : Window
    {
        /// <summary>
        /// Table arguments come in groups of three: header, bound field and width, with `*` filling
        /// the remaining space.
        /// </summary>
        public DataGrid HistoryGrid { get; } = ReplenishmentUi.Table("WriteOffHistory", "Дата", "AtDisplay", "165", "Дія", "Action", "115", "Користувач", "Author", "150", "Причина", "Reason", "*");
        public DataGrid ItemsGrid { get; } = ReplenishmentUi.Table("WriteOffHistorySnapshot", "Код", "InternalCode", "65", "Товар", "ProductName", "*", "Кількість", "Quantity|N3", "100", "Сума", "LineTotal|N2", "100", "Партії / терміни / кількості", "BatchSummary", "310");
        public TextBlock DetailsText { get; } = ModernWorkspaceUi.Text("", 12);
        public WriteOffHistoryWindow(List<TransferHistoryRow> rows)
        {
            Title="Історія списання";Width=1080;Height=620;MinWidth=560;MinHeight=380;WindowStartupLocation=WindowStartupLocation.CenterOwner;
            var root=new Grid{Margin=new Thickness(10)}; root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            root.Children.Add(HistoryGrid); Grid.SetRow(DetailsText,1); DetailsText.Margin=new Thickness(0,4,0,4); root.Children.Add(DetailsText); Grid.SetRow(ItemsGrid,2); root.Children.Add(ItemsGrid);
            var close=ReplenishmentUi.Button("Закрити",Close,false);close.HorizontalAlignment=HorizontalAlignment.Right;Grid.SetRow(close,3);root.Children.Add(close);Content=root;
            // Each selected history row has its JSON snapshot deserialised and its `After` state
            // shown in the details line and the items grid. Any failure, such as a missing or
            // malformed snapshot, only replaces the details text.
            HistoryGrid.SelectionChanged+=(s,e)=>{var row=HistoryGrid.SelectedItem as TransferHistoryRow;if(row==null)return;try{var state=new JavaScriptSerializer().Deserialize<WriteOffHistoryState>(row.Snapshot);var doc=state.After;UiLocalizationBehavior.SetDataText(DetailsText,doc.Number+" · "+doc.StatusDisplay+" · "+doc.WarehouseName+"\n"+doc.Reason+" · "+doc.Comment);ItemsGrid.ItemsSource=doc.Items;}catch{DetailsText.Text="Знімок недоступний. Оригінальний запис збережено.";}};
            // Selecting index 0 after the handler is attached renders the first snapshot at once.
            // An empty list gets an explanatory message instead.
            HistoryGrid.ItemsSource=rows;HistoryGrid.SelectedIndex=0;if(rows.Count==0)DetailsText.Text="Старі дії без збережених знімків не відновлюються припущеннями.";
            ReplenishmentUi.FitDialog(this);
        }
    }
}
