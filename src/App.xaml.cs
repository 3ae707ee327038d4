/*
 * Runs the WPF application's startup and shutdown lifecycle. Startup runs in order: a
 * pending-update check, data layout and settings, a single-instance mutex, crash handlers and
 * window behaviors, a database health check with optional restore from backup, database
 * initialization, an optional PIN prompt, and finally the main window. Shutdown first quiesces
 * fiscal and MiniT400 work with a zero timeout and then ends the recovery session once, under a
 * lock. App_OnExit disposes shared coordinators and, if no fatal error occurred, repeats that
 * quiesce itself. State is shared through flags: a fatal-error flag, quiesce and local-shutdown
 * flags, an online-ready flag, and an interlocked verification counter.
 */
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.Accounting;
using OutPOSt.Views;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace OutPOSt
{
    public partial class App : Application
    {
        /// <summary>
        /// Used across the whole lifecycle: it inspects and restores at startup, runs the deferred
        /// check, begins and ends the session, and logs fatal errors.
        /// </summary>
        private readonly StartupRecoveryService _recoveryService = new StartupRecoveryService();
        private readonly BackupService _backupService = new BackupService();
        private readonly CloudSyncCoordinator _cloudSyncCoordinator = new CloudSyncCoordinator();
        private readonly Infrastructure.DatabaseStatisticsCoordinator _databaseStatistics = new Infrastructure.DatabaseStatisticsCoordinator();
        /// <summary>
        /// Holds the shared queue instance rather than a new one; App_OnExit only asks it to stop.
        /// </summary>
        private readonly Infrastructure.MiniT400BackgroundQueue _miniT400BackgroundQueue = Infrastructure.MiniT400BackgroundQueue.Shared;
        /// <summary>
        /// Serializes CompleteLocalShutdown and CancelUpdateShutdown so the session end and
        /// restart, and the flags that record them, cannot interleave between threads.
        /// </summary>
        private readonly object _shutdownLock = new object();
        private Mutex _singleInstanceMutex;
        /// <summary>
        /// True only while this process holds the mutex, so ReleaseSingleInstance never releases a
        /// mutex another process owns.
        /// </summary>
        private bool _ownsMutex;
        /// <summary>
        /// Set by the crash handlers, by a failed startup and by a failed background check. Once
        /// set, App_OnExit skips quiescing and never calls EndSession, and
        /// PrepareGracefulShutdownAsync returns early.
        /// </summary>
        private bool _fatalException;
        /// <summary>
        /// Becomes true only after backup maintenance is queued and statistics start. Cancelled
        /// shutdowns check it so statistics never restart before the database check has passed.
        /// </summary>
        private bool _onlineStartupReady;
        private bool _localShutdownCompleted;
        private bool _fiscalShutdownQuiesced;
        private bool _accountingConnectorCommandMode;
        /// <summary>
        /// An int rather than a bool so it can be set with Interlocked.Exchange and read with
        /// Volatile.Read: 1 while the background full check runs, 0 otherwise.
        /// </summary>
        private int _backgroundDatabaseVerificationPending;

        internal void StartAccountOnlineServices()
        {
        }

        public bool BackgroundDatabaseVerificationPending
        {
            // Uses a volatile read because the value is written by the verification observer and
            // read by shutdown code that may run on a thread-pool thread.
            get { return Volatile.Read(ref _backgroundDatabaseVerificationPending) != 0; }
        }

        /// <summary>
        /// This is an async void event handler, so everything after the early checks sits inside
        /// one try block. Any failure there ends in ShowStartupError and exit code 1 instead of an
        /// unobserved crash.
        /// </summary>
        private async void App_OnStartup(object sender, StartupEventArgs e)
        {
            // Any command-line argument ends the process with exit code 21-free code 23 before any
            // settings, UI or database code runs.
            if (e.Args.Length > 0) { Shutdown(23); return; }
            LiteUi.Register();
            // If an interrupted file update is detected in the program folder, launch is blocked
            // with exit code 21 so the application never runs on a half-replaced set of files.
            if (Updates.DesktopFileUpdateTransaction.Pending(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (!AccountingConnectorCommand.IsRequested(e.Args))
                {
                    MessageBox.Show(
                        "Попереднє оновлення файлів було перервано. Щоб відновити програму, запустіть повний інсталятор із https://pos-vendor.example/download. Дані магазину зберігаються окремо.",
                        "Відновлення OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                Shutdown(21); return;
            }
            if (AccountingConnectorCommand.IsRequested(e.Args))
            {
                _accountingConnectorCommandMode = true;
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown(AccountingConnectorCommand.Run(e.Args));
                return;
            }

            // Each Mark records a named stage. Complete is called exactly once, either when the
            // main window first renders or in the failure handler.
            var startupTiming = new StartupTiming("application-start");
            StartupProgressWindow startupWindow = null;

            try
            {
                // Runs before any settings service loads, since all of them read from the data
                // layout this prepares.
                AppPaths.EnsureDataLayoutAndMigrateLegacy();
                startupTiming.Mark("data-layout");
                new RetailPriceSettingsService().LoadAndApply();

                var languageSettingsService = new LanguageSettingsService();
                var languageSettings = languageSettingsService.Load();
                // Localization starts from the saved language code; it is initialized again below
                // if the first-run language chooser picks another one.
                LocalizationService.Initialize(languageSettings.LanguageCode);
                UiLocalizationBehavior.Register();

                // The instance check comes before the crash handlers and before anything touches
                // the database. A second copy shows a notice and exits with code 0.
                if (!AcquireSingleInstance())
                {
                    System.Windows.MessageBox.Show(
                        "OutPOSt уже запущений на цьому комп'ютері.\n\n" +
                        "Одночасний запуск двох копій програми заблоковано для захисту бази даних.",
                        "OutPOSt вже працює",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    Shutdown(0);
                    return;
                }

                // From here on, unhandled dispatcher and AppDomain exceptions set _fatalException,
                // which changes how App_OnExit behaves.
                RegisterCrashHandlers();
                EscapeCloseBehavior.Initialize();
                DialogKeyboardBehavior.Initialize();
                DataGridColumnLayoutBehavior.Initialize();

                var appearanceSettingsService = new AppearanceSettingsService();
                appearanceSettingsService.ApplyForStartup(appearanceSettingsService.Load());
                // Class handlers fire on the Loaded event of every Window in the process,
                // including windows created later, so appearance is applied everywhere without
                // per-window code.
                EventManager.RegisterClassHandler(
                    typeof(Window),
                    FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((windowSender, args) => AppearanceSettingsService.ApplyToWindow(windowSender as Window)));
                EventManager.RegisterClassHandler(
                    typeof(Window),
                    FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((windowSender, args) =>
                    {
                        // Saved placement is attached to every window except the language chooser.
                        if (!(windowSender is LiteLanguageWindow)) WindowPlacementBehavior.Attach(windowSender as Window);
                    }));

                // A missing native SQLite library throws FileNotFoundException, which the outer
                // catch turns into the startup error dialog and exit code 1.
                EnsureNativeSqlitePresent();
                startupTiming.Mark("ui-and-settings");

                // The login window owns the process lifetime until it closes.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // The language window appears only before the base language is chosen.
                // After that, the application initializes quietly with the saved resources.
                if (!File.Exists(AppPaths.LanguageSettingsPath) && !File.Exists(AppPaths.DatabasePath))
                {
                    // Shown only when neither the language settings file nor the database exists.
                    // Closing it without confirming exits with code 0.
                    var languageWindow = new LiteLanguageWindow(
                        languageSettingsService,
                        languageSettings.LanguageCode);
                    if (languageWindow.ShowDialog() != true)
                    {
                        Shutdown(0);
                        return;
                    }

                    LocalizationService.Initialize(languageWindow.SelectedLanguage);
                }

                // The progress window becomes MainWindow. Because the shutdown mode is explicit,
                // closing or replacing it does not end the process.
                startupWindow = new StartupProgressWindow();
                MainWindow = startupWindow;
                startupWindow.Show();
                startupWindow.Activate();
                // Awaiting an empty operation at Background priority lets the dispatcher render
                // the progress window before the slower work begins.
                await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Background);

                startupWindow.SetStage("Перевіряємо стан бази…",
                    "Виконується коротка обов’язкова перевірка після попереднього завершення роботи.");
                // Inspection runs on the thread pool. Its DatabaseWasHealthy, Message and
                // BackgroundFullCheckRequired fields drive the branches below.
                var recovery = await System.Threading.Tasks.Task.Run(delegate { return _recoveryService.InspectPreviousSession(); });
                startupTiming.Mark("database-health-and-recovery");

                // An unhealthy database leads to one of three outcomes: no backup found exits with
                // code 2, declining the offer exits with code 2, and accepting restores the newest
                // healthy backup.
                if (!recovery.DatabaseWasHealthy)
                {
                    startupWindow.SetStage("Шукаємо справну резервну копію…",
                        "Коротка перевірка не дозволила безпечно відкрити робочу базу.");
                    var backup = await System.Threading.Tasks.Task.Run(delegate { return _recoveryService.FindLatestHealthyBackup(); });
                    // With no usable backup the working database is left unchanged and the user is
                    // shown the data directory.
                    if (backup == null)
                    {
                        MessageBox.Show(
                            recovery.Message + "\n\nOutPOSt не знайшов справної резервної копії для автоматичного відновлення. " +
                            "Робоча база залишена без змін.\n\nПапка даних:\n" + AppPaths.DataDirectory,
                            "Потрібне відновлення",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        startupWindow.CloseFromOwner();
                        startupWindow = null;
                        Shutdown(2);
                        return;
                    }

                    if (MessageBox.Show(
                            recovery.Message + "\n\nЗнайдено останню справну копію:\n" + backup.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss") +
                            "\n\nВідновити її автоматично? Пошкоджена база не буде перезаписана без страховочної копії.",
                            "Аварійне відновлення OutPOSt",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning,
                            MessageBoxResult.Yes) != MessageBoxResult.Yes)
                    {
                        startupWindow.CloseFromOwner();
                        startupWindow = null;
                        Shutdown(2);
                        return;
                    }

                    startupWindow.SetStage("Відновлюємо базу…",
                        "Створюється страховочна копія поточного файла та перевіряється вибрана резервна копія.");
                    // Restore receives both the inspection result and the chosen backup.
                    await System.Threading.Tasks.Task.Run(delegate { _recoveryService.Restore(recovery, backup); });
                }

                startupWindow.SetStage("Готуємо структуру даних…",
                    "OutPOSt завершує необхідні локальні оновлення перед відкриттям входу.");
                // Each step awaits the previous one, so database initialization, currency loading
                // and the local cash shift run strictly in this order, all off the UI thread.
                await System.Threading.Tasks.Task.Run(delegate { Database.Initialize(); });
                await System.Threading.Tasks.Task.Run(delegate { AccountingCurrency.Load(); });
                await System.Threading.Tasks.Task.Run(delegate { LiteEdition.EnsureLocalCashShift(LiteEdition.LocalOperator().Id); });
                startupTiming.Mark("database-initialize");
                startupTiming.Mark("accounting-connector");

                // A failure in payment recovery is logged and startup continues. A failure to
                // write that log is swallowed too.
                try
                {
                    if (ModuleRuntime.IsEnabled("native-prro"))
                        new PrroAcquiringStartupRecoveryService().Recover();
                }
                catch (Exception recoveryEx)
                {
                    try { DiagnosticsService.WriteOperationalLog("prro-acquiring-startup-recovery", recoveryEx); }
                    catch { }
                }
                startupTiming.Mark("local-identity-and-fiscal-recovery");
                var access = new LiteAccessService();
                // The PIN window is shown either to create a PIN or to unlock, and the progress
                // window is hidden meanwhile. Cancelling closes the hidden progress window and
                // exits with code 0.
                if (access.NeedsSetup || access.Enabled)
                {
                    startupWindow.Hide();
                    var pinWindow = new LitePinWindow(access.NeedsSetup
                        ? LitePinWindow.Purpose.Setup
                        : LitePinWindow.Purpose.Unlock);
                    if (pinWindow.ShowDialog() != true)
                    {
                        startupWindow.CloseFromOwner();
                        startupWindow = null;
                        Shutdown(0);
                        return;
                    }
                }

                // Even a successful verification is a session boundary. If the main
                // window cannot open, the next launch should run the full check again.
                _recoveryService.BeginSession();

                startupWindow.SetStage("Відкриваємо вхід…", "Підготовка завершена.");
                var mainWindow = new MainWindow(LiteEdition.LocalOperator());
                MainWindow = mainWindow;
                startupTiming.Mark("login-construction");
                // Timing completes on the main window's first render, not when it is constructed.
                mainWindow.ContentRendered += delegate
                {
                    startupTiming.Complete("login-rendered");
                };
                mainWindow.Show();
                // The progress window closes only after the main window is shown, so a window is
                // always open. Then closing the main window becomes what ends the application.
                startupWindow.CloseFromOwner();
                startupWindow = null;
                ShutdownMode = ShutdownMode.OnMainWindowClose;

                // When a full check is required, backup maintenance, the online-ready flag and
                // statistics are all deferred until ObserveBackgroundDatabaseVerificationAsync
                // sees the check pass.
                if (recovery.BackgroundFullCheckRequired)
                    BeginBackgroundDatabaseVerification();
                else
                {
                    QueueStartupBackupMaintenance();
                    _onlineStartupReady = true;
                    _databaseStatistics.Start();
                }
            }
            catch (Exception ex)
            {
                // startupWindow is null whenever it has already been closed, so this avoids
                // closing it twice. Errors while closing are ignored so the real error still gets
                // reported.
                try { if (startupWindow != null) startupWindow.CloseFromOwner(); }
                catch { }
                startupTiming.Complete("startup-failed");
                // Marking the run fatal stops App_OnExit from ending the recovery session.
                _fatalException = true;
                _recoveryService.LogFatal(ex);
                ShowStartupError(ex);
                Shutdown(1);
            }
        }

        /// <summary>
        /// The pending flag is set before the task starts, so shutdown paths see the check as
        /// running from the first moment. The progress callback passes each stage and detail to the
        /// status window.
        /// </summary>
        private void BeginBackgroundDatabaseVerification()
        {
            Interlocked.Exchange(ref _backgroundDatabaseVerificationPending, 1);
            var statusWindow = new BackgroundDatabaseVerificationWindow();
            statusWindow.Show();
            var verification = System.Threading.Tasks.Task.Run(delegate
            {
                return _recoveryService.CompleteDeferredVerification(delegate(string stage, string detail)
                {
                    statusWindow.SetStage(stage, detail);
                });
            });
            // The task is not awaited here; the async void observer handles its outcome while
            // startup returns.
            ObserveBackgroundDatabaseVerificationAsync(verification, statusWindow);
        }

        /// <summary>
        /// A thrown exception becomes a failed result carrying the exception message. The pending
        /// flag is cleared in finally, whatever the outcome, before any UI reaction.
        /// </summary>
        private async void ObserveBackgroundDatabaseVerificationAsync(System.Threading.Tasks.Task<DeferredStartupVerificationResult> verification, BackgroundDatabaseVerificationWindow statusWindow)
        {
            DeferredStartupVerificationResult result;
            try { result = await verification; }
            catch (Exception ex) { result = new DeferredStartupVerificationResult { IntegrityOk = false, IntegrityStatus = ex.Message }; }
            finally { Interlocked.Exchange(ref _backgroundDatabaseVerificationPending, 0); }

            // A null or failed result marks the run fatal, shows the reason, closes the status
            // window and exits with code 3. This avoids writing to a database that was not
            // verified.
            if (result == null || !result.IntegrityOk)
            {
                // For example, if the task threw an exception with a given message, that message
                // is the reason; a null result falls back to the fixed text.
                var reason = result?.IntegrityStatus ?? "невідомий результат";
                try { statusWindow.SetFailure("Повна перевірка: " + reason); } catch { }
                _fatalException = true;
                MessageBox.Show(
                    "Фонова повна перевірка бази виявила проблему або не змогла завершитися. Щоб не записувати нові дані у неперевірену базу, OutPOSt буде закрито." +
                    "\n\nПричина: " + reason +
                    "\n\nПісля закриття запустіть програму знову для відновлення з резервної копії.",
                    "Потрібне відновлення бази", MessageBoxButton.OK, MessageBoxImage.Error);
                try { statusWindow.CloseFromOwner(); } catch { }
                Shutdown(3);
                return;
            }

            // This is the same follow-up the healthy startup path runs directly.
            QueueStartupBackupMaintenance();
            _onlineStartupReady = true;
            _databaseStatistics.Start();
            // When there is a backup warning the status window stays open for the user. A clean
            // result closes it by itself after five seconds.
            if (!string.IsNullOrWhiteSpace(result.BackupWarning))
                statusWindow.SetWarning("Повна перевірка бази пройшла успішно. Не вдалося створити додаткову копію після збою: " + result.BackupWarning +
                    "\n\nСтворіть резервну копію вручну при першій можливості.");
            else
            {
                statusWindow.SetCompleted("Страховочну копію створено. Вікно закриється автоматично.");
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5));
                try { statusWindow.CloseFromOwner(); } catch { }
            }
        }

        /// <summary>
        /// This is fire-and-forget on the thread pool. The daily backup, rolling backup and remote
        /// sync run in order, and an exception skips the remaining steps. The failure is appended
        /// to the backup error log, and a failed log write is swallowed.
        /// </summary>
        private void QueueStartupBackupMaintenance()
        {
            System.Threading.Tasks.Task.Run(async delegate
            {
                try
                {
                    _backupService.EnsureDailyBackup();
                    _backupService.EnsureRollingBackup();
                    await _backupService.SyncPendingRemoteCopiesAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The "O" round-trip format puts a full timestamp on each entry, and the
                        // entries accumulate in the file.
                        File.AppendAllText(AppPaths.BackupErrorLogPath,
                            DateTime.Now.ToString("O") + Environment.NewLine + ex.ToString() + Environment.NewLine);
                    }
                    catch { }
                }
            });
        }

        private void App_OnExit(object sender, System.Windows.ExitEventArgs e)
        {
            if (_accountingConnectorCommandMode) return;
            _databaseStatistics.Stop();
            // Each disposal has its own try so one failing coordinator does not stop the others
            // from being released.
            try { Infrastructure.Updates.DesktopUpdateService.Shared.Dispose(); } catch { }
            try { Infrastructure.RemotePurchases.RemotePurchaseCoordinator.Shared.Dispose(); } catch { }
            try { Infrastructure.DesktopAccountCoordinator.Shared.Dispose(); } catch { }
            try { Infrastructure.DirectorManagementCoordinator.Shared.Dispose(); } catch { }
            try { _cloudSyncCoordinator.Dispose(); } catch { }
            try { _miniT400BackgroundQueue.RequestStop(); } catch { }
            try { Infrastructure.MiniT400ProductBackgroundQueue.Shared.Dispose(); } catch { }
            // After a fatal error nothing is quiesced and the session is not ended; the mutex is
            // still released below.
            if (!_fatalException)
            {
                try
                {
                    // This is skipped if PrepareGracefulShutdownAsync already quiesced. Otherwise
                    // both quiesces start with a zero timeout, and the exit thread blocks on them;
                    // both must return true.
                    if (!_fiscalShutdownQuiesced)
                    {
                        var fiscalQuiesce = FiscalReceiptProcessor.BeginShutdownQuiesceAsync(TimeSpan.Zero);
                        var miniT400Quiesce = Infrastructure.MiniT400Service.BeginShutdownQuiesceAsync(TimeSpan.Zero);
                        _fiscalShutdownQuiesced = fiscalQuiesce.GetAwaiter().GetResult() && miniT400Quiesce.GetAwaiter().GetResult();
                    }
                    // The recovery session is ended only when both fiscal and MiniT400 work
                    // confirmed quiescence.
                    if (_fiscalShutdownQuiesced) CompleteLocalShutdown();
                }
                catch { }
            }
            // This runs on every path through the exit handler, fatal or not.
            ReleaseSingleInstance();
        }

        /// <summary>
        /// Statistics stop first. If any step fails, quiescing is cancelled, statistics restart
        /// when startup reached the online-ready state, and the exception is rethrown to the
        /// caller. On a fatal run the method returns right after stopping statistics.
        /// </summary>
        public async System.Threading.Tasks.Task PrepareGracefulShutdownAsync(Action<string, string> reportStage = null)
        {
            _databaseStatistics.Stop();
            if (_fatalException) return;
            bool fiscalQuiesced = false;
            bool miniT400Quiesced = false;
            try
            {
                if (reportStage != null) reportStage("Завершення роботи…", "Перевірка поточних операцій.");
                var zeroTimeout = TimeSpan.Zero;
                var fiscalQuiesce = FiscalReceiptProcessor.BeginShutdownQuiesceAsync(zeroTimeout);
                var miniT400Quiesce = Infrastructure.MiniT400Service.BeginShutdownQuiesceAsync(zeroTimeout);
                // Both quiesce tasks were started before this await, so they run at the same time.
                // The results come back in argument order: fiscal first, MiniT400 second.
                var quiesceResults = await System.Threading.Tasks.Task.WhenAll(fiscalQuiesce, miniT400Quiesce);
                fiscalQuiesced = quiesceResults[0];
                miniT400Quiesced = quiesceResults[1];
                if (!fiscalQuiesced || !miniT400Quiesced)
                    throw new InvalidOperationException(
                        "Зараз виконується фіскальна операція. Дочекайтеся її результату й повторіть закриття. Програму залишено відкритою, щоб не перервати чек або обмін із РРО.");
                _fiscalShutdownQuiesced = true;
                await System.Threading.Tasks.Task.Run(delegate { CompleteLocalShutdown(); });
            }
            catch
            {
                _fiscalShutdownQuiesced = false;
                FiscalReceiptProcessor.CancelShutdownQuiesce();
                Infrastructure.MiniT400Service.CancelShutdownQuiesce();
                if (_onlineStartupReady) _databaseStatistics.Start();
                throw;
            }
        }

        /// <summary>
        /// This is idempotent under the lock. While the background check is pending, the shutdown
        /// is marked complete without calling EndSession, so the session stays open.
        /// </summary>
        private void CompleteLocalShutdown()
        {
            lock (_shutdownLock)
            {
                if (_localShutdownCompleted) return;
                if (BackgroundDatabaseVerificationPending)
                {
                    _localShutdownCompleted = true;
                    return;
                }
                _recoveryService.EndSession();
                _localShutdownCompleted = true;
            }
        }

        /// <summary>
        /// Refuses while the run is fatal or the database check is pending. Each two-part stage is
        /// reduced to a single line that prefers the detail, so ("Завершення роботи…", "Перевірка
        /// поточних операцій.") reports only the second text.
        /// </summary>
        public async System.Threading.Tasks.Task PrepareUpdateShutdownAsync(Action<string> stage)
        {
            if (_fatalException || BackgroundDatabaseVerificationPending)
                throw new InvalidOperationException("Спочатку дочекайтеся завершення перевірки бази даних.");
            if (stage != null) stage("Штатно завершуємо роботу перед встановленням…");
            await PrepareGracefulShutdownAsync(delegate(string title, string detail)
            {
                if (stage != null) stage(detail ?? title);
            });
        }

        /// <summary>
        /// Undoes a prepared update shutdown. If local shutdown had completed, the recovery session
        /// begins again and the flag clears, so a later exit can end it once more.
        /// </summary>
        public void CancelUpdateShutdown()
        {
            lock (_shutdownLock)
            {
                if (_localShutdownCompleted)
                {
                    _recoveryService.BeginSession();
                    _localShutdownCompleted = false;
                }
                _fiscalShutdownQuiesced = false;
            }
            // The quiesce cancellations run outside the lock, after the flags are reset.
            FiscalReceiptProcessor.CancelShutdownQuiesce();
            Infrastructure.MiniT400Service.CancelShutdownQuiesce();
            if (_onlineStartupReady) _databaseStatistics.Start();
        }

        private void ReleaseSingleInstance()
        {
            if (_ownsMutex && _singleInstanceMutex != null)
            {
                try { _singleInstanceMutex.ReleaseMutex(); } catch { }
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                _ownsMutex = false;
            }
        }

        /// <summary>
        /// Under the test data-directory override, the mutex name gets a suffix: the uppercase
        /// SHA-256 hex of the full, uppercased data path. Each isolated directory then gets its own
        /// 64-character suffix, and different spellings of one path map to the same mutex.
        /// </summary>
        private bool AcquireSingleInstance()
        {
            string mutexName = "Local\\OutPOSt.Lite.SingleInstance.v1";

            // Automated desktop smoke tests need an isolated data directory, but
            // they must still exercise the real application binary and startup
            // logic. The normal mutex remains untouched outside the QA override.
            if (AppPaths.IsQaDataDirectoryOverridden)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                        Path.GetFullPath(AppPaths.DataDirectory).ToUpperInvariant()));
                    mutexName += ".QA." + BitConverter.ToString(hash).Replace("-", string.Empty);
                }
            }

            // The mutex is created without initial ownership. WaitOne(0) tries once and never
            // blocks.
            _singleInstanceMutex = new Mutex(false, mutexName);
            try
            {
                _ownsMutex = _singleInstanceMutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // The previous process did not shut down normally. Ownership is
                // already acquired; the recovery service verifies the database.
                _ownsMutex = true;
            }

            // False means another process holds the mutex. The mutex object stays assigned but
            // _ownsMutex is false, so ReleaseSingleInstance leaves it alone.
            return _ownsMutex;
        }

        private void RegisterCrashHandlers()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        /// <summary>
        /// Logs the exception and marks the run fatal but does not set Handled, so the dispatcher's
        /// default handling still applies.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _fatalException = true;
            _recoveryService.LogFatal(e.Exception);
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _fatalException = true;
            // ExceptionObject may not be an Exception; in that case its string form is wrapped in
            // a new Exception before logging.
            _recoveryService.LogFatal(e.ExceptionObject as Exception ??
                                      new Exception(Convert.ToString(e.ExceptionObject)));
        }

        private void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            DiagnosticsService.WriteOperationalLog("unobserved-task", e.Exception);
            // Unobserved task faults are only logged and marked observed. Unlike the other two
            // handlers, they do not make the run fatal.
            e.SetObserved();
        }

        /// <summary>
        /// The dialog shows the innermost exception's message, while the log file gets the full
        /// outer exception along with process bitness, OS bitness and both directories. The log
        /// path is added to the message whenever it was obtained.
        /// </summary>
        private static void ShowStartupError(Exception ex)
        {
            Exception actual = ex;
            while (actual.InnerException != null)
            {
                actual = actual.InnerException;
            }

            string log = null;
            try
            {
                log = AppPaths.StartupErrorLogPath;
                File.WriteAllText(log,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                    "Process: " + (Environment.Is64BitProcess ? "x64" : "x86") + Environment.NewLine +
                    "OS 64-bit: " + Environment.Is64BitOperatingSystem + Environment.NewLine +
                    "Base directory: " + AppDomain.CurrentDomain.BaseDirectory + Environment.NewLine +
                    "Data directory: " + AppPaths.DataDirectory + Environment.NewLine +
                    Environment.NewLine + ex);
            }
            catch
            {
            }

            string message = "Не вдалося запустити OutPOSt.\n\nПричина: " + actual.Message;
            if (!string.IsNullOrWhiteSpace(log))
            {
                message += "\n\nТехнічний журнал:\n" + log;
            }
            MessageBox.Show(message, "Помилка запуску", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private static void EnsureNativeSqlitePresent()
        {
            // Only existence in the application base directory is checked; the file is not loaded
            // or validated here.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "e_sqlite3.dll");
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    "Не знайдено файл e_sqlite3.dll, потрібний для роботи з базою даних. " +
                    "Перевстановіть OutPOSt за допомогою повного інсталятора. " +
                    "Якщо переносите програму вручну, копіюйте всю папку програми, а не лише OutPOSt.exe. " +
                    "Робочу базу даних видаляти не потрібно.", path);
            }
        }
    }
}
