/*
 * Shows a progress window during shutdown that the user cannot close, because its Closing handler
 * cancels every close until the owner calls CloseFromOwner. SetStage can be called from any thread
 * and updates the stage and detail text on the window's dispatcher. The modern styling is chosen
 * once, at construction.
 */
using System.ComponentModel;
using System.Windows;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class ShutdownProgressWindow : Window
    {
        private readonly bool _modernInterface;

        /// <summary>
        /// Stays false until CloseFromOwner runs, so any close that comes from elsewhere is
        /// cancelled.
        /// </summary>
        private bool _allowClose;

        public ShutdownProgressWindow()
        {
            InitializeComponent();

            _modernInterface =
                AppearanceSettingsService.IsModernInterfaceActive;

            ApplyInterfaceMode();

            Closing += ShutdownProgressWindow_OnClosing;
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            Background = FindResource("BgBrush") as System.Windows.Media.Brush;

            ShutdownCard.Style =
                FindResource("ModernSurfaceStyle") as Style;

            ShutdownCard.Padding = new Thickness(22);

            ShutdownTitleText.Style =
                FindResource("ModernPageTitleTextStyle") as Style;

            ShutdownTitleText.FontSize = 24;

            DetailText.Style =
                FindResource("ModernCaptionTextStyle") as Style;

            DetailText.FontSize = 13;
        }

        private void ShutdownProgressWindow_OnClosing(
            object sender,
            CancelEventArgs e)
        {
            if (!_allowClose)
                e.Cancel = true;
        }

        public void SetStage(
            string title,
            string details)
        {
            // Off the UI thread, the call runs again on the dispatcher through Invoke, which
            // blocks the caller until the text is updated. The repeated call then passes this
            // check.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() =>
                {
                    SetStage(title, details);
                });

                return;
            }

            // A null, empty or whitespace argument keeps the previous text, so a caller can change
            // just one line.
            if (!string.IsNullOrWhiteSpace(title))
                StageText.Text = title;

            if (!string.IsNullOrWhiteSpace(details))
                DetailText.Text = details;
        }

        public void CloseFromOwner()
        {
            // This must be set before Close, or the Closing handler cancels this close as well.
            _allowClose = true;
            Close();
        }
    }
}
