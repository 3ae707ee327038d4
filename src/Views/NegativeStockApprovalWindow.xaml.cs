/*
 * A modal WPF dialog that makes a user holding the "sales.negative_stock_override" permission
 * confirm a sale that would drive stock below zero. The constructor lists every active user with
 * that permission as an approver and shows each restricted row as current stock minus sale
 * quantity equals projected stock. Approve runs from Enter in the PIN box or from the Approve
 * button. It checks the login throttle, verifies the PIN and checks the permission again. On
 * success it stores the verified user in ApprovedUser and closes the dialog with DialogResult
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class NegativeStockApprovalWindow : Window
    {
        private readonly bool _modernInterface;
        private readonly AuthRepository _auth = new AuthRepository();
        /// <summary>
        /// Stays null unless Approve succeeds, so the caller should read it only after ShowDialog
        /// returns true.
        /// </summary>
        public User ApprovedUser { get; private set; }

        public NegativeStockApprovalWindow(NegativeStockEvaluation evaluation)
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            var repository = new UserRepository();
            // Each active user from GetAll is reloaded with GetById before the permission check,
            // and users for whom GetById returns null are dropped.
            var approvers = repository.GetAll().Where(x => x.IsActive)
                .Select(x => repository.GetById(x.Id))
                .Where(x => x != null && PermissionService.Has(x, "sales.negative_stock_override"))
                .ToList();
            ApproverBox.ItemsSource = approvers;
            // Preselects the first approver, or null when the list is empty. With no approver
            // selected, Approve reports that nobody has the right.
            ApproverBox.SelectedItem = approvers.FirstOrDefault();
            // A null evaluation yields empty text. The "0.###" format keeps up to three decimals
            // without trailing zeros, so stock 2, sale 5 and projected -3 in kg read "• Name: 2 −
            // 5 = -3 kg".
            UiLocalizationBehavior.SetDataText(DetailsBox, string.Join(Environment.NewLine,
                (evaluation?.RestrictedRows ?? new List<NegativeStockEvaluationRow>()).Select(x =>
                    "• " + x.ProductName + ": " + x.CurrentStock.ToString("0.###") + " − " +
                    x.SaleQuantity.ToString("0.###") + " = " + x.ProjectedStock.ToString("0.###") + " " + x.UnitName)));
            Loaded += (s, e) => { PinBox.Focus(); };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as Brush;
            Background = background;
            NegativeApprovalPage.Background = background;
            NegativeApprovalPage.Margin = (Thickness)FindResource("ModernPageMargin");
            NegativeApprovalTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            NegativeApprovalTitleText.FontSize = 26;
            NegativeApprovalSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            NegativeApprovalCard.Style = FindResource("ModernSurfaceStyle") as Style;
            NegativeApprovalCard.Padding = new Thickness(14);
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ApproveButton.Style = FindResource("ModernDangerButtonStyle") as Style;
        }

        private void ApproverBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early if the handler runs before PinBox exists. Otherwise, switching
            // approver clears the error and the typed PIN, so a PIN typed for one user is never
            // checked against another.
            if (PinBox == null) return;
            ErrorText.Text = string.Empty;
            PinBox.Clear();
            PinBox.Focus();
        }

        private void PinBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks typed input that contains any non-digit character.
            if ((e.Text ?? string.Empty).Any(ch => !char.IsDigit(ch))) e.Handled = true;
        }

        private void PinBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            // Marks Enter as handled so it is not processed further after Approve runs.
            e.Handled = true;
            Approve();
        }
        private void ApproveButton_OnClick(object sender, RoutedEventArgs e) { Approve(); }

        private void Approve()
        {
            ErrorText.Text = string.Empty;
            var selected = ApproverBox.SelectedItem as User;
            if (selected == null) { ErrorText.Text = "Немає активного користувача з правом підтвердження."; return; }
            var remaining = TimeSpan.Zero;
            // Attempts are throttled per selected login. The wait is rounded up to whole seconds
            // with a minimum of 1, so 0.2 s shows 1 and 4.1 s shows 5.
            if (!LoginAttemptGuard.CanAttempt(selected.Login, out remaining))
            {
                ErrorText.Text = "Забагато невдалих спроб. Спробуйте через " + Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds)) + " с.";
                return;
            }
            var user = _auth.VerifyPin(selected.Login, PinBox.Password);
            // A wrong PIN and a verified user who lacks the permission both count as one failure
            // against the selected login.
            if (user == null || !PermissionService.Has(user, "sales.negative_stock_override"))
            {
                LoginAttemptGuard.RecordFailure(selected.Login);
                ErrorText.Text = "Невірний PIN або недостатньо прав.";
                PinBox.Clear();
                PinBox.Focus();
                return;
            }
            // Clears the failure count for this login after a successful approval.
            LoginAttemptGuard.Reset(selected.Login);
            ApprovedUser = user;
            DialogResult = true;
            Close();
        }
    }
}
