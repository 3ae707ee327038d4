/*
 * Shows one sale in a window and offers three corrections, each gated by the current user's
 * permissions and the sale's state: swapping a single Cash/Card payment to the other type,
 * recalculating the exact total of a posted sale, and taking a sale that needs review off the
 * MINI-T400 queue. Render builds the header, the grids and the button visibility from the _sale
 * field alone. Each click handler checks the permission again and asks for confirmation. It then
 * calls the repository or the MINI-T400 service, reloads _sale by id and calls Render, so the
 * window always shows the stored state.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace OutPOSt.Views;

public partial class SaleDetailsWindow
{
    private readonly SaleRepository _repository = new SaleRepository();
    private readonly MiniT400Service _miniT400Service = new MiniT400Service();
    /// <summary>
    /// Not readonly because each successful action replaces it with a fresh copy from GetById.
    /// </summary>
    private Sale _sale;
    /// <summary>
    /// Can be null through the default parameter; every visibility flag in Render tests it, and the
    /// click handlers call PermissionService.Demand before reading _currentUser.Id.
    /// </summary>
    private readonly User _currentUser;
    /// <summary>
    /// Read once at construction, so changing the setting later does not restyle a window that is
    /// already open.
    /// </summary>
    private readonly bool _modernInterface;

    public SaleDetailsWindow(Sale sale, User currentUser = null)
    {
        _sale = sale;
        _currentUser = currentUser;
        // Must run before ApplyInterfaceMode and Render, because both use the named controls
        // created here.
        InitializeComponent();
        _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
        ApplyInterfaceMode();
        Render();
    }

    private void ApplyInterfaceMode()
    {
        // In classic mode the styles declared in XAML stay as they are.
        if (!_modernInterface) return;

        var bg = FindResource("BgBrush") as System.Windows.Media.Brush;
        Background = bg;
        SaleDetailsPage.Background = bg;
        // FindResource throws when a key is missing, and this unboxing cast throws if the resource
        // is not a Thickness; the "as Style" lookups give null instead.
        SaleDetailsPage.Margin = (System.Windows.Thickness)FindResource("ModernPageMargin");

        NumberText.Style = FindResource("ModernPageTitleTextStyle") as Style;
        // A local value takes precedence over any FontSize setter in the style assigned just
        // above.
        NumberText.FontSize = 26;
        MetaText.Style = FindResource("ModernCaptionTextStyle") as Style;

        TotalText.Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush;
        PaymentsCard.Style = FindResource("ModernSurfaceStyle") as Style;
        ItemsGrid.Style = FindResource("ModernDataGridStyle") as Style;
        ItemsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
        ItemsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
        ItemsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;

        ChangePaymentButton.Style = FindResource("ModernButtonStyle") as Style;
        RecalculateButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        DismissMiniQueueButton.Style = FindResource("ModernDangerButtonStyle") as Style;
        CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        DismissMiniQueueButton.Content = ModernUi.IconContent("\uE74D", LocalizationService.T("Зняти з черги MINI-T400"));
        CloseButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Закрити"));
    }

    private void Render()
    {
        NumberText.Text = _sale.Number;
        // Optional parts are added only when their source text is non-blank, each after a " · "
        // separator; with no customer, return, fiscal or MINI-T400 status the line is just date,
        // creator and status.
        UiLocalizationBehavior.SetDataText(MetaText,
            _sale.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " · " + _sale.CreatedByName +
            (string.IsNullOrWhiteSpace(_sale.CustomerName) ? "" : " · " + _sale.CustomerName) + " · " + _sale.Status +
            (string.IsNullOrWhiteSpace(_sale.ReturnStatus) ? "" : " · " + _sale.ReturnStatus + " " + _sale.ReturnedAmount.ToString("N2") + LocalizationService.T(" грн")) +
            (string.IsNullOrWhiteSpace(_sale.FiscalStatus) ? "" : LocalizationService.T(" · ПРРО: ") + _sale.FiscalStatusDisplay) +
            (string.IsNullOrWhiteSpace(_sale.MiniT400Status) ? "" : " · MINI-T400: " + _sale.MiniT400StatusDisplay));
        TotalText.Text = _sale.TotalAmount.ToString("N2") + LocalizationService.T(" грн");
        ItemsGrid.ItemsSource = _sale.Items;
        PaymentsList.ItemsSource = _sale.Payments;
        // The button is offered only when a user is present, holds the permission, nothing has
        // been returned, there is exactly one payment, no fiscal or MINI-T400 status is set, and
        // the type is Cash or Card. A ReturnedAmount of 0.003 counts as zero, while 0.01 blocks.
        // The Count == 1 test short-circuits before Payments[0] is indexed.
        bool canChangePayment = _currentUser != null
            && PermissionService.Has(_currentUser, "sales.change_payment")
            && _sale.ReturnedAmount <= 0.004m
            && _sale.Payments.Count == 1
            && string.IsNullOrWhiteSpace(_sale.FiscalStatus)
            && string.IsNullOrWhiteSpace(_sale.MiniT400Status)
            && (_sale.Payments[0].PaymentType == "Cash" || _sale.Payments[0].PaymentType == "Card");
        ChangePaymentButton.Visibility = canChangePayment ? Visibility.Visible : Visibility.Collapsed;
        // The label names the opposite type, which is the type the payment will change to.
        if (canChangePayment) ChangePaymentButton.Content = _sale.Payments[0].PaymentType == "Cash" ? "Змінити на Картку" : "Змінити на Готівку";

        bool canRecalculate = _currentUser != null
            && PermissionService.Has(_currentUser, "sales.change_payment")
            && string.Equals(_sale.Status, "Posted", StringComparison.OrdinalIgnoreCase);
        RecalculateButton.Visibility = canRecalculate ? Visibility.Visible : Visibility.Collapsed;

        // Visible only when the MINI-T400 status is NeedsReview in any letter case.
        bool canDismissMiniQueue = _currentUser != null
            && PermissionService.Has(_currentUser, "rro.minit400.manage")
            && string.Equals(_sale.MiniT400Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);
        DismissMiniQueueButton.Visibility = canDismissMiniQueue ? Visibility.Visible : Visibility.Collapsed;

        // The preview query is skipped for users who cannot see the recalculate button.
        if (!canRecalculate)
            return;

        try
        {
            // When the preview shows nothing to change, the button is disabled and the tooltip
            // shows the block reason; otherwise the tooltip shows old → new total.
            SaleTotalRecalculationPreview preview = _repository.GetExactTotalRecalculationPreview(_sale.Id);
            RecalculateButton.IsEnabled = preview.CanRecalculate;
            RecalculateButton.ToolTip = !preview.CanRecalculate
                ? (preview.BlockReason ?? "Сума вже розрахована точно; змін не потрібно.")
                : "Точний підсумок: " + preview.OldTotal.ToString("N2") + " → " + preview.NewTotal.ToString("N2") + LocalizationService.T(" грн");
        }
        catch (Exception ex)
        {
            // A failed preview disables the button and puts the error in its tooltip, so Render
            // does not throw from the constructor or from later refreshes.
            RecalculateButton.IsEnabled = false;
            RecalculateButton.ToolTip = ex.Message;
        }
    }

    private async void RecalculateButton_OnClick(object sender, RoutedEventArgs e)
    {
        try { PermissionService.Demand(_currentUser, "sales.change_payment", "перерахунок суми проведеного продажу"); }
        catch (UnauthorizedAccessException ex)
        {
            MessageBox.Show(this, ex.Message, "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Disabled for the whole operation; the Render in finally sets IsEnabled again from a
            // fresh preview.
            RecalculateButton.IsEnabled = false;
            // Fetched again at click time instead of reusing the tooltip's preview, since the
            // stored sale may have changed since Render.
            SaleTotalRecalculationPreview preview = _repository.GetExactTotalRecalculationPreview(_sale.Id);
            if (!preview.CanRecalculate)
            {
                MessageBox.Show(this, preview.BlockReason ?? "Сума чека вже розрахована точно; змін не потрібно.", "Перерахунок чека", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string miniMessage = null;
            if (preview.RequiresMiniT400Reconciliation)
            {
                // A failed Demand here is not caught by the block above; it lands in the outer
                // catch and shows as an error box.
                PermissionService.Demand(_currentUser, "rro.minit400.manage", "безпечна звірка проблемного чека MINI-T400ME");
                // Runs on a thread-pool thread so the window stays responsive; the await resumes
                // on the UI thread before MessageBox is used.
                MiniT400ReconcileResult reconcile = await Task.Run(() => _miniT400Service.InspectNeedsReview("SALE", _sale.Id));
                // If retrying is not safe, the handler returns before the repository changes
                // anything.
                if (!reconcile.SafeToRetry)
                {
                    MessageBox.Show(this,
                        reconcile.Message + "\n\nСуму локального чека не змінено: спочатку потрібна ручна звірка паперового чека/КСЕФ.",
                        "MINI-T400ME — перерахунок заблоковано", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                miniMessage = reconcile.Message;
            }

            string message = "Точно перерахувати чек " + preview.SaleNumber + "?" +
                "\n\nБуло: " + preview.OldTotal.ToString("N2") + LocalizationService.T(" грн\n") +
                "Буде: " + preview.NewTotal.ToString("N2") + LocalizationService.T(" грн\n") +
                "Різниця: " + preview.Difference.ToString("+0.00;-0.00;0.00") + LocalizationService.T(" грн\n") +
                "Змінені позиції: " + preview.ChangedLineCount +
                "\n\nКількість, ціни товарів, знижки та складські рухи не зміняться. Оплата і рух каси будуть приведені до точної суми.";
            // A note follows when reconciliation ran; otherwise a separate note appears only if
            // the preview reports Pending.
            if (!string.IsNullOrWhiteSpace(miniMessage))
                message += "\n\nMINI-T400ME: " + miniMessage + "\nПісля перерахунку документ буде повернуто в стан «Очікує». Це ще не друкує чек.";
            else if (string.Equals(preview.MiniT400Status, "Pending", StringComparison.OrdinalIgnoreCase))
                message += "\n\nMINI-T400ME: документ залишиться у стані «Очікує» для безпечної повторної фіскалізації.";

            // No is the default button, and any result other than Yes cancels without changes.
            if (MessageBox.Show(this, message, "Точний перерахунок чека", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // The reconciliation flag from the preview is passed on so the repository knows the
            // sale came through the MINI-T400 check.
            SaleTotalRecalculationResult result = _repository.RecalculateExactTotals(_sale.Id, _currentUser.Id, preview.RequiresMiniT400Reconciliation);
            string miniWarning = null;
            if (preview.RequiresMiniT400Reconciliation)
            {
                // A failed reset does not undo the saved recalculation; the failure becomes a
                // warning appended to the final message and changes its icon to Warning.
                try { _miniT400Service.ResetNeedsReviewToPending("SALE", _sale.Id); }
                catch (Exception ex) { miniWarning = "\n\nСуму виправлено, але MINI-T400ME не вдалося повернути в «Очікує»: " + ex.Message + "\nВідкрийте історію MINI-T400 і повторіть безпечну звірку."; }
            }

            // Reloaded before the summary so the Pending check below reads the stored status, not
            // the stale one.
            _sale = _repository.GetById(_sale.Id);
            Render();
            string miniPending = string.Equals(_sale.MiniT400Status, "Pending", StringComparison.OrdinalIgnoreCase)
                ? "\n\nЧек MINI-T400ME тепер у стані «Очікує» і готовий до безпечної повторної фіскалізації."
                : string.Empty;
            MessageBox.Show(this,
                "Чек перераховано: " + result.Preview.OldTotal.ToString("N2") + " → " + result.Preview.NewTotal.ToString("N2") +
                LocalizationService.T(" грн.") + miniPending + miniWarning,
                "Перерахунок завершено", MessageBoxButton.OK,
                string.IsNullOrWhiteSpace(miniWarning) ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Не вдалося перерахувати чек.\n\n" + ex.Message, "Перерахунок чека", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path, including early returns and errors, so the button state is
            // restored. Exceptions are swallowed so nothing escapes this async void handler.
            try { Render(); } catch { }
        }
    }

    private void DismissMiniQueueButton_OnClick(object sender, RoutedEventArgs e)
    {
        try { PermissionService.Demand(_currentUser, "rro.minit400.manage", "виключення проблемного чека з черги MINI-T400ME"); }
        catch (UnauthorizedAccessException ex)
        {
            MessageBox.Show(this, ex.Message, "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Returns silently if the in-memory sale is no longer NeedsReview, even though the user
        // has the permission.
        if (!string.Equals(_sale.MiniT400Status, "NeedsReview", StringComparison.OrdinalIgnoreCase)) return;
        string message = "Виключити продаж " + _sale.Number + " з черги MINI-T400ME?" +
            "\n\nЦя дія:\n• не видаляє продаж;\n• не змінює оплату, касу, залишки чи звіти;" +
            "\n• не скасовує і не створює фіскальний чек на самому РРО;\n• лише позначає цей запис як виключений із автоматичної черги." +
            "\n\nПеред підтвердженням звірте паперовий чек/КСЕФ на MINI-T400.";
        if (MessageBox.Show(this, message, "MINI-T400ME — виключити з черги", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            // The reason text is fixed, and the current user's id is passed with it.
            _miniT400Service.DismissSaleNeedsReview(_sale.Id, _currentUser.Id, "Ручне рішення адміністратора після звірки фактичного стану РРО");
            // Reloaded only after the service call succeeds; on failure the window keeps showing
            // the previous state.
            _sale = _repository.GetById(_sale.Id);
            Render();
            MessageBox.Show(this, "Продаж виключено лише з черги MINI-T400ME. Сума, оплата, каса та склад не змінені.", "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Не вдалося виключити продаж з черги.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ChangePaymentButton_OnClick(object sender, RoutedEventArgs e)
    {
        try { PermissionService.Demand(_currentUser, "sales.change_payment", "зміна типу оплати проведеного продажу"); }
        catch (UnauthorizedAccessException ex)
        {
            MessageBox.Show(this, ex.Message, "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Repeats only the single-payment condition from Render; the other visibility conditions
        // are not checked again here.
        if (_sale.Payments.Count != 1) return;
        string oldType = _sale.Payments[0].PaymentType;
        // Any type other than Cash becomes Cash; Render shows the button only for Cash or Card.
        string newType = oldType == "Cash" ? "Card" : "Cash";
        string oldText = oldType == "Cash" ? "Готівка" : "Картка";
        string newText = newType == "Cash" ? "Готівка" : "Картка";
        if (MessageBox.Show(this,
            "Змінити тип оплати чека " + _sale.Number + " з «" + oldText + "» на «" + newText + "»?" +
            "\n\nТовари та сума продажу не зміняться.", "Виправлення типу оплати",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        try
        {
            _repository.ChangeSinglePaymentType(_sale.Id, newType, _currentUser.Id);
            _sale = _repository.GetById(_sale.Id);
            Render();
        }
        catch (Exception ex)
        {
            // On failure _sale is not reloaded, so the window still shows the payment type from
            // before the attempt.
            MessageBox.Show(this, ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
