/*
 * Runs the administrator-only actions of the accounting connector settings: rotating its secret,
 * rebinding it to the current database, disabling it, building a diagnostics bundle, checking and
 * activating LAN/VPN access, exporting password-protected link files, and managing internet-relay
 * pairing codes and grants. Every click handler returns at once unless `_currentUser` is a super
 * admin. Blocking lifecycle calls run through `Task.Run`. The await then resumes on the WPF
 * dispatcher, so controls are updated only after the work ends. State-changing actions write a
 * `SecurityAudit` record. For most of them it is written before the lifecycle call; the two link
 * exports write it only after the file is saved. Shared fields tie the handlers together:
 * `_accountingConnectorLifecycle`, `_lastAccountingConnectorState`, and
 * `_activeAccountingPairingCode` with its expiry timer.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Xml.Serialization;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Infrastructure.Accounting;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Replaces the connector secret. It asks for confirmation, records the audit entry, runs
        /// the rotation on a worker thread and shows the resulting state. A failed local health
        /// check is then treated like any other failure, so it reaches the same error path.
        /// </summary>
        private async void RotateAccountingConnectorTokenButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }
            // The default button is No, so pressing Enter does not rotate. Any answer other than
            // Yes returns before the busy state is set, which is why this check sits outside the
            // try/finally.
            if (MessageBox.Show(
                Window.GetWindow(this),
                "Оновити секрет Accounting Connector?\n\nПопередній доступ буде " +
                "негайно відкликано. Підключену Бухгалтерію потрібно буде перепідключити.",
                "Оновлення секрету",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            SetAccountingConnectorButtonsBusy(true);
            try
            {
                // The audit entry is written before the rotation, so an attempt that throws is
                // still recorded.
                SecurityAudit.SensitiveAction(
                    _currentUser,
                    "AccountingConnectorRotateToken");
                // The rotation blocks, so it runs off the UI thread. After the await, execution is
                // back on the dispatcher, and `DisplayAccountingConnectorState` can touch
                // controls.
                AccountingConnectorState state = await Task.Run(
                    () => _accountingConnectorLifecycle.RotateToken());
                // The state is shown before the health check, so the panel reflects what the
                // rotation produced even when the check fails.
                DisplayAccountingConnectorState(state);
                // Turning a failed health check into an exception sends it through the catch
                // block, which sets the status line and shows an error box. When `LastError` is
                // null, a fixed fallback message is used.
                if (!state.LocalHealthPassed)
                {
                    throw new InvalidOperationException(
                        state.LastError ?? "Gateway не підтвердив новий секрет.");
                }
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Новий секрет створено та збережено через Windows DPAPI. " +
                    "Старий секрет більше не приймається.",
                    "OutPOSt Бухгалтерія",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // This status text is reused below as the message-box body, so the panel and the
                // dialog show identical wording.
                AccountingConnectorStatusText.Text = "✕ Не вдалося оновити секрет: " + ex.Message;
                MessageBox.Show(
                    Window.GetWindow(this),
                    AccountingConnectorStatusText.Text,
                    "OutPOSt Бухгалтерія",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, failure and health-check failure alike, so the buttons never
                // stay disabled.
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        /// <summary>
        /// Rebinds the connector to the database currently in use. It first asks for a preview of
        /// the old and new identities, shows them for confirmation, and only then audits and
        /// performs the rebind.
        /// </summary>
        private async void RebindAccountingConnectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }

            AccountingConnectorRebindPreview preview;
            try
            {
                // The preview also runs off the UI thread. If it fails, an error box is shown and
                // the handler returns before any busy state or audit entry exists.
                preview = await Task.Run(() => _accountingConnectorLifecycle.PreviewRebindToCurrentDatabase());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Не вдалося перевірити поточну базу.\n\n" + ex.Message,
                    "Переприв’язка Бухгалтерії",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // `Guid.Empty` means there is no previous source, shown as a dash. Otherwise the "D"
            // format gives the 36-character hyphenated form, which is then uppercased. The current
            // source below is always formatted, with no empty check.
            string oldSource = preview.PreviousSourceInstallationId == Guid.Empty
                ? "—"
                : preview.PreviousSourceInstallationId
                    .ToString("D", CultureInfo.InvariantCulture)
                    .ToUpperInvariant();
            string newSource = preview.CurrentSourceInstallationId
                .ToString("D", CultureInfo.InvariantCulture)
                .ToUpperInvariant();
            // Null store names and store IDs are shown as a dash. The warning paragraph is
            // inserted only when `IdentityChanged` is true.
            string details =
                "Переприв’язати Accounting Connector до поточної робочої бази?\n\n" +
                "Магазин: " + (preview.CurrentStoreName ?? "—") + "\n" +
                "Попередній Source ID: " + oldSource + "\n" +
                "Поточний Source ID: " + newSource + "\n" +
                "Попередній Store ID: " + (preview.PreviousStoreGlobalId ?? "—") + "\n" +
                "Поточний Store ID: " + (preview.CurrentStoreGlobalId ?? "—") + "\n\n" +
                (preview.IdentityChanged
                    ? "УВАГА: identity відрізняється. Переконайтеся, що це справді потрібна база.\n\n"
                    : string.Empty) +
                "Старий токен і Gateway ID буде відкликано. Базу, документи, резервні " +
                "копії та outbox не буде змінено.";
            // The icon becomes a warning instead of a question when the identity differs. The
            // default stays No either way.
            if (MessageBox.Show(
                    Window.GetWindow(this),
                    details,
                    "Контрольована переприв’язка",
                    MessageBoxButton.YesNo,
                    preview.IdentityChanged
                        ? MessageBoxImage.Warning
                        : MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            SetAccountingConnectorButtonsBusy(true);
            // This progress text stays until the lifecycle call returns. On failure, the catch
            // block replaces it.
            AccountingConnectorStatusText.Text =
                "Відкликаю старий доступ і перевіряю новий Gateway…";
            try
            {
                // The audit detail carries `IdentityChanged` and both source strings exactly as
                // displayed, so a missing previous source is recorded as the dash.
                SecurityAudit.SensitiveAction(
                    _currentUser,
                    "AccountingConnectorRebind",
                    "IdentityChanged=" + preview.IdentityChanged.ToString() +
                    "; OldSource=" + oldSource + "; NewSource=" + newSource);
                // The rebind runs on a worker thread, like the preview.
                AccountingConnectorState state = await Task.Run(
                    () => _accountingConnectorLifecycle.RebindToCurrentDatabase());
                DisplayAccountingConnectorState(state);
                // Same conversion as in rotation: a failed health test becomes an exception
                // handled by the catch block.
                if (!state.LocalHealthPassed)
                {
                    throw new InvalidOperationException(
                        state.LastError ?? "Новий Gateway не пройшов health test.");
                }

                MessageBox.Show(
                    Window.GetWindow(this),
                    "Переприв’язку завершено. Попередній токен відкликано; " +
                    "Бухгалтерію потрібно підключити повторно.",
                    "OutPOSt Бухгалтерія",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures here are reported only in the status text, without a message box.
                AccountingConnectorStatusText.Text =
                    "✕ Переприв’язку не завершено: " + ex.Message;
            }
            finally
            {
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        /// <summary>
        /// Turns off accounting access after a confirmation defaulting to No. It audits first, runs
        /// `Disable` on a worker thread, then redraws the panel through
        /// `RefreshAccountingConnector` instead of a returned state.
        /// </summary>
        private async void DisableAccountingConnectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }
            if (MessageBox.Show(
                Window.GetWindow(this),
                "Вимкнути доступ Бухгалтерії до цього OutPOSt?\n\nФоновий Gateway " +
                "зупиниться, manifest і захищений токен буде видалено. Продажі, " +
                "outbox та робоча база залишаться без змін.",
                "Вимкнення Accounting Connector",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            SetAccountingConnectorButtonsBusy(true);
            try
            {
                SecurityAudit.SensitiveAction(
                    _currentUser,
                    "AccountingConnectorDisable");
                await Task.Run(() => _accountingConnectorLifecycle.Disable());
                // This refresh is reached only when `Disable` did not throw.
                RefreshAccountingConnector();
            }
            catch (Exception ex)
            {
                // On failure the panel is not refreshed; only the status line changes.
                AccountingConnectorStatusText.Text = "✕ Не вдалося вимкнути Gateway: " + ex.Message;
            }
            finally
            {
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        /// <summary>
        /// Builds a support bundle. Only this button is disabled while it works, not the shared
        /// connector button set.
        /// </summary>
        private async void CreateAccountingConnectorDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }
            CreateAccountingConnectorDiagnosticsButton.IsEnabled = false;
            // Status is set before the audit call and the bundle work, so the user sees progress
            // at once.
            AccountingConnectorStatusText.Text = "Формую безпечний пакет діагностики конектора…";
            try
            {
                SecurityAudit.SensitiveAction(
                    _currentUser,
                    "AccountingConnectorDiagnostics");
                // A new `DiagnosticsService` is created per click. The returned zip path is
                // appended to the success message so the user can find the file.
                string zipPath = await Task.Run(
                    () => new DiagnosticsService().CreateSupportBundle());
                // The panel is refreshed after a successful bundle, before the confirmation box
                // appears.
                RefreshAccountingConnector();
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Пакет діагностики створено.\n\nТокен, retailpos.db і бухгалтерські payload не включені.\n\n" + zipPath,
                    "OutPOSt Бухгалтерія",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AccountingConnectorStatusText.Text =
                    "✕ Не вдалося створити пакет діагностики: " + ex.Message;
                // Besides the status line, the failure goes to the operational log under a fixed
                // operation key.
                DiagnosticsService.WriteOperationalLog(
                    "accounting-connector-diagnostics",
                    ex);
            }
            finally
            {
                // Re-enabled without re-checking the user, unlike the LAN/VPN inspect button.
                CreateAccountingConnectorDiagnosticsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Checks whether the LAN/VPN endpoint is ready by building a readiness plan from the three
        /// text fields. It writes the values the plan reports back into those fields and summarises
        /// the result in the status line.
        /// </summary>
        private async void InspectAccountingLanVpnButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }
            InspectAccountingLanVpnButton.IsEnabled = false;
            // The status text lists the checks in progress and is replaced in every outcome below.
            AccountingLanVpnStatusText.Text =
                "Перевіряю endpoint, SAN, EKU, строк, ланцюжок довіри та відкликання сертифіката…";
            try
            {
                // Text boxes are read here on the UI thread because WPF controls cannot be
                // accessed from the worker thread that builds the plan.
                string endpoint = AccountingLanVpnEndpointText.Text;
                string thumbprint = AccountingLanVpnCertificateThumbprintText.Text;
                string remoteAddresses = AccountingLanVpnRemoteAddressesText.Text;
                // `BuildReadinessPlan` receives the raw field values. Any exception it throws
                // lands in the catch block as a failed check.
                AccountingLanVpnReadinessPlan plan = await Task.Run(
                    () => AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                        endpoint,
                        thumbprint,
                        remoteAddresses));
                AccountingLanVpnTlsInspection inspection = plan.Tls;
                // The fields are overwritten with the values the plan's TLS inspection and
                // firewall list report, so the user sees what was actually checked.
                AccountingLanVpnEndpointText.Text = inspection.EndpointUrl;
                AccountingLanVpnCertificateThumbprintText.Text = inspection.CertificateThumbprint;
                AccountingLanVpnRemoteAddressesText.Text = plan.FirewallRemoteAddresses;
                // The status is assembled from several parts: a tick or cross from `Ready`, the
                // inspection message, and whether the endpoint resolves to this PC. Next come the
                // resolved addresses, or a dash when the list is empty, and the allowed remote
                // addresses. Certificate subject, issuer and expiry are appended only when the
                // subject is not blank. The expiry is converted from UTC to local time and
                // formatted as day.month.year hours:minutes:seconds.
                AccountingLanVpnStatusText.Text =
                    (plan.Ready ? "✓ " : "✕ ") +
                    inspection.Message +
                    (plan.EndpointResolvesToThisPc
                        ? " DNS/IP endpoint підтверджено як адресу цього ПК."
                        : " DNS/IP endpoint не належить активній мережевій адресі цього ПК.") +
                    "\nEndpoint зараз резолвиться у: " +
                    (plan.ResolvedEndpointAddresses.Count == 0
                        ? "—"
                        : string.Join(", ", plan.ResolvedEndpointAddresses)) +
                    "\nДозволені віддалені адреси: " + plan.FirewallRemoteAddresses +
                    (string.IsNullOrWhiteSpace(inspection.CertificateSubject)
                        ? string.Empty
                        : "\nSubject: " + inspection.CertificateSubject +
                          "\nIssuer: " + inspection.CertificateIssuer +
                          "\nДіє до: " +
                          inspection.CertificateNotAfterUtc.Value
                              .ToLocalTime()
                              .ToString("dd.MM.yyyy HH:mm:ss"));
                // `SetResourceReference` keeps the brush linked to the resource key instead of
                // copying its current value. It picks `SuccessBrush` when ready and `WarningBrush`
                // otherwise.
                AccountingLanVpnStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    plan.Ready ? "SuccessBrush" : "WarningBrush");
            }
            catch (Exception ex)
            {
                AccountingLanVpnStatusText.Text =
                    "✕ Перевірку LAN/VPN не пройдено: " + ex.Message;
                AccountingLanVpnStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    "WarningBrush");
            }
            finally
            {
                // Re-enabled only if the current user is still a super admin.
                InspectAccountingLanVpnButton.IsEnabled =
                    _currentUser != null && _currentUser.IsSuperAdmin;
            }
        }

        /// <summary>
        /// Enables LAN/VPN access, or updates it when already active. It rebuilds the readiness
        /// plan from the current fields instead of relying on an earlier inspection, refuses when
        /// the plan is not ready, confirms, audits, and then calls `UpdateLanVpn` or `EnableLanVpn`
        /// with the plan's values.
        /// </summary>
        private async void ActivateAccountingLanVpnButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }

            bool isUpdate;
            AccountingLanVpnReadinessPlan plan;
            try
            {
                AccountingConnectorState currentState = await Task.Run(
                    () => _accountingConnectorLifecycle.GetState());
                // Update mode requires both an enabled connector and a mode equal to "LanVpn" by
                // ordinal, case-sensitive comparison. A mode of "lanvpn", or a disabled connector,
                // takes the enable path.
                isUpdate = currentState.Enabled &&
                    string.Equals(currentState.Mode, "LanVpn", StringComparison.Ordinal);
                // Read on the UI thread before the plan is built on a worker thread, as in the
                // inspect handler.
                string endpoint = AccountingLanVpnEndpointText.Text;
                string thumbprint = AccountingLanVpnCertificateThumbprintText.Text;
                string remoteAddresses = AccountingLanVpnRemoteAddressesText.Text;
                plan = await Task.Run(
                    () => AccountingLanVpnProvisioningPolicy.BuildReadinessPlan(
                        endpoint,
                        thumbprint,
                        remoteAddresses));
                // When the plan is not ready, the TLS message is used as the error, with a
                // fallback when `Tls` is null. The catch block then shows it and returns before
                // any confirmation or system change.
                if (!plan.Ready)
                {
                    throw new InvalidOperationException(
                        plan.Tls?.Message ?? "LAN/VPN endpoint не готовий.");
                }
            }
            catch (Exception ex)
            {
                AccountingLanVpnStatusText.Text =
                    "✕ Перед активацією виправте перевірку готовності: " + ex.Message;
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                return;
            }

            // The wording depends on `isUpdate`. The endpoint and addresses shown come from the
            // plan, not the raw fields. The default answer is No.
            if (MessageBox.Show(
                    Window.GetWindow(this),
                    (isUpdate
                        ? "Оновити сертифікат/адреси активного LAN/VPN Gateway?\n\n"
                        : "Увімкнути захищений LAN/VPN Gateway?\n\n") +
                    "Endpoint: " + plan.Tls.EndpointUrl + "\n" +
                    "Дозволені віддалені адреси: " + plan.FirewallRemoteAddresses + "\n\n" +
                    "Windows попросить підтвердження адміністратора. OutPOSt " +
                    (isUpdate
                        ? "змінить лише власні HTTPS binding і правила, збереже token та identity і відновить попередні системні параметри при невдалій заміні."
                        : "зарезервує лише HTTPS-порт 9443, прив’яже перевірений сертифікат і створить два обмежені правила: Domain/Private та VPN-RAS. Чужі системні налаштування не перезаписуються."),
                    isUpdate ? "Оновлення LAN/VPN" : "Активація LAN/VPN",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // Both the shared connector buttons and this button are disabled while the elevated
            // configuration runs.
            SetAccountingConnectorButtonsBusy(true);
            ActivateAccountingLanVpnButton.IsEnabled = false;
            AccountingLanVpnStatusText.Text =
                "Очікую підтвердження UAC і налаштовую HTTPS binding, URL ACL та обмежені правила Windows Firewall…";
            try
            {
                // The audit detail holds the operation, endpoint and remote addresses; the
                // certificate thumbprint is not included.
                SecurityAudit.SensitiveAction(
                    _currentUser,
                    "AccountingConnectorLanVpnEnable",
                    "Operation=" + (isUpdate ? "Update" : "Enable") +
                    "; Endpoint=" + plan.Tls.EndpointUrl +
                    "; RemoteAddresses=" + plan.FirewallRemoteAddresses);
                // `isUpdate` and `plan` were fixed before the confirmation, so the call uses
                // exactly the values the user confirmed, not whatever the text boxes hold now.
                AccountingConnectorState state = await Task.Run(
                    () => isUpdate
                        ? _accountingConnectorLifecycle.UpdateLanVpn(
                            plan.Tls.EndpointUrl,
                            plan.Tls.CertificateThumbprint,
                            plan.FirewallRemoteAddresses)
                        : _accountingConnectorLifecycle.EnableLanVpn(
                            plan.Tls.EndpointUrl,
                            plan.Tls.CertificateThumbprint,
                            plan.FirewallRemoteAddresses));
                DisplayAccountingConnectorState(state);
                // A failed health test is not thrown here, unlike in rotation. The system
                // configuration has already been applied, so the status shows a warning with
                // `LastError` (or a fallback) and points the user to repair or disable.
                AccountingLanVpnStatusText.Text = state.LocalHealthPassed
                    ? (isUpdate
                        ? "✓ LAN/VPN Gateway оновлено без зміни token/identity, HTTPS health test пройдено."
                        : "✓ LAN/VPN Gateway активовано, HTTPS health test пройдено.")
                    : "⚠ Системне налаштування застосовано, але HTTPS health test не пройдено: " +
                      (state.LastError ?? "невідома помилка") +
                      ". Скористайтеся «Перевірити / відновити» або вимкніть доступ.";
                AccountingLanVpnStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    state.LocalHealthPassed ? "SuccessBrush" : "WarningBrush");
            }
            catch (Exception ex)
            {
                // An exception means the operation itself failed. It is shown both in the status
                // line and in an error box.
                AccountingLanVpnStatusText.Text =
                    "✕ LAN/VPN не активовано: " + ex.Message;
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                MessageBox.Show(
                    Window.GetWindow(this),
                    AccountingLanVpnStatusText.Text,
                    "OutPOSt Бухгалтерія",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        /// <summary>
        /// Exports a password-protected link file for the LAN/VPN gateway. The file is chosen first
        /// and the password second; cancelling either returns before any busy state.
        /// </summary>
        private async void ExportAccountingLanVpnLinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }
            // The proposed name carries a local timestamp at minute resolution. Two exports within
            // the same minute propose the same name, and `OverwritePrompt` then asks before
            // replacing the file.
            var dialog = new SaveFileDialog
            {
                Title = "Зберегти захищене LAN/VPN-підключення до Бухгалтерії",
                Filter = "Підключення OutPOSt Бухгалтерії (*.outpost-link)|*.outpost-link",
                DefaultExt = ".outpost-link",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "OutPOSt-Accounting-LAN-" +
                    DateTime.Now.ToString("yyyyMMdd-HHmm") + ".outpost-link"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            var passwordDialog = new AccountingPairingLinkPasswordDialog(true)
            {
                Owner = Window.GetWindow(this)
            };
            if (passwordDialog.ShowDialog() != true)
            {
                return;
            }
            // The password is taken before the busy state and the worker task start, and the
            // lambda below captures it.
            string password = passwordDialog.TakePassword();
            SetAccountingConnectorButtonsBusy(true);
            AccountingLanVpnStatusText.Text =
                "Перевіряю живий HTTPS Gateway і створюю захищений файл…";
            try
            {
                // Payload creation and the encrypted save both run on the worker thread. If the
                // payload cannot be created, no file is written.
                await Task.Run(() =>
                {
                    string payload = _accountingConnectorLifecycle
                        .CreateLanVpnProtectedLinkPayload();
                    AccountingPairingArtifactService.SaveProtectedLink(
                        dialog.FileName, payload, password);
                });
                // Audited only after the file is saved. The record notes just the mode, not the
                // path or the password.
                SecurityAudit.SensitiveAction(
                    _currentUser,
                    "AccountingLanVpnLinkExport",
                    "Mode=LanVpn");
                AccountingLanVpnStatusText.Text =
                    "✓ Захищений .outpost-link збережено. Передайте файл і пароль різними каналами. " +
                    "Після оновлення секрету попередній файл втратить доступ.";
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            }
            catch (Exception ex)
            {
                AccountingLanVpnStatusText.Text =
                    "✕ Файл LAN/VPN-підключення не збережено: " + ex.Message;
                // Export failures use `DangerBrush`, a stronger colour than the `WarningBrush` of
                // readiness failures.
                AccountingLanVpnStatusText.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            }
            finally
            {
                // This only drops the local's reference to the password string; the string itself
                // is not overwritten.
                password = null!;
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        /// <summary>
        /// Creates a one-time internet pairing code. This requires a super admin and the
        /// compile-time `CompiledEnabled` flag, plus an enabled connector. The handler audits,
        /// requests a code, requires the relay to be ready, turns the relay on, and then shows the
        /// code, its details and a QR image while starting the expiry timer.
        /// </summary>
        private async void CreateAccountingPairingCodeButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin ||
                !global::OutPOSt.Infrastructure.Accounting.AccountingInternetRelayFeature.CompiledEnabled)
            {
                return;
            }
            SetAccountingInternetButtonsBusy(true);
            AccountingInternetRelayStatusText.Text =
                "Створюю одноразовий код і звіряю identity магазину…";
            try
            {
                AccountingConnectorState state = await Task.Run(
                    () => _accountingConnectorLifecycle.GetState());
                // The cached state is updated even if a later step fails, so other code that reads
                // `_lastAccountingConnectorState` sees the latest lifecycle state.
                _lastAccountingConnectorState = state;
                if (!state.Enabled)
                {
                    throw new InvalidOperationException(
                        "Спочатку натисніть «Увімкнути для цього ПК» в розділі захищеного підключення.");
                }
                // Audited before the code is requested. The source ID uses the invariant "D"
                // format, and a null gateway ID is recorded as a dash.
                SecurityAudit.SensitiveAction(
                    _currentUser,
                    "AccountingInternetPairingCodeCreate",
                    "Source=" + state.SourceInstallationId
                        .ToString("D", CultureInfo.InvariantCulture) +
                    "; Gateway=" + (state.GatewayInstanceId ?? "—"));
                // The client call is already asynchronous, so it is awaited directly without
                // `Task.Run`. `CancellationToken.None` means it cannot be cancelled from here.
                AccountingInternetPairingCode pairing = await _accountingInternetPairingClient
                    .CreateCodeAsync(CancellationToken.None);
                // If the relay is not ready, the relay flag is never set. The catch block then
                // clears the active code.
                if (!pairing.RelayReady)
                {
                    throw new InvalidOperationException(
                        "Сервіс створив код, але зашифрований Internet relay ще не активований.");
                }
                // The relay is switched on only after a ready code has been received. This runs
                // synchronously on the UI thread.
                _accountingConnectorLifecycle.SetInternetRelayEnabled(true);
                AccountingInternetPairingCodeText.Text = pairing.Code;
                // The code is stored before the timer starts and the export button is enabled,
                // because the export handler reads `_activeAccountingPairingCode`.
                _activeAccountingPairingCode = pairing;
                _accountingPairingExpiryTimer.Start();
                ExportAccountingPairingLinkButton.IsEnabled = true;
                // The source, store and gateway IDs are uppercased for display so the user can
                // compare them against the accounting side.
                AccountingInternetPairingDetailsText.Text =
                    "Діє " + pairing.ExpiresInMinutes.ToString() + " хв. · магазин " +
                    pairing.StoreName + "\n" +
                    "Source ID: " + pairing.SourceInstallationId.ToString("D").ToUpperInvariant() + "\n" +
                    "Store ID: " + pairing.StoreGlobalId.ToUpperInvariant() + "\n" +
                    "Gateway ID: " + pairing.GatewayInstanceId.ToUpperInvariant();
                // The QR image encodes the same `BuildQrPayload` string that the export handler
                // saves into the link file.
                AccountingPairingQrImage.Source = AccountingPairingArtifactService.CreateQrImage(
                    AccountingPairingArtifactService.BuildQrPayload(pairing));
                AccountingPairingQrPanel.Visibility = Visibility.Visible;
                AccountingInternetRelayStatusText.Text =
                    "✓ Код готовий. Введіть його в «OutPOSt Бухгалтерія» та звірте назву й ID. " +
                    "Після одноразового використання код більше не прийматиметься.";
                AccountingInternetRelayStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty, "SuccessBrush");
            }
            catch (Exception ex)
            {
                // Every failure in this block goes through `ClearActiveAccountingPairingCode`,
                // including a failure after the code was already displayed.
                ClearActiveAccountingPairingCode();
                AccountingInternetRelayStatusText.Text = "✕ Код не створено: " + ex.Message;
                AccountingInternetRelayStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty, "DangerBrush");
            }
            finally
            {
                SetAccountingInternetButtonsBusy(false);
            }
        }

        /// <summary>
        /// Saves the active pairing code as a password-protected link file. This runs synchronously
        /// on the UI thread, since it makes no lifecycle call.
        /// </summary>
        private void ExportAccountingPairingLinkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin ||
                !global::OutPOSt.Infrastructure.Accounting.AccountingInternetRelayFeature.CompiledEnabled ||
                _activeAccountingPairingCode == null)
            {
                return;
            }
            // An expired code is handled before any dialog opens: it is expired and the handler
            // returns without a message.
            if (!HasCurrentAccountingPairingCode())
            {
                ExpireActiveAccountingPairingCode();
                return;
            }
            var dialog = new SaveFileDialog
            {
                Title = "Зберегти захищене підключення до Бухгалтерії",
                Filter = "Підключення OutPOSt Бухгалтерії (*.outpost-link)|*.outpost-link",
                DefaultExt = ".outpost-link",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "OutPOSt-Accounting-" +
                    DateTime.Now.ToString("yyyyMMdd-HHmm") + ".outpost-link"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            var passwordDialog = new AccountingPairingLinkPasswordDialog(true)
            {
                Owner = Window.GetWindow(this)
            };
            if (passwordDialog.ShowDialog() != true)
            {
                return;
            }
            string password = passwordDialog.TakePassword();
            try
            {
                // Checked again because the code can expire while the user is in the file and
                // password dialogs. Throwing here reports the expiry through the catch block.
                if (!HasCurrentAccountingPairingCode())
                {
                    throw new InvalidOperationException(
                        "Строк дії одноразового коду завершився. Створіть новий код.");
                }
                // The payload is rebuilt from the stored code, so the file matches the displayed
                // QR content.
                string payload = AccountingPairingArtifactService.BuildQrPayload(
                    _activeAccountingPairingCode);
                AccountingPairingArtifactService.SaveProtectedLink(
                    dialog.FileName, payload, password);
                // The audit detail is null, so neither the path nor the code is recorded.
                SecurityAudit.SensitiveAction(
                    _currentUser,
                    "AccountingPairingLinkExport",
                    null);
                AccountingInternetRelayStatusText.Text =
                    "✓ Захищений .outpost-link збережено. Передайте файл і пароль різними каналами; код діє приблизно 10 хвилин.";
                AccountingInternetRelayStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty, "SuccessBrush");
            }
            catch (Exception ex)
            {
                AccountingInternetRelayStatusText.Text = "✕ Файл підключення не збережено: " + ex.Message;
                AccountingInternetRelayStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty, "DangerBrush");
            }
            finally
            {
                // Only drops the local reference, as in the LAN/VPN export.
                password = null!;
            }
        }

        /// <summary>
        /// Guards the button and delegates all work to the shared refresh helper.
        /// </summary>
        private async void RefreshAccountingInternetGrantsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin ||
                !global::OutPOSt.Infrastructure.Accounting.AccountingInternetRelayFeature.CompiledEnabled)
            {
                return;
            }

            await RefreshAccountingInternetGrantsAsync();
        }

        /// <summary>
        /// Loads the grant list into the grid and summarises the active count. `knownState` lets a
        /// caller skip reading the state again. The helper checks the feature flag itself but not
        /// the user.
        /// </summary>
        private async Task RefreshAccountingInternetGrantsAsync(
            AccountingConnectorState? knownState = null)
        {
            if (!global::OutPOSt.Infrastructure.Accounting.AccountingInternetRelayFeature.CompiledEnabled)
            {
                return;
            }
            // The helper sets and clears the busy state on its own. When it is called from revoke,
            // this clears the busy state before revoke's own finally block runs.
            SetAccountingInternetButtonsBusy(true);
            try
            {
                // `GetState` runs on a worker only when no state was passed in.
                AccountingConnectorState state = knownState ?? await Task.Run(
                    () => _accountingConnectorLifecycle.GetState());
                _lastAccountingConnectorState = state;
                // With the connector disabled, the grid is emptied and the method returns without
                // calling the service; the finally block still clears busy.
                if (!state.Enabled)
                {
                    AccountingInternetGrantsGrid.ItemsSource = null;
                    AccountingInternetRelayStatusText.Text =
                        "Спочатку увімкніть локальний Accounting Connector.";
                    return;
                }
                IReadOnlyList<AccountingInternetGrantSummary> grants =
                    await _accountingInternetPairingClient.ListGrantsAsync(CancellationToken.None);
                AccountingInternetGrantsGrid.ItemsSource = grants;
                // For example, 3 grants of which 2 are active give an active count of 2 and a
                // total of 3. When the relay is off, only the active count is shown.
                int activeCount = grants.Count(item => item.Active);
                AccountingInternetRelayStatusText.Text = state.InternetRelayEnabled
                    ? "✓ Internet relay увімкнено. Активних бухгалтерських ПК: " +
                      activeCount.ToString() + "; усього записів: " + grants.Count.ToString() + "."
                    : "Internet relay вимкнений. Збережених активних доступів: " + activeCount.ToString() + ".";
                // A disabled relay is shown in `MutedBrush` instead of as an error.
                AccountingInternetRelayStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty, state.InternetRelayEnabled ? "SuccessBrush" : "MutedBrush");
            }
            catch (Exception ex)
            {
                AccountingInternetRelayStatusText.Text = "✕ Не вдалося отримати список підключень: " + ex.Message;
                AccountingInternetRelayStatusText.SetResourceReference(
                    TextBlock.ForegroundProperty, "DangerBrush");
            }
            finally
            {
                SetAccountingInternetButtonsBusy(false);
            }
        }

        /// <summary>
        /// Revokes the grant selected in the grid after a No-default confirmation. It audits the
        /// grant and client IDs, calls the service, and reloads the list.
        /// </summary>
        private async void RevokeAccountingInternetGrantButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin ||
                !global::OutPOSt.Infrastructure.Accounting.AccountingInternetRelayFeature.CompiledEnabled)
            {
                return;
            }
            // `as` yields null when nothing is selected or the row is not a grant summary. Both
            // cases, and inactive grants, get the same hint box.
            AccountingInternetGrantSummary? grant = AccountingInternetGrantsGrid.SelectedItem as AccountingInternetGrantSummary;
            if (grant == null || !grant.Active)
            {
                MessageBox.Show(Window.GetWindow(this), "Оберіть активний бухгалтерський ПК у таблиці.",
                    "OutPOSt Бухгалтерія", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(Window.GetWindow(this),
                    "Відкликати доступ для «" + grant.ClientName + "»?\n\nЦей бухгалтерський ПК негайно втратить доступ. Інші підключення, каса та outbox не зміняться.",
                    "Відкликання доступу", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            SetAccountingInternetButtonsBusy(true);
            try
            {
                SecurityAudit.SensitiveAction(
                    _currentUser,
                    "AccountingInternetGrantRevoke",
                    "Grant=" + grant.GrantId + "; Client=" + grant.ClientId);
                await _accountingInternetPairingClient.RevokeGrantAsync(
                    grant.GrantId, CancellationToken.None);
                // No state is passed, so the helper reads the connector state again after the
                // revoke.
                await RefreshAccountingInternetGrantsAsync();
            }
            catch (Exception ex)
            {
                // A failed revoke skips the refresh, so the grid keeps its previous rows.
                AccountingInternetRelayStatusText.Text = "✕ Доступ не відкликано: " + ex.Message;
            }
            finally
            {
                SetAccountingInternetButtonsBusy(false);
            }
        }

    }

}
