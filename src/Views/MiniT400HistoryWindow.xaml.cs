/*
 * Shows up to 500 recent fiscal-device documents in a grid. A user holding the manage permission
 * can retry pending documents, reconcile documents that need review, or dismiss sale and return
 * documents from the queue. Reload reads the rows from the repository, and each action ends by
 * reloading or by recomputing the button states. The _busy flag is set by the two async handlers
 * and disables every action button while a service call runs on a worker thread. A static
 * presenter adds a banner to the header that follows the shared background queue's fiscal
 * progress, and a modal dialog collects and checks receipt payments when reconciliation asks for
 * payment verification.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class MiniT400HistoryWindow : Window
    {
        private readonly User _currentUser;
        private readonly MiniT400Repository _repository = new MiniT400Repository();
        private readonly MiniT400Service _service = new MiniT400Service();
        /// <summary>
        /// Read once in the constructor, so changing the appearance setting while this window is
        /// open has no effect on it.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// Set only by the async handlers before their first await and cleared in their finally
        /// blocks. The awaits resume on the WPF dispatcher context, so the flag is only touched on
        /// the UI thread.
        /// </summary>
        private bool _busy;

        public MiniT400HistoryWindow(User currentUser)
        {
            _currentUser = currentUser;
            // The permission demand comes before InitializeComponent, so a demand that fails by
            // throwing stops construction before any controls exist.
            OutPOSt.Security.PermissionService.Demand(_currentUser, "rro.minit400.view", "перегляд історії MINI-T400ME");
            InitializeComponent();
            // The banner is attached right after the named header exists, and before interface
            // styling and the first Reload.
            MiniT400PaymentProgressPresenter.Attach(this, MiniT400HistoryHeader);
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // ApplyInterfaceMode runs first, so in modern mode its Loaded handler for
            // UpdateModernLayout fires before this first Reload.
            Loaded += (s, e) => Reload();
            // PreviewKeyDown is a tunnelling event, so the window sees F5 and Escape before a
            // focused child such as the grid. Setting Handled stops further routing of the key.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.F5)
                {
                    e.Handled = true;
                    Reload();
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
        }

        private void ApplyInterfaceMode()
        {
            // In classic mode nothing is restyled and no layout handlers are registered, so the
            // XAML styles stay in force.
            if (!_modernInterface)
            {
                return;
            }

            Brush pageBrush = FindResource("BgBrush") as Brush;
            Background = pageBrush;
            MiniT400HistoryPage.Background = pageBrush;
            MiniT400HistoryPage.Margin = (Thickness)FindResource("ModernPageMargin");
            MiniT400HistoryTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            MiniT400HistoryTitleText.FontSize = 26;
            MiniT400HistorySubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            HistoryGrid.Style = FindResource("ModernDataGridStyle") as Style;
            HistoryGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            HistoryGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            HistoryGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            RetryButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ReconcileButton.Style = FindResource("ModernButtonStyle") as Style;
            DismissButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;

            // Both events recompute the margin and the action alignment, so the layout follows
            // resizing and the size at first display.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || MiniT400HistoryPage == null)
            {
                return;
            }

            // Before loading, ActualWidth is 0, so the set Width is used. A NaN Width fails the
            // width > 0 test and counts as wide.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            // For example, a width of 800 gives a 14-pixel page margin and stretched actions,
            // while 1200 restores ModernPageMargin and right-aligned actions.
            bool narrow = width > 0 && width < 960;
            MiniT400HistoryPage.Margin = narrow
                ? new Thickness(14)
                : (Thickness)FindResource("ModernPageMargin");
            MiniT400HistoryActions.HorizontalAlignment = narrow
                ? System.Windows.HorizontalAlignment.Stretch
                : System.Windows.HorizontalAlignment.Right;
        }

        private void Reload()
        {
            // The same 500 limit is used below. A result of exactly 500 rows adds the note that
            // only the latest 500 are shown.
            var rows = _repository.GetRecentDocuments(500);
            HistoryGrid.ItemsSource = rows;
            if (rows.Count > 0)
            {
                // Selecting the first row raises SelectionChanged, which already updates the
                // buttons. The explicit call below still covers an empty list, where no selection
                // event occurs.
                HistoryGrid.SelectedIndex = 0;
            }

            // Status counts use case-sensitive ==. NeedsReview and NeedsManualFiscalization are
            // counted together in one figure, and Deferred rows get their own count.
            SummaryText.Text =
                "Документів: " + rows.Count +
                " · завершено: " + rows.Count(x => x.Status == "Done") +
                " · очікує: " + rows.Count(x => x.Status == "Pending") +
                " · борг: " + rows.Count(x => x.Status == "Deferred") +
                " · потрібна увага: " + rows.Count(x => x.Status == "NeedsReview" || x.Status == "NeedsManualFiscalization") +
                (rows.Count >= 500 ? " · показано останні 500" : string.Empty);
            UpdateReconcileButton();
        }

        private void HistoryGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateReconcileButton();
        }

        /// <summary>
        /// Recomputes all three action buttons from the selected row, the _busy flag and the manage
        /// permission. Done, Deferred and NeedsManualFiscalization rows enable none of them.
        /// </summary>
        private void UpdateReconcileButton()
        {
            var row = HistoryGrid.SelectedItem as MiniT400DocumentHistoryRow;
            bool canManage = !_busy
                && OutPOSt.Security.PermissionService.Has(_currentUser, "rro.minit400.manage");
            // Retry is offered only for Pending rows of any document type, and the match is
            // case-sensitive.
            RetryButton.IsEnabled = canManage && row != null && row.Status == "Pending";
            ReconcileButton.IsEnabled = canManage && row != null && string.Equals(row.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);
            // Dismiss needs both a SALE or RETURN type and a NeedsReview status. Reconcile above
            // accepts NeedsReview for any type.
            DismissButton.IsEnabled = canManage && row != null && (row.DocumentType == "SALE" || row.DocumentType == "RETURN") && string.Equals(row.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs synchronously on the UI thread and does not set _busy. The confirmation dialog
        /// blocks the window while it is open.
        /// </summary>
        private void DismissButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = HistoryGrid.SelectedItem as MiniT400DocumentHistoryRow;
            // Other document types return quietly, matching the rule that only enables this button
            // for SALE and RETURN.
            if (row == null || (row.DocumentType != "SALE" && row.DocumentType != "RETURN"))
            {
                return;
            }

            try
            {
                // The permission is demanded again at click time because the button state may have
                // been computed earlier. A thrown demand is reported by the catch below.
                OutPOSt.Security.PermissionService.Demand(
                    _currentUser,
                    "rro.minit400.manage",
                    "виключення проблемного документа з черги MINI-T400ME");

                MessageBoxResult answer = MessageBox.Show(
                    "Виключити " + row.LocalNumber + " з черги MINI-T400ME?\n\n" +
                    "Локальний продаж або повернення, товари, оплата, каса і склад не зміняться. " +
                    "Зміниться лише службовий стан черги.\n\n" +
                    "Це не скасовує фіскальний чек на РРО. Спочатку звірте паперовий чек/КСЕФ.",
                    "MINI-T400ME — виключити з черги",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                if (answer != MessageBoxResult.Yes)
                {
                    return;
                }

                // Returns and sales go to separate service methods, each with its own reason text
                // recorded with the user id.
                if (row.DocumentType == "RETURN")
                {
                    _service.DismissReturnNeedsReview(
                        row.LocalId,
                        _currentUser.Id,
                        "Ручна звірка РРО підтверджена адміністратором в історії MINI-T400ME");
                }
                else
                {
                    _service.DismissSaleNeedsReview(
                        row.LocalId,
                        _currentUser.Id,
                        "Ручне рішення адміністратора в історії MINI-T400ME");
                }

                // The grid is reloaded before the confirmation message, so the new queue state is
                // already visible behind it.
                Reload();
                MessageBox.Show("Документ виключено лише з черги MINI-T400ME. Облікові дані не змінені.",
                    "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося виключити документ з черги.\n\n" + ex.Message,
                    "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success, cancellation or failure, so the buttons always match the
                // current selection and permission.
                UpdateReconcileButton();
            }
        }

        /// <summary>
        /// Inspects a NeedsReview document off the UI thread, then takes one of three paths:
        /// payment verification followed by completion, refusal when a retry is unsafe, or an
        /// optional reset to Pending.
        /// </summary>
        private async void ReconcileButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The selected row is captured here and used inside the Task.Run lambdas, so a
            // selection change during an await does not change which document is processed.
            var row = HistoryGrid.SelectedItem as MiniT400DocumentHistoryRow;
            if (row == null || _busy)
            {
                return;
            }

            _busy = true;
            // With _busy set, this disables Retry, Reconcile and Dismiss until the finally block
            // clears it.
            UpdateReconcileButton();
            try
            {
                OutPOSt.Security.PermissionService.Demand(
                    _currentUser,
                    "rro.minit400.manage",
                    "звірка проблемного чека MINI-T400ME");

                ReconcileButton.IsEnabled = false;
                MiniT400ReconcileResult inspection = await Task.Run(() => _service.InspectNeedsReview(row.DocumentType, row.LocalId));
                // When payments must be verified, the retry path below is never reached. The
                // document is either confirmed as done with the entered verification or left
                // untouched.
                if (inspection.RequiresPaymentVerification)
                {
                    MiniT400ReceiptPaymentVerification verification = MiniT400PaymentReviewWindow.Review(this, inspection);
                    if (verification == null)
                    {
                        // A cancelled dialog returns null and abandons the reconciliation. The
                        // finally block still clears _busy.
                        return;
                    }

                    await Task.Run(() => _service.ConfirmNeedsReviewAsDone(
                        row.DocumentType,
                        row.LocalId,
                        _currentUser.Id,
                        verification));
                    MessageBox.Show(
                        "Документ завершено як успішний. Чергу очищено без повторного друку та без змін продажу, оплати, каси чи складу.",
                        "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                    Reload();
                    return;
                }

                // A document the inspection marks as unsafe to retry is only reported. Its state
                // is not changed here.
                if (!inspection.SafeToRetry)
                {
                    MessageBox.Show(
                        inspection.Message + "\n\nOutPOSt не буде автоматично повторювати цей чек.",
                        "MINI-T400ME — звірка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A sale must also pass the debt-repository check before it may go back to
                // Pending.
                if (row.DocumentType == "SALE")
                {
                    try
                    {
                        MiniT400DebtRepository.DemandCanResetToPending(row.LocalId);
                    }
                    catch (InvalidOperationException ex)
                    {
                        MessageBox.Show(
                            "Апаратна звірка завершена, але цей борг не має підтвердженої оплати для чека. Після ручної перевірки скористайтеся «Виключити з черги».\n\n" + ex.Message,
                            "MINI-T400ME — борг", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                MessageBoxResult answer = MessageBox.Show(
                    inspection.Message + "\n\nПовернути документ у стан «Очікує»? " +
                    "Після цього його можна буде надрукувати через «Завершити очікуючі». Це НЕ друкує чек зараз.",
                    "MINI-T400ME — безпечне відновлення",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                {
                    return;
                }

                // Only the queue state is reset. Printing happens later through the
                // pending-completion flow, as the prompt above says.
                await Task.Run(() => _service.ResetNeedsReviewToPending(row.DocumentType, row.LocalId));
                MessageBox.Show(
                    "Документ повернуто у стан «Очікує». UUID тут не використовується: безпечність визначена тим, що лічильник закритих чеків РРО не змінився.",
                    "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося звірити документ MINI-T400ME.\n\n" + ex.Message,
                    "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                UpdateReconcileButton();
            }
        }

        /// <summary>
        /// Re-fiscalizes one Pending document on a worker thread. RETURN rows call FiscalizeReturn,
        /// and every other type calls FiscalizeSale.
        /// </summary>
        private async void RetryButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = HistoryGrid.SelectedItem as MiniT400DocumentHistoryRow;
            // The status is checked again because the selection or the grid may have changed since
            // the button was enabled.
            if (row == null || row.Status != "Pending" || _busy)
            {
                return;
            }

            _busy = true;
            UpdateReconcileButton();
            try
            {
                OutPOSt.Security.PermissionService.Demand(_currentUser, "rro.minit400.manage", "повтор чека MINI-T400ME");
                var result = await Task.Run(() => row.DocumentType == "RETURN" ? _service.FiscalizeReturn(row.LocalId) : _service.FiscalizeSale(row.LocalId, true));
                // The result's Success flag only picks the icon. The grid is reloaded whether the
                // retry succeeded or not.
                MessageBox.Show(result.Message, "MINI-T400ME", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _busy = false;
                UpdateReconcileButton();
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    internal static class MiniT400PaymentProgressPresenter
    {
        /// <summary>
        /// Adds a collapsed banner to the given header panel and keeps it in step with the shared
        /// queue's fiscal progress until the owner window closes.
        /// </summary>
        internal static void Attach(Window owner, Panel header)
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = System.Windows.FontWeights.SemiBold
            };
            var banner = new Border
            {
                Child = text,
                Padding = new Thickness(10),
                Margin = new Thickness(0, 8, 0, 0),
                BorderThickness = new Thickness(2),
                Visibility = Visibility.Collapsed
            };
            // A resource reference, unlike a fixed brush, lets the border colour follow later
            // changes to AccentBrush.
            banner.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            var grid = header as Grid;
            if (grid != null)
            {
                // When the header is a Grid, the banner goes in a new Auto row at the bottom and
                // spans every column, with a minimum span of 1. For example, a 2-row, 3-column
                // grid puts it in row 2 with span 3 and grows to 3 rows. Other panel types just
                // append it.
                Grid.SetRow(banner, grid.RowDefinitions.Count);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumnSpan(banner, Math.Max(1, grid.ColumnDefinitions.Count));
            }
            header.Children.Add(banner);
            Action refresh = () =>
            {
                MiniT400BackgroundStatusEventArgs progress = MiniT400BackgroundQueue.Shared.CurrentFiscalProgress;
                // The banner shows only while the queue waits for the device or needs attention. A
                // null message becomes empty text.
                banner.Visibility = progress.WaitingForDevice || progress.RequiresAttention
                    ? Visibility.Visible : Visibility.Collapsed;
                text.Text = progress.Message ?? string.Empty;
            };
            // StatusChanged is not assumed to be raised on the UI thread, so each update is posted
            // to the owner's dispatcher. Nothing is posted once the dispatcher has begun shutting
            // down.
            EventHandler<MiniT400BackgroundStatusEventArgs> changed = (s, e) =>
            {
                if (!owner.Dispatcher.HasShutdownStarted)
                {
                    owner.Dispatcher.BeginInvoke(refresh);
                }
            };
            MiniT400BackgroundQueue.Shared.StatusChanged += changed;
            // The shared event holds a reference to the handler, so unsubscribing on Closed
            // releases the closed window and its banner.
            owner.Closed += (s, e) => MiniT400BackgroundQueue.Shared.StatusChanged -= changed;
            // The first refresh shows the current progress at once, without waiting for the next
            // status change.
            refresh();
        }
    }

    /// <summary>
    /// Modal dialog built entirely in code. The user copies the receipt number and the cash and
    /// card amounts from the actual receipt. Verification is non-null only after the inputs pass
    /// MiniT400PaymentReview.
    /// </summary>
    internal sealed class MiniT400PaymentReviewWindow : Window
    {
        internal MiniT400ReceiptPaymentVerification Verification { get; private set; }
        private readonly MiniT400ReconcileResult _inspection;
        private readonly TextBox _receipt = new TextBox { Name = "ReceiptNumberInput" };
        private readonly TextBox _cash = new TextBox { Name = "CashInput" };
        private readonly TextBox _card = new TextBox { Name = "CardInput" };
        private readonly CheckBox _inspected = new CheckBox
        {
            Name = "ReceiptInspectedCheck",
            Content = "Звірив номер, дату, товари та всі способи оплати з паперовим чеком або КСЕФ",
            Margin = new Thickness(0, 12, 0, 8)
        };
        private readonly TextBlock _message = new TextBlock
        {
            Name = "ReviewValidationText",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8)
        };
        private readonly Button _confirm = new Button
        {
            Name = "ConfirmPaymentReviewButton",
            Content = "Підтвердити звірені оплати",
            IsDefault = true,
            IsEnabled = false,
            Padding = new Thickness(12, 7, 12, 7)
        };

        internal MiniT400PaymentReviewWindow(MiniT400ReconcileResult inspection)
        {
            _inspection = inspection;
            Title = "MINI-T400 — звірка оплат";
            Width = 550;
            SizeToContent = SizeToContent.Height;
            // The height is capped at the work area minus 50, but never below 320. For example, a
            // 1040-pixel work area gives 990. Taller content scrolls inside the ScrollViewer.
            MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 50);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            SetResourceReference(BackgroundProperty, "BgBrush");
            SetResourceReference(ForegroundProperty, "TextBrush");

            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(new TextBlock
            {
                Text = "Перепишіть фактичні оплати з чека",
                FontSize = 18,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Сам номер закритого чека не підтверджує спосіб оплати. Якщо чека або копії КСЕФ немає, скасуйте звірку.",
                Margin = new Thickness(0, 8, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Name = "ExpectedPaymentsText",
                Text = "OutPOSt очікує: готівка " + Money(inspection.ExpectedCash) +
                       " грн; картка " + Money(inspection.ExpectedCard) +
                       " грн. Разом " + Money(inspection.ExpectedTotal) + " грн.",
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Нижче введіть значення з фактичного чека. Для відсутнього способу оплати введіть 0.",
                Margin = new Thickness(0, 8, 0, 8),
                TextWrapping = TextWrapping.Wrap
            });
            AddInput(panel, "Номер фактичного чека", _receipt);
            AddInput(panel, "Готівка у чеку, грн", _cash);
            AddInput(panel, "Картка у чеку, грн", _card);
            // Replaces the plain string content with a wrapping TextBlock that reuses the text
            // from the field initializer, which is still a string at this point.
            _inspected.Content = new TextBlock { Text = (string)_inspected.Content, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(_inspected);
            panel.Children.Add(_message);

            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            buttons.Children.Add(new Button
            {
                Content = "Скасувати",
                IsCancel = true,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(12, 7, 12, 7)
            });
            buttons.Children.Add(_confirm);
            panel.Children.Add(buttons);
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = panel
            };
            // A window built without XAML has no name scope, so one is created before registering
            // the controls' names for FindName lookups.
            System.Windows.NameScope.SetNameScope(this, new System.Windows.NameScope());
            foreach (FrameworkElement element in new FrameworkElement[] { _receipt, _cash, _card, _inspected, _message, _confirm })
            {
                RegisterName(element.Name, element);
            }

            _receipt.TextChanged += (s, e) => ValidateInputs();
            _cash.TextChanged += (s, e) => ValidateInputs();
            _card.TextChanged += (s, e) => ValidateInputs();
            _inspected.Checked += (s, e) => ValidateInputs();
            _inspected.Unchecked += (s, e) => ValidateInputs();
            // Clicking Confirm validates again instead of trusting the enabled state. Setting
            // DialogResult to true closes the modal dialog. The IsCancel button closes it with a
            // false result.
            _confirm.Click += (s, e) =>
            {
                ValidateInputs();
                if (Verification != null)
                {
                    DialogResult = true;
                }
            };
            Loaded += (s, e) => _receipt.Focus();
            // Runs once with empty boxes, which leaves Confirm disabled and shows the prompt to
            // enter the values.
            ValidateInputs();
        }

        internal static MiniT400ReceiptPaymentVerification Review(Window owner, MiniT400ReconcileResult inspection)
        {
            var window = new MiniT400PaymentReviewWindow(inspection);
            if (owner != null)
            {
                window.Owner = owner;
            }
            // Closing or cancelling the dialog returns null, which the caller treats as abandoning
            // the reconciliation.
            return window.ShowDialog() == true ? window.Verification : null;
        }

        private static string Money(decimal value)
        {
            // Always shows two decimals in uk-UA formatting, so 125.5 appears as 125,50.
            return value.ToString("0.00", CultureInfo.GetCultureInfo("uk-UA"));
        }

        private static void AddInput(Panel panel, string label, TextBox input)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3) });
            input.MinHeight = 30;
            input.Padding = new Thickness(5);
            panel.Children.Add(input);
        }

        private static bool Amount(string text, out decimal value)
        {
            // A comma becomes a dot, and the text is then parsed with the invariant culture
            // allowing only a decimal point. So "12,50" gives 12.50, while "-5", "1 200" and
            // "1,200.50" fail. Null is treated as empty and fails.
            return decimal.TryParse((text ?? "").Trim().Replace(',', '.'),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
        }

        private void ValidateInputs()
        {
            // Cleared first, so any failure below leaves no verification and a disabled Confirm
            // button.
            Verification = null;
            _confirm.IsEnabled = false;
            uint receiptNumber;
            decimal cash;
            decimal card;
            // Validation stops at the first failed parse. The receipt number must parse as uint,
            // and both amounts use the Amount rules.
            if (!uint.TryParse(_receipt.Text, out receiptNumber) ||
                !Amount(_cash.Text, out cash) || !Amount(_card.Text, out card))
            {
                _message.Text = "Введіть номер чека й обидві суми з чека.";
                return;
            }

            try
            {
                // The parsed values and the checkbox state go to
                // MiniT400PaymentReview.Verification. A returned object enables Confirm. An
                // InvalidOperationException keeps Confirm disabled and shows its message, and any
                // other exception propagates from the input event handler.
                Verification = MiniT400PaymentReview.Verification(
                    _inspection, receiptNumber, cash, card, _inspected.IsChecked == true);
                _confirm.IsEnabled = true;
                _message.Text = "Номер та суми оплат збігаються. Можна підтвердити звірку.";
            }
            catch (InvalidOperationException ex)
            {
                _message.Text = ex.Message;
            }
        }
    }
}
