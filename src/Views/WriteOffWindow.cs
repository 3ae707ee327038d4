/*
 * Runs a WPF dialog that builds a stock write-off: the user picks a warehouse and reason, adds
 * products by scanning or searching, can split a row across batches, and then saves a draft, posts
 * it, or corrects an already posted document. The constructor reads the stored document's status
 * to choose a mode: resume a draft (_draftId), correct a posted write-off (_editId), or start a
 * new one. New and draft work is always saved as a draft before posting, so the post carries the
 * stored id, revision and operation id. Corrections skip drafts and go through UpdateWriteOff.
 * Closing or cancelling an unposted window that has content saves it as a draft, and the
 * _postingWriteOff and _dialogCompletionStarted flags stop double posting and double completion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using OutPOSt.Infrastructure;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class WriteOffWindow : Window
    {
        /// <summary>
        /// Loads, saves, posts, updates and deletes write-off documents, and supplies the warehouse
        /// list.
        /// </summary>
        private readonly InventoryRepository _repository = new InventoryRepository();
        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly StockRepository _stockRepository = new StockRepository();
        /// <summary>
        /// Rows bound to ItemsGrid. Every row added here is subscribed to Item_OnPropertyChanged so
        /// that edits recompute the total, and RemoveSelected unsubscribes a row before removing
        /// it.
        /// </summary>
        private readonly ObservableCollection<WriteOffItem> _items = new ObservableCollection<WriteOffItem>();
        private readonly User _currentUser;
        private readonly bool _modernInterface;
        /// <summary>
        /// Set only when correcting a posted document. It is null in draft and new modes, so it
        /// never holds a value while _draftId is above zero.
        /// </summary>
        private readonly long? _editId;
        /// <summary>
        /// Re-entry guard for PostButton_OnClick. Window_OnClosing also checks it and cancels a
        /// close while a post is running.
        /// </summary>
        private bool _postingWriteOff;
        /// <summary>
        /// Set once by CompleteDialog, so the Closing handler that follows does not save a draft a
        /// second time.
        /// </summary>
        private bool _dialogCompletionStarted;
        /// <summary>
        /// Revision token of the loaded or last saved document. It is sent with every save, post
        /// and update, and compared before a draft is deleted.
        /// </summary>
        private string _revision;
        /// <summary>
        /// Sent with every save and post. A fresh window starts with a new Guid, which is replaced
        /// by the stored value when a draft is loaded or saved.
        /// </summary>
        private Guid _operation = Guid.NewGuid();
        /// <summary>
        /// Warehouse that the row balances currently reflect, starting at 0. The SelectionChanged
        /// handler uses it to skip work when the selected id has not changed.
        /// </summary>
        private long _batchWarehouse;
        /// <summary>
        /// Id of the draft behind this window, or 0 until the first save.
        /// </summary>
        private long _draftId;
        /// <summary>
        /// Set at the end of the Loaded handler. Window_OnClosing does nothing before then, so a
        /// window closed while loading is never saved.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Set after a successful post so that closing or cancelling does not save a draft.
        /// </summary>
        private bool _posted;

        public WriteOffWindow(User currentUser) : this(currentUser, null) { }

        public WriteOffWindow(User currentUser, long? editId)
        {
            _currentUser = currentUser;
            // Chooses the mode from the stored status. For id 15 with status "Draft", _draftId is
            // 15 and _editId is null. For any other status, or a missing document, _draftId is 0
            // and _editId stays 15, and LoadForEdit later rejects anything that is not a
            // batch-free posted document.
            var existingRaw = editId.HasValue ? _repository.GetWriteOff(editId.Value) : null;
            _draftId = existingRaw?.Status == "Draft" ? existingRaw.Id : 0;
            _editId = _draftId > 0 ? null : editId;
            // Corrections need the edit permission, while new documents and resumed drafts need
            // the create permission.
            if (_editId.HasValue) PermissionService.Demand(_currentUser, "writeoff.edit", "редагування списання");
            else PermissionService.Demand(_currentUser, "writeoff.create", "створення списання");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            if (_editId.HasValue)
            {
                // A correction cannot be stored as a draft or discarded, so those buttons are
                // hidden.
                SaveDraftButton.Visibility = DiscardButton.Visibility = Visibility.Collapsed;
                CancelButton.Content = "Закрити без змін";
            }
            Closing += Window_OnClosing;
            foreach (var row in WriteOffPage.RowDefinitions.Where(x => x.Height.IsAbsolute)) row.Height = new GridLength(4);
            WriteOffActions.Margin = WriteOffSummaryGrid.Margin = new Thickness(0, 4, 0, 0);
            if (!_modernInterface) { HeaderTitleText.FontSize = 20; WriteOffSubtitleText.FontSize = 12; }
            ItemsGrid.DataContext = _items;
            // The rows' balances and batch choices belong to the previous warehouse. Each row
            // therefore loses its batches and has its stock reloaded for the new warehouse.
            WarehouseBox.SelectionChanged += (s, e) =>
            {
                var warehouse = (WarehouseBox.SelectedItem as Warehouse)?.Id ?? 0;
                if (warehouse == _batchWarehouse) return;
                _batchWarehouse = warehouse;
                foreach (var item in _items)
                {
                    item.Batches.Clear();
                    item.StockBefore = _stockRepository.GetBalance(item.ProductId, warehouse);
                    item.RefreshBatches();
                }
                ItemsGrid.Items.Refresh();
                UpdateTotal();
            };
            ReplenishmentUi.FitDialog(this);
            Loaded += (s, e) =>
            {
                // Warehouses are loaded here, and the rows are then filled for the chosen mode. A
                // new document defaults to the first warehouse and the first reason.
                WarehouseBox.ItemsSource = _repository.GetWarehouses();
                if (_draftId > 0) LoadDraft(_draftId);
                else if (_editId.HasValue) LoadForEdit(_editId.Value);
                else
                {
                    // Setting the index fires the SelectionChanged handler above, which records
                    // _batchWarehouse.
                    if (WarehouseBox.Items.Count > 0) WarehouseBox.SelectedIndex = 0;
                    ReasonBox.SelectedIndex = 0;
                }
                ScanBox.Focus();
                UpdateTotal();
                _loaded = true;
            };
        }

        /// <summary>
        /// Runs only in modern mode. It first applies the shared resource styles and then overrides
        /// several of them with compact values. Because those later lines win, the page margin ends
        /// at 10 and the title font size at 20.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            Background = WriteOffPage.Background = FindResource("BgBrush") as System.Windows.Media.Brush;
            WriteOffPage.Margin = (Thickness)FindResource("ModernPageMargin");
            HeaderTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            HeaderTitleText.FontSize = 26;
            WriteOffSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            ApplyModernCard(WriteOffMetadataCard, 12); ApplyModernCard(WriteOffScanCard, 12); ApplyModernCard(WriteOffItemsCard, 0);
            ItemsGrid.Style = FindResource("ModernDataGridStyle") as Style; ItemsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style; ItemsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style; ItemsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style; ItemsGrid.BorderThickness = new Thickness(0);
            AddScanButton.Style = FindResource("ModernButtonStyle") as Style; SearchProductButton.Style = FindResource("ModernSecondaryButtonStyle") as Style; TotalText.Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush; CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style; PostButton.Style = FindResource("ModernButtonStyle") as Style; SelectBatchesButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            WriteOffPage.Margin = new Thickness(10);
            HeaderTitleText.FontSize = 20;
            WriteOffMetadataCard.Padding = new Thickness(6);
            WriteOffScanCard.Padding = new Thickness(6);
            foreach (var row in WriteOffPage.RowDefinitions.Where(x => x.Height.IsAbsolute)) row.Height = new GridLength(4);
            WriteOffActions.Margin = new Thickness(0, 4, 0, 0);
            foreach (var button in new[] { AddScanButton, SearchProductButton, SelectBatchesButton, CancelButton, SaveDraftButton, DiscardButton, PostButton })
            {
                button.MinHeight = 28; button.Padding = new Thickness(8, 4, 8, 4); button.FontSize = 12;
            }
            SaveDraftButton.Style = DiscardButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        private void ApplyModernCard(System.Windows.Controls.Border card, double padding)
        {
            card.Style = FindResource("ModernSurfaceStyle") as Style;
            card.Padding = new Thickness(padding);
        }

        /// <summary>
        /// Only a posted document with no batch lines can be corrected. Any other document throws,
        /// and the message directs the user to view and cancel it instead.
        /// </summary>
        private void LoadForEdit(long id)
        {
            var document = _repository.GetWriteOff(id); if (document == null) throw new InvalidOperationException("Списання не знайдено.");
            if (document.Status != "Posted" || document.HasBatches) throw new InvalidOperationException("Партійний або скасований документ не переписується. Відкрийте його для перегляду та скасування.");
            _revision = document.Revision; Title = "Редагування " + document.Number; HeaderTitleText.Text = "Редагування списання " + document.Number; PostButton.Content = "Зберегти виправлення";
            WarehouseBox.SelectedValue = document.WarehouseId; WarehouseBox.IsEnabled = false; ReasonBox.Text = document.Reason; UiLocalizationBehavior.SetDataText(CommentBox, document.Comment ?? string.Empty);
            // The posted write-off has already reduced the balance, so its own quantity is added
            // back. With a balance of 7 and a line quantity of 3, the row shows 10 as stock
            // before. The warehouse is set before rows exist, so the SelectionChanged handler
            // finds no rows to reset.
            foreach (var item in document.Items) { item.StockBefore = _stockRepository.GetBalance(item.ProductId, document.WarehouseId) + item.Quantity; item.PropertyChanged += Item_OnPropertyChanged; _items.Add(item); }
        }

        /// <summary>
        /// Escape goes through Close, so Window_OnClosing may still save a draft. Delete removes
        /// the selected row only when focus is not in a TextBox, so deleting text still works.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
            if (e.Key == Key.F7) { OpenProductSearch(); e.Handled = true; return; }
            if (e.Key == Key.Delete && !(Keyboard.FocusedElement is System.Windows.Controls.TextBox)) { RemoveSelected(); e.Handled = true; }
        }

        private void ScanBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            AddByScan(); e.Handled = true;
        }

        private void AddScanButton_OnClick(object sender, RoutedEventArgs e) { AddByScan(); }
        private void SearchProductButton_OnClick(object sender, RoutedEventArgs e) { OpenProductSearch(); }

        /// <summary>
        /// Looks up the code in order: exact internal code first, then active products with that
        /// exact barcode. A single barcode match is used directly, and several matches open a
        /// picker seeded with the code.
        /// </summary>
        private void AddByScan()
        {
            var code = (ScanBox.Text ?? string.Empty).Trim();
            if (code.Length == 0) return;
            var product = _productRepository.GetByInternalCodeExact(code);
            if (product == null)
            {
                var matches = _productRepository.GetProductsByBarcodeExact(code)
                    .Where(x => x.IsActive)
                    .ToList();
                if (matches.Count == 1)
                {
                    product = matches[0];
                }
                else if (matches.Count > 1)
                {
                    var picker = new ProductPickerWindow(null, code, true, null, false)
                    {
                        Owner = this
                    };
                    if (picker.ShowDialog() == true)
                        product = picker.SelectedProduct;
                }
            }

            if (product == null)
            {
                // On no match, the text is selected so that the next scan or keystroke replaces
                // it.
                StatusText.Text = "Товар не знайдено.";
                System.Media.SystemSounds.Beep.Play();
                ScanBox.SelectAll();
                return;
            }
            // The scanned code becomes the row's barcode.
            AddProduct(product, code);
            ScanBox.Clear();
            ScanBox.Focus();
        }

        private void OpenProductSearch()
        {
            var picker = new ProductPickerWindow(null, null, false, null, false)
            {
                Owner = this
            };
            if (picker.ShowDialog() == true && picker.SelectedProduct != null)
            {
                var product = picker.SelectedProduct;
                // The row takes the product's first barcode, which may be null if the product has
                // none.
                AddProduct(product, product.Barcodes.FirstOrDefault());
            }
            ScanBox.Focus();
        }

        private void AddProduct(Product product, string scannedBarcode)
        {
            // Service products are rejected because they carry no stock.
            if (product.IsService) { StatusText.Text = LocalizationService.T("Послугу не можна додавати до складського документа."); return; }
            var existing = _items.FirstOrDefault(x => x.ProductId == product.Id);
            if (existing != null)
            {
                // A product already in the list gets its quantity raised by one instead of a
                // second row. Scanning the same item three times gives one row with quantity 3.
                existing.Quantity += 1;
                ItemsGrid.SelectedItem = existing;
                UpdateTotal();
                return;
            }

            var row = new WriteOffItem
            {
                ProductId = product.Id,
                InternalCode = product.InternalCode,
                Barcode = string.IsNullOrWhiteSpace(scannedBarcode) ? product.Barcodes.FirstOrDefault() : scannedBarcode,
                ProductName = product.Name,
                UnitName = product.UnitName,
                Quantity = 1,
                UnitCost = product.PurchasePrice,
                StockBefore = _stockRepository.GetBalance(product.Id, (WarehouseBox.SelectedItem as Warehouse)?.Id ?? 1)
            };
            row.PropertyChanged += Item_OnPropertyChanged;
            _items.Add(row);
            ItemsGrid.SelectedItem = row;
            UpdateTotal();
        }

        private void Item_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateTotal();
        }

        private void ItemsGrid_OnCellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            // When this event fires the edited value is not yet in the item, so the total is
            // recomputed later through the dispatcher.
            Dispatcher.BeginInvoke((Action)UpdateTotal);
        }

        private void UpdateTotal()
        {
            var total = _items.Sum(x => x.LineTotal);
            TotalText.Text = "Собівартість списання: " + total.ToString("N2") + LocalizationService.T(" грн");
        }

        private void RemoveSelected()
        {
            var item = ItemsGrid.SelectedItem as WriteOffItem; if (item == null) return;
            item.PropertyChanged -= Item_OnPropertyChanged;
            _items.Remove(item);
            UpdateTotal();
        }

        private string SelectedReason()
        {
            var selected = ReasonBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // Returns the content of a listed reason, or the typed text when the combo box holds
            // free text.
            return selected != null ? Convert.ToString(selected.Content) : ReasonBox.Text;
        }

        /// <summary>
        /// Commits any pending grid edit before reading the row. Batches are refused in correction
        /// mode, and also unless the registry group for this product and warehouse is reconciled
        /// and its registered quantity equals its stock.
        /// </summary>
        public void SelectBatches()
        {
            TransferUi.Commit(ItemsGrid);
            var item = ItemsGrid.SelectedItem as WriteOffItem;
            var warehouse = WarehouseBox.SelectedItem as Warehouse;
            if (item == null || warehouse == null) throw new InvalidOperationException("Оберіть товар і склад.");
            if (_editId.HasValue) throw new InvalidOperationException("Для партій створіть нове списання після скасування старого документа.");
            var data = new BatchExpiryRepository().Load(_currentUser, default(System.Threading.CancellationToken));
            var group = data.Groups.SingleOrDefault(x => x.ProductId == item.ProductId && x.WarehouseId == warehouse.Id);
            if (group == null || !group.IsReconciled || group.Registered != group.Stock)
                throw new InvalidOperationException("Спочатку розподіліть і фізично звірте весь залишок цього товару в реєстрі партій.");
            // Offers batches with earliest expiry first, undated batches last, and ties broken by
            // id. Each line is prefilled with any quantity the row already has for that batch.
            var lines = group.Active.Where(b => b.Quantity > 0).OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue).ThenBy(b => b.Id).Select(b => new TransferBatchReceiveLine
            {
                AllocationId = b.Id,
                BatchNumber = b.BatchNumber,
                ExpiryDisplay = b.ExpiryDisplay,
                SourceDisplay = b.SourceDisplay,
                UnitCost = b.UnitCost,
                Sent = b.Quantity,
                ReceiveNow = item.Batches.FirstOrDefault(x => x.SourceBatchId == b.Id)?.Quantity ?? 0
            }).ToList();
            if (!new StockTransferBatchWindow("Партії списання — " + group.ProductName, "Явно оберіть кількості. Прострочені та невідомі терміни зберігаються; це списання, не дозвіл на продаж.", lines, false) { Owner = this }.ShowDialog() == true)
            {
                // Cancelling the batch dialog leaves the row unchanged.
                return;
            }
            var selected = lines.Where(x => x.ReceiveNow > 0).ToList();
            // Confirming with every quantity at zero throws instead of clearing the row's batches.
            if (selected.Count == 0) throw new InvalidOperationException("Оберіть хоча б одну партію.");
            item.Batches = selected.Select(x =>
            {
                var active = group.Active.Single(y => y.Id == x.AllocationId);
                return new TransferBatchAllocation
                {
                    SourceBatchId = active.Id,
                    GroupRevision = group.Revision,
                    Quantity = x.ReceiveNow,
                    BatchNumber = active.BatchNumber,
                    ExpiryDate = active.ExpiryDate,
                    UnitCost = active.UnitCost
                };
            }).ToList();
            // Weighted average cost rounded to 4 places. For 2 units at 10.00 and 3 at 15.00 the
            // cost is (20 + 45) / 5 = 13.0, and the quantity becomes 5.
            item.UnitCost = Math.Round(item.Batches.Sum(x => x.Quantity * x.UnitCost) / selected.Sum(x => x.ReceiveNow), 4);
            item.Quantity = selected.Sum(x => x.ReceiveNow);
            item.StockBefore = group.Stock;
            item.RefreshBatches();
            ItemsGrid.Items.Refresh();
            UpdateTotal();
        }

        private void SelectBatchesButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Errors are logged and shown in a dialog instead of escaping the click handler.
            try { SelectBatches(); }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("writeoff-select-batches", ex); ReplenishmentUi.Error(this, ex); }
        }

        /// <summary>
        /// Steps run in a fixed order: check the warehouse, take the guard, commit grid edits, save
        /// the draft (not for corrections), confirm, then post or update. If the user declines the
        /// prompt, the draft saved just before remains stored.
        /// </summary>
        private void PostButton_OnClick(object sender, RoutedEventArgs e)
        {
            StatusText.Text = string.Empty;
            var warehouse = WarehouseBox.SelectedItem as Warehouse;
            if (warehouse == null) { StatusText.Text = "Оберіть склад."; return; }
            if (_postingWriteOff) return;
            _postingWriteOff = true;
            PostButton.IsEnabled = false;
            try
            {
                TransferUi.Commit(ItemsGrid);
                // A failed draft save already wrote its message to StatusText, so posting stops
                // here.
                if (!_editId.HasValue && !SaveDraft(false)) return;
                if (MessageBox.Show(this, "Перевірте всі рядки, кількості та причину. Проведення зменшить склад і вибрані партії. Каса й продажі не зміняться.", "Провести списання?",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    _postingWriteOff = false; PostButton.IsEnabled = true; return;
                }
                var document = new WriteOffDocument
                {
                    OperationId = _operation,
                    Revision = _revision,
                    Id = _editId ?? _draftId,
                    WarehouseId = warehouse.Id,
                    Reason = SelectedReason(),
                    Comment = CommentBox.Text,
                    Items = _items.ToList()
                };
                if (_editId.HasValue)
                {
                    document.Id = _editId.Value;
                    _repository.UpdateWriteOff(document, _currentUser.Id);
                    MessageBox.Show(this, "Списання виправлено.", "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    var id = _repository.PostWriteOff(document, _currentUser.Id);
                    _posted = true;
                    // The returned id is padded to six digits, so id 42 is shown as WO-000042.
                    MessageBox.Show(this, "Списання WO-" + id.ToString("D6") + " проведено.", "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Because _posted is already true, or a correction is in progress, the close that
                // follows does not save a draft.
                CompleteDialog(true);
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("writeoff-post", ex);
                // The error text goes to the status line and the window stays open. The finally
                // block releases the guard on every path.
                _postingWriteOff = false; PostButton.IsEnabled = true; StatusText.Text = ex.Message;
            }
            finally
            {
                _postingWriteOff = false;
                PostButton.IsEnabled = true;
            }
        }

        private void LoadDraft(long id)
        {
            var document = _repository.GetWriteOff(id);
            // Throws if the document was deleted or its status changed since the list was shown.
            if (document == null || document.Status != "Draft")
                throw new InvalidOperationException("Чернетка вже змінена. Оновіть список.");
            // Keeping the stored revision and operation id means the next save or post continues
            // the same draft.
            _revision = document.Revision; _operation = document.OperationId;
            // The warehouse is set before any rows are added, so the SelectionChanged handler has
            // nothing to reset and the stored batch allocations survive.
            WarehouseBox.SelectedValue = document.WarehouseId;
            ReasonBox.Text = document.Reason;
            UiLocalizationBehavior.SetDataText(CommentBox, document.Comment ?? string.Empty);
            foreach (var item in document.Items)
            {
                // A draft has not moved stock yet, so the plain balance is shown with nothing
                // added back.
                item.StockBefore = _stockRepository.GetBalance(item.ProductId, document.WarehouseId);
                item.PropertyChanged += Item_OnPropertyChanged;
                _items.Add(item);
            }
            Title = HeaderTitleText.Text = "Чернетка списання " + document.Number;
        }

        /// <summary>
        /// Snapshot of the current form. Warehouse id is 0 when none is selected.
        /// </summary>
        private WriteOffDocument DraftRequest()
        {
            return new WriteOffDocument
            {
                Id = _draftId,
                OperationId = _operation,
                Revision = _revision,
                WarehouseId = (WarehouseBox.SelectedItem as Warehouse)?.Id ?? 0,
                Reason = SelectedReason(),
                Comment = CommentBox.Text,
                Items = _items.ToList()
            };
        }

        /// <summary>
        /// Returns false instead of throwing, with the error logged and shown. On success it takes
        /// the id, revision and operation id from the stored copy, so later saves and the post
        /// refer to that version.
        /// </summary>
        private bool SaveDraft(bool showSuccess)
        {
            try
            {
                TransferUi.Commit(ItemsGrid);
                var document = _repository.SaveWriteOffDraft(DraftRequest(), _currentUser.Id);
                _draftId = document.Id; _revision = document.Revision; _operation = document.OperationId;
                Title = HeaderTitleText.Text = "Чернетка списання " + document.Number;
                if (showSuccess) StatusText.Text = "Чернетку збережено. Можна закрити й продовжити пізніше.";
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("writeoff-draft-save", ex);
                StatusText.Text = "Не вдалося зберегти чернетку: " + ex.Message; return false;
            }
        }

        private void SaveDraftButton_OnClick(object sender, RoutedEventArgs e)
        {
            SaveDraft(true);
        }

        /// <summary>
        /// Nothing is saved if completion already started, loading has not finished, the window is
        /// a correction, or the document was posted. An untouched new window closes quietly.
        /// </summary>
        private void Window_OnClosing(object sender, CancelEventArgs e)
        {
            if (_dialogCompletionStarted || !_loaded || _editId.HasValue || _posted) return;
            if (_postingWriteOff) { e.Cancel = true; return; }
            if (_draftId == 0 && _items.Count == 0 && string.IsNullOrWhiteSpace(CommentBox.Text)) return;
            // If the automatic draft save fails, the close is cancelled so the entered rows are
            // not lost.
            if (!SaveDraft(false)) e.Cancel = true;
        }

        private void DiscardButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "Відкинути незавершене списання та всі введені рядки? Залишки не зміняться.", "Відкинути чернетку?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            try
            {
                var draft = _draftId > 0 ? _repository.GetWriteOff(_draftId) : null;
                // The draft is deleted only if it is still a draft at the revision this window
                // holds. Otherwise the window just closes without deleting.
                if (draft?.Status == "Draft" && draft.Revision == _revision)
                    _repository.DeleteWriteOffDraft(DraftRequest(), _currentUser.Id);
                CompleteDialog(false);
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }

        /// <summary>
        /// The flag is set before closing, so the Closing handler that follows returns early.
        /// Setting DialogResult throws InvalidOperationException when the window was not shown with
        /// ShowDialog, and Close is used then.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted) return;
            _dialogCompletionStarted = true;
            try { DialogResult = result; }
            catch (InvalidOperationException) { Close(); }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Corrections, posted documents and empty new windows close with false. Any other
            // content is saved as a draft first, and the window closes with true only if that save
            // succeeds.
            if (_editId.HasValue || _posted) { CompleteDialog(false); return; }
            if (_draftId == 0 && _items.Count == 0 && string.IsNullOrWhiteSpace(CommentBox.Text)) { CompleteDialog(false); return; }
            if (SaveDraft(false)) CompleteDialog(true);
        }
    }
}
