/*
 * Provides a settings panel for management through a director account, plus a window that pushes
 * director-made price changes to the register. The panel builds its controls in code. Save, check
 * and connect share a _busy flag, so a second click is ignored while one of them runs. Load
 * refreshes the checkbox and status line from the saved settings and a status file, both on Loaded
 * and after save or check. The price window lists pending rows from
 * DirectorPriceRroRepository.Pending, sends the selected ones through Update one at a time, and
 * reloads the list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.RemotePurchases;
using OutPOSt.Infrastructure.ReserveCash;
using OutPOSt.Models;

namespace OutPOSt.Views;

public sealed class DirectorManagementSettingsView : UserControl
{
    private readonly User _user;
    /// <summary>
    /// Click handlers run on the UI thread and set this before their first await, so a plain bool
    /// is enough to reject overlapping clicks.
    /// </summary>
    private bool _busy;
    private readonly CheckBox _enabled = new CheckBox { Content = "Дозволити керування через кабінет директора", Margin = new Thickness(0, 10, 0, 10) };
    private readonly TextBox _code = new TextBox { MaxLength = 32, MinWidth = 200, Margin = new Thickness(0, 0, 10, 0) };
    private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

    public DirectorManagementSettingsView(User user)
    {
        _user = user;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Керування через кабінет", FontSize = 20, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = "Працює у відкритому OutPOSt через наявний модуль директора. Власник отримує детальні звіти, рух коштів і позначки робочого часу, змінює роздрібні ціни та готує переміщення. Для переміщень увімкніть також «Кілька складів і переміщення». Відправлення й фактичне приймання підтверджують працівники на ПК. Онлайн-закупівлі доступні після входу в акаунт; поставки приймає продавець.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        });
        panel.Children.Add(_enabled);
        var buttons = new WrapPanel();
        var save = new Button { Content = "Зберегти", Margin = new Thickness(0, 0, 10, 0) };
        // Save stores the checkbox value, then runs a coordinator Tick and Load so the status line
        // reflects the exchange after saving. An exception from any step is shown in the status
        // line.
        save.Click += async (_, _) => { if (_busy) return; _busy = true; try { DirectorManagementSettings.Save(_user, _enabled.IsChecked == true); await DirectorManagementCoordinator.Shared.Tick(); Load(); } catch (Exception ex) { _status.Text = ex.Message; } finally { _busy = false; } };
        buttons.Children.Add(save);
        var check = new Button { Content = "Перевірити зв’язок" };
        // An exception from Tick is shown in the status line, and _busy is reset either way.
        check.Click += async (_, _) => { if (_busy) return; _busy = true; try { await DirectorManagementCoordinator.Shared.Tick(); Load(); } catch (Exception ex) { _status.Text = ex.Message; } finally { _busy = false; } };
        buttons.Children.Add(check);
        var pricing = new Button { Content = "Ціни директора → РРО", Margin = new Thickness(10, 0, 0, 0) };
        // The dialog is modal and owned by this view's window, which its CenterOwner startup
        // location relies on.
        pricing.Click += (_, _) => new DirectorPriceRroWindow(_user) { Owner = Window.GetWindow(this) }.ShowDialog();
        buttons.Children.Add(pricing);
        panel.Children.Add(buttons);
        panel.Children.Add(new TextBlock { Text = "Акаунт підключається у «Налаштування → Ліцензія». Для старих підключень доступний ручний спосіб.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 5) });
        var connect = new WrapPanel();
        connect.Children.Add(_code);
        var connectButton = new Button { Content = "Підключити магазин" };
        connectButton.Click += async (_, _) =>
        {
            if (_busy) return; _busy = true;
            try
            {
                // Rights are read fresh from the repository, not from the User passed in, so an
                // account deactivated or demoted since the view was built is refused. A null user
                // looks up id 0.
                var owner = new UserRepository().GetById(_user?.Id ?? 0);
                // The thrown exception lands in the catch below, which puts its message in the
                // status line.
                if (owner?.IsActive != true || !owner.IsSuperAdmin) throw new UnauthorizedAccessException();
                // The store id is derived from the database path. CancellationToken.None means a
                // started connection cannot be cancelled from this view.
                await ReserveCustomerEnrollment.Connect(RemotePurchaseConfiguration.ConnectionPath, ReserveCatalogSource.StoreId(AppPaths.DatabasePath), _code.Text, CancellationToken.None);
                // The code is cleared only after a successful connection, so a failed attempt
                // keeps it for correction.
                _code.Clear(); _status.Text = "Магазин підключено. Увімкніть керування й збережіть налаштування.";
            }
            catch (Exception ex) { _status.Text = ex.Message; }
            finally { _busy = false; }
        };
        connect.Children.Add(connectButton);
        panel.Children.Add(new Expander { Header = "Ручне підключення для сумісності", Content = connect, IsExpanded = false });
        panel.Children.Add(_status);
        Content = new Border { Child = panel, Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 16), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7) };
        // A null user or one without super-admin rights gets the full panel, but disabled.
        IsEnabled = user?.IsSuperAdmin == true;
        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        try
        {
            var settings = DirectorManagementSettings.Load();
            _enabled.IsChecked = settings.Enabled;
            var status = RemotePurchaseFiles.Read<RemotePurchaseStatus>(DirectorManagementSettings.StatusPath);
            // The prefix reflects the saved flag. When no status file or message exists yet, the
            // text asks for a first save.
            _status.Text = (settings.Enabled ? "Увімкнено. " : "Вимкнено. ") + (status?.Message ?? "Збережіть налаштування для першого обміну.");
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
}

public sealed class DirectorPriceRroWindow : Window
{
    private readonly User _user;
    /// <summary>
    /// Extended selection lets several rows be sent in one confirmation. The grid is read-only, so
    /// prices cannot be edited here.
    /// </summary>
    private readonly DataGrid _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Extended };
    private readonly Button _send = new Button { Content = "Оновити вибрані товари у РРО", Margin = new Thickness(0, 10, 0, 0) };

    public DirectorPriceRroWindow(User user)
    {
        _user = user; Title = "Зміни цін із кабінету: оновлення РРО"; Width = 900; Height = 560; MinWidth = 650; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) };
        var info = new TextBlock { Text = "Директор уже змінив ціни в OutPOSt. Перевірте їх і підтвердьте передавання в РРО. Ця дія оновлює картку товару та не створює фіскальний чек.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(info, Dock.Top); root.Children.Add(info);
        DockPanel.SetDock(_send, Dock.Bottom); root.Children.Add(_send);
        // Each pair is a header and a dictionary key. The "[key]" binding path reads rows through
        // the dictionary indexer, and the name column takes the remaining width.
        foreach (var c in new[] { new[] { "Код", "code" }, new[] { "Товар", "name" }, new[] { "Ціна в OutPOSt", "price" }, new[] { "Остання помилка", "last_error" } })
            _grid.Columns.Add(new DataGridTextColumn { Header = c[0], MinWidth = c[1] == "name" ? 230 : c[1] == "last_error" ? 220 : 100, Binding = new System.Windows.Data.Binding("[" + c[1] + "]"), Width = c[1] == "name" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto });
        root.Children.Add(_grid); Content = root; AppearanceSettingsService.ApplyToWindow(this); Reload();
        _send.Click += async (_, _) =>
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (var item in _grid.SelectedItems)
                if (item is Dictionary<string, object> row)
                    rows.Add(row);
            // With nothing selected, the click does nothing and no prompt is shown.
            if (rows.Count == 0) return;
            // No is the default button, so pressing Enter does not start sending.
            if (MessageBox.Show(this, "Передати вибрані товари в РРО: " + rows.Count + "? Буде застосовано показані актуальні ціни OutPOSt.", "Оновлення цін у РРО", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            _send.IsEnabled = false; int completed = 0;
            // Rows are sent one after another, each awaited before the next. The first failure
            // stops the loop, and completed reports how many got through.
            try { foreach (var row in rows) { await DirectorPriceRroRepository.Update(Convert.ToString(row["id"]), _user); completed++; } MessageBox.Show(this, "Ціни в РРО оновлено: " + completed + ".", "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { MessageBox.Show(this, "Оновлено: " + completed + ". Передавання зупинено. Решта товарів залишається в списку.\n\n" + ex.Message, "Перевірте РРО", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { _send.IsEnabled = true; Reload(); }
        };
    }

    /// <summary>
    /// Replacing ItemsSource clears the selection, so after each send the user picks rows again
    /// from the fresh list.
    /// </summary>
    private void Reload() => _grid.ItemsSource = DirectorPriceRroRepository.Pending();
}
