/*
 * Modal prompt that shows how much money is missing and returns the user's yes or cancel choice as
 * the dialog result. The amount is formatted with N2, which gives two decimals with the current
 * culture's group separator: 1234.5 reads as 1,234.50 under an English culture. A localized
 * currency suffix follows the amount.
 */
using System.Windows;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class UnderpaymentDebtPromptWindow : Window
    {
        private readonly bool _modernInterface;
        private bool _dialogCompletionStarted;

        public UnderpaymentDebtPromptWindow(decimal debtAmount)
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            DebtAmountText.Text = $"Не вистачає {debtAmount:N2}{LocalizationService.T(" грн.")}";
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            UnderpaymentPage.Background = background;
            UnderpaymentContent.Margin = new Thickness(20, 18, 20, 16);
            UnderpaymentTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            UnderpaymentTitleText.FontSize = 24;
            DebtAmountText.Style = FindResource("ModernCaptionTextStyle") as Style;
            UnderpaymentActions.Margin = new Thickness(20, 12, 12, 12);

            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ConfirmButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        private void YesButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(true);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(false);
        }

        /// <summary>
        /// The flag lets completion run once, so a second click or a later call does nothing.
        /// Setting DialogResult throws InvalidOperationException when the window was opened with
        /// Show rather than ShowDialog, so in that case the window is simply closed.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted)
                return;

            _dialogCompletionStarted = true;

            try
            {
                DialogResult = result;
            }
            catch (System.InvalidOperationException)
            {
                Close();
            }
        }
    }
}
