/*
 * Shows and edits the remote-purchase settings. On each Loaded event, and after every exchange,
 * Load reads the saved settings and the last status file, rebuilds one checkbox per active user
 * who is not a super admin, and writes a status line. Saving collects the ticked user ids,
 * persists them with the switch, forces an immediate coordinator tick and then reloads. Any
 * exception in these paths is shown in the status text instead of being raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.RemotePurchases;
using OutPOSt.Models;

namespace OutPOSt.Views;

/// <summary>
/// Owner-only panel for remote purchases: the switch, the staff allowed to send purchases from
/// the cabinet, and the last exchange status. A single _busy flag keeps save and check from
/// overlapping.
/// </summary>
public sealed class RemotePurchasesSettingsView : UserControl
{
    const string CabinetAddress = "https://cabinet.retail-cloud.example/purchases/";
    private readonly User _user;
    private bool _busy;
    private readonly CheckBox _enabled = new CheckBox { Content = "Дозволити віддалені закупівлі через кабінет", Margin = new Thickness(0, 10, 0, 10) };
    private readonly StackPanel _staff = new StackPanel { Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

    public RemotePurchasesSettingsView(User user)
    {
        _user = user;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Онлайн-закупівлі", FontSize = 20, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = "Директор або дозволений працівник готує сесію закупівлі в кабінеті. OutPOSt отримує її як чернетку; товари потрапляють на склад лише після перевірки й приймання продавцем на ПК магазину.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        });
        panel.Children.Add(_enabled);
        panel.Children.Add(new TextBlock { Text = "Працівники, яким дозволено надсилати закупівлі", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(_staff);
        var buttons = new WrapPanel();
        var save = new Button { Content = "Зберегти", Margin = new Thickness(0, 0, 10, 0) };
        // Settings are saved before the exchange so it runs with the new value.
        save.Click += async (_, _) =>
        {
            // The flag is set on the UI thread before the first await, so a second click on either
            // Save or Check while an exchange is still running returns at once. The cabinet button
            // does not use the flag.
            if (_busy) return; _busy = true;
            try
            {
                // Only CheckBox children are read, so when the panel holds just the placeholder
                // text the list is empty. Each Tag is the user Id that Load stored.
                var allowed = _staff.Children.OfType<CheckBox>().Where(x => x.IsChecked == true).Select(x => (long)x.Tag).ToList();
                RemotePurchaseConfiguration.Save(_user, _enabled.IsChecked == true, allowed);
                await RemotePurchaseCoordinator.Shared.Tick(true);
                // Reloading after the tick makes the status line show the result of the exchange
                // that just ran.
                Load();
            }
            catch (Exception ex) { _status.Text = ex.Message; }
            finally { _busy = false; }
        };
        buttons.Children.Add(save);
        var check = new Button { Content = "Перевірити зв’язок", Margin = new Thickness(0, 0, 10, 0) };
        check.Click += async (_, _) =>
        {
            if (_busy) return; _busy = true;
            // This forces an exchange without saving, so whatever the checkboxes currently show is
            // not persisted.
            try { await RemotePurchaseCoordinator.Shared.Tick(true); Load(); }
            catch (Exception ex) { _status.Text = ex.Message; }
            finally { _busy = false; }
        };
        buttons.Children.Add(check);
        var cabinet = new Button { Content = "Відкрити кабінет" };
        cabinet.Click += (_, _) =>
        {
            // If the browser cannot be started, the error is swallowed and the address is shown
            // for the user to open by hand.
            try { OpenCabinet(); }
            catch { _status.Text = "Відкрийте " + CabinetAddress + " у браузері."; }
        };
        buttons.Children.Add(cabinet);
        panel.Children.Add(buttons);
        panel.Children.Add(_status);
        Content = new Border { Child = panel, Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 16), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7) };
        // Only the super admin changes these settings; everyone else sees them disabled.
        IsEnabled = user?.IsSuperAdmin == true;
        Loaded += (_, _) => Load();
    }

    /// <summary>
    /// Opens the purchases page of the cabinet in the default browser.
    /// </summary>
    public static void OpenCabinet()
    {
        Process.Start(new ProcessStartInfo(CabinetAddress) { UseShellExecute = true });
    }

    private void Load()
    {
        try
        {
            var settings = RemotePurchaseFiles.Settings();
            _enabled.IsChecked = settings.Enabled;
            // Clearing first matters because Load runs again after every save and check, and would
            // otherwise append duplicate checkboxes.
            _staff.Children.Clear();
            var allowed = new HashSet<long>(settings.AllowedUserIds);
            // Inactive users and super admins get no checkbox. Their ids are therefore missing
            // from the next save: a previously allowed user who was later deactivated drops out of
            // AllowedUserIds once Save is pressed.
            foreach (var user in new UserRepository().GetAll().Where(x => x.IsActive && !x.IsSuperAdmin))
                _staff.Children.Add(new CheckBox { Content = user.DisplayName ?? user.Login, Tag = user.Id, IsChecked = allowed.Contains(user.Id), Margin = new Thickness(0, 2, 0, 2) });
            // The count is zero only when no user qualified above, so the text appears only when
            // there are no checkboxes.
            if (_staff.Children.Count == 0)
                _staff.Children.Add(new TextBlock { Text = "Немає активних працівників. Власник надсилає закупівлі від свого імені.", TextWrapping = TextWrapping.Wrap });
            var status = RemotePurchaseFiles.Read<RemotePurchaseStatus>(RemotePurchaseFiles.StatusPath);
            // A missing status file means no exchange has happened yet.
            _status.Text = (settings.Enabled ? "Увімкнено. " : "Вимкнено. ")
                + (settings.PendingConfiguration ? "Зміни очікують передавання. " : string.Empty)
                + (status?.Message ?? "Збережіть налаштування для першого обміну.");
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
}
