/*
 * Shows a modal dialog that stands in for the system message box and returns a standard
 * MessageBoxResult through Result. The constructor reads the interface mode, restyles the window,
 * narrows the requested default, splits the text into a heading and a body, and sets up the
 * buttons. The default button gets focus once the window has loaded. Each button handler and the
 * Escape handler set Result before DialogResult, because setting DialogResult closes a window
 * shown with ShowDialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    /// <summary>
    /// Одне спільне вікно повідомлень OutPOSt. Замінює системний Windows MessageBox у основних
    /// екранах. Логіку результатів MessageBox збережено, тому існуючі If-перевірки працюють без змін.
    /// </summary>
    public partial class RetailMessageBoxWindow : Window
    {
        /// <summary>
        /// Only YesNo is handled as a two-button choice; every other value gets the single-button
        /// layout.
        /// </summary>
        private readonly MessageBoxButton _buttons;
        private readonly MessageBoxResult _defaultResult;
        private readonly bool _modernInterface;
        public MessageBoxResult Result { get; private set; }

        public RetailMessageBoxWindow(string message, string caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            _buttons = buttons;
            // Runs after the interface mode is applied and before ConfigureButtons, which reads
            // _defaultResult.
            _defaultResult = NormalizeDefault(buttons, defaultResult);
            // A blank caption falls back to the product name.
            Title = string.IsNullOrWhiteSpace(caption) ? "OutPOSt" : caption;

            SplitMessage(message ?? string.Empty, out var heading, out var body);
            HeadingText.Text = heading;
            BodyText.Text = body;
            // A message with no second part shows the heading alone, without an empty body block.
            BodyText.Visibility = string.IsNullOrWhiteSpace(body)
                ? Visibility.Collapsed
                : Visibility.Visible;

            ConfigureButtons();
            Loaded += (s, e) => FocusDefaultButton();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var modernBackground = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = modernBackground;
            MessagePage.Background = modernBackground;
            MessageContent.Margin = new Thickness(20, 18, 20, 16);
            HeadingText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            HeadingText.FontSize = 24;
            BodyText.Style = FindResource("ModernCaptionTextStyle") as Style;
            BodyText.FontSize = 13;
            MessageActions.Margin = new Thickness(20, 12, 12, 12);
            SecondaryButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            PrimaryButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        /// <summary>
        /// For YesNo, only a requested Yes stays Yes, and anything else becomes No. For every other
        /// button set, including ones with Cancel, the result is OK, matching the single OK button.
        /// </summary>
        private static MessageBoxResult NormalizeDefault(MessageBoxButton buttons, MessageBoxResult requested)
        {
            if (buttons == MessageBoxButton.YesNo)
                return requested == MessageBoxResult.Yes ? MessageBoxResult.Yes : MessageBoxResult.No;
            return MessageBoxResult.OK;
        }

        /// <summary>
        /// Overwrites the labels that ConfigureButtons set, so it only has an effect when called
        /// after the constructor.
        /// </summary>
        internal void UseRetryAndOkLabels()
        {
            PrimaryButton.Content = LocalizationService.T("Спробувати ще раз");
            SecondaryButton.Content = "Ок";
        }

        private static void SplitMessage(string message, out string heading, out string body)
        {
            // CRLF is folded to LF first, so the blank-line search below works on Windows line
            // endings.
            var normalized = message.Replace("\r\n", "\n").Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                heading = "OutPOSt";
                body = string.Empty;
                return;
            }

            // With a limit of 2, only the first blank line splits. "Saved\n\nA\n\nB" gives the
            // heading "Saved" and the body "A\n\nB".
            var parts = normalized.Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
            if (parts.Length == 2)
            {
                heading = parts[0].Trim();
                body = parts[1].Trim();
                return;
            }

            // Without a blank line, the first line becomes the heading. "A\nB\nC" gives the
            // heading "A" and the body "B\nC". A single line leaves the body empty.
            var lines = normalized.Split('\n');
            heading = lines[0].Trim();
            body = string.Join("\n", lines.Skip(1)).Trim();
        }

        private void ConfigureButtons()
        {
            if (_buttons == MessageBoxButton.YesNo)
            {
                SecondaryButton.Visibility = Visibility.Visible;
                SecondaryButton.Content = LocalizationService.T("Ні");
                // Only the button matching the normalized default is marked, so Enter triggers Yes
                // only when Yes is the default.
                SecondaryButton.IsCancel = _defaultResult == MessageBoxResult.No;
                PrimaryButton.Content = LocalizationService.T("Так");
                PrimaryButton.IsDefault = _defaultResult == MessageBoxResult.Yes;
            }
            else
            {
                SecondaryButton.Visibility = Visibility.Collapsed;
                PrimaryButton.Content = LocalizationService.T("Добре");
                // In the single-button layout, the one button answers both Enter and Escape.
                PrimaryButton.IsDefault = true;
                PrimaryButton.IsCancel = true;
            }
        }

        private void FocusDefaultButton()
        {
            if (_buttons == MessageBoxButton.YesNo && _defaultResult == MessageBoxResult.No)
                SecondaryButton.Focus();
            else
                PrimaryButton.Focus();
        }

        private void PrimaryButton_OnClick(object sender, RoutedEventArgs e)
        {
            Result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
            DialogResult = true;
        }

        private void SecondaryButton_OnClick(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            DialogResult = false;
        }

        private void Window_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            Result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.OK;
            // Escape counts as No in YesNo (DialogResult false) and as OK otherwise (DialogResult
            // true). Marking it handled stops further processing of the key.
            DialogResult = _buttons != MessageBoxButton.YesNo;
            e.Handled = true;
        }
    }
}
