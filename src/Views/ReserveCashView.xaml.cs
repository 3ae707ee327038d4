/*
 * Code-behind for a WPF view over a local queue of reserve cash records for one store. A user with
 * the right permissions can receive records from a cloud service, mark them as reviewed and send
 * the marks back, import records from a file, and manage the connection, price-catalog updates and
 * queue backups. With no directory argument the view runs in the desktop profile, tied to the
 * store of the current database; with a directory it runs as a separate profile, which is how a
 * restored backup is opened in its own window. _settings stays null until a connection is loaded,
 * enrolled or saved, and most actions check it. Network and catalog actions go one at a time
 * through Run, under the _lifetime token and a two-minute timeout, and then reload the grid. Two
 * dispatcher timers poll the backup and catalog coordinators every two seconds while the view is
 * loaded.
 */
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.ReserveCash;
using OutPOSt.Models;
using OutPOSt.Security;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace OutPOSt.Views
{
    public partial class ReserveCashView : UserControl
    {
        /// <summary>
        /// Stays null while the origin and store id fail validation in ConfigureBackups;
        /// RefreshBackups then shows a setup hint and disables manual saving.
        /// </summary>
        private ReserveBackupCoordinator _backups;
        private IReserveBackupPicker _backupPicker;
        private string _backupDirectory;
        /// <summary>
        /// Result text of the last manual save or restore. RefreshBackups shows it only when the
        /// coordinator has no Fault, and nothing clears it afterwards.
        /// </summary>
        private string _backupMessage;
        /// <summary>
        /// Kept apart from _busy, so a running backup does not block Run actions and a running Run
        /// does not block backups.
        /// </summary>
        private bool _backupBusy;
        private System.Windows.Threading.DispatcherTimer _backupTimer;
        private ReserveCatalogCoordinator _catalog;
        private System.Windows.Threading.DispatcherTimer _catalogTimer;
        private string _catalogDirectory;
        private readonly User _user;
        private readonly ReserveQueueStore _store;
        private readonly string _settingsPath;
        /// <summary>
        /// True only when the constructor got no directory, which means the desktop profile bound
        /// to the current product database.
        /// </summary>
        private readonly bool _desktopProfile;
        private ReserveCloudSettings _settings;
        /// <summary>
        /// Replaced by a new source on Loaded after an Unloaded cancel, because a cancelled source
        /// cannot be reset.
        /// </summary>
        private System.Threading.CancellationTokenSource _lifetime = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// _busy is set by Run and checked by the handlers. _ready stays false until the
        /// constructor finishes, so handlers fired during InitializeComponent do not call Reload
        /// before _store and the other fields exist.
        /// </summary>
        private bool _busy, _ready;
        /// <summary>
        /// _offset is the first row of the shown page; the paging handlers move it in steps of 50.
        /// _filteredCount is the number of rows under the current filter.
        /// </summary>
        private int _offset, _filteredCount;

        public ReserveCashView(User user, string directory = null, IReserveBackupPicker backupPicker = null)
        {
            // Demand throws before any control is built, so a user without view permission never
            // gets a constructed view.
            PermissionService.Demand(user, "reserve.view", "Перегляд резервних операцій");
            _user = user;
            InitializeComponent();
            _desktopProfile = directory == null;
            directory = directory ?? Path.Combine(AppPaths.DataDirectory, "ReserveCash");
            // The settings file and the queue database share one directory, so each profile
            // directory holds its own connection and its own queue.
            _settingsPath = Path.Combine(directory, "connection.json");
            _store = new ReserveQueueStore(Path.Combine(directory, "reserve-cash.sqlite"));
            if (!_desktopProfile)
            {
                // A separate profile starts with fixed origin and store text; saved settings or a
                // recovery manifest below may replace both.
                OriginText.Text = "https://reserve-staging.test-service.example";
                StoreText.Text = "test-shop";
            }
            else
            {
                // The store id comes from the current database. If reading it fails, the box keeps
                // its XAML text and the status explains why. The box is read-only so the desktop
                // profile cannot be pointed at another store.
                try { StoreText.Text = ReserveCatalogSource.StoreId(AppPaths.DatabasePath); }
                catch { StatusText.Text = "Не вдалося визначити магазин поточної бази."; }
                StoreText.IsReadOnly = true;
            }
            try
            {
                // Load returns null when there is nothing saved, which leaves _settings null. Any
                // exception, including the store mismatch thrown below, also clears _settings so
                // later actions ask for a new connection.
                _settings = ReserveSettingsStore.Load(_settingsPath);
                if (_settings != null)
                {
                    // In the desktop profile, saved settings for a different store id are refused
                    // rather than shown.
                    if (_desktopProfile && _settings.StoreId != StoreText.Text) throw new InvalidDataException("Збережене підключення належить іншому магазину.");
                    OriginText.Text = _settings.Origin; StoreText.Text = _settings.StoreId;
                }
            }
            catch (Exception ex) { _settings = null; StatusText.Text = ex is InvalidDataException ? ex.Message : "Не вдалося прочитати захищене підключення. Введіть ключ повторно."; }
            // Without reserve.configure the connection panel is hidden entirely; the handlers
            // still call Demand on their own.
            ConnectionPanel.Visibility = PermissionService.Has(user, "reserve.configure") ? Visibility.Visible : Visibility.Collapsed;
            // Cancelling the lifetime source aborts any Run in progress when the view leaves the
            // tree. A new source is made when the view is loaded again.
            Unloaded += (s, e) => _lifetime.Cancel();
            Loaded += (s, e) => { if (_lifetime.IsCancellationRequested) _lifetime = new System.Threading.CancellationTokenSource(); };
            // With no usable connection, a recovery manifest in the profile directory (read with a
            // 16 KiB limit) can prefill the origin and store boxes.
            if (_settings == null)
            {
                try
                {
                    var recovery = CatalogDisk.Load<ReserveBackupManifest>(Path.Combine(directory, "recovery-info.json"), 16 * 1024);
                    if (recovery != null)
                    {
                        var recovered = new ReserveCloudSettings { Origin = recovery.Origin, StoreId = recovery.StoreId, Token = new string('x', 48) };
                        // Validate checks the recovered origin and store id before they reach the
                        // boxes. A failure goes to the catch and leaves the boxes unchanged.
                        recovered.Validate();
                        OriginText.Text = recovered.Origin; StoreText.Text = recovered.StoreId;
                    }
                }
                catch { StatusText.Text = "Не вдалося прочитати опис відновленої копії."; }
            }
            // _ready must be true before Reload, or Reload returns at once. The catalog and backup
            // setup read the text boxes, so they run after the first page is loaded.
            _ready = true;
            Reload();
            InitializeCatalog(directory);
            InitializeBackups(directory, backupPicker);
        }

        private void InitializeBackups(string directory, IReserveBackupPicker picker)
        {
            _backupDirectory = directory;
            // With no picker passed in, the real picker is used; the constructor parameter lets
            // another picker be supplied.
            _backupPicker = picker ?? new ReserveBackupPicker();
            ConfigureBackups();
            _backupTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _backupTimer.Tick += (s, e) =>
            {
                // After a Fault, a new copy is requested only once RetryAfter has passed. Without
                // a fault, a copy is requested when the last one was made on an earlier UTC day.
                // For example, a copy at 23:50 UTC and a tick at 00:01 UTC the next day compare
                // dates one day apart, so Request runs. Every tick then refreshes the panel.
                if (_backups?.Fault != null && DateTimeOffset.UtcNow >= _backups.RetryAfter) _backups.Request();
                else if (_backups != null && _backups.Fault == null && _backups.LastCopy != null
                    && DateTimeOffset.Parse(_backups.LastCopy.CreatedAt).UtcDateTime.Date < DateTime.UtcNow.Date)
                    _backups.Request();
                RefreshBackups();
            };
            // The timer runs only while the view is in the tree; Unloaded stops it and the next
            // Loaded starts it again.
            Loaded += (s, e) => { _backupTimer.Start(); RefreshBackups(); };
            Unloaded += (s, e) => _backupTimer.Stop();
            RefreshBackups();
        }

        private void ConfigureBackups()
        {
            // Guards against a call before InitializeBackups has set the directory.
            if (_backupDirectory == null) return;
            // Saved settings win over the text box, so unsaved edits in the box do not move
            // backups to another origin.
            var origin = _settings?.Origin ?? OriginText.Text.Trim();
            // Only the origin and store id matter here. A validation failure leaves backups off
            // until a valid connection exists, and this method is called again after enrolment or
            // after a connection is saved.
            try { new ReserveCloudSettings { Origin = origin, StoreId = Shop, Token = new string('x', 48) }.Validate(); }
            catch { _backups = null; return; }
            _backups = ReserveBackupCoordinator.ForDirectory(_backupDirectory, origin, Shop);
            // Asks for a copy as soon as the coordinator is built for this origin and store.
            _backups.Request();
        }

        private void RefreshBackups()
        {
            var admin = PermissionService.Has(_user, "reserve.configure");
            // Saving needs a coordinator, but restore only reads a chosen file into a new staging
            // folder, so it needs just permission and an idle state.
            BackupSaveButton.IsEnabled = admin && !_backupBusy && _backups != null;
            BackupRestoreButton.IsEnabled = admin && !_backupBusy;
            if (_backups == null)
            {
                BackupHeaderText.Text = "Резервні копії черги";
                BackupStateText.Text = "Автоматичні копії працюватимуть після налаштування підключення магазину.";
                return;
            }
            // In the header suffix a fault takes priority over a saved copy; with neither there is
            // no suffix.
            BackupHeaderText.Text = "Резервні копії черги" + (_backups.Fault != null ? ": потрібна увага" : _backups.LastCopy != null ? ": збережено" : "");
            // Status priority is busy, then coordinator Fault, then the last manual message, then
            // the last automatic copy time shown in local time with its record count.
            BackupStateText.Text = _backupBusy ? "Виконується…" : _backups.Fault ?? _backupMessage ?? (_backups.LastCopy == null ? "Готується автоматична копія." : "Остання автоматична копія: " + DateTimeOffset.Parse(_backups.LastCopy.CreatedAt).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · записів: " + _backups.LastCopy.Records + ".");
            BackupStateText.ToolTip = _backups.LastPath;
        }

        private void Panel_OnExpanded(object sender, RoutedEventArgs e)
        {
            // Expanded events bubble up from nested expanders; comparing sender with
            // OriginalSource reacts only to the panel itself. Expanding one panel collapses the
            // other two.
            if (!_ready || sender != e.OriginalSource) return;
            foreach (var panel in new[] { ConnectionPanel, CatalogPanel, BackupPanel })
                if (panel != null && panel != sender) panel.IsExpanded = false;
        }

        private async void BackupSave_OnClick(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a backup or restore is running, because _backupBusy only guards
            // the enabled state of the buttons.
            if (_backupBusy) return;
            try
            {
                PermissionService.Demand(_user, "reserve.configure", "Резервна копія черги");
                // A cancelled picker returns null. The return still runs the finally block, which
                // just clears a flag that was never set and refreshes the panel.
                var destination = _backupPicker.Save(); if (destination == null) return;
                // The queue file is read from the backup directory, which is the same directory
                // the view's store uses.
                var queuePath = Path.Combine(_backupDirectory, "reserve-cash.sqlite");
                // Origin and shop are read on the UI thread before Task.Run, because Shop reads a
                // TextBox.
                var origin = _settings?.Origin ?? OriginText.Text.Trim(); var shop = Shop;
                _backupBusy = true; RefreshBackups();
                // Create runs on the thread pool so the UI stays responsive; its manifest supplies
                // the counts in the message.
                var manifest = await Task.Run(() => ReserveQueueBackup.Create(queuePath, destination, origin, shop, true));
                _backupMessage = "Копію збережено й перевірено. Записів: " + manifest.Records + "; позначок до передавання: " + manifest.AwaitingAck + ".";
            }
            catch (UnauthorizedAccessException ex) { _backupMessage = ex.Message; }
            catch { _backupMessage = "Копію не створено. Перевірте файл, вільне місце та доступ до папки."; }
            finally { _backupBusy = false; RefreshBackups(); }
        }

        private async void BackupRestore_OnClick(object sender, RoutedEventArgs e)
        {
            if (_backupBusy) return;
            try
            {
                PermissionService.Demand(_user, "reserve.configure", "Відновлення копії черги");
                var source = _backupPicker.Open(); if (source == null) return;
                // Each restore gets a new staging folder under "recovered", named with a UTC
                // timestamp and a GUID, so two restores in the same second do not collide.
                var staging = Path.Combine(_backupDirectory, "recovered", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                _backupBusy = true; RefreshBackups();
                var manifest = await Task.Run(() => ReserveQueueBackup.Restore(source, staging));
                // The new view is a separate profile over the staging folder. It is adjusted after
                // construction: the pending-only filter is cleared so all records show, the
                // connection boxes are read-only, and the status states that there is no server
                // connection.
                var view = new ReserveCashView(_user, staging);
                ((CheckBox)view.FindName("OnlyPendingCheck")).IsChecked = false;
                ((TextBox)view.FindName("OriginText")).IsReadOnly = true;
                ((TextBox)view.FindName("StoreText")).IsReadOnly = true;
                ((TextBlock)view.FindName("StatusText")).Text = "Відновлено з копії. Підключення до сервера не налаштоване.";
                // Shown without blocking and owned by this view's window, so it stays above that
                // window and closes with it.
                new System.Windows.Window
                {
                    Title = "OutPOSt — відновлена копія · без підключення", Content = view,
                    Width = 1280, Height = 840, MinWidth = 1000, MinHeight = 650,
                    Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Tag = "ReserveRecoveryWindow"
                }.Show();
                // Set only after the window opened; any earlier exception goes to the catch blocks
                // and no window is shown.
                _backupMessage = "Копію перевірено й відкрито в окремому вікні. Записів: " + manifest.Records + ".";
            }
            catch (UnauthorizedAccessException ex) { _backupMessage = ex.Message; }
            catch { _backupMessage = "Копію не відкрито: перевірте цілісність файла, формат і вільне місце."; }
            finally { _backupBusy = false; RefreshBackups(); }
        }

        private void InitializeCatalog(string directory)
        {
            _catalogDirectory = directory;
            // The coordinator keeps its config file inside the profile directory, at ConfigPath.
            _catalog = ReserveCatalogCoordinator.ForDirectory(directory);
            // Only the desktop profile can prepare a catalog. Its source is always the current
            // database, so the choose button is hidden.
            CatalogPrepareButton.Visibility = _desktopProfile ? Visibility.Visible : Visibility.Collapsed;
            if (_desktopProfile)
            {
                CatalogSourceText.Text = AppPaths.DatabasePath;
                CatalogChooseButton.Visibility = Visibility.Collapsed;
                CatalogSourceText.ToolTip = "Поточна база товарів OutPOSt";
            }
            _catalogTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Polling every two seconds keeps the header and state current while the coordinator
            // works in the background.
            _catalogTimer.Tick += (s, e) => RefreshCatalog();
            Loaded += (s, e) => { _catalogTimer.Start(); RefreshCatalog(); };
            Unloaded += (s, e) => _catalogTimer.Stop();
            RefreshCatalog();
        }

        private void RefreshCatalog()
        {
            var admin = PermissionService.Has(_user, "reserve.configure");
            try
            {
                // The config is read again on each refresh with an 8192-byte limit; a null config
                // counts as disabled.
                var config = CatalogDisk.Load<ReserveCatalogSettings>(_catalog.ConfigPath, 8192);
                // A new agent is made on each refresh only to read the state it stores in the
                // catalog directory.
                var state = new ReserveCatalogAgent(_catalogDirectory).ReadState();
                var enabled = config?.Enabled ?? false;
                // In a separate profile the source box follows the saved path while updating is
                // enabled or while the box is empty, so a path chosen while disabled is not
                // overwritten.
                if (config != null && (!_desktopProfile) && (enabled || string.IsNullOrEmpty(CatalogSourceText.Text)))
                { CatalogSourceText.Text = config.SourcePath; CatalogSourceText.ToolTip = config.SourcePath; }
                // Disabled wins over everything else; otherwise a blocked state or a coordinator
                // Fault shows that attention is needed.
                CatalogHeaderText.Text = "Оновлення цін: " + (!enabled ? "вимкнено" : state.Blocked || _catalog.Fault != null ? "потрібна увага" : "працює у фоні");
                // A coordinator fault replaces the agent's own message; the times below are
                // appended to whichever is shown.
                CatalogStateText.Text = (_catalog.Fault) ?? state.Message;
                var ok = ReserveCatalogAgent.Time(state.LastSuccessUtc);
                if (ok != null) CatalogStateText.Text += " Остання успішна перевірка: " + ok.Value.ToLocalTime().ToString("HH:mm:ss") + ".";
                var next = ReserveCatalogAgent.Time(state.NextAttemptUtc);
                // The next attempt is shown only while enabled and only when it lies in the
                // future.
                if (enabled && next != null && next.Value > DateTimeOffset.UtcNow) CatalogStateText.Text += " Наступна спроба: " + next.Value.ToLocalTime().ToString("HH:mm:ss") + ".";
                // Choosing, starting and preparing need updating to be off; stopping and running
                // now need it on. Start and prepare also need a saved connection, and none of
                // these work during Run.
                CatalogChooseButton.IsEnabled = admin && !enabled && !_busy;
                CatalogStartButton.IsEnabled = admin && !enabled && _settings != null && !_busy;
                CatalogPrepareButton.IsEnabled = admin && !enabled && _settings != null && !_busy;
                CatalogStopButton.IsEnabled = admin && enabled && !_busy;
                CatalogNowButton.IsEnabled = admin && enabled && !_busy;
            }
            catch
            {
                CatalogHeaderText.Text = "Оновлення цін: потрібна увага"; CatalogStateText.Text = "Не вдалося прочитати налаштування чи стан оновлення.";
                // After a read failure, choose, start and stop stay enabled for an admin so the
                // config can be rewritten or switched off; run-now and prepare are disabled.
                CatalogChooseButton.IsEnabled = admin; CatalogStartButton.IsEnabled = admin; CatalogStopButton.IsEnabled = admin; CatalogNowButton.IsEnabled = false; CatalogPrepareButton.IsEnabled = false;
            }
        }

        private void CatalogChoose_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_user, "reserve.configure", "Джерело тестових цін");
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Тестова база SQLite|*.sqlite;*.db", CheckFileExists = true };
                // Only the box is set here. The path is saved by Start, after validation.
                if (dialog.ShowDialog() == true) CatalogSourceText.Text = dialog.FileName;
            }
            catch (UnauthorizedAccessException ex) { CatalogStateText.Text = ex.Message; }
        }

        private async void CatalogStart_OnClick(object sender, RoutedEventArgs e)
        {
            await Run(async cancellation => {
                PermissionService.Demand(_user, "reserve.configure", "Увімкнення оновлення цін");
                // The thrown message reaches the status because Run shows
                // InvalidOperationException messages.
                if (_settings == null) throw new InvalidOperationException("Спершу збережіть підключення.");
                var existing = CatalogDisk.Load<ReserveCatalogSettings>(_catalog.ConfigPath, 8192);
                var config = existing ?? new ReserveCatalogSettings();
                // An existing config keeps its other fields; only the source, the desktop flag and
                // Enabled are overwritten. Validate runs before any data is read.
                config.SourcePath = _desktopProfile ? AppPaths.DatabasePath : CatalogSourceText.Text.Trim(); config.UseDesktopDatabase = _desktopProfile; config.Enabled = true; config.Validate();
                var cloudSettings = _settings;
                // The source is read on the thread pool under Run's token, so unloading the view
                // or the two-minute timeout cancels it.
                var snapshot = await Task.Run(() => ReserveCatalogAgent.ReadSource(cloudSettings, config, cancellation), cancellation);
                // In the desktop profile the user confirms with the product count and service.
                // Answering No returns before Save, so nothing is enabled.
                if (_desktopProfile && MessageBox.Show("Передавати каталог цього магазину на телефони?\n\nТоварів: " + snapshot.Products + "\nСервіс: " + _settings.Origin + "\n\nПередаються код, назва, роздрібна ціна та штрихкоди. Оновлення працюватиме, поки відкрита програма.", "Оновлення цін на телефонах", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return "Увімкнення оновлення скасовано.";
                // The config is saved before Start, so the coordinator's started work sees Enabled
                // set to true.
                CatalogDisk.Save(_catalog.ConfigPath, config);
                _catalog.Start(manual: true);
                RefreshCatalog();
                return "Оновлення цін увімкнено для цього магазину.";
            });
            // Runs again after Run has cleared _busy; the refresh inside the action ran while
            // _busy was still set.
            RefreshCatalog();
        }

        private async void CatalogPrepare_OnClick(object sender, RoutedEventArgs e)
        {
            // Checked here because the dialog and file steps run before Run, which checks _busy
            // again.
            if (_busy) return;
            try
            {
                PermissionService.Demand(_user, "reserve.configure", "Початкове підключення каталогу");
                if (!_desktopProfile || _settings == null) throw new InvalidOperationException("Спершу збережіть підключення магазину.");
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Файл початкового каталогу|*.reserve-catalog.json;*.json", CheckFileExists = true };
                if (dialog.ShowDialog() != true) return;
                // The bootstrap file is read with a 64 KiB limit and validated against the current
                // connection before the confirmation is shown.
                var bootstrap = CatalogDisk.Load<ReserveCatalogBootstrap>(dialog.FileName, 65536);
                bootstrap?.Validate(_settings);
                if (MessageBox.Show("Перевірити початковий каталог цього магазину?\n\nПісля перевірки ви зможете увімкнути оновлення цін із поточної бази. Зараз товари на сервері не змінюватимуться.", "Підключення каталогу", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Permission is demanded again inside Run. The enrolment only checks the catalog;
                // the confirmation text states that server products are not changed.
                await Run(async cancellation => { PermissionService.Demand(_user, "reserve.configure", "Початкове підключення каталогу"); await ReserveCatalogEnrollment.Initialize(_catalogDirectory, _settings, new ReserveCatalogSettings { SourcePath = AppPaths.DatabasePath, UseDesktopDatabase = true }, bootstrap, cancellation); return "Каталог магазину підтверджено. Натисніть «Увімкнути оновлення», щоб передавати актуальні ціни."; });
            }
            catch (Exception ex) { StatusText.Text = ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is InvalidDataException ? ex.Message : "Не вдалося відкрити файл початкового каталогу."; }
            // Runs after success, failure or cancel so the buttons match the new config and state.
            RefreshCatalog();
        }

        private void CatalogNow_OnClick(object sender, RoutedEventArgs e)
        {
            // A manual start makes the coordinator check now instead of waiting for its next
            // scheduled attempt.
            try { PermissionService.Demand(_user, "reserve.configure", "Оновлення цін"); _catalog.Start(manual: true); RefreshCatalog(); }
            catch (UnauthorizedAccessException ex) { CatalogStateText.Text = ex.Message; }
        }

        private void CatalogStop_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_user, "reserve.configure", "Зупинка оновлення цін");
                var config = CatalogDisk.Load<ReserveCatalogSettings>(_catalog.ConfigPath, 8192);
                // Enabled is saved as false before Stop, so the next RefreshCatalog reads the
                // config as disabled. A missing config is left missing.
                if (config != null) { config.Enabled = false; CatalogDisk.Save(_catalog.ConfigPath, config); }
                _catalog.Stop(); RefreshCatalog();
            }
            catch (Exception ex) { CatalogStateText.Text = ex is UnauthorizedAccessException ? ex.Message : "Не вдалося зупинити оновлення цін."; }
        }

        /// <summary>
        /// The store key for every queue query. Saved settings win over the text box, so edits in
        /// the box do not switch the queue to another store.
        /// </summary>
        private string Shop => _settings?.StoreId ?? StoreText.Text.Trim();

        private void Reload()
        {
            if (!_ready) return;
            // The selected id is kept so the same record stays selected after the page is rebuilt.
            var selected = (QueueGrid.SelectedItem as ReserveQueueItem)?.Id;
            var totals = _store.Totals(Shop);
            // With the pending-only filter the row count is pending plus conflicts; otherwise it
            // is all rows.
            _filteredCount = OnlyPendingCheck.IsChecked == true ? totals.Pending + totals.Conflicts : totals.Total;
            // Clamps a page that ran past the end. With 120 rows and offset 150: (119 / 50) * 50 =
            // 100. With 0 rows, -1 / 50 truncates to 0, so the offset is 0.
            if (_offset >= _filteredCount) _offset = Math.Max(0, ((_filteredCount - 1) / 50) * 50);
            QueueGrid.ItemsSource = _store.List(Shop, OnlyPendingCheck.IsChecked == true, _offset, 50);
            var loaded = QueueGrid.Items.Cast<ReserveQueueItem>().ToList();
            // Falls back to the first row when the earlier record is no longer on the page.
            QueueGrid.SelectedItem = loaded.FirstOrDefault(x => x.Id == selected) ?? loaded.FirstOrDefault();
            SummaryText.Text = "Усього: " + totals.Total + "   ·   Очікують звірки: " + totals.Pending +
                "   ·   Позначок до передавання: " + totals.AwaitingAck +
                "   ·   Конфліктів: " + totals.Conflicts;
            // For example, offset 100 with 120 rows gives "101–120 із 120".
            PageText.Text = _filteredCount == 0 ? "0 записів" : ((_offset + 1) + "–" + Math.Min(_offset + 50, _filteredCount) + " із " + _filteredCount);
            SetButtons();
        }

        private void SetButtons()
        {
            // Receiving needs a connection; importing needs only reserve.configure, because it
            // writes into the local store.
            ReceiveButton.IsEnabled = !_busy && _settings != null; ImportButton.IsEnabled = !_busy && PermissionService.Has(_user, "reserve.configure"); SaveConnectionButton.IsEnabled = !_busy;
            // The enrolment panel shows only in the desktop profile while no connection exists.
            EnrollmentPanel.Visibility = _desktopProfile && _settings == null ? Visibility.Visible : Visibility.Collapsed;
            EnrollmentButton.IsEnabled = !_busy;
            PhonesButton.Visibility = PermissionService.Has(_user, "reserve.configure") ? Visibility.Visible : Visibility.Collapsed;
            PhonesButton.IsEnabled = !_busy && _settings != null;
            // Next is enabled only when rows remain after this page; with exactly 100 rows at
            // offset 50, 50 + 50 is not below 100.
            PreviousButton.IsEnabled = !_busy && _offset > 0; NextButton.IsEnabled = !_busy && _offset + 50 < _filteredCount;
            SendMarksButton.IsEnabled = !_busy && _settings != null && PermissionService.Has(_user, "reserve.review");
            var selected = QueueGrid.SelectedItem as ReserveQueueItem;
            // Only records that are not reviewed and not in conflict can be reviewed, and only
            // with reserve.review.
            ReviewButton.IsEnabled = !_busy && selected != null && !selected.Reviewed && !selected.Conflict && PermissionService.Has(_user, "reserve.review");
            // Conflicting records open their own window instead of the review button.
            ConflictButton.IsEnabled = !_busy && selected?.Conflict == true;
            ConflictButton.Visibility = selected?.Conflict == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A filter change returns to the first page, because the old offset may exceed the new
        /// count.
        /// </summary>
        private void Filter_OnChanged(object sender, RoutedEventArgs e) { if (_ready) { _offset = 0; Reload(); } }
        private void Conflict_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            try
            {
                PermissionService.Demand(_user, "reserve.view", "Перегляд розбіжностей");
                var item = QueueGrid.SelectedItem as ReserveQueueItem;
                if (item?.Conflict != true) return;
                var id = item.Id;
                var window = new ReserveConflictWindow(_user, _store, Shop, id) { Owner = Window.GetWindow(this) };
                // Reloads only while the same record is still selected, so a selection the user
                // has moved to is not disturbed. It runs on every saved inspection and on close.
                Action refresh = () => { if ((QueueGrid.SelectedItem as ReserveQueueItem)?.Id == id) Reload(); };
                window.InspectionSaved += (s, args) => refresh();
                window.Closed += (s, args) => refresh();
                window.Show();
            }
            catch (Exception ex) { StatusText.Text = ex is UnauthorizedAccessException ? ex.Message : "Не вдалося відкрити розбіжності. Повторіть перегляд."; }
        }
        /// <summary>
        /// Max keeps the offset at zero or above.
        /// </summary>
        private void Previous_OnClick(object sender, RoutedEventArgs e) { if (!_busy) { _offset = Math.Max(0, _offset - 50); Reload(); } }
        private void Next_OnClick(object sender, RoutedEventArgs e) { if (!_busy && _offset + 50 < _filteredCount) { _offset += 50; Reload(); } }

        private void Queue_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events fired during InitializeComponent arrive before _store exists.
            if (!_ready) return;
            var item = QueueGrid.SelectedItem as ReserveQueueItem;
            RecordIdText.Text = item == null ? "Оберіть запис у черзі" : "ID: " + item.Id;
            // A record without a currency code shows UAH.
            FiscalStateText.Text = item == null ? "" : item.FiscalState + " · " + LocalizationService.T("Валюта") + ": " + (item.Record.currencyCode ?? "UAH");
            LinesGrid.ItemsSource = item?.Record.lines;
            ReviewNoteText.Text = item?.ReviewNote ?? "";
            // The note can be edited only for a selected, unreviewed, non-conflicting record by a
            // user with review permission.
            ReviewNoteText.IsReadOnly = item == null || item.Reviewed || item.Conflict || !PermissionService.Has(_user, "reserve.review");
            ReviewDetailsText.Text = item?.Reviewed == true ? "Оператор: " + item.Reviewer + " · " + item.State : item?.State ?? "";
            SetButtons();
        }

        private async Task Run(Func<System.Threading.CancellationToken, Task<string>> action)
        {
            // Only one action runs at a time; a second call returns without any message.
            if (_busy) return;
            _busy = true; SetButtons(); StatusText.Text = "Виконується…";
            // The linked source is cancelled when the view unloads or after two minutes, whichever
            // comes first.
            using (var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(2));
                // The string the action returns becomes the status, including messages such as a
                // cancelled confirmation.
                try { StatusText.Text = await action(timeout.Token); }
                catch (OperationCanceledException) { StatusText.Text = "З’єднання перервано. Локальні записи збережені; можна повторити."; }
                catch (Exception ex) { StatusText.Text = ex is ArgumentException || ex is FormatException || ex is InvalidOperationException || ex is InvalidDataException ? ex.Message : "Не вдалося завершити дію. Локальні записи збережені; перевірте підключення та повторіть."; }
                finally { _busy = false; Reload(); }
            }
        }
        private async void Receive_OnClick(object sender, RoutedEventArgs e) => await Run(async ct =>
        {
            PermissionService.Demand(_user, "reserve.view", "Отримання резервних записів");
            var settings = _settings ?? throw new InvalidOperationException("Спершу збережіть підключення.");
            using (var client = new ReserveCloudClient(settings))
            {
                // Download writes new records into the local store and returns added, duplicate,
                // conflict and rejected counts.
                var result = await client.Download(_store, ct);
                return "Отримано нових: " + result.Added + "; повторів: " + result.Duplicates + "; конфліктів: " + result.Conflicts + "; відхилено: " + result.Rejected + ".";
            }
        });
        private async void SendMarks_OnClick(object sender, RoutedEventArgs e) => await Run(async ct =>
        {
            PermissionService.Demand(_user, "reserve.review", "Передавання позначок звірки");
            // Disposed after the send, whether or not the send succeeds.
            using (var client = new ReserveCloudClient(_settings ?? throw new InvalidOperationException("Спершу збережіть підключення.")))
            {
                // Returns how many review marks the server confirmed.
                var count = await client.SendReviewed(_store, ct);
                return "Сервер підтвердив позначок: " + count + ".";
            }
        });
        private void Review_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            try
            {
                PermissionService.Demand(_user, "reserve.review", "Звірка резервної операції");
                // Returns silently when no record is selected or the selected record is not
                // eligible.
                if (!(QueueGrid.SelectedItem is ReserveQueueItem item) || item.Reviewed || item.Conflict) return;
                var note = ReviewNoteText.Text.Trim();
                if (MessageBox.Show("Підтвердити ручну звірку запису на " + item.TotalDisplay + LocalizationService.T("?\n\nЦе лише позначка перевірки, без створення продажу чи фіскального чека."), "Резервні операції", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The reviewer label is user id, a colon and the login, or the display name when
                // the login is null, cut to at most 200 characters.
                _store.Review(Shop, item.Id, (_user.Id + ":" + (_user.Login ?? _user.DisplayName)).Substring(0, Math.Min(200, (_user.Id + ":" + (_user.Login ?? _user.DisplayName)).Length)), note);
                // The review is stored only on this PC. Sending it to the server is a separate
                // action.
                StatusText.Text = "Звірку збережено на цьому ПК. Натисніть «Передати позначки звірки», коли буде мережа."; Reload();
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }
        private void EnrollmentCabinet_OnClick(object sender, RoutedEventArgs e)
        {
            // Shell execute opens the page in the default browser; if that fails, the status tells
            // the user to open it by hand.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://account.shop-portal.example/") { UseShellExecute = true }); }
            catch { StatusText.Text = "Відкрийте account.shop-portal.example у браузері."; }
        }
        private async void Enrollment_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // The code is read on the UI thread before Run starts.
            var code = EnrollmentCodeText.Text;
            await Run(async ct => {
                PermissionService.Demand(_user, "reserve.configure", "Підключення резервної каси");
                if (!_desktopProfile || _settings != null) throw new InvalidOperationException("Магазин уже підключено або відкрито окремий профіль.");
                // A profile holding a recovery manifest is refused for enrolment.
                if (CatalogDisk.Load<ReserveBackupManifest>(Path.Combine(Path.GetDirectoryName(_settingsPath), "recovery-info.json"), 16 * 1024) != null) throw new InvalidOperationException("Відновлена черга потребує попереднього підключення магазину.");
                var expectedShop = ReserveCatalogSource.StoreId(AppPaths.DatabasePath);
                // The store id is read from the database again. If it no longer matches the box,
                // the view was opened for another database.
                if (expectedShop != StoreText.Text.Trim()) throw new InvalidOperationException("Поточна база магазину змінилась. Відкрийте резервні операції повторно.");
                // Connect gets the settings path and returns the confirmed settings used from then
                // on.
                var confirmedSettings = await ReserveCustomerEnrollment.Connect(_settingsPath, expectedShop, code, ct);
                // Backups are configured and the catalog is refreshed once the new connection
                // exists.
                _settings = confirmedSettings; OriginText.Text = _settings.Origin; TokenText.Clear(); EnrollmentCodeText.Clear(); ConnectionPanel.IsExpanded = false; ConfigureBackups(); RefreshCatalog();
                return "Резервну касу підключено. Увімкніть оновлення цін, а потім натисніть «Підключити телефон».";
            });
        }
        private async void SaveConnection_OnClick(object sender, RoutedEventArgs e) => await Run(async ct =>
        {
            PermissionService.Demand(_user, "reserve.configure", "Налаштування резервної каси");
            var token = TokenText.Password;
            // A blank token reuses the saved one only when origin and store are unchanged.
            // Trailing slashes in the box are trimmed first, so an origin typed with "/" at the
            // end still matches.
            if (token.Length == 0 && _settings != null && OriginText.Text.Trim().TrimEnd('/') == _settings.Origin && StoreText.Text.Trim() == _settings.StoreId) token = _settings.Token;
            var settings = new ReserveCloudSettings { Origin = OriginText.Text.Trim(), StoreId = StoreText.Text.Trim(), Token = token };
            settings.Validate();
            var queueDestination = ReserveSettingsStore.Destination(_settingsPath);
            // A queue already bound to an origin and store cannot be moved to another one.
            if (queueDestination != null && (settings.Origin != queueDestination.Origin || settings.StoreId != queueDestination.StoreId)) throw new InvalidOperationException("Ця черга вже належить іншому сервісу або магазину. Для іншого магазину потрібен окремий профіль даних.");
            var recovery = CatalogDisk.Load<ReserveBackupManifest>(Path.Combine(Path.GetDirectoryName(_settingsPath), "recovery-info.json"), 16 * 1024);
            // A restored queue must be connected to the same service and store as its copy.
            if (recovery != null && (settings.Origin != recovery.Origin || settings.StoreId != recovery.StoreId)) throw new InvalidOperationException("Підключення має відповідати магазину й сервісу відновленої копії.");
            using (var client = new ReserveCloudClient(settings))
                await client.Devices(ct);
            // The offset is reset because Shop may now name a different store key.
            ReserveSettingsStore.Save(_settingsPath, settings); _settings = settings; _offset = 0; TokenText.Clear(); ConnectionPanel.IsExpanded = false; ConfigureBackups(); RefreshCatalog();
            return "Магазин і доступ Desktop перевірено. Підключення збережено для цього користувача Windows.";
        });
        private void Phones_OnClick(object sender, RoutedEventArgs e)
        {
            // Returns silently while busy or without a connection, even though the button state
            // already covers both cases.
            if (_busy || _settings == null) return;
            try
            {
                var window = new ReservePhonesWindow(_user, _settings) { Owner = Window.GetWindow(this) };
                window.Show();
            }
            catch (Exception ex) { StatusText.Text = ex is UnauthorizedAccessException ? ex.Message : "Не вдалося відкрити підключення телефонів."; }
        }
        private async void Import_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Permission is checked before the file dialog, so a denied user never sees the
            // dialog.
            try { PermissionService.Demand(_user, "reserve.configure", "Імпорт резервних записів"); }
            catch (UnauthorizedAccessException ex) { StatusText.Text = ex.Message; return; }
            var picker = new Microsoft.Win32.OpenFileDialog { Filter = "Резервні записи JSON|*.json", CheckFileExists = true };
            if (picker.ShowDialog() != true) return;
            // Shop is captured on the UI thread, because the lambda runs on the thread pool.
            var shop = Shop; await Run(ct => Task.Run(() =>
        {
                // Files over 16 MiB are refused before the whole file is read into memory as text.
                if (new FileInfo(picker.FileName).Length > 16 * 1024 * 1024) throw new InvalidDataException("Файл перевищує 16 МіБ.");
                var result = ReserveCloudClient.ImportEnvelope(File.ReadAllText(picker.FileName), shop, _store, false);
            return "Імпортовано: " + result.Added + "; повторів: " + result.Duplicates + "; конфліктів: " + result.Conflicts + "; відхилено: " + result.Rejected + ".";
        }, ct));
        }
    }
}
