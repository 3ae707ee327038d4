/*
 * Settings-screen handlers for the Accounting Connector (local gateway, Internet relay pairing,
 * history back-fill, payroll exchange), the network sync status panel and database backups, with
 * super-admin or permission checks gating every action. State reads go through
 * `_settingsReads.ReadAsync` with a version counter, and their results drive which buttons are
 * enabled. The last connector state read is cached in `_lastAccountingConnectorState`, so
 * busy/idle toggling can recompute button states without another read. History back-fill is two
 * steps: a preview stored in `_accountingHistoryPreview`, then an execute that consumes exactly
 * that preview. Backup actions run file work on a worker thread and report through `StatusText`
 * and message boxes.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.Accounting;
using OutPOSt.Models;
using OutPOSt.Security;
using QRCoder;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace OutPOSt.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Switches off only the Internet relay, after a confirmation whose default answer is No.
        /// It clears the pairing code, QR code and export link the relay would have used.
        /// </summary>
        private void DisableAccountingInternetRelayButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Non-super-admins, and builds where the relay feature is compiled out, get no effect
            // and no message.
            if (_currentUser == null || !_currentUser.IsSuperAdmin
                || !AccountingInternetRelayFeature.CompiledEnabled) return;
            if (MessageBox.Show(Window.GetWindow(this),
                "Вимкнути надсилання через Internet relay?\n\n" +
                "Локальний Gateway і підготовлений outbox залишаться робочими. Підключені ПК не видаляються; надсилання можна буде відновити новим кодом.",
                "Вимкнення Internet relay", MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            try
            {
                // The audit entry is written before the relay is switched off, so it is recorded
                // even if the switch throws.
                SecurityAudit.SensitiveAction(_currentUser, "AccountingInternetRelayDisable", null);
                // Only the UI fields are cleared here; the expiry timer may keep ticking, but its
                // tick does nothing once `_activeAccountingPairingCode` is null.
                _accountingConnectorLifecycle.SetInternetRelayEnabled(false);
                AccountingInternetPairingCodeText.Text = string.Empty;
                AccountingInternetPairingDetailsText.Text = string.Empty;
                _activeAccountingPairingCode = null;
                ExportAccountingPairingLinkButton.IsEnabled = false;
                AccountingPairingQrImage.Source = null;
                AccountingPairingQrPanel.Visibility = Visibility.Collapsed;
                AccountingInternetRelayStatusText.Text = "Internet relay вимкнений. Локальний Accounting Connector продовжує працювати.";
            }
            catch (Exception exception)
            {
                // On failure the pairing UI has already been partly cleared or left as it was,
                // depending on where the exception came from; only the status text reports it.
                AccountingInternetRelayStatusText.Text = "✕ Не вдалося вимкнути relay: " + exception.Message;
            }
        }

        /// <summary>
        /// With busy = true every relay button is disabled. With busy = false each button is
        /// recomputed from the cached connector state. Example: Enabled = true,
        /// InternetRelayEnabled = false and no active code enables Create, Refresh and Revoke, and
        /// leaves Export and Disable off.
        /// </summary>
        private void SetAccountingInternetButtonsBusy(bool busy)
        {
            bool eligible = !busy && _currentUser != null && _currentUser.IsSuperAdmin
                && AccountingInternetRelayFeature.CompiledEnabled;
            bool connectorEnabled = false;
            bool relayEnabled = false;
            // Before any state has been read, the cache is null and both flags stay false, so only
            // buttons that need neither remain off as well.
            if (eligible && _lastAccountingConnectorState != null)
            {
                connectorEnabled = _lastAccountingConnectorState.Enabled;
                relayEnabled = _lastAccountingConnectorState.InternetRelayEnabled;
            }
            CreateAccountingPairingCodeButton.IsEnabled = eligible && connectorEnabled;
            // Export also needs a pairing code to be held. Unlike
            // `DisplayAccountingConnectorState`, this check does not test the code's expiry.
            ExportAccountingPairingLinkButton.IsEnabled = eligible && connectorEnabled
                && _activeAccountingPairingCode != null;
            RefreshAccountingInternetGrantsButton.IsEnabled = eligible && connectorEnabled;
            RevokeAccountingInternetGrantButton.IsEnabled = eligible && connectorEnabled;
            // Disable depends on the relay flag alone, not on the connector being enabled.
            DisableAccountingInternetRelayButton.IsEnabled = eligible && relayEnabled;
        }

        /// <summary>
        /// Builds a read-only count of accounting events that are missing from a chosen start date.
        /// The result is kept as the only preview that Execute will accept.
        /// </summary>
        private async void PreviewAccountingHistoryButton_OnClick(object sender,
            RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            // Execute is disabled while the new preview builds, so the previous preview cannot be
            // run in the meantime.
            ExecuteAccountingHistoryButton.IsEnabled = false;
            AccountingHistoryStatusText.Text = "Формую read-only preview…";
            try
            {
                // The date is read from the picker on the UI thread before the work moves to the
                // thread pool.
                DateTime? fromDate = AccountingHistoryFromDatePicker.SelectedDate;
                _accountingHistoryPreview = await Task.Run(() =>
                    _accountingHistoryPreparation.Preview(fromDate));
                AccountingHistoryStatusText.Text = "Знайдено відсутніх подій: " + _accountingHistoryPreview.TotalCount +
                    " · продажі " + _accountingHistoryPreview.SaleCount +
                    " · повернення " + _accountingHistoryPreview.ReturnCount +
                    " · закупівлі " + _accountingHistoryPreview.PurchaseCount +
                    " · оплати постачальникам " + _accountingHistoryPreview.SupplierPaymentCount +
                    " · погашення боргів " + _accountingHistoryPreview.DebtPaymentCount +
                    " · касові рухи " + _accountingHistoryPreview.CashMovementCount +
                    ". SHA-256 preview: " + _accountingHistoryPreview.PreviewSha256;
                // Execute is offered only when the preview allows it and finds at least one event;
                // an empty preview leaves nothing to prepare.
                ExecuteAccountingHistoryButton.IsEnabled = _accountingHistoryPreview.CanExecute
                    && _accountingHistoryPreview.TotalCount > 0;
            }
            catch (Exception exception)
            {
                // A failed preview drops the previous one too, so Execute's null guard stops any
                // later run.
                _accountingHistoryPreview = null;
                AccountingHistoryStatusText.Text = "✕ Не вдалося створити preview: " +
                    exception.Message;
            }
        }

        /// <summary>
        /// Runs the preparation for exactly the preview the user confirmed. It reads nothing from
        /// the date picker again.
        /// </summary>
        private async void ExecuteAccountingHistoryButton_OnClick(object sender,
            RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin
                || _accountingHistoryPreview == null) return;
            // The count in the prompt comes from the stored preview, so the user confirms the same
            // number that will be passed to Execute.
            if (MessageBox.Show(Window.GetWindow(this), "Підготувати " +
                _accountingHistoryPreview.TotalCount + " подій за підтвердженим preview?" +
                "\n\nПеред зміною outbox буде створено й перевірено резервну копію. " +
                "Господарські документи не змінюються.", "Підготовка історії",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
            ExecuteAccountingHistoryButton.IsEnabled = false;
            AccountingHistoryStatusText.Text = "Створюю резервну копію та події…";
            try
            {
                // The confirmed preview is copied to a local before the await, so the background
                // call uses that object even if the field changes.
                AccountingHistoryPreview approved = _accountingHistoryPreview;
                SecurityAudit.SensitiveAction(_currentUser, "AccountingHistoryPrepare",
                    "Preview=" + approved.PreviewId + "; Count=" + approved.TotalCount);
                AccountingHistoryPreparationResult result = await Task.Run(() =>
                    _accountingHistoryPreparation.Execute(approved, _currentUser.Id));
                // The preview is discarded after both success and failure, so each preview can be
                // executed at most once; another run needs a new preview.
                _accountingHistoryPreview = null;
                AccountingHistoryStatusText.Text = "✓ Створено подій: " +
                    result.CreatedEventCount + ". SHA-256: " + result.ResultSha256 +
                    ". Перевірена копія: " + result.BackupPath;
                // Reloads the connector state so the outbox counts reflect the new events.
                RefreshAccountingConnector();
            }
            catch (Exception exception)
            {
                _accountingHistoryPreview = null;
                AccountingHistoryStatusText.Text = "✕ Підготовку скасовано: " +
                    exception.Message;
            }
        }

        /// <summary>
        /// Counts the payroll settlements to send, asks for confirmation, then enables the exchange
        /// and prepares snapshots for that count.
        /// </summary>
        private async void EnableAccountingPayroll_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            var button = sender as Button;
            // The clicked button is found through sender, and is re-enabled in finally on every
            // path, including when the user answers No, because that return is inside the try.
            if (button != null) button.IsEnabled = false;
            try
            {
                int count = await Task.Run(() =>
                    AccountingPayrollBridge.PreviewCount(_currentUser));
                if (MessageBox.Show(
                    "Спочатку оновіть Бухгалтерію до 1.0.1 або новішої.\n\n" +
                    "Передати поточні стани " + count + " зарплатних розрахунків і ввімкнути передачу нових?\n\n" +
                    "Робочі розрахунки, гроші в касі та залишки не змінюються. Повторних виплат не буде.",
                    "Обмін зарплатними розрахунками", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The count from the preview is passed on, so preparation works from the number
                // the user agreed to.
                int prepared = await Task.Run(() =>
                    AccountingPayrollBridge.EnableAndPrepare(_currentUser, count));
                AccountingPayrollStatusText.Text = "Увімкнено · нових знімків підготовлено: " + prepared + ". У Бухгалтерії відкрийте «Зв’язок з OutPOSt → Зарплатня OutPOSt».";
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Зарплатний обмін",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { if (button != null) button.IsEnabled = true; }
        }


        /// <summary>
        /// Turns off the payroll exchange right away with no confirmation. It runs on the UI
        /// thread; errors are shown as a warning box.
        /// </summary>
        private void DisableAccountingPayroll_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            try
            {
                AccountingPayrollBridge.Disable(_currentUser);
                AccountingPayrollStatusText.Text = "Вимкнено. Уже підготовлені події та історія збережені.";
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Зарплатний обмін",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Starts the async refresh and discards its task and bool result, for callers that cannot
        /// await.
        /// </summary>
        private void RefreshAccountingConnector()
        {
            RefreshAccountingConnectorAsync();
        }

        /// <summary>
        /// Reads connector state and payroll status off the UI and shows them. It returns true
        /// without reading when the user is not a super admin; otherwise it returns the bool from
        /// `_settingsReads.ReadAsync`.
        /// </summary>
        private async Task<bool> RefreshAccountingConnectorAsync()
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return true;
            // Each call takes a new version number. If call A gets 5 and call B gets 6, A
            // finishing first leaves the panel disabled because 5 ≠ 6, and only B's finish
            // re-enables it.
            int version = ++_accountingReadVersion;
            AccountingConnectorStatusText.Text = "Завантаження стану підключення…";
            AccountingPanel.IsEnabled = false;
            try
            {
                // The first delegate gathers both values in one anonymous object. The second
                // applies them to the UI, and the third writes the error message to the status
                // line.
                return await _settingsReads.ReadAsync("Accounting", () => new
                {
                    State = _accountingConnectorLifecycle.GetState(),
                    PayrollEnabled = AccountingPayrollBridge.IsEnabled()
                }, data =>
                {
                    DisplayAccountingConnectorState(data.State);
                    AccountingPayrollStatusText.Text = data.PayrollEnabled
                        ? "Зарплатний обмін увімкнено · Бухгалтерія 1.0.1+."
                        : "Зарплатний обмін вимкнено.";
                }, error => AccountingConnectorStatusText.Text = "✕ " + error.Message);
            }
            finally
            {
                if (version == _accountingReadVersion) AccountingPanel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Caches the state for `SetAccountingInternetButtonsBusy`, fills the connector fields and
        /// sets every connector button's enabled state from the state and the user's role.
        /// </summary>
        private void DisplayAccountingConnectorState(AccountingConnectorState state)
        {
            _lastAccountingConnectorState = state;
            // A held pairing code is dropped if the connector is off, the code has expired, or the
            // installation, store or gateway it was issued for no longer matches. The store and
            // gateway ids are compared case-insensitively.
            if (_activeAccountingPairingCode != null
                && (!state.Enabled || !HasCurrentAccountingPairingCode()
                    || state.SourceInstallationId != _activeAccountingPairingCode.SourceInstallationId
                    || !string.Equals(state.StoreGlobalId, _activeAccountingPairingCode.StoreGlobalId, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(state.GatewayInstanceId, _activeAccountingPairingCode.GatewayInstanceId, StringComparison.OrdinalIgnoreCase)))
                ClearActiveAccountingPairingCode();
            AccountingEnabledText.Text = state.Enabled ? "Увімкнено" : "Вимкнено";
            // Known modes get labels, an unknown mode is shown as its raw value, and null is shown
            // as "Disabled". Example: "LanVpn", enabled, with autostart → "LAN / VPN · HTTPS ·
            // автозапуск Windows"; when disabled, no autostart suffix is added.
            AccountingModeText.Text =
                (state.Mode == "SamePc" ? "Цей ПК · loopback" :
                state.Mode == "LanVpn" ? "LAN / VPN · HTTPS" : (state.Mode ?? "Disabled"))
                + (state.Enabled ? (state.AutostartConfigured ? " · автозапуск Windows" : " · без автозапуску") : string.Empty);
            AccountingEndpointText.Text = state.EndpointUrl ?? "—";
            AccountingStoreNameText.Text = state.StoreName ?? "—";
            // An empty Guid shows a dash; otherwise the id uses hyphenated "D" format in upper
            // case.
            AccountingSourceIdText.Text = state.SourceInstallationId == Guid.Empty
                ? "—" : state.SourceInstallationId.ToString("D").ToUpperInvariant();
            AccountingStoreIdText.Text = string.IsNullOrWhiteSpace(state.StoreGlobalId)
                ? "—" : state.StoreGlobalId.ToUpperInvariant();
            AccountingProtocolText.Text = "Source Gateway v1 · " + (state.Mode == "SamePc"
                ? "loopback HTTP (TLS не потрібен)" : "HTTPS обов’язковий");
            AccountingOutboxText.Text = state.OutboxEventCount + " рядків · останній ID " + state.OutboxMaxId;
            DateTimeOffset parsedRequest;
            // The last-request time is stored as text; a null or unparseable value shows "ще не
            // було" instead of throwing.
            AccountingLastRequestText.Text = DateTimeOffset.TryParse(state.LastSuccessfulRequestAtUtc, out parsedRequest)
                ? parsedRequest.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : "ще не було";
            AccountingAuthenticatedClientsGrid.ItemsSource = state.ConnectedClients;
            // Relay buttons and text are touched only while the relay card is visible; otherwise
            // they keep their previous values.
            if (AccountingInternetRelayCard.Visibility == Visibility.Visible)
            {
                AccountingInternetRelayStatusText.Text = state.InternetRelayEnabled
                    ? "Internet relay увімкнений; оновіть список, щоб перевірити підключені ПК."
                    : "Internet relay вимкнений.";
                bool eligible = _currentUser != null && _currentUser.IsSuperAdmin
                    && AccountingInternetRelayFeature.CompiledEnabled;
                CreateAccountingPairingCodeButton.IsEnabled = eligible && state.Enabled;
                ExportAccountingPairingLinkButton.IsEnabled = eligible && state.Enabled
                    && HasCurrentAccountingPairingCode();
                RefreshAccountingInternetGrantsButton.IsEnabled = eligible && state.Enabled;
                RevokeAccountingInternetGrantButton.IsEnabled = eligible && state.Enabled;
                DisableAccountingInternetRelayButton.IsEnabled = eligible && state.InternetRelayEnabled;
            }
            // The check mark appears only when the local health check passed. A null message falls
            // back to enabled/disabled text, and a last error is added only when it is not blank.
            AccountingConnectorStatusText.Text = (state.LocalHealthPassed ? "✓ " : string.Empty)
                + (state.Message ?? (state.Enabled ? "Gateway увімкнено." : "Gateway вимкнено."))
                + (string.IsNullOrWhiteSpace(state.LastError) ? string.Empty : " Остання помилка: " + state.LastError);
            bool eligibleUser = _currentUser != null && _currentUser.IsSuperAdmin;
            EnableAccountingConnectorButton.IsEnabled = eligibleUser && !state.Enabled;
            TestAccountingConnectorButton.IsEnabled = eligibleUser && state.Enabled;
            RotateAccountingConnectorTokenButton.IsEnabled = eligibleUser && state.Enabled;
            // Rebind depends on Configured rather than Enabled, so it is available for a
            // configured gateway that is currently off.
            RebindAccountingConnectorButton.IsEnabled = eligibleUser && state.Configured;
            DisableAccountingConnectorButton.IsEnabled = eligibleUser && state.Enabled;
            CreateAccountingConnectorDiagnosticsButton.IsEnabled = eligibleUser;
            InspectAccountingLanVpnButton.IsEnabled = eligibleUser;
            // The mode is compared case-sensitively here, unlike the store and gateway ids above.
            // This decides both the activate button's label and whether the LAN/VPN link can be
            // exported.
            bool lanActive = state.Enabled && string.Equals(state.Mode, "LanVpn", StringComparison.Ordinal);
            ActivateAccountingLanVpnButton.Content = lanActive
                ? "Оновити LAN/VPN (UAC)" : "Увімкнути LAN/VPN (UAC)";
            ActivateAccountingLanVpnButton.IsEnabled = eligibleUser;
            ExportAccountingLanVpnLinkButton.IsEnabled = eligibleUser && state.Enabled
                && string.Equals(state.Mode, "LanVpn", StringComparison.Ordinal);
        }


        /// <summary>
        /// A code counts as current only while its UTC expiry is strictly later than now; at the
        /// exact expiry instant it is already treated as expired.
        /// </summary>
        private bool HasCurrentAccountingPairingCode()
        {
            return _activeAccountingPairingCode != null
                && _activeAccountingPairingCode.ExpiresAtUtc > DateTime.UtcNow;
        }

        /// <summary>
        /// Timer handler that expires a held code once its time has passed; with no code held it
        /// does nothing.
        /// </summary>
        private void AccountingPairingExpiryTimer_OnTick(object sender, EventArgs e)
        {
            if (_activeAccountingPairingCode != null && !HasCurrentAccountingPairingCode())
                ExpireActiveAccountingPairingCode();
        }

        private void ExpireActiveAccountingPairingCode()
        {
            ClearActiveAccountingPairingCode();
            AccountingInternetRelayStatusText.Text = "Строк дії одноразового коду завершився. Створіть новий код для підключення.";
            // The warning colour is set as a resource reference, so it follows the brush if the
            // theme resource changes.
            AccountingInternetRelayStatusText.SetResourceReference(TextBlock.ForegroundProperty,
                "WarningBrush");
        }

        /// <summary>
        /// Stops the expiry timer first, then removes the held code and hides everything that
        /// displayed it.
        /// </summary>
        private void ClearActiveAccountingPairingCode()
        {
            _accountingPairingExpiryTimer.Stop();
            _activeAccountingPairingCode = null;
            AccountingInternetPairingCodeText.Text = string.Empty;
            AccountingInternetPairingDetailsText.Text = string.Empty;
            ExportAccountingPairingLinkButton.IsEnabled = false;
            AccountingPairingQrImage.Source = null;
            AccountingPairingQrPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Busy disables every connector and relay button directly. Not busy re-enables nothing by
        /// itself; it starts a state reload, and `DisplayAccountingConnectorState` then sets each
        /// button from fresh data.
        /// </summary>
        private void SetAccountingConnectorButtonsBusy(bool busy)
        {
            if (busy)
            {
                EnableAccountingConnectorButton.IsEnabled = false;
                TestAccountingConnectorButton.IsEnabled = false;
                RotateAccountingConnectorTokenButton.IsEnabled = false;
                RebindAccountingConnectorButton.IsEnabled = false;
                DisableAccountingConnectorButton.IsEnabled = false;
                CreateAccountingConnectorDiagnosticsButton.IsEnabled = false;
                InspectAccountingLanVpnButton.IsEnabled = false;
                ActivateAccountingLanVpnButton.IsEnabled = false;
                ExportAccountingLanVpnLinkButton.IsEnabled = false;
                SetAccountingInternetButtonsBusy(true);
            }
            else RefreshAccountingConnector();
        }

        private void RefreshNetworkFoundation()
        {
            RefreshNetworkFoundationAsync();
        }

        /// <summary>
        /// Same versioned read pattern as the connector refresh, applied to the network panel. A
        /// null user counts as not a super admin through the `!= true` test.
        /// </summary>
        private async Task<bool> RefreshNetworkFoundationAsync()
        {
            if (_currentUser?.IsSuperAdmin != true) return true;
            int version = ++_networkReadVersion;
            NetworkFoundationStatusText.Text = "Завантаження стану обміну…";
            NetworkPanel.IsEnabled = false;
            try
            {
                // The history summary is asked for relative to today's date, formatted as
                // yyyy-MM-dd with the invariant culture so the string does not depend on the
                // regional format.
                return await _settingsReads.ReadAsync("Network", () => new
                {
                    Status = _networkIdentityService.GetSnapshot(),
                    Settings = _cloudSyncSettingsService.Load(),
                    Enrolled = _cloudSyncSettingsService.IsEnrolled(),
                    History = new SyncRepository().GetHistoricalPendingSummary(
                        DateTime.Today.ToString("yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture))
                }, data =>
                {
                var status = data.Status;
                var settings = data.Settings;
                bool enrolled = data.Enrolled;
                var history = data.History;
                CloudServiceUrlText.Text = "https://outpost-sync-api.example";
                CloudSyncEnabledCheckBox.IsChecked = settings.Enabled;
                // If either backfill date is empty, both are reset to a 7-day range; a range the
                // user already set is kept.
                if (!CloudBackfillFromDatePicker.SelectedDate.HasValue
                    || !CloudBackfillToDatePicker.SelectedDate.HasValue)
                    SetCloudBackfillRange(7);
                NetworkCompanyText.Text = status.CompanyName + " (local id " + status.CompanyLocalId + ")";
                NetworkCompanyIdText.Text = status.CompanyGlobalId;
                NetworkStoreText.Text = status.StoreName + " (local id " + status.StoreLocalId + ")";
                NetworkStoreIdText.Text = status.StoreGlobalId;
                NetworkDeviceText.Text = status.DeviceName;
                NetworkDeviceIdText.Text = status.DeviceId;
                NetworkSchemaText.Text = status.SchemaVersion;
                // Transport shows as on only when sync is enabled in settings and the PC is
                // enrolled; enabled but not enrolled shows "ВИМКНЕНО".
                NetworkFoundationStatusText.Text = "Transport: " + (settings.Enabled && enrolled
                    ? "УВІМКНЕНО" : "ВИМКНЕНО") + " · Protocol v" + status.ProtocolVersion +
                    " · Outbox capture: " + (status.OutboxCaptureEnabled ? "ON" : "OFF") +
                    " · GlobalId: " + status.IdentityCount +
                    " · Outbox: " + status.OutboxTotalCount + " (pending "
                    + status.PendingOutboxCount + ", retry " + status.RetryOutboxCount
                    + ", failed " + status.FailedOutboxCount + ") · Inbox: " + status.InboxCount + ".";
                string lastPush = status.LastPushAtUtc.HasValue
                    ? status.LastPushAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
                    : "ще не було";
                // Item1 is the number of days still pending and Item2 is the oldest of them. Zero
                // pending days shows that every completed day is confirmed.
                CloudSyncStatusText.Text = enrolled
                    ? "ПК підключено · фонове оновлення " + (settings.Enabled ? "увімкнено" : "вимкнено") +
                      " · остання успішна передача: " + lastPush +
                      " · історія: " + (history.Item1 == 0
                        ? "усі завершені дні підтверджено"
                        : history.Item1 + " дн. очікує, найстаріший " + history.Item2) +
                      (string.IsNullOrWhiteSpace(status.LastError)
                        ? string.Empty : " · остання помилка: " + status.LastError)
                    : "ПК ще не підключено. Створіть одноразовий код у вебкабінеті та введіть його вище.";
                }, error => NetworkFoundationStatusText.Text =
                    "Не вдалося прочитати стан обміну: " + error.Message);
            }
            finally
            {
                if (version == _networkReadVersion) NetworkPanel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the data folder and the local network-share settings; a null path is shown as an
        /// empty box.
        /// </summary>
        private void LoadLocalSettings()
        {
            DataFolderText.Text = AppPaths.DataDirectory;
            var settings = _settingsService.Load();
            NetworkEnabledCheckBox.IsChecked = settings.NetworkEnabled;
            NetworkPathTextBox.Text = settings.NetworkPath ?? string.Empty;
        }

        /// <summary>
        /// Starts reloading the backup list without awaiting it.
        /// </summary>
        public void Refresh()
        {
            RefreshBackupsAsync();
        }

        /// <summary>
        /// Checks Google Drive in three stages: credentials imported, token present, then a live
        /// status call. Each earlier failure stops with its own message. Exceptions are shown in
        /// the status text, not thrown.
        /// </summary>
        private async Task RefreshGoogleStatusAsync()
        {
            try
            {
                var settings = _settingsService.Load();
                if (!_googleDrive.HasCredentials)
                {
                    GoogleDriveStatusText.Text = "Не налаштовано: імпортуйте credentials.json типу Desktop app.";
                    // Without credentials the connect button is disabled; in every later stage it
                    // stays enabled.
                    ConnectGoogleButton.IsEnabled = false;
                    return;
                }

                ConnectGoogleButton.IsEnabled = true;
                if (!_googleDrive.HasToken)
                {
                    GoogleDriveStatusText.Text = "OAuth credentials імпортовано. Google-акаунт ще не підключено.";
                    return;
                }

                GoogleDriveStatusText.Text = "Перевірка Google Drive...";
                var status = await _googleDrive.GetStatusAsync();
                if (!status.Connected)
                {
                    // `HasToken` is read again after the status call. Auto-duplication is switched
                    // off and saved only if the token is gone by then and the setting was on.
                    if (!_googleDrive.HasToken && settings.GoogleDriveEnabled)
                    {
                        settings.GoogleDriveEnabled = false;
                        _settingsService.Save(settings);
                    }
                    GoogleDriveStatusText.Text = "Підключення потребує уваги: " + status.Message;
                    return;
                }

                // A blank account e-mail falls back to a generic "connected" label.
                string account = string.IsNullOrWhiteSpace(status.AccountEmail)
                    ? "Google-акаунт підключено"
                    : status.AccountEmail;
                string lastBackup = status.LastBackupAt.HasValue
                    ? status.LastBackupAt.Value.ToString("dd.MM.yyyy HH:mm:ss")
                    : "ще немає";
                GoogleDriveStatusText.Text = account + " · копій у Drive: " +
                    status.RemoteBackupCount + " · остання: " + lastBackup +
                    (settings.GoogleDriveEnabled ? " · автодублювання увімкнено" : " · автодублювання вимкнено");
            }
            catch (Exception exception)
            {
                GoogleDriveStatusText.Text = "Google Drive недоступний: " + exception.Message;
            }
        }
        private async void CreateBackupButton_OnClick(object sender, RoutedEventArgs e)
        {
            await CreateBackupAsync();
        }

        /// <summary>
        /// Checks permission, builds and verifies a local backup on a worker thread, then pushes
        /// pending remote copies. The text that push returns is shown to the user in the final
        /// message.
        /// </summary>
        private async Task CreateBackupAsync()
        {
            if (!RequirePermission("backups.manage", "створення резервної копії")) return;
            try
            {
                StatusText.Text = "Створення копії...";
                var backup = await Task.Run(() => _backupService.CreateManualBackup());
                string syncResult = await _backupService.SyncPendingRemoteCopiesAsync();
                // The list refresh is started without awaiting, so the grid may update after the
                // message box appears.
                Refresh();
                await RefreshGoogleStatusAsync();
                StatusText.Text = "Створено: " + backup.CreatedAt.ToString("HH:mm:ss");
                MessageBox.Show("Резервну копію створено і перевірено.\n\n" + backup.FilePath + "\n\n" + syncResult,
                    "Резервна копія", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                StatusText.Text = "Помилка створення копії";
                MessageBox.Show("Не вдалося створити резервну копію.\n\n" + exception.Message,
                    "Резервна копія", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves a backup to a path the user chooses; the suggested name carries the current local
        /// time and defaults to .zip.
        /// </summary>
        private async void SaveAsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "збереження резервної копії в інше місце")) return;
            var dialog = new SaveFileDialog
            {
                Title = "Зберегти резервну копію OutPOSt",
                Filter = "Стиснена копія OutPOSt (*.zip)|*.zip|База OutPOSt (*.db)|*.db|Усі файли (*.*)|*.*",
                FileName = "OutPOSt_BACKUP_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip",
                AddExtension = true,
                DefaultExt = ".zip"
            };
            // Cancelling the dialog returns before any status text changes.
            if (dialog.ShowDialog() != true) return;

            try
            {
                StatusText.Text = "Копіювання...";
                var backup = await Task.Run(() => _backupService.CreateBackupAt(dialog.FileName));
                StatusText.Text = "Копію збережено";
                MessageBox.Show("Копію збережено і перевірено.\n\n" + backup.FilePath, "Резервна копія",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                StatusText.Text = "Помилка копіювання";
                MessageBox.Show("Не вдалося зберегти копію.\n\n" + exception.Message, "Резервна копія",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs an integrity check on the backup selected in the grid. The exact result "ok", in
        /// any letter case, counts as sound; any other text is shown to the user as the failure
        /// detail.
        /// </summary>
        private async void VerifyButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.view", "перевірка резервної копії")) return;
            var backup = BackupsGrid.SelectedItem as BackupInfo;
            if (backup == null)
            {
                MessageBox.Show("Оберіть резервну копію зі списку.", "Перевірка копії");
                return;
            }
            try
            {
                StatusText.Text = "Перевірка...";
                string result = await Task.Run(() => _backupService.VerifyBackup(backup.FilePath));
                string integrity = string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase)
                    ? "Справна"
                    : "Помилка";
                // The result is written to the selected grid item, so the list shows it without a
                // reload; an exception marks the item as failed too.
                backup.IntegrityStatus = integrity;
                StatusText.Text = integrity;
                MessageBox.Show(integrity == "Справна"
                    ? "Резервна копія справна.\n\nSQLite integrity_check: ok"
                    : "Резервна копія не пройшла перевірку.\n\n" + result,
                    "Перевірка копії", MessageBoxButton.OK,
                    integrity == "Справна" ? MessageBoxImage.Information : MessageBoxImage.Error);
            }
            catch (Exception exception)
            {
                backup.IntegrityStatus = "Помилка";
                StatusText.Text = "Помилка перевірки";
                MessageBox.Show("Не вдалося перевірити резервну копію.\n\n" + exception.Message, "Перевірка копії",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Both restore entry points check the same permission and then pass a file path to
        /// `Restore`; this one takes the path from the selected grid row.
        /// </summary>
        private void RestoreSelectedButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "відновлення робочої бази з резервної копії")) return;
            var backup = BackupsGrid.SelectedItem as BackupInfo;
            if (backup == null)
            {
                MessageBox.Show("Оберіть резервну копію зі списку.", "Відновлення");
                return;
            }
            Restore(backup.FilePath);
        }

        private void RestoreFromFileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "відновлення робочої бази з файлу")) return;
            var dialog = new OpenFileDialog
            {
                Title = "Вибрати резервну копію OutPOSt",
                Filter = "Резервні копії OutPOSt (*.zip;*.db)|*.zip;*.db|ZIP (*.zip)|*.zip|База (*.db)|*.db|Усі файли (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            // Only a confirmed dialog leads to a restore; the filter lists .zip and .db first but
            // still allows any file.
            if (dialog.ShowDialog() == true) Restore(dialog.FileName);
        }
    }
}
