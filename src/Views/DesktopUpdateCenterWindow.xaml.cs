/*
 * Shows the state of a desktop update service in a window and passes the user's actions back to
 * it. The constructor subscribes to the service's Changed event and unsubscribes when the window
 * closes. Each notification is posted to the UI thread and runs Render, which rebuilds the labels,
 * button visibilities and progress bar from one Snapshot. Button handlers call the service or the
 * injected install delegate and do not set controls themselves. The one exception is a failed
 * settings save, which re-renders to restore the checkbox.
 */
using System;
using System.Diagnostics;
using System.Windows;
using OutPOSt.Infrastructure.Updates;

namespace OutPOSt.Views;

public partial class DesktopUpdateCenterWindow : Window
{
    private readonly DesktopUpdateService _service;
    /// <summary>
    /// The install action comes from whoever creates the window; the window only awaits it.
    /// </summary>
    private readonly Func<System.Threading.Tasks.Task> _install;

    internal DesktopUpdateCenterWindow(DesktopUpdateService service, Func<System.Threading.Tasks.Task> install)
    {
        InitializeComponent();
        _service = service;
        _install = install;
        _service.Changed += ServiceChanged;
        // Removing the handler on Closed keeps the service from calling Render on a closed window
        // and from keeping the window reachable through its event.
        Closed += (_, _) => _service.Changed -= ServiceChanged;
        // The first render shows the current snapshot before any Changed event arrives.
        Render();
    }

