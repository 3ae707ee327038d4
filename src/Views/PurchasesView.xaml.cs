/*
 * Hosts the purchases screen: an upper grid of supplier groups and a lower grid of purchase
 * sessions for the selected group, with dialogs to create, open, hide, print, delete, unpost and
 * push sessions through _miniT400Service. Reload fills the upper grid and picks a row,
 * ReloadSessions fills the lower grid, and UpdatePurchaseVisibilityAction and UpdateSessionActions
 * then enable or disable buttons and menu items from the selection, the license flag and the
 * user's permissions. Group rows share one key space: a supplier group's Id is matched against a
 * supplier id, while a legacy purchase group uses the negated purchase id, and StartNewSession and
 * ReloadForPurchase both depend on that. Most dialogs end by reloading with the same key so the
 * user's row stays selected. The split between the two panes is read from a small text file on
 * load and written back on splitter drags and on unload.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PurchasesView : UserControl
    {
        /// <summary>
        /// One repository instance, reused by every load, create, hide, delete and unpost call in
        /// the view.
        /// </summary>
        private readonly PurchaseRepository _repository = new PurchaseRepository();
        /// <summary>
        /// Used only by SendSelectedSessionToMiniT400, which runs its push on a worker thread.
        /// </summary>
        private readonly MiniT400Service _miniT400Service = new MiniT400Service();
        /// <summary>
        /// The signed-in user; every permission check and every repository write in the view takes
        /// this user or its Id.
        /// </summary>
        private readonly User _currentUser;
        /// <summary>
        /// Read once from the license status in the constructor, so a license change is seen only
        /// when the view is built again; it gates every write action and the demo banner.
        /// </summary>
        private readonly bool _canWritePurchases;
        /// <summary>
        /// Captured after InitializeComponent and before ApplyInterfaceMode, which returns at once
        /// when this is false; UpdateModernHeaderLayout checks it too.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// Set on the first restore attempt, even a failed one, so the saved split is read once per
        /// view instance and SavePaneLayout writes nothing until a restore has run.
        /// </summary>
        private bool _paneLayoutRestored;
        /// <summary>
        /// Every 15 seconds each tick calls RefreshRemoteInbox; the Unloaded handler stops the
        /// timer.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _remoteInboxTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };

        public PurchasesView(User currentUser)
        {
            _currentUser = currentUser;
            // The controls must exist before any of the lines below touch them.
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            // A new LicenseService is asked once; CanWritePurchases false means demo mode, in
            // which the write buttons stay disabled and EnsurePurchaseWriting shows its notice.
            _canWritePurchases = new LicenseService().GetStatus().CanWritePurchases;
            // This button opens the supplier editor, so it needs suppliers.manage rather than a
            // purchases permission, plus a writable license.
            NewPurchaseButton.IsEnabled = _canWritePurchases &&
                                          PermissionService.Has(_currentUser, "suppliers.manage");
            NewSessionButton.IsEnabled = _canWritePurchases &&
                                         PermissionService.Has(_currentUser, "purchases.edit");
            // Supplier management is gated by permission alone; the license flag is not checked
            // here.
            SuppliersButton.IsEnabled = PermissionService.Has(_currentUser, "suppliers.manage");
            UnpostSessionMenuItem.IsEnabled = _canWritePurchases &&
                                              PermissionService.Has(_currentUser, "purchases.unpost");
            // In classic mode this returns at once; in modern mode it restyles the page and
            // attaches the header layout handlers.
            ApplyInterfaceMode();
            // Runs while the session grid is still empty, so the selection is null and printing,
            // batches, labels and pushing all start disabled.
            UpdateSessionActions();
            // The banner is shown only in demo mode, when purchase writes are off.
            DemoRestrictionBorder.Visibility = _canWritePurchases ? Visibility.Collapsed : Visibility.Visible;
            // Loaded can fire again each time the control re-enters the visual tree; the restore
            // is guarded by _paneLayoutRestored, but the data reload and the inbox refresh run
            // every time. The split is restored before the grids are filled.
            Loaded += (s, e) =>
            {
                RestorePaneLayout();
                Reload();
                RefreshRemoteInbox();
            };
            _remoteInboxTimer.Tick += (s, e) => RefreshRemoteInbox();
            // Saves the split while the rows still have their actual heights, then stops the timer
            // so it does not keep ticking into a detached view.
            Unloaded += (s, e) =>
            {
                SavePaneLayout();
                _remoteInboxTimer.Stop();
            };
        }

        /// <summary>
        /// Collapses both the remote inbox and director price buttons on every call, whether from
        /// Loaded, the timer or the end of either dialog.
        /// </summary>
        private void RefreshRemoteInbox()
        {
            RemoteInboxButton.Visibility = Visibility.Collapsed;
            DirectorPricesButton.Visibility = Visibility.Collapsed;
        }

        private void DirectorPricesButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Modal dialog owned by the host window; the inbox buttons are re-evaluated after it
            // closes.
            var window = new DirectorPriceRroWindow(_currentUser)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            RefreshRemoteInbox();
        }

        private void RemoteInboxButton_OnClick(object sender, RoutedEventArgs e)
        {
            // After this dialog closes, the supplier list is reloaded with no key, so the first
            // row is selected rather than the previous one.
            var window = new RemotePurchaseInboxWindow(_currentUser)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            RefreshRemoteInbox();
            Reload();
        }

        private void ApplyInterfaceMode()
        {
            // Класична тема не отримує нового макета: жодного зайвого простору,
            // нового стилю DataGrid або іншого навігаційного стану.
            if (!_modernInterface) return;

            // Журнал займає наявний вільний простір без повторення старого заголовка,
            // порожнього блоку довжиною в усю ширину та великих текстових абзаців.
            Background = FindResource("BgBrush") as System.Windows.Media.Brush;
            PurchasesPage.Margin = new Thickness(8, 6, 8, 6);
            PurchasesPage.Background = FindResource("BgBrush") as System.Windows.Media.Brush;
            PurchasesTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            SessionsTitleText.Style = FindResource("ModernSectionTitleTextStyle") as Style;
            PurchasesTitleText.Visibility = Visibility.Collapsed;
            PurchasesIntroCard.Visibility = Visibility.Collapsed;
            // The intro card is collapsed just above, so its text is kept only as the tooltip of
            // the header action bar.
            PurchasesHeaderActions.ToolTip = PurchasesIntroText.Text;
            PurchasesHeaderGrid.Margin = new Thickness(0, 0, 0, 4);
            SessionsTitleText.FontSize = 13;
            ModernCompactUi.SingleLine(SessionsTitleText);
            SessionHintText.FontSize = 11;
            ModernCompactUi.SingleLine(SessionHintText);
            PurchasePaneActions.Margin = new Thickness(0, 2, 0, 0);
            // Both panes keep at least 110 units of height, so dragging the splitter cannot
            // squeeze either grid out of view.
            PurchasesPaneRow.MinHeight = SessionsPaneRow.MinHeight = 110;
            SessionsGrid.MinHeight = 60;

            // Builds a style based on the current StatusText style, with a DataTrigger that
            // watches StatusText's own Text: while it equals the empty string the block is
            // collapsed. Clearing the status in Reload therefore also frees its space, and any
            // message makes the block visible again.
            var hiddenStatus = new Style(typeof(TextBlock), StatusText.Style);
            var emptyStatus = new System.Windows.Data.Binding("Text") { Source = StatusText };
            var trigger = new DataTrigger { Binding = emptyStatus, Value = string.Empty };
            trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            hiddenStatus.Triggers.Add(trigger);
            StatusText.Style = hiddenStatus;

            // The utility buttons get the secondary style; the three create and push actions below
            // get the primary ModernButtonStyle.
            SuppliersButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            OpenPurchaseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            PurchaseVisibilityButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            OpenSessionButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            NewPurchaseButton.Style = FindResource("ModernButtonStyle") as Style;
            NewSessionButton.Style = FindResource("ModernButtonStyle") as Style;
            SendSessionToMiniT400Button.Style = FindResource("ModernButtonStyle") as Style;

            // Each button's content is replaced by an icon glyph plus a localized label; in
            // classic mode the XAML content stays.
            SuppliersButton.Content = ModernUi.IconContent("\uE716", LocalizationService.T("Постачальники"));
            NewPurchaseButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Новий постачальник"));
            RefreshButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Оновити"));
            OpenPurchaseButton.Content = ModernUi.IconContent("\uE8A7", LocalizationService.T("Картка постачальника"));
            NewSessionButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Нова сесія"));
            SendSessionToMiniT400Button.Content = ModernUi.IconContent("\uE749", LocalizationService.T("Передати товари в РРО"));
            OpenSessionButton.Content = ModernUi.IconContent("\uE8A7", LocalizationService.T("Відкрити сесію"));

            // Сервісні кнопки є внутрішньою частиною робочого вікна:
            // вони не вимагають зайвої висоти й не відбирають увагу у таблиці.
            ModernCompactUi.Buttons(new[] { SuppliersButton, RefreshButton, OpenPurchaseButton, OpenSessionButton, PurchaseVisibilityButton,
                NewPurchaseButton, NewSessionButton, SendSessionToMiniT400Button });
            ShowInactiveSuppliersCheckBox.FontSize = 12;
            ShowInactiveSuppliersCheckBox.Margin = new Thickness(0, 0, 8, 0);
            PurchaseCountText.FontSize = 11;

            // Both panes get the same bordered card look from theme resources.
            ApplyModernPane(PurchasesPaneCard);
            ApplyModernPane(SessionsPaneCard);
            PurchasesSessionsSplitter.Background = FindResource("SecondaryBrush") as System.Windows.Media.Brush;
            DemoRestrictionBorder.CornerRadius = new CornerRadius(8);
            // Only the sessions grid gets a custom row style; passing null keeps the supplier
            // grid's existing RowStyle.
            ApplyModernGrid(PurchasesGrid, null);
            ApplyModernGrid(SessionsGrid, FindResource("ModernPurchaseSessionRowStyle") as Style);

            // These handlers are attached only in modern mode, where the header has to wrap; the
            // method itself also returns early in classic mode.
            SizeChanged += (sender, args) => UpdateModernHeaderLayout();
            Loaded += (sender, args) => UpdateModernHeaderLayout();
        }

        /// <summary>
        /// Sets background, border, corner radius and padding from theme resources; a null pane is
        /// ignored.
        /// </summary>
        private void ApplyModernPane(Border pane)
        {
            if (pane == null) return;
            pane.Background = FindResource("PanelBrush") as System.Windows.Media.Brush;
            pane.BorderBrush = FindResource("BorderBrush") as System.Windows.Media.Brush;
            pane.BorderThickness = new Thickness(1);
            pane.CornerRadius = new CornerRadius(8);
            pane.Padding = new Thickness(4);
        }

        /// <summary>
        /// Applies the three shared DataGrid styles and sets RowStyle only when one is passed, so
        /// null leaves the grid's current row style as it is.
        /// </summary>
        private void ApplyModernGrid(DataGrid grid, Style rowStyle)
        {
            if (grid == null) return;
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            if (rowStyle != null) grid.RowStyle = rowStyle;
        }

        /// <summary>
        /// Switches the header between two arrangements by width. Below 620, say at 540, the action
        /// bar moves to row 1 under the title, aligned left with a 7-unit top gap, and the intro
        /// card drops to row 2. At 620 or more, and also while ActualWidth is still 0 before the
        /// first layout pass, the actions stay in row 0 aligned right and the intro card sits in
        /// row 1.
        /// </summary>
        private void UpdateModernHeaderLayout()
        {
            if (!_modernInterface || PurchasesHeaderGrid == null) return;
            if (ActualWidth > 0 && ActualWidth < 620)
            {
                Grid.SetRow(PurchasesHeaderActions, 1);
                Grid.SetColumn(PurchasesHeaderActions, 0);
                Grid.SetColumnSpan(PurchasesHeaderActions, 2);
                PurchasesHeaderActions.HorizontalAlignment = HorizontalAlignment.Left;
                PurchasesHeaderActions.Margin = new Thickness(0, 7, 0, 0);
                Grid.SetRow(PurchasesIntroCard, 2);
            }
            else
            {
                Grid.SetRow(PurchasesHeaderActions, 0);
                Grid.SetColumn(PurchasesHeaderActions, 0);
                Grid.SetColumnSpan(PurchasesHeaderActions, 2);
                PurchasesHeaderActions.HorizontalAlignment = HorizontalAlignment.Right;
                PurchasesHeaderActions.Margin = new Thickness(0);
                Grid.SetRow(PurchasesIntroCard, 1);
            }
        }

        /// <summary>
        /// Reads the saved top-pane share and applies it as star heights. A missing file, a missing
        /// top-share line or an unparsable number leaves the XAML proportions unchanged. Any I/O
        /// error is logged under its own operation name and swallowed, so a bad file never blocks
        /// loading.
        /// </summary>
        private void RestorePaneLayout()
        {
            if (_paneLayoutRestored) return;
            // Set before reading, so an exception does not cause another attempt on the next
            // Loaded.
            _paneLayoutRestored = true;
            try
            {
                if (!System.IO.File.Exists(AppPaths.PurchasesViewLayoutPath)) return;
                // Lines are trimmed, with null treated as empty, and the first one starting with
                // top-share= in any letter case is taken; the header line written by
                // SavePaneLayout does not match.
                string raw = System.IO.File.ReadAllLines(AppPaths.PurchasesViewLayoutPath)
                    .Select(x => (x ?? string.Empty).Trim())
                    .FirstOrDefault(x => x.StartsWith("top-share=", StringComparison.OrdinalIgnoreCase));
                double share;
                // The value is parsed with the invariant culture, so a dot is always the decimal
                // separator whatever the user's regional settings.
                if (raw == null || !double.TryParse(raw.Substring("top-share=".Length),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out share))
                    return;
                // Clamped to 0.30–0.72: a saved 0.9 gives rows of 0.72* and 0.28*, and 0.5 gives
                // 0.5* and 0.5*.
                share = Math.Max(0.30, Math.Min(0.72, share));
                PurchasesPaneRow.Height = new GridLength(share, GridUnitType.Star);
                SessionsPaneRow.Height = new GridLength(1.0 - share, GridUnitType.Star);
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("purchases-pane-layout-load", ex);
            }
        }

        /// <summary>
        /// Stores the current top share so RestorePaneLayout can reapply it. Nothing is written
        /// before a restore has run, or while the rows have no real height (total of 1 or less).
        /// Errors are logged and swallowed.
        /// </summary>
        private void SavePaneLayout()
        {
            if (!_paneLayoutRestored || PurchasesPaneRow == null || SessionsPaneRow == null) return;
            try
            {
                double total = PurchasesPaneRow.ActualHeight + SessionsPaneRow.ActualHeight;
                if (total <= 1) return;
                // Top height over both heights, clamped as on restore: heights 300 and 200 give
                // 0.6, written as top-share=0.6.
                double share = Math.Max(0.30, Math.Min(0.72, PurchasesPaneRow.ActualHeight / total));
                // The text goes to a .tmp file first; the old file is deleted and the temp file
                // moved into its place only after the write has finished.
                string temporaryPath = AppPaths.PurchasesViewLayoutPath + ".tmp";
                System.IO.File.WriteAllLines(temporaryPath, new[]
                {
                    "# OutPOSt purchases/sessions pane layout v1",
                    "top-share=" + share.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
                });
                if (System.IO.File.Exists(AppPaths.PurchasesViewLayoutPath)) System.IO.File.Delete(AppPaths.PurchasesViewLayoutPath);
                System.IO.File.Move(temporaryPath, AppPaths.PurchasesViewLayoutPath);
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("purchases-pane-layout-save", ex);
            }
        }

        /// <summary>
        /// Saves after every splitter drag, not only on unload.
        /// </summary>
        private void PurchasesSessionsSplitter_OnDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            SavePaneLayout();
        }

        /// <summary>
        /// Refreshes the supplier grid and picks a row: the group whose Id equals selectPurchaseId
        /// when given and still listed, otherwise the first row, otherwise none. For example,
        /// Reload(-12) after legacy purchase 12 has been hidden and filtered out falls back to row
        /// 0. If the group query fails, a message box appears and the previous list stays.
        /// </summary>
        private void Reload(long? selectPurchaseId = null)
        {
            try
            {
                // Cleared first so an old message does not outlive the reload; callers that report
                // an outcome set StatusText after calling Reload.
                StatusText.Text = string.Empty;
                // IsChecked is nullable; only a definite true includes hidden rows.
                bool showHidden = ShowInactiveSuppliersCheckBox.IsChecked == true;
                var purchases = _repository.GetSupplierGroups(showHidden);
                PurchasesGrid.ItemsSource = purchases;
                PurchaseCountText.Text = "Постачальників: " + purchases.Count;

                PurchaseSupplierGroup selectedPurchase = null;
                if (selectPurchaseId != null)
                {
                    selectedPurchase = purchases.FirstOrDefault(x => x.Id == selectPurchaseId.Value);
                }

                if (selectedPurchase == null && purchases.Count > 0)
                {
                    selectedPurchase = purchases[0];
                }

                PurchasesGrid.SelectedItem = selectedPurchase;
                if (selectedPurchase != null) PurchasesGrid.ScrollIntoView(selectedPurchase);
                // Sessions are loaded here directly rather than left to the SelectionChanged
                // handler, because setting the same item again raises no selection change; when
                // the selection does change, the handler can load them a second time.
                ReloadSessions(selectedPurchase);
                UpdatePurchaseVisibilityAction();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не вдалося завантажити закупівлі.\n\n" + ex.Message,
                    "OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the session grid for a group. A null group clears the grid and asks the user to
        /// pick a supplier. A group with a SupplierId is queried by supplier, otherwise by
        /// LegacyPurchaseId; if both are null, .Value throws and the error goes to StatusText like
        /// any query failure, leaving the grid as it was.
        /// </summary>
        private void ReloadSessions(PurchaseSupplierGroup purchase)
        {
            if (purchase == null)
            {
                SessionsGrid.ItemsSource = null;
                SessionHintText.Text = "Оберіть постачальника у верхній таблиці.";
                UpdateSessionActions();
                return;
            }

            try
            {
                var sessions = purchase.SupplierId.HasValue
                    ? _repository.GetSessionsForSupplier(purchase.SupplierId.Value)
                    : _repository.GetSessions(purchase.LegacyPurchaseId.Value);
                SessionsGrid.ItemsSource = sessions;
                // With sessions, the hint joins the localized count label, the count (for example
                // 3), the supplier name and the keyboard hints; an empty list shows the
                // create-session prompt instead.
                UiLocalizationBehavior.SetDataText(SessionHintText,
                    sessions.Count == 0
                        ? LocalizationService.T("У цього постачальника ще немає сесій. Натисніть «+ Нова сесія», щоб додати товари.")
                        : LocalizationService.T("Сесій: ") + sessions.Count + " · " +
                          purchase.SupplierName + LocalizationService.T(" · Enter — відкрити · Пробіл — нова сесія · Delete — видалити чернетку"));
                // Recomputed because the new list carries no selection from the old one.
                UpdateSessionActions();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося завантажити сесії: " + ex.Message;
            }
        }

        /// <summary>
        /// Space anywhere in the view starts a new session for the selected supplier group. It is
        /// ignored in demo mode, without purchases.edit, with no group selected, and when focus is
        /// on a Button, TextBox or ComboBox, where Space already clicks or types. As a preview
        /// handler it sees the key before the grids do, and it marks the key handled only when it
        /// goes on to StartNewSession.
        /// </summary>
        private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space)
            {
                return;
            }

            if (!_canWritePurchases)
            {
                return;
            }

            if (Keyboard.FocusedElement is Button ||
                Keyboard.FocusedElement is System.Windows.Controls.TextBox ||
                Keyboard.FocusedElement is System.Windows.Controls.ComboBox)
            {
                return;
            }

            if (!PermissionService.Has(_currentUser, "purchases.edit"))
            {
                return;
            }

            var purchase = PurchasesGrid.SelectedItem as PurchaseSupplierGroup;
            if (purchase == null)
            {
                return;
            }

            e.Handled = true;
            StartNewSession(purchase.Id);
        }

        /// <summary>
        /// Delete is always marked handled and sent to the draft deletion flow, which checks
        /// license, permission and status itself. Enter opens the selected session, first selecting
        /// row 0 when nothing is selected and rows exist; marking Enter handled stops the DataGrid
        /// from moving the selection to the next row before OpenSession reads it.
        /// </summary>
        private void SessionsGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                DeleteSelectedDraftSession();
                return;
            }

            if (e.Key != Key.Enter && e.Key != Key.Return)
            {
                return;
            }

            if (SessionsGrid.SelectedItem == null && SessionsGrid.Items.Count > 0)
            {
                SessionsGrid.SelectedIndex = 0;
            }

            e.Handled = true;
            OpenSession();
        }

        /// <summary>
        /// Creates a supplier, rechecking the license and suppliers.manage at click time. When the
        /// editor returns true, the list reloads with the new supplier's Id, which selects the new
        /// row because supplier group Ids are supplier ids.
        /// </summary>
        private void NewPurchaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsurePurchaseWriting()) return;
            if (!PermissionService.Has(_currentUser, "suppliers.manage"))
            {
                MessageBox.Show("Недостатньо прав для створення постачальника.");
                return;
            }

            var window = new SupplierEditWindow(_currentUser, null)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() == true)
            {
                Reload(window.Supplier.Id);
            }
        }

        /// <summary>
        /// Needs a writable license, purchases.edit and a selected group; with no group selected it
        /// asks in StatusText to pick or create a supplier first.
        /// </summary>
        private void NewSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsurePurchaseWriting()) return;
            if (!PermissionService.Has(_currentUser, "purchases.edit"))
            {
                MessageBox.Show("Недостатньо прав для створення сесії.");
                return;
            }

            var purchase = PurchasesGrid.SelectedItem as PurchaseSupplierGroup;
            if (purchase == null)
            {
                StatusText.Text = "Спочатку оберіть або створіть постачальника.";
                return;
            }
            StartNewSession(purchase.Id);
        }

        /// <summary>
        /// Opens a new session for a group key. A positive key is a supplier id: PurchaseEditWindow
        /// creates the purchase and the session, and a cancelled dialog or a null CreatedSessionId
        /// ends here with nothing opened. Any other key is a negated legacy purchase id: key -12
        /// loads purchase 12 and creates a draft session on it directly. Either way the session is
        /// re-read, opened in the session editor, and the list reloaded with the same key. Failures
        /// go to StatusText.
        /// </summary>
        private void StartNewSession(long supplierKey)
        {
            if (!EnsurePurchaseWriting()) return;
            try
            {
                long sessionId;
                Purchase purchase;
                if (supplierKey > 0)
                {
                    var purchaseWindow = new PurchaseEditWindow(_currentUser, supplierKey)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (purchaseWindow.ShowDialog() != true || purchaseWindow.CreatedSessionId == null) return;
                    sessionId = purchaseWindow.CreatedSessionId.Value;
                    purchase = purchaseWindow.CreatedPurchase;
                }
                else
                {
                    purchase = _repository.GetById(-supplierKey);
                    if (purchase == null) return;
                    sessionId = _repository.CreateDraftSession(purchase.Id, _currentUser.Id);
                }
                var session = _repository.GetSessionById(sessionId);
                var window = new PurchaseSessionEditWindow(purchase, session, _currentUser)
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
                Reload(supplierKey);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося створити сесію: " + ex.Message;
            }
        }

        /// <summary>
        /// Opens the supplier manager with only the permission check, then reloads with the
        /// previously selected group key; if that group is gone, Reload falls back to the first
        /// row.
        /// </summary>
        private void SuppliersButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "suppliers.manage"))
            {
                MessageBox.Show("Недостатньо прав для керування постачальниками.");
                return;
            }

            new SuppliersWindow(_currentUser)
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
            var selected = PurchasesGrid.SelectedItem as PurchaseSupplierGroup;
            Reload(selected == null ? (long?)null : selected.Id);
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Keeps the current row across the refresh when it is still listed.
            var purchase = PurchasesGrid.SelectedItem as PurchaseSupplierGroup;
            Reload(purchase == null ? (long?)null : purchase.Id);
        }

        private void ShowInactiveSuppliersCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // Toggling hidden rows keeps the current row; a hidden group that the filter now
            // excludes falls back to the first row.
            var purchase = PurchasesGrid.SelectedItem as PurchaseSupplierGroup;
            Reload(purchase == null ? (long?)null : purchase.Id);
        }

        /// <summary>
        /// Ignored before the control is loaded, so selection changes raised while the grid is
        /// first filled do not query sessions early; after that each change reloads the sessions
        /// and the hide button state.
        /// </summary>
        private void PurchasesGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            ReloadSessions(PurchasesGrid.SelectedItem as PurchaseSupplierGroup);
            UpdatePurchaseVisibilityAction();
        }

        /// <summary>
        /// The permission depends on the row kind: supplier rows need suppliers.manage, while
        /// legacy purchase rows and an empty selection need purchases.edit. The hide button also
        /// needs a writable license; the open button needs only the permission. The hide button's
        /// caption switches to the restore wording when the selected row is hidden.
        /// </summary>
        private void UpdatePurchaseVisibilityAction()
        {
            var selected = PurchasesGrid.SelectedItem as PurchaseSupplierGroup;
            string requiredPermission = selected != null && selected.SupplierId != null
                ? "suppliers.manage"
                : "purchases.edit";
            PurchaseVisibilityButton.IsEnabled = selected != null && _canWritePurchases &&
                                                 PermissionService.Has(_currentUser, requiredPermission);
            PurchaseVisibilityButton.Content = selected != null && selected.IsHidden
                ? "Повернути у список"
                : "Приховати";
            OpenPurchaseButton.IsEnabled = selected != null && PermissionService.Has(_currentUser, requiredPermission);
        }

        /// <summary>
        /// Toggles a group between hidden and listed after a Yes/No prompt that defaults to No.
        /// Demand rechecks the same permission rule as UpdatePurchaseVisibilityAction and throws on
        /// failure, and the catch shows it as a warning.
        /// </summary>
        private void PurchaseVisibilityButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsurePurchaseWriting()) return;
            var selected = PurchasesGrid.SelectedItem as PurchaseSupplierGroup;
            if (selected == null) return;
            bool hide = !selected.IsHidden;
            if (MessageBox.Show(Window.GetWindow(this),
                    (hide ? "Приховати " : "Повернути у список ") + selected.SupplierName + " (" + selected.Number + ")?\n\n" +
                    "Сесії, історія оплат і борги збережуться. Приховані рядки доступні через «Показати приховані».",
                    "Постачальники", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            try
            {
                PermissionService.Demand(_currentUser, selected.SupplierId != null ? "suppliers.manage" : "purchases.edit",
                    "приховування постачальника");
                // Supplier rows are deactivated through SupplierRepository.SetActive with the
                // inverted flag; legacy rows use SetHidden with the flag as is.
                if (selected.SupplierId != null)
                    new SupplierRepository().SetActive(selected.SupplierId.Value, !hide, _currentUser.Id);
                else
                    _repository.SetHidden(selected.LegacyPurchaseId.Value, hide, _currentUser.Id);
                // After hiding, the reload passes no key and selects the first row, since the
                // hidden row may now be filtered out; after restoring, the same row is selected
                // again. The status is set afterwards because Reload clears it.
                Reload(!hide ? selected.Id : (long?)null);
                StatusText.Text = hide ? "Постачальника приховано. Історію збережено." : "Постачальника повернуто у список.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Постачальники", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void PurchasesGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenPurchase();
        }

        private void OpenPurchaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenPurchase();
        }

        /// <summary>
        /// Shared by double-click and the open button. Supplier rows open the supplier editor only
        /// with suppliers.manage and do nothing otherwise; the list then reloads keeping the row,
        /// whatever the dialog result, and also when the supplier can no longer be found. Legacy
        /// rows open PurchaseDetailsWindow for the purchase, with no reload afterwards.
        /// </summary>
        private void OpenPurchase()
        {
            var selected = PurchasesGrid.SelectedItem as PurchaseSupplierGroup;
            if (selected == null)
            {
                return;
            }
            if (selected.SupplierId != null)
            {
                if (!PermissionService.Has(_currentUser, "suppliers.manage")) return;
                var supplier = new SupplierRepository().GetById(selected.SupplierId.Value);
                if (supplier != null)
                {
                    new SupplierEditWindow(_currentUser, supplier)
                    {
                        Owner = Window.GetWindow(this)
                    }.ShowDialog();
                }
                Reload(selected.Id);
                return;
            }

            var purchase = _repository.GetById(selected.LegacyPurchaseId.Value);
            if (purchase == null)
            {
                return;
            }

            var window = new PurchaseDetailsWindow(purchase)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Maps a purchase id back to its group key: SupplierId when the purchase has one,
        /// otherwise the negated purchase id, so purchase 12 with no supplier becomes -12. A
        /// purchase that cannot be found reloads with no key, which selects the first row.
        /// </summary>
        private void ReloadForPurchase(long purchaseId)
        {
            var purchase = _repository.GetById(purchaseId);
            Reload(purchase == null ? (long?)null : (purchase.SupplierId ?? -purchase.Id));
        }

        private void SessionsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSession();
        }

        private void OpenSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSession();
        }

        private void SessionsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Print, batch, label and push actions depend on the selected session, so they are
            // recomputed on every change.
            UpdateSessionActions();
        }

        /// <summary>
        /// Derives the session action states from the selected session's Status. Only Posted, in
        /// any letter case, allows printing, and then only with purchases.view. Batch and label
        /// items are shown only while their modules are enabled, and they also need inventory.view
        /// or products.view. A null or draft selection disables all of them.
        /// </summary>
        private void UpdateSessionActions()
        {
            // XAML-події завантаження стилю виникають до ініціалізації кнопок нижньої панелі.
            if (SendSessionToMiniT400Button == null || SendSessionToMiniT400MenuItem == null) return;
            // SessionsGrid is null-checked as well, because the guard above covers only the
            // buttons.
            var selected = SessionsGrid?.SelectedItem as PurchaseSession;
            bool posted = selected != null && string.Equals(selected.Status, "Posted", StringComparison.OrdinalIgnoreCase);
            bool printable = posted && PermissionService.Has(_currentUser, "purchases.view");
            PrintSessionPurchaseMenuItem.IsEnabled = printable;
            SessionBatchesMenuItem.Visibility = ModuleRuntime.IsEnabled("batch-expiry") ? Visibility.Visible : Visibility.Collapsed;
            SessionBatchesMenuItem.IsEnabled = printable && PermissionService.Has(_currentUser, "inventory.view");
            PrintSessionLabelsMenuItem.Visibility = ModuleRuntime.IsEnabled("labels-printing") ? Visibility.Visible : Visibility.Collapsed;
            PrintSessionLabelsMenuItem.IsEnabled = printable && PermissionService.Has(_currentUser, "products.view");
            // MINI-T400ME: передавати в РРО можна лише натисканням користувача з проведеної сесії, а не з чернетки.
            bool syncable = posted && PermissionService.Has(_currentUser, "rro.minit400.sync");
            SendSessionToMiniT400Button.IsEnabled = syncable;
            SendSessionToMiniT400MenuItem.IsEnabled = syncable;
        }

        private void SendSessionToMiniT400MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            SendSelectedSessionToMiniT400();
        }

        private void SendSessionToMiniT400Button_OnClick(object sender, RoutedEventArgs e)
        {
            SendSelectedSessionToMiniT400();
        }

        /// <summary>
        /// Pushes one posted session through _miniT400Service after a confirmation. Demand throws
        /// without rro.minit400.sync, and that case is shown as a warning. The session is re-read
        /// from the repository so the status check uses current data rather than the grid row, and
        /// a draft is refused with a message.
        /// </summary>
        private async void SendSelectedSessionToMiniT400()
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.sync", "передача товарів закупівельної сесії в MINI-T400ME");
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var selected = SessionsGrid.SelectedItem as PurchaseSession;
            if (selected == null) return;

            var session = _repository.GetSessionById(selected.Id);
            if (session == null) return;
            if (!string.Equals(session.Status, "Posted", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Передавати товари в MINI-T400ME можна лише з проведеної сесії. Чернетку спочатку потрібно провести.",
                    "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                UpdateSessionActions();
                return;
            }

            // Counts distinct positive product ids: items with ProductIds 5, 5, 7 and 0 give 2.
            int productCount = session.Items.Where(x => x.ProductId > 0).Select(x => x.ProductId).Distinct().Count();
            var confirmation = MessageBox.Show(
                "Передати в MINI-T400ME " + productCount +
                " товарів із проведеної сесії " + session.Number + "?\n\n" +
                "OutPOSt є головним джерелом: для існуючих карток буде оновлено актуальну роздрібну ціну, ознаку вагового товару та податкову групу 1–5; відсутні товари буде додано. " +
                "Інші товари бази РРО не скануються і не змінюються.\n\n" +
                "Товари передаються послідовно. Якщо РРО відхилить один із них, операція зупиниться, а вже підтверджені картки залишаться оновленими.",
                "Товари сесії → MINI-T400ME",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes) return;

            // Both triggers are disabled for the whole push so it cannot be started twice at once.
            SendSessionToMiniT400Button.IsEnabled = false;
            SendSessionToMiniT400MenuItem.IsEnabled = false;
            StatusText.Text = "Передаю товари сесії " + session.Number + " в MINI-T400ME…";
            try
            {
                // Ми позначаємо відправку ТІЛЬКИ після натискання користувача.
                RemoteReceiptRepository.SetMiniState(session.Id, "approved");
                // Runs the push on a thread-pool thread so the window keeps responding; the await
                // resumes on the dispatcher thread, so the StatusText and message box updates
                // below run there.
                var result = await System.Threading.Tasks.Task.Run(() =>
                    _miniT400Service.PushPostedPurchaseSession(session.Id, _currentUser.Id));
                // Recorded only after the push returns; any exception from the push or from the
                // state writes leads to the attention state in the catch.
                RemoteReceiptRepository.SetMiniState(session.Id, "synced");
                StatusText.Text = "Сесію " + result.SessionNumber + " передано в MINI-T400ME: додано " +
                                  result.Created + ", оновлено " + result.Updated + ", вже відповідали " + result.Unchanged + ".";
                MessageBox.Show(StatusText.Text, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RemoteReceiptRepository.SetMiniState(session.Id, "attention");
                StatusText.Text = "Не вдалося завершити передачу товарів сесії в MINI-T400ME.";
                MessageBox.Show(StatusText.Text + "\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Recomputes the enabled state from whatever session is selected now, which
                // re-enables the triggers only for a posted session and a permitted user.
                UpdateSessionActions();
            }
        }

        /// <summary>
        /// Right-click selects the row under the pointer before the context menu opens, so the menu
        /// items act on that row; a click that hits no row leaves the selection as it is.
        /// </summary>
        private void SessionsGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var row = ItemsControl.ContainerFromElement(SessionsGrid, e.OriginalSource as DependencyObject) as System.Windows.Controls.DataGridRow;
            if (row != null) SessionsGrid.SelectedItem = row.Item;
        }

        private void PrintSessionLabels_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSessionPrint(labels: true);
        }

        private void PrintSessionPurchase_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSessionPrint(labels: false);
        }

        /// <summary>
        /// Opens the batch workspace for a posted session in a plain owned window. A disabled
        /// module or a selection that is not posted throws InvalidOperationException, so both end
        /// in ReplenishmentUi.Error like any other failure.
        /// </summary>
        private void SessionBatches_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!ModuleRuntime.IsEnabled("batch-expiry")) throw new InvalidOperationException("Увімкніть модуль партій у налаштуваннях.");
                var session = SessionsGrid.SelectedItem as PurchaseSession; if (session == null || session.Status != "Posted") throw new InvalidOperationException("Оберіть проведену сесію.");
                var window = new System.Windows.Window { Title = "Партії · " + session.Number, Width = 1100, Height = 660, MinWidth = 640, MinHeight = 380, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new BatchExpiryWorkspaceView(_currentUser, session.Id) };
                ReplenishmentUi.FitDialog(window); window.ShowDialog();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }

        /// <summary>
        /// Shared by both print commands. Demand throws without purchases.view, and the catch shows
        /// that as a warning like any other failure. The snapshot comes from
        /// PrintingRepository.GetPostedSession; labels=true hosts a LabelWorkspaceView in a new
        /// owned window titled with the session number, labels=false opens PurchasePrintWindow.
        /// </summary>
        private void OpenSessionPrint(bool labels)
        {
            try
            {
                PermissionService.Demand(_currentUser, "purchases.view", "друк закупівлі");
                var selected = SessionsGrid.SelectedItem as PurchaseSession;
                if (selected == null) return;
                var snapshot = new PrintingRepository().GetPostedSession(selected.Id);
                if (labels)
                {
                    var view = new LabelWorkspaceView(_currentUser, snapshot);
                    var window = new System.Windows.Window
                    {
                        Title = "Друк цінників · " + snapshot.Session.Number,
                        Width = 1180,
                        Height = 760,
                        MinWidth = 780,
                        MinHeight = 520,
                        Owner = Window.GetWindow(this),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Content = view
                    };
                    window.ShowDialog();
                }
                else
                {
                    new PurchasePrintWindow(snapshot)
                    {
                        Owner = Window.GetWindow(this)
                    }.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Друк сесії", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void DeleteDraftSessionMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            DeleteSelectedDraftSession();
        }

        /// <summary>
        /// Deletes the selected session only when it is a draft, after the license check,
        /// purchases.edit and a confirmation that defaults to No; posted sessions are refused with
        /// a note to unpost them first.
        /// </summary>
        private void DeleteSelectedDraftSession()
        {
            if (!EnsurePurchaseWriting()) return;
            if (!PermissionService.Has(_currentUser, "purchases.edit"))
            {
                MessageBox.Show("Недостатньо прав для видалення чернетки сесії.");
                return;
            }

            var selected = SessionsGrid.SelectedItem as PurchaseSession;
            if (selected == null)
            {
                return;
            }

            if (!string.Equals(selected.Status, "Draft", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Видаляти можна тільки чернетки. Проведену сесію спочатку потрібно зробити не проведеною.",
                    "Видалення сесії",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var confirmation = MessageBox.Show(
                "Видалити чернетку сесії " + selected.Number + "?\n\n" +
                "Усі не проведені товари цієї чернетки буде видалено. Склад, ціни та фінанси не зміняться.",
                "Видалення чернетки",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                _repository.DeleteDraftSession(selected.Id, _currentUser.Id);
                // Maps the session's PurchaseId back to its group key so the same supplier stays
                // selected; the status line is set afterwards because Reload clears it.
                ReloadForPurchase(selected.PurchaseId);
                StatusText.Text = "Чернетку " + selected.Number + " видалено.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не вдалося видалити чернетку. Дані не змінено.\n\n" + ex.Message,
                    "Видалення чернетки",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns a posted session to draft. The steps run in order: license, purchases.unpost
        /// through Demand, Posted status, a confirmation that defaults to No, then UnpostSession,
        /// which returns a backup object or null. Any failure from that point is shown as an error.
        /// </summary>
        private void UnpostSessionMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsurePurchaseWriting()) return;
            try { PermissionService.Demand(_currentUser, "purchases.unpost", "розпроведення закупівельної сесії"); }
            catch (UnauthorizedAccessException ex) { MessageBox.Show(ex.Message, "Розпроведення сесії", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var selected = SessionsGrid.SelectedItem as PurchaseSession;
            if (selected == null) return;
            if (!string.Equals(selected.Status, "Posted", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("Ця сесія вже є чернеткою."); return; }
            if (MessageBox.Show("Зробити сесію " + selected.Number + " не проведеною?\n\n" +
                    "Товари сесії повернуться в редаговану чернетку, її складські рухи буде прибрано, а автоматичний платіж постачальнику буде скасовано. " +
                    "Після успішного розпроведення можна змінювати товари, кількості та ціни й провести цю саму сесію повторно. " +
                    "Перед операцією OutPOSt створить PRE_UNPOST backup.\n\n" +
                    "Якщо після цієї сесії ціни її товарів уже змінювались або готівковий платіж потрапив у закриту касову зміну, OutPOSt безпечно відмовиться від розпроведення.",
                    "Розпроведення сесії", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            try
            {
                var backup = _repository.UnpostSession(selected.Id, _currentUser.Id);
                ReloadForPurchase(selected.PurchaseId);
                var refreshed = _repository.GetSessionById(selected.Id);
                if (refreshed != null)
                {
                    // Reselected by Id in the new ItemsSource, because Reload replaced the row
                    // objects and the old instance would not match.
                    SessionsGrid.SelectedItem = SessionsGrid.ItemsSource?.Cast<PurchaseSession>().FirstOrDefault(x => x.Id == refreshed.Id);
                    var purchase = _repository.GetById(refreshed.PurchaseId);
                    if (purchase != null)
                    {
                        // With purchases.edit the returned draft opens in the editor, otherwise in
                        // the details window; the group is reloaded again after that dialog
                        // closes.
                        if (PermissionService.Has(_currentUser, "purchases.edit"))
                            new PurchaseSessionEditWindow(purchase, refreshed, _currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
                        else
                            new PurchaseSessionDetailsWindow(refreshed) { Owner = Window.GetWindow(this) }.ShowDialog();
                    }
                    ReloadForPurchase(refreshed.PurchaseId);
                }
                // The backup note is added only when UnpostSession returned a backup.
                StatusText.Text = "Сесію " + selected.Number + " повернуто в чернетку." + (backup == null ? string.Empty : " Створено PRE_UNPOST backup.");
            }
            catch (Exception ex) { MessageBox.Show("Не вдалося зробити сесію не проведеною. Дані не змінено.\n\n" + ex.Message, "Розпроведення сесії", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Opens a session after re-reading it. Drafts open in the editor only with a writable
        /// license and purchases.edit, followed by a reload through ReloadForPurchase. Without
        /// those, and for every non-draft status, PurchaseSessionDetailsWindow is shown and no
        /// reload follows.
        /// </summary>
        private void OpenSession()
        {
            var selected = SessionsGrid.SelectedItem as PurchaseSession;
            if (selected == null)
            {
                return;
            }

            var session = _repository.GetSessionById(selected.Id);
            if (session == null)
            {
                return;
            }

            if (string.Equals(session.Status, "Draft", StringComparison.OrdinalIgnoreCase))
            {
                if (!_canWritePurchases || !PermissionService.Has(_currentUser, "purchases.edit"))
                {
                    new PurchaseSessionDetailsWindow(session)
                    {
                        Owner = Window.GetWindow(this)
                    }.ShowDialog();
                    return;
                }

                var purchase = _repository.GetById(session.PurchaseId);
                if (purchase == null)
                {
                    return;
                }

                var window = new PurchaseSessionEditWindow(purchase, session, _currentUser)
                {
                    Owner = Window.GetWindow(this)
                };
                window.ShowDialog();
                ReloadForPurchase(session.PurchaseId);
            }
            else
            {
                new PurchaseSessionDetailsWindow(session)
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
        }

        /// <summary>
        /// Gate for write actions: returns true with a writable license; otherwise it shows the
        /// demo-mode notice and returns false, and callers simply return.
        /// </summary>
        private bool EnsurePurchaseWriting()
        {
            if (_canWritePurchases) return true;
            MessageBox.Show(
                "Запис закупівель недоступний у демонстраційному режимі.\n\n" +
                "Продажі, пошук, товари, звіти та перегляд наявних закупівель працюють. Для активації відкрийте «Налаштування → Ліцензія».",
                "Демонстраційний режим",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }
    }
}
