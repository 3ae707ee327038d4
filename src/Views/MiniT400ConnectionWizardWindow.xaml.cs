/*
 * Checks whether Windows sees a MINI-T400ME device with a ready driver and COM port, then probes
 * ports on a background thread. The first successful probe is exposed as SelectedProbe, and the
 * window closes with DialogResult true when the user accepts it. The check runs once on load, and
 * the refresh, full-search and driver-repair buttons run it again. One _busy flag, set through
 * SetBusy, stops these runs from overlapping, and SetBusy also decides button states from the
 * latest _inspection and SelectedProbe. In modern mode the window restyles itself from resources
 * and moves its actions below the content when narrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class MiniT400ConnectionWizardWindow : Window
    {
        /// <summary>
        /// Read once in the constructor. When false, all restyling and responsive layout are
        /// skipped.
        /// </summary>
        private readonly bool _modernInterface;
        private readonly MiniT400WindowsDeviceService _windowsDevices = new MiniT400WindowsDeviceService();
        private readonly MiniT400Service _miniT400 = new MiniT400Service();
        /// <summary>
        /// Stays null until the first Inspect finishes. SetBusy treats null as "repair may be
        /// offered".
        /// </summary>
        private MiniT400WindowsInspection _inspection;
        /// <summary>
        /// Every entry point checks this before starting. Because each await resumes with
        /// ConfigureAwait(true), it is only read and written on the UI thread.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Cleared at the start of every run and set only after a successful probe, so a caller
        /// reading it after ShowDialog returns true gets the probe the user accepted.
        /// </summary>
        public MiniT400PortProbeResult SelectedProbe { get; private set; }

        public MiniT400ConnectionWizardWindow()
        {
            InitializeComponent();

            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            // Waits for Loaded so the named controls exist and the window is visible while the
            // work runs. InspectAndProbeAsync catches its own exceptions, which matters inside
            // this async void handler.
            Loaded += async delegate
            {
                await InspectAndProbeAsync(false)
                    .ConfigureAwait(true);
            };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            // FindResource throws for a missing key, while the as casts give null for a resource
            // of the wrong type.
            var background = FindResource("BgBrush") as Brush;
            Background = background;
            MiniT400WizardPage.Background = background;
            MiniT400WizardPage.Margin = (Thickness)FindResource("ModernPageMargin");
            MiniT400WizardTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            MiniT400WizardTitleText.FontSize = 26;
            MiniT400WizardSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            MiniT400WizardStatusCard.Style = FindResource("ModernSurfaceStyle") as Style;
            RepairDriverPanel.Style = FindResource("ModernSurfaceStyle") as Style;
            RepairDriverButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            FullSearchButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            UseSettingsButton.Style = FindResource("ModernButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;

            // All three calls are needed. Before load, ActualWidth is 0 and the declared Width is
            // used; after load, every resize must reflow the layout.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || MiniT400WizardPage == null)
            {
                return;
            }

            // An unset WPF Width is NaN, which fails width > 0 and so keeps the wide layout.
            // Example: a loaded window 760 wide is narrow, so it gets a margin of 14 and its
            // actions move to row 1, spanning both columns.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            bool narrow = width > 0 && width < 800;
            MiniT400WizardPage.Margin = narrow
                ? new Thickness(14)
                : (Thickness)FindResource("ModernPageMargin");
            Grid.SetRow(MiniT400WizardActions, narrow ? 1 : 0);
            Grid.SetColumn(MiniT400WizardActions, narrow ? 0 : 1);
            Grid.SetColumnSpan(MiniT400WizardActions, narrow ? 2 : 1);
            MiniT400WizardActions.HorizontalAlignment = narrow
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
            MiniT400WizardActions.Margin = narrow
                ? new Thickness(0, 10, 0, 0)
                : new Thickness(0);
        }

        private async Task InspectAndProbeAsync(bool exhaustive)
        {
            // A second request while one is running is silently dropped.
            if (_busy) return;

            SetBusy(true, exhaustive
                ? "Виконую повний безпечний пошук…"
                : "Перевіряю Windows і MINI-T400ME…");
            // Cleared before any await, so a failed run leaves no stale probe that could be
            // accepted.
            SelectedProbe = null;
            UseSettingsButton.IsEnabled = false;
            ProtocolStatusText.Text = "Очікування перевірки…";

            try
            {
                // Inspection runs on a thread-pool thread. ConfigureAwait(true) brings execution
                // back to the UI thread so RenderInspection can touch controls.
                _inspection = await Task.Run(() => _windowsDevices.Inspect())
                    .ConfigureAwait(true);
                RenderInspection(_inspection);

                // Only devices whose driver is ready and that report a COM port count. Duplicates
                // are removed ignoring case, so "COM3" and "com3" become one port.
                var preferredPorts = _inspection.Devices
                    .Where(x => x.DriverReady && !string.IsNullOrWhiteSpace(x.ComPort))
                    .Select(x => x.ComPort)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Quick mode stops without probing when no ready port exists. Full search carries
                // on and passes null instead of an empty array.
                if (!exhaustive && preferredPorts.Length == 0)
                {
                    ProtocolStatusText.Text = "— Спочатку Windows повинен створити COM-порт для MINI-T400ME.";
                    ProgressText.Text = _inspection.Devices.Count == 0
                        ? "Підключіть і ввімкніть РРО, потім натисніть «Перевірити ще раз»."
                        : "Натисніть «Відновити драйвер Windows», якщо COM-порт не з’явився.";
                    // The finally still runs, and SetBusy(false, ProgressText.Text) keeps the hint
                    // written just above.
                    return;
                }

                ProtocolStatusText.Text = exhaustive
                    ? "… Перевіряю всі доступні COM-порти й підтримувані профілі."
                    : "… Читаю безпечні інформаційні команди V0 і GS0.";
                var results = await Task.Run(() => _miniT400.ProbePorts(
                        exhaustive,
                        preferredPorts.Length == 0 ? null : preferredPorts))
                    .ConfigureAwait(true);
                // The first success wins, in whatever order ProbePorts returned its results.
                var successful = results.Where(x => x.Success).ToList();
                if (successful.Count == 0)
                {
                    // An empty result list means no port was tried at all, which gets its own
                    // message instead of a failure summary.
                    ProtocolStatusText.Text = results.Count == 0
                        ? "✕ У Windows немає доступного COM-порту для перевірки."
                        : "✕ РРО не відповів. " + SummarizeFailures(results);
                    ProgressText.Text = "Перевірте на РРО: 218 → USB → «ПК» та 204 → «OFF-LINE».";
                    return;
                }

                SelectedProbe = successful[0];
                ProtocolStatusText.Text = "✓ " + SelectedProbe.Display;
                UseSettingsButton.IsEnabled = true;
                ProgressText.Text = "Підключення готове. Натисніть «Використати налаштування».";
            }
            catch (Exception ex)
            {
                // Any exception from inspection or probing ends here. SelectedProbe stays null, so
                // the use-settings button stays disabled.
                ProtocolStatusText.Text = "✕ Помилка перевірки: " + ex.Message;
                ProgressText.Text = "Жодних фіскальних команд не виконано.";
            }
            finally
            {
                // Passing ProgressText.Text back keeps whichever message the branch above set.
                SetBusy(false, ProgressText.Text);
            }
        }

        private void RenderInspection(MiniT400WindowsInspection inspection)
        {
            WindowsStatusText.Text =
                (inspection.IsSupportedWindows ? "✓ " : "⚠ ") +
                (string.IsNullOrWhiteSpace(inspection.WindowsName) ? "Windows" : inspection.WindowsName) +
                " · " + inspection.WindowsVersion;

            var device = inspection.PreferredDevice;
            // The logged state is "MissingDevice" when no device was found, otherwise the
            // DriverState enum name.
            MiniT400WindowsDeviceService.LogWizardState(
                inspection,
                device,
                device == null ? "MissingDevice" : device.DriverState.ToString());
            // The repair panel shows whenever the preferred device is missing or its driver is not
            // ready.
            RepairDriverPanel.Visibility = device != null && device.DriverReady
                ? Visibility.Collapsed
                : Visibility.Visible;
            if (device == null)
            {
                UsbDeviceStatusText.Text = "✕ MINI-T400ME не знайдено (VID_FFFF / PID_0033 або PID_0005).";
                DriverStatusText.Text = inspection.InboxUsbserInfExists
                    ? "✓ Системний usbser.inf є у Windows і готовий до автоматичного підключення."
                    : "✕ Системний usbser.inf не знайдено.";
                ComPortStatusText.Text = "— COM-порт ще не створено.";
                RepairDriverButton.IsEnabled = inspection.InboxUsbserInfExists;
            }
            else
            {
                UsbDeviceStatusText.Text = (device.Present ? "✓ " : "⚠ Windows пам’ятає пристрій, але зараз він не підключений: ") +
                    (string.IsNullOrWhiteSpace(device.FriendlyName) ? "MINI-T400ME" : device.FriendlyName) +
                    " · " + device.DeviceId;
                if (device.DriverReady)
                {
                    DriverStatusText.Text = "✓ Підписаний " +
                        (string.IsNullOrWhiteSpace(device.DriverProvider) ? "системний драйвер" : device.DriverProvider) +
                        " · " + (string.IsNullOrWhiteSpace(device.DriverInfName) ? "usbser" : device.DriverInfName) +
                        (string.IsNullOrWhiteSpace(device.DriverVersion) ? string.Empty : " · " + device.DriverVersion);
                    ComPortStatusText.Text = "✓ " + device.ComPort + " готовий до роботи.";
                    RepairDriverButton.IsEnabled = false;
                }
                else
                {
                    // Each listed non-ready state gets its own message. Any other state falls to
                    // the generic default.
                    switch (device.DriverState)
                    {
                        case MiniT400DriverState.UnsignedThirdPartyDriver:
                            DriverStatusText.Text = "✕ Виявлено непідписаний сторонній драйвер. OutPOSt не використовуватиме його.";
                            break;
                        case MiniT400DriverState.UnsupportedDriver:
                            DriverStatusText.Text = "✕ Виявлено непідтримуваний драйвер " +
                                (string.IsNullOrWhiteSpace(device.DriverInfName) ? "(INF невідомий)." : device.DriverInfName + ".");
                            break;
                        case MiniT400DriverState.MetadataUnavailable:
                            DriverStatusText.Text = "⚠ Windows не надав метадані драйвера; безпечну перевірку не завершено.";
                            break;
                        case MiniT400DriverState.PnpError:
                            DriverStatusText.Text = "✕ Windows повідомляє помилку пристрою (код " +
                                device.ConfigManagerErrorCode.ToString() + ").";
                            break;
                        case MiniT400DriverState.DeviceDisconnected:
                            DriverStatusText.Text = "⚠ Пристрій зараз не підключений.";
                            break;
                        default:
                            DriverStatusText.Text = "⚠ Драйвер знайдено, але COM-інтерфейс ще не готовий.";
                            break;
                    }
                    ComPortStatusText.Text = string.IsNullOrWhiteSpace(device.ComPort)
                        ? "✕ Windows не створив COM-порт."
                        : "⚠ Знайдено " + device.ComPort + ", але драйвер ще не готовий.";
                    // SetBusy recomputes this button's state at the end of the run using the same
                    // conditions, so both places must change together.
                    RepairDriverButton.IsEnabled = inspection.InboxUsbserInfExists;
                }
            }

            DetailsText.Text = "Інтернет для usbser.inf не потрібний: драйвер входить до Windows 10/11. " +
                "OutPOSt не вимикає перевірку цифрових підписів і не встановлює старий непідписаний пакет MINI-TXX." +
                (string.IsNullOrWhiteSpace(inspection.Error) ? string.Empty : "\n\nДодаткова діагностика: " + inspection.Error);
        }

        /// <summary>
        /// The run's busy state is cleared by the finally even if the repair call throws.
        /// </summary>
        private async void RepairDriverButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var confirm = MessageBox.Show(
                this,
                "OutPOSt попросить права адміністратора і запустить системний PnPUtil. " +
                "До підключеного пристрою буде повторно застосовано лише підписаний Microsoft usbser.inf із папки Windows." +
                "\n\nПродовжити?",
                "Відновлення драйвера MINI-T400ME",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.Yes);
            if (confirm != MessageBoxResult.Yes) return;

            // Busy is set only after confirmation, so answering No changes nothing.
            SetBusy(true, "Очікую підтвердження Windows…");
            try
            {
                var result = await Task.Run(() => _windowsDevices.RepairWithWindowsInboxDriver())
                    .ConfigureAwait(true);
                ProgressText.Text = result.Message;
                // On failure or user cancel, the service message is shown with an Information icon
                // for a cancel and a Warning icon otherwise. No re-inspection follows in that
                // case.
                if (!result.Completed)
                {
                    MessageBox.Show(this,
                        result.Message,
                        "Драйвер MINI-T400ME",
                        MessageBoxButton.OK,
                        result.CanceledByUser ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    return;
                }
            }
            finally
            {
                SetBusy(false, ProgressText.Text);
            }

            // Runs after the finally has cleared _busy; otherwise InspectAndProbeAsync would
            // return at its guard and do nothing.
            await InspectAndProbeAsync(false).ConfigureAwait(true);
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await InspectAndProbeAsync(false).ConfigureAwait(true);
        }

        private async void FullSearchButton_OnClick(object sender, RoutedEventArgs e)
        {
            await InspectAndProbeAsync(true).ConfigureAwait(true);
        }

        private void UseSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Accepting needs a probe. Setting DialogResult on a window opened with ShowDialog
            // closes it and makes ShowDialog return true.
            if (SelectedProbe == null) return;
            DialogResult = true;
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false, leaving
            // SelectedProbe for the caller to ignore.
            Close();
        }

        private void SetBusy(bool busy, string message)
        {
            _busy = busy;
            RefreshButton.IsEnabled = !busy;
            FullSearchButton.IsEnabled = !busy;
            // Example: once the inspection finds the inbox INF but the device driver is not ready,
            // repair becomes enabled when busy ends. If the driver is ready, or the INF is
            // missing, repair stays disabled.
            RepairDriverButton.IsEnabled = !busy &&
                (_inspection == null || (_inspection.InboxUsbserInfExists &&
                    !(_inspection.PreferredDevice != null && _inspection.PreferredDevice.DriverReady)));
            // Keeps accept disabled during any run, then enables it only if that run stored a
            // probe.
            UseSettingsButton.IsEnabled = !busy && SelectedProbe != null;
            ProgressText.Text = message ?? string.Empty;
        }

        /// <summary>
        /// Builds the tail of the no-response message from the failed results.
        /// </summary>
        private static string SummarizeFailures(IReadOnlyCollection<MiniT400PortProbeResult> results)
        {
            // Busy ports take priority over the plain list and are matched on the exact
            // FailureKind text "Busy".
            var busyPorts = results
                .Where(x => x.FailureKind == "Busy")
                .Select(x => x.PortName)
                .Distinct()
                .ToArray();
            if (busyPorts.Length > 0)
                return "Порт зайнятий: " + string.Join(", ", busyPorts) + ".";

            // Blank port names are dropped. Distinct here uses the default case-sensitive
            // comparison.
            var ports = results
                .Select(x => x.PortName)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToArray();
            // Example: failures on COM3 and COM5, neither busy, give "Перевірено: COM3, COM5.".
            return ports.Length == 0
                ? "Немає доступних COM-портів."
                : "Перевірено: " + string.Join(", ", ports) + ".";
        }
    }
}