    private void ServiceChanged(object? sender, EventArgs e)
    {
        // Render touches controls, so it is posted to the window's dispatcher. BeginInvoke returns
        // at once, so the thread that raised Changed is not blocked. Nothing is queued once the
        // dispatcher is shutting down.
        if (!Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(new Action(Render));
    }

    private void Render()
    {
        // Every value below comes from this one Snapshot read rather than from repeated property
        // reads.
        var state = _service.Snapshot;
        var release = state.Release;
        InstalledVersionText.Text = "v" + _service.InstalledVersion;
        LatestVersionText.Text = release == null ? "—" : "v" + release.VersionText;
        PublishedText.Text = release?.PublishedAt.ToLocalTime().ToString("dd.MM.yyyy") ?? "";
        StatusText.Text = state.Message;
        ReleaseNotesPanel.Visibility = release == null ? Visibility.Collapsed : Visibility.Visible;
        ReleaseNotesText.Text = release?.ReleaseNotes ?? "";
        DownloadProgressPanel.Visibility = state.Phase is DesktopUpdatePhase.Downloading or DesktopUpdatePhase.Verifying or DesktopUpdatePhase.Preparing
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Verifying and Preparing have no percentage to show, so the bar animates instead; the
        // panel itself is visible for all three phases.
        DownloadProgress.IsIndeterminate = state.Phase is DesktopUpdatePhase.Verifying or DesktopUpdatePhase.Preparing;
        // A size of zero or less gives 0 instead of dividing by zero, and Math.Min caps overshoot
        // at 100. For example, 15,728,640 of 20,971,520 bytes gives 75.
        DownloadProgress.Value = state.DownloadSizeBytes <= 0
            ? 0
            : Math.Min(100, 100.0 * state.DownloadedBytes / state.DownloadSizeBytes);
        // Sizes are shown in MiB (1048576 bytes), e.g. 5,242,880 of 10,485,760 bytes reads 5.0 /
        // 10.0 and 50%. This reads the bar's Value set just above, so it must stay after that
        // assignment.
        DownloadProgressText.Text = release == null
            ? ""
            : $"{state.DownloadedBytes / 1048576.0:0.0} / {state.DownloadSizeBytes / 1048576.0:0.0} МБ · {DownloadProgress.Value:0}%";
        if (state.Phase == DesktopUpdatePhase.Preparing)
            DownloadProgressText.Text = "Підготовка даних і штатне завершення програми.";
        AutomaticUpdatesCheck.IsChecked = _service.AutomaticUpdates;
        // The checkbox is locked when installation is not enabled, and while Preparing is under
        // way.
        AutomaticUpdatesCheck.IsEnabled = _service.InstallationEnabled && state.Phase != DesktopUpdatePhase.Preparing;
        AutomaticUpdatesHintText.Text = _service.InstallationEnabled
            ? "Завантаження у фоні. Встановлення — під час наступного штатного закриття OutPOSt, після завершення операцій."
            : "Автоматичне встановлення поки недоступне. Оновлення встановлюються звичайним інсталятором.";
        CheckUpdatesButton.IsEnabled = !state.IsBusy;
        // The button is hidden while the service is busy or once the package is Ready, so it
        // cannot be pressed during a running operation or after a finished download.
        DownloadUpdateButton.Visibility = state.HasNewVersion && !state.IsBusy && state.Phase != DesktopUpdatePhase.Ready
            ? Visibility.Visible : Visibility.Collapsed;
        // The install and open-folder buttons depend on opposite values of InstallationEnabled, so
        // a Ready package shows exactly one of them.
        InstallUpdateButton.Visibility = _service.InstallationEnabled && state.Phase == DesktopUpdatePhase.Ready
            ? Visibility.Visible : Visibility.Collapsed;
        OpenDownloadedUpdateButton.Visibility = !_service.InstallationEnabled && state.Phase == DesktopUpdatePhase.Ready
            ? Visibility.Visible : Visibility.Collapsed;
        CancelDownloadButton.Visibility = state.Phase == DesktopUpdatePhase.Downloading
            ? Visibility.Visible : Visibility.Collapsed;
        // Priority order: the manual-installer hint first, then the Preparing wait message, then
        // whether automatic installation is allowed.
        InstallHintText.Text = !_service.InstallationEnabled
            ? "Після завантаження закрийте OutPOSt і запустіть інсталятор із папки."
            : state.Phase == DesktopUpdatePhase.Preparing
            ? "Дочекайтеся завершення підготовки. Операції та дані магазину зберігаються."
            : _service.AutomaticInstallationAllowed
            ? "Буде встановлено під час штатного закриття. Або натисніть «Встановити», щоб перезапустити зараз."
            : "Для встановлення потрібно перезапустити програму.";
    }

    private async void CheckUpdatesButton_OnClick(object sender, RoutedEventArgs e) => await _service.CheckAsync();
    private async void DownloadUpdateButton_OnClick(object sender, RoutedEventArgs e) => await _service.DownloadAsync();
    private void CancelDownloadButton_OnClick(object sender, RoutedEventArgs e) => _service.CancelDownload();
    private async void InstallUpdateButton_OnClick(object sender, RoutedEventArgs e) => await _install();

    private void OpenDownloadedUpdateButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception from verifying the package, resolving its path or starting the process
            // is shown as a warning with its message.
            var package = _service.VerifyDownloadedPackage();
            var target = _service.PackagePath(package);
            // The /select switch opens a folder window with the package file highlighted. The
            // quotes keep paths with spaces in one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{target}\"")
            { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Центр оновлення", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();

    private void WebsiteDownloadLink_OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Marking the event handled first stops the Hyperlink's own navigation. The page then
        // opens through shell execute in the default browser.
        e.Handled = true;
        try
        {
            Process.Start(new ProcessStartInfo("https://updates.example/download") { UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show(this,
                "Не вдалося відкрити сторінку завантаження. Відкрийте https://updates.example/download у браузері.",
                "Центр оновлення", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AutomaticUpdatesCheck_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            _service.SetAutomaticUpdates(AutomaticUpdatesCheck.IsChecked == true);
        }
        catch (Exception ex)
        {
            // Rendering again resets the checkbox to the service's current AutomaticUpdates value,
            // undoing the click that could not be saved.
            Render();
            MessageBox.Show(this, "Не вдалося зберегти налаштування.\n\n" + ex.Message,
                "Центр оновлення", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
