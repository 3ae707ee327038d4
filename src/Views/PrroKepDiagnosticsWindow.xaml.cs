/*
 * Shows a diagnostics window for Native PRRO signing-key (KEP) sessions. It lists active fiscal
 * profiles, runs an explicit probe of the local IIT library, and arms or disarms a time-limited
 * key session through PrroIitEusignRuntime. Probe results live in _probe, while the session state
 * is read back from the runtime into _snapshot. After each action, Render redraws the probe,
 * session and safety panels and then recomputes which buttons are enabled. Viewing requires the
 * prro.view permission, and Arm, Disarm and the TTL choice are enabled only with prro.manage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.Prro;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroKepDiagnosticsWindow : Window
    {
        private readonly User _user;
        /// <summary>
        /// Loads profile rows for the grid and decides, through CanArm, whether arming is allowed.
        /// </summary>
        private readonly PrroKepDiagnosticsService _service = new PrroKepDiagnosticsService();
        /// <summary>
        /// Captured once in the constructor. A permission change takes effect only when the window
        /// is reopened.
        /// </summary>
        private readonly bool _canManage;
        private readonly bool _modernInterface;

        private List<PrroKepDiagnosticsProfileRow> _profiles = new List<PrroKepDiagnosticsProfileRow>();
        /// <summary>
        /// Null until the Probe button succeeds. After a failed probe it is set back to null, so
        /// Arm stays blocked until a new probe runs.
        /// </summary>
        private PrroIitEusignNativeProbe _probe;
        /// <summary>
        /// Cached session state from the runtime. RenderSnapshot overwrites it on every Render, so
        /// a value assigned just before Render is replaced by the runtime's current snapshot.
        /// </summary>
        private PrroIitEusignArmSnapshot _snapshot;

        /// <summary>
        /// Combo-box entry that pairs a TTL in minutes with its display label.
        /// </summary>
        private sealed class TtlChoice
        {
            public TtlChoice(int minutes, string label)
            {
                Minutes = minutes;
                Label = label;
            }

            public int Minutes { get; private set; }
            public string Label { get; private set; }
        }

        public PrroKepDiagnosticsWindow(User user)
        {
            _user = user ?? throw new ArgumentNullException("user");
            // The view permission is demanded before any UI is built.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО КЕП diagnostics");
            _canManage = PermissionService.Has(_user, "prro.manage");

            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            TtlBox.ItemsSource = new[]
            {
                new TtlChoice(5, "5 хвилин"),
                new TtlChoice(10, "10 хвилин"),
                new TtlChoice(15, "15 хвилин"),
                new TtlChoice(30, "30 хвилин")
            };
            // Selects 10 minutes as the default TTL. If nothing ends up selected,
            // ArmButton_OnClick also falls back to 10.
            TtlBox.SelectedValue = 10;
            PermissionText.Text = _canManage
                ? "Права: prro.view + prro.manage. Probe, Arm і Disarm доступні."
                : "Права: тільки prro.view. Probe доступний; Arm/Disarm заблоковані.";

            // Profiles load only once the window is shown, not in the constructor.
            Loaded += delegate { ReloadLocal(); };
        }

        /// <summary>
        /// In the modern interface mode, swaps in shared resource styles. In the classic mode, the
        /// XAML look is left untouched.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            KepDiagnosticsPage.Background = background;
            KepDiagnosticsPage.Margin = (Thickness)FindResource("ModernPageMargin");
            KepDiagnosticsTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            KepDiagnosticsSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;

            foreach (var card in new[] { KepDiagnosticsSafetyCard, KepProbeCard, KepSessionCard, KepGatesCard })
                card.Style = FindResource("ModernSurfaceStyle") as Style;

            ProfilesGrid.Style = FindResource("ModernDataGridStyle") as Style;
            ProfilesGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            ProfilesGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            ProfilesGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            ProbeButton.Style = FindResource("ModernButtonStyle") as Style;
            ArmButton.Style = FindResource("ModernButtonStyle") as Style;
            DisarmButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            CopyButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        private PrroKepDiagnosticsProfileRow SelectedProfile
        {
            get { return ProfilesGrid.SelectedItem as PrroKepDiagnosticsProfileRow; }
        }

        private void ReloadLocal()
        {
            // Saves the selected profile's ID before ItemsSource is replaced, so the same profile
            // can be selected again after the reload.
            long? selectedId = SelectedProfile == null ? (long?)null : SelectedProfile.FiscalProfileId;
            try
            {
                _profiles = _service.LoadActiveNativeProfiles();
                ProfilesGrid.ItemsSource = _profiles;

                if (selectedId.HasValue)
                {
                    // Matches on FiscalProfileId rather than object identity, because the reload
                    // produces new row objects.
                    var reselected = _profiles.FirstOrDefault(delegate(PrroKepDiagnosticsProfileRow x)
                    {
                        return x.FiscalProfileId == selectedId.Value;
                    });
                    if (reselected != null)
                        ProfilesGrid.SelectedItem = reselected;
                }
                // Falls back to the first row when the earlier profile is gone or nothing was
                // selected. With an empty list, nothing is selected.
                if (ProfilesGrid.SelectedItem == null && _profiles.Count > 0)
                    ProfilesGrid.SelectedIndex = 0;

                // Fetches only the runtime's session snapshot here. The IIT probe is never run
                // automatically.
                _snapshot = PrroIitEusignRuntime.GetSnapshot();
                Render();
                StatusText.Text = _profiles.Count == 0
                    ? "Активні профілі provider_type=OutPOStPRRO не знайдено."
                    : "Локальні дані оновлено. Probe IIT виконується тільки явною кнопкою.";
            }
            catch (Exception ex)
            {
                // On a load failure, Arm and Disarm are disabled directly without a Render, so the
                // other panels keep their previous content.
                StatusText.Text = "Не вдалося завантажити Native ПРРО профілі: " + ex.Message;
                ArmButton.IsEnabled = false;
                DisarmButton.IsEnabled = false;
            }
        }

        private void ProbeButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a probe is already running. The finally block re-enables the
            // button in every outcome.
            if (!ProbeButton.IsEnabled) return;
            try
            {
                ProbeButton.IsEnabled = false;
                StatusText.Text = "Перевіряю локальну IIT EUSignCP.dll. ДПС не викликається.";
                _probe = PrroIitEusignRuntime.ProbeNativeBoundary();
                Render();
                StatusText.Text = _probe != null && _probe.IsUsableBoundary
                    ? "IIT boundary PASS. Перевірте шлях/версію/SHA-256 перед Arm."
                    : "IIT boundary BLOCKED: " + (_probe == null ? "немає результату." : _probe.Message);
            }
            catch (Exception ex)
            {
                // Clears any earlier PASS after an exception, so CanArm cannot rely on a stale
                // probe.
                _probe = null;
                StatusText.Text = "IIT probe error: " + ex.Message;
                Render();
            }
            finally
            {
                ProbeButton.IsEnabled = true;
            }
        }

        private void ArmButton_OnClick(object sender, RoutedEventArgs e)
        {
            var profile = SelectedProfile;
            // Checks the gate again at click time instead of trusting the button state. CanArm
            // receives the selected profile, the last probe and the manage flag.
            if (!PrroKepDiagnosticsService.CanArm(profile, _probe, _canManage))
            {
                StatusText.Text = "Arm недоступний: потрібні prro.manage, валідний профіль та PASS Probe IIT.";
                return;
            }

            // A null selection falls back to 10 minutes, so for example TimeSpan.FromMinutes(10)
            // is passed to the runtime.
            int ttlMinutes = Convert.ToInt32(TtlBox.SelectedValue ?? 10);
            // The default button is No, so pressing Enter on the warning does not arm the session.
            var confirm = MessageBox.Show(
                this,
                "OutPOSt відкриє офіційне вікно IIT для вибору КЕП.\n\n" +
                "Після вибору буде локально перевірено:\n" +
                "• власника КЕП проти вибраного ФОП/юр. особи;\n" +
                "• sign→verify тимчасових діагностичних байтів;\n" +
                "• той самий сертифікат підписанта.\n\n" +
                "Жодного lastChk/statusRro/sendChk і жодного іншого запиту до ДПС не буде.\n\n" +
                "Профіль: " + profile.ProfileDisplay + "\n" +
                "ФН: " + profile.FiscalNumber + "\n" +
                "ІПН/ЄДРПОУ: " + profile.TaxIdMasked + "\n" +
                "TTL: " + ttlMinutes + " хв.\n\n" +
                "Продовжити?",
                "Native ПРРО · Arm КЕП",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // Both buttons are disabled while the interactive IIT dialog and its checks run,
                // which prevents a second Arm or a Probe from starting meanwhile.
                ArmButton.IsEnabled = false;
                ProbeButton.IsEnabled = false;
                StatusText.Text = "Очікую IIT та виконую локальні identity/sign→verify gates…";
                _snapshot = PrroIitEusignRuntime.ArmProfileInteractive(
                    profile.FiscalProfileId,
                    TimeSpan.FromMinutes(ttlMinutes));
                StatusText.Text = _snapshot != null && _snapshot.IsArmed
                    ? "KEP ARM PASS. Це лише локальна сесія; ДПС не викликався."
                    : "KEP Arm не підтверджений.";
                Render();
            }
            catch (Exception ex)
            {
                // After an exception, re-reads the runtime state rather than keeping the previous
                // snapshot, which could be stale.
                _snapshot = PrroIitEusignRuntime.GetSnapshot();
                StatusText.Text = "KEP Arm BLOCKED: " + ex.Message;
                Render();
            }
            finally
            {
                ProbeButton.IsEnabled = true;
                // The Probe button is always re-enabled, but Arm and Disarm are recomputed from
                // the current profile, probe and snapshot.
                RefreshButtons();
            }
        }

        private void DisarmButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Guards against missing prro.manage even if the button was somehow enabled.
            if (!_canManage) return;
            try
            {
                PrroIitEusignRuntime.Disarm();
                _snapshot = PrroIitEusignRuntime.GetSnapshot();
                StatusText.Text = "КЕП session скинуто. Приватний ключ більше не вважається armed.";
                Render();
            }
            catch (Exception ex)
            {
                // On a Disarm failure there is no Render, so the panels still show the last
                // rendered session state.
                StatusText.Text = "Disarm error: " + ex.Message;
            }
        }

        private void ProfilesGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Render();
        }

        private void CopyButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The report is built from the current selection, probe and snapshot. Any of these
                // may be null, for example before a probe has run. Clipboard failures are caught
                // and shown as status text.
                Clipboard.SetText(PrroKepDiagnosticsService.BuildDiagnosticReport(SelectedProfile, _probe, _snapshot));
                StatusText.Text = "Diagnostics скопійовано. Повний ІПН/ЄДРПОУ, PIN і приватний ключ у звіт не включаються.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося скопіювати diagnostics: " + ex.Message;
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { ReloadLocal(); }

        /// <summary>
        /// Escape closes the window and F5 reloads the profiles. Setting Handled keeps these keys
        /// from reaching the focused control.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                ReloadLocal();
            }
        }

        /// <summary>
        /// The order matters: RenderSnapshot refreshes _snapshot before RefreshButtons uses it to
        /// decide whether Disarm is enabled.
        /// </summary>
        private void Render()
        {
            RenderProbe();
            RenderSnapshot();
            RenderSafety();
            RefreshButtons();
        }

        private void RenderProbe()
        {
            if (_probe == null)
            {
                ProbeStateText.Text = "Ще не перевірено";
                DllPathText.Text = "—";
                DllEvidenceText.Text = "—";
                return;
            }

            // Prefixes the probe message with its verdict, for example "PASS · " followed by the
            // message. A null message is treated as empty.
            ProbeStateText.Text = (_probe.IsUsableBoundary ? "PASS · " : "BLOCKED · ") + (_probe.Message ?? string.Empty);
            DllPathText.Text = string.IsNullOrWhiteSpace(_probe.LoadedLibraryPath) ? "—" : _probe.LoadedLibraryPath;
            DllEvidenceText.Text = "version=" + (string.IsNullOrWhiteSpace(_probe.FileVersion) ? "—" : _probe.FileVersion)
                + " · sha256=" + (string.IsNullOrWhiteSpace(_probe.FileSha256) ? "—" : _probe.FileSha256);
        }

        private void RenderSnapshot()
        {
            // Always re-reads the snapshot from the runtime, so the display follows session expiry
            // or disarming done elsewhere.
            _snapshot = PrroIitEusignRuntime.GetSnapshot();
            // A missing or unarmed snapshot clears every session field and shows only the
            // snapshot's message, if there is one.
            if (_snapshot == null || !_snapshot.IsArmed)
            {
                SessionStateText.Text = "Не активна";
                IdentityText.Text = "—";
                CertificateText.Text = "—";
                CertificateEvidenceText.Text = "—";
                ExpiryText.Text = "—";
                SessionMessageText.Text = _snapshot == null ? "—" : (_snapshot.Message ?? "—");
                return;
            }

            SessionStateText.Text = "ARMED · profile #" + _snapshot.FiscalProfileId
                + " · identity=" + (_snapshot.IdentityVerified ? "PASS" : "FAIL")
                + " · local sign→verify=" + (_snapshot.LocalSmokeTestPassed ? "PASS" : "FAIL");
            IdentityText.Text = (_snapshot.MatchedCertificateField ?? "identity") + ": "
                + (_snapshot.ExpectedTaxIdMasked ?? "—") + " ↔ " + (_snapshot.CertificateTaxIdMasked ?? "—");
            CertificateText.Text = string.IsNullOrWhiteSpace(_snapshot.CertificateSubject) ? "—" : _snapshot.CertificateSubject;
            CertificateEvidenceText.Text = "serial=" + (string.IsNullOrWhiteSpace(_snapshot.CertificateSerial) ? "—" : _snapshot.CertificateSerial)
                + " · issuer=" + (string.IsNullOrWhiteSpace(_snapshot.CertificateIssuerCN) ? "—" : _snapshot.CertificateIssuerCN);
            // Converts the UTC expiry to local time for display in day.month.year form.
            ExpiryText.Text = _snapshot.ExpiresAtUtc.HasValue
                ? _snapshot.ExpiresAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
                : "—";
            SessionMessageText.Text = _snapshot.Message ?? "—";
        }

        /// <summary>
        /// Builds the gate summary one line per gate. The first two lines are fixed text, and the
        /// rest reflect the selected profile, the probe and the manage permission.
        /// </summary>
        private void RenderSafety()
        {
            var profile = SelectedProfile;
            var gates = new List<string>();
            gates.Add("ДПС network: BLOCKED для цього вікна.");
            gates.Add("Private key/PIN persistence: відсутнє.");
            gates.Add(profile == null
                ? "Profile: не вибрано."
                : ("Profile public identity: " + (profile.IdentityReady ? "PASS" : "BLOCKED") + " · " + profile.IdentityStatus));
            gates.Add(_probe == null
                ? "IIT boundary: не перевірено."
                : ("IIT boundary: " + (_probe.IsUsableBoundary ? "PASS" : "BLOCKED")
                    + (_probe.AppLocalLibraryRejected ? " · app-local DLL rejected" : string.Empty)));
            gates.Add("Arm permission: " + (_canManage ? "PASS (prro.manage)" : "BLOCKED (потрібне prro.manage)"));
            SafetyText.Text = string.Join("\n", gates);
        }

        private void RefreshButtons()
        {
            ArmButton.IsEnabled = PrroKepDiagnosticsService.CanArm(SelectedProfile, _probe, _canManage);
            // Disarm is enabled only with prro.manage and an armed snapshot. The TTL box follows
            // the manage permission alone, and Copy is always enabled.
            DisarmButton.IsEnabled = _canManage && _snapshot != null && _snapshot.IsArmed;
            TtlBox.IsEnabled = _canManage;
            CopyButton.IsEnabled = true;
        }
    }
}
