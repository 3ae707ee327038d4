/*
 * Shows a startup progress window with a stage line, a detail line and an elapsed-seconds counter
 * that a DispatcherTimer refreshes once a second. The window refuses user close requests until the
 * owner calls CloseFromOwner, which also stops the timer. SetStage can be called from any thread.
 * Off the UI thread it queues itself on the dispatcher and does not wait.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class StartupProgressWindow : Window
    {
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Set when the instance is created, before the constructor body runs, so the counter
        /// measures time from the window's construction.
        /// </summary>
        private readonly DateTime _started = DateTime.UtcNow;
        private readonly bool _modernInterface;

        private bool _allowClose;

        public StartupProgressWindow()
        {
            InitializeComponent();

            _modernInterface =
                AppearanceSettingsService.IsModernInterfaceActive;

            ApplyInterfaceMode();
            Closing += OnClosing;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) =>
            {
                // Whole seconds since _started, truncated and clamped at zero. For example, 75.8 s
                // elapsed gives 75 and the text "Минуло: 75 с". The first update comes one
                // interval after Start.
                int sec = Math.Max(0, (int)(DateTime.UtcNow - _started).TotalSeconds);
                ElapsedText.Text = "Минуло: " + sec + " с";
            };
            _timer.Start();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            Background = FindResource("BgBrush") as System.Windows.Media.Brush;

            StartupCard.Style =
                FindResource("ModernSurfaceStyle") as Style;

            StartupCard.Padding = new Thickness(26);

            StartupTitleText.Style =
                FindResource("ModernPageTitleTextStyle") as Style;

            StartupTitleText.FontSize = 25;

            StartupSubtitleText.Style =
                FindResource("ModernCaptionTextStyle") as Style;

            StageText.Style =
                FindResource("ModernSectionTitleTextStyle") as Style;

            StageText.FontSize = 16;

            DetailText.Style =
                FindResource("ModernCaptionTextStyle") as Style;

            ElapsedText.Style =
                FindResource("ModernCaptionTextStyle") as Style;
        }

        public void SetStage(string title, string details)
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke returns at once, so the calling thread never waits for the UI.
                // Updates queued from one thread are applied in the order they were queued.
                Dispatcher.BeginInvoke(new Action(() => SetStage(title, details)));
                return;
            }

            if (!string.IsNullOrWhiteSpace(title))
                StageText.Text = title;

            if (!string.IsNullOrWhiteSpace(details))
                DetailText.Text = details;
        }

        public void CloseFromOwner()
        {
            // Stops the per-second updates before the window goes. _allowClose must be true before
            // Close, or OnClosing cancels the close.
            _timer.Stop();
            _allowClose = true;
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (!_allowClose)
                e.Cancel = true;
        }
    }
}
