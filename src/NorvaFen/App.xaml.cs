/*
 * Runs the WPF application's lifetime. Startup checks for another running instance, checks that
 * native SQLite is present and inspects how the previous session ended. It can then restore the
 * latest healthy backup, initializes the database and the recovery services, opens the login
 * window, and starts background backup and cloud sync. Shutdown has two paths that share
 * CompleteLocalShutdown: PrepareGracefulShutdownAsync first waits for fiscal work to go idle, and
 * App_OnExit repeats the local step as a fallback. A lock and a completion flag make the
 * checkpoint, backup and session end run once, whichever path arrives first. The dispatcher and
 * AppDomain crash handlers set _fatalException, which makes both paths skip that work.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Views;

namespace NorvaFen
{
    public partial class App : Application
    {
        private readonly StartupRecoveryService _recoveryService = new StartupRecoveryService();
        private readonly BackupService _backupService = new BackupService();
        private readonly CloudSyncCoordinator _cloudSyncCoordinator = new CloudSyncCoordinator();
        /// <summary>
        /// Serializes CompleteLocalShutdown, which can be entered from the Task.Run inside
        /// PrepareGracefulShutdownAsync and from App_OnExit on the UI thread.
        /// </summary>
        private readonly object _shutdownLock = new object();
        private Mutex _singleInstanceMutex;
        /// <summary>
        /// True only while this process holds the mutex, including after taking over an abandoned
        /// one; ReleaseSingleInstance acts only in that case.
        /// </summary>
        private bool _ownsMutex;
        /// <summary>
        /// Set by a failed startup or by the dispatcher and AppDomain crash handlers; once true,
        /// neither shutdown path checkpoints, backs up or ends the session.
        /// </summary>
        private bool _fatalException;
        private bool _localShutdownCompleted;
        /// <summary>
        /// Limits the bounded wait for the remote copy sync to a single attempt across the graceful
        /// path and App_OnExit.
        /// </summary>
        private bool _remoteSyncAttempted;
        /// <summary>
        /// Becomes true only after BeginSession; App_OnExit checks it, so a launch that stopped
        /// early (second instance, declined restore) never ends a session it did not begin.
        /// </summary>
        private bool _sessionStarted;

        /// <summary>
        /// Runs the startup steps in a fixed order. Any exception escaping them is logged as fatal
        /// and shown with its innermost message, and the process exits with code 1. Code 0 means
        /// another instance already holds the mutex, and code 2 means recovery was impossible or
        /// declined.
        /// </summary>
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            try
            {
                AppPaths.EnsureDataLayoutAndMigrateLegacy();
                LocalizationService.Initialize(new LanguageSettingsService().Load().LanguageCode);
                UiLocalizationBehavior.Register();
                // Localization is initialized before this check, so the notice below already
                // passes through LocalizationService.T inside the application's own
                // MessageBox.Show.
                if (!AcquireSingleInstance())
                {
                    MessageBox.Show(
                        "NorvaFen уже запущений на цьому комп'ютері.\n\nОдночасний запуск двох копій програми заблоковано для захисту бази даних.",
                        "NorvaFen вже працює",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    // Returns before the crash handlers or the session exist, so App_OnExit only
                    // calls ReleaseSingleInstance, which does nothing because this process does
                    // not own the mutex.
                    Shutdown(0);
                    return;
                }
                RegisterCrashHandlers();
                EscapeCloseBehavior.Initialize();
                DialogKeyboardBehavior.Initialize();
                var appearanceService = new AppearanceSettingsService();
                appearanceService.Apply(appearanceService.Load());
                // Class handlers fire on the Loaded event of every Window, including ones created
                // later, so each window gets the appearance settings and placement tracking
                // without code of its own.
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((windowSender, args) => AppearanceSettingsService.ApplyToWindow(windowSender as Window)));
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((windowSender, args) => WindowPlacementBehavior.Attach(windowSender as Window)));

                // Runs before any SQLite call, so a missing native library ends up in the catch
                // below as a FileNotFoundException with a readable message.
                EnsureNativeSqlitePresent();

                // Must be inspected BEFORE Database.Initialize() and before BeginSession(),
                // because both of those operations mutate the startup-state markers.
                var startup = _recoveryService.InspectPreviousSession();

                // An unhealthy database either stops the launch with code 2 or is replaced from
                // the latest healthy backup after the user agrees; only then does
                // Database.Initialize run.
                if (!startup.DatabaseWasHealthy)
                {
                    BackupInfo latest = _recoveryService.FindLatestHealthyBackup();
                    if (latest == null)
                    {
                        MessageBox.Show(
                            startup.Message + "\n\nNorvaFen не знайшов справної резервної копії для автоматичного відновлення. Робоча база залишена без змін.\n\nПапка даних:\n" + AppPaths.DataDirectory,
                            "Потрібне відновлення",
                            MessageBoxButton.OK,
                            MessageBoxImage.Stop);
                        Shutdown(2);
                        return;
                    }

                    // If the dialog closes without a button, the message box facade returns No for
                    // YesNo, so the launch stops instead of restoring, even though Yes is the
                    // default button.
                    MessageBoxResult answer = MessageBox.Show(startup.Message + "\n\nЗнайдено останню справну копію:\n" + latest.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss") + "\n\nВідновити її автоматично? Пошкоджена база не буде перезаписана без страховочної копії.", "Аварійне відновлення NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
                    if (answer != MessageBoxResult.Yes)
                    {
                        Shutdown(2);
                        return;
                    }

                    _recoveryService.Restore(startup, latest);
                }

                Database.Initialize();

                // A failure of the device identity setup is logged and does not stop startup.
                try
                {
                    new NetworkIdentityService().EnsureDeviceIdentity();
                }
                catch (Exception identityException)
                {
                    // The log write is wrapped in its own try, so an unwritable log file cannot
                    // abort startup either.
                    try { System.IO.File.AppendAllText(AppPaths.NetworkSyncLogPath, DateTime.Now.ToString("O") + " [identity-startup-error] " + identityException + Environment.NewLine); } catch { }
                }

                // Crash recovery for CheckBox; failures are logged and do not stop startup.
                try
                {
                    new FiscalStartupRecoveryService().Run();
                }
                catch (Exception checkBoxStartupException)
                {
                    try { System.IO.File.AppendAllText(AppPaths.CheckBoxLogPath, DateTime.Now.ToString("O") + " [startup-recovery-error] " + checkBoxStartupException + Environment.NewLine); } catch { }
                }

                // Crash recovery for MINI-T400ME; failures are logged and do not stop startup.
                try
                {
                    new MiniT400StartupRecoveryService().Run();
                }
                catch (Exception miniT400StartupException)
                {
                    try { System.IO.File.AppendAllText(AppPaths.MiniT400LogPath, DateTime.Now.ToString("O") + " [startup-recovery-error] " + miniT400StartupException + Environment.NewLine); } catch { }
                }

                // Begun only after the database and recovery steps succeeded. An exception after
                // this point still sets _fatalException, so App_OnExit will not end this session.
                _recoveryService.BeginSession();
                _sessionStarted = true;
                // Shown only for an unclean previous run on a healthy database; the unhealthy case
                // was already handled above.
                if (startup.PreviousSessionWasUnclean && startup.DatabaseWasHealthy)
                {
                    MessageBox.Show(
                        "Попередній запуск NorvaFen завершився некоректно (наприклад, зависання або вимкнення живлення).\n\nБаза пройшла повну перевірку: помилок не знайдено. Перед продовженням створено окрему страховочну копію.",
                        "Базу перевірено",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                var loginWindow = new LoginWindow();
                // Setting MainWindow makes the login window the fallback owner that
                // MessageBox.FindOwner picks when no window is active.
                MainWindow = loginWindow;
                loginWindow.Show();

                // The login screen is shown before backup work is scheduled off the UI thread,
                // so slow file copying never keeps the first window waiting.
                QueueStartupBackupMaintenance();
                // Cloud sync starts last and is the first thing App_OnExit disposes.
                _cloudSyncCoordinator.Start();
            }
            catch (Exception ex)
            {
                _fatalException = true;
                _recoveryService.LogFatal(ex);
                ShowStartupError(ex);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Runs the daily backup, then the rolling backup, then the pending remote copy sync on a
        /// thread-pool task that is not awaited. Every failure is appended to the backup error log
        /// inside the task, so none reaches the UI or the unobserved-task handler.
        /// </summary>
        private void QueueStartupBackupMaintenance()
        {
            Task.Run(async () =>
            {
                try
                {
                    _backupService.EnsureDailyBackup();
                    _backupService.EnsureRollingBackup();
                    await _backupService.SyncPendingRemoteCopiesAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    try { System.IO.File.AppendAllText(AppPaths.BackupErrorLogPath, DateTime.Now.ToString("O") + Environment.NewLine + exception + Environment.NewLine); } catch { }
                }
            });
        }

        /// <summary>
        /// Last-chance shutdown path. It stops cloud sync, then repeats the local shutdown only
        /// when a session started and no crash was flagged. CompleteLocalShutdown returns at once
        /// if the graceful path already finished it. refreshEndOfDayBackup is false here, so this
        /// path never refreshes the end-of-day backup.
        /// </summary>
        private void App_OnExit(object sender, ExitEventArgs e)
        {
            try { _cloudSyncCoordinator.Dispose(); } catch { }

            if (!_fatalException && _sessionStarted)
            {
                try { CompleteLocalShutdown(refreshEndOfDayBackup: false); } catch { }
                if (!_remoteSyncAttempted)
                {
                    try
                    {
                        _remoteSyncAttempted = true;
                        // Wait returns after at most 8 seconds whether or not the sync finished,
                        // which bounds how long exit can block.
                        _backupService.SyncPendingRemoteCopiesAsync().Wait(TimeSpan.FromSeconds(8));
                    }
                    catch { }
                }
            }

            // Released last, so a new instance cannot start while this one is still checkpointing
            // or backing up.
            ReleaseSingleInstance();
        }

        /// <summary>
        /// Waits (without blocking the UI thread) for already running CheckBox/MINI-T400ME
        /// fiscal operations. Only after that is the local WAL checkpointed, backed up and the
        /// session ended. If fiscal work does not finish within 135 seconds, a TimeoutException
        /// is thrown and the quiesce is cancelled so NorvaFen can remain open.
        /// </summary>
        public async Task PrepareGracefulShutdownAsync(bool refreshEndOfDayBackup, Action<string, string> reportStage = null)
        {
            // After a crash no waiting or local shutdown happens here; the caller just proceeds.
            if (_fatalException) return;

            bool checkBoxIdle = false;
            bool miniT400Idle = false;
            try
            {
                reportStage?.Invoke(
                    "Очікування фіскальних операцій…",
                    "Нові запити CheckBox і MINI-T400ME вже призупинені. NorvaFen чекає завершення поточних операцій, щоб не закрити SQLite посеред запису стану чека.");

                // Both quiesce waits run concurrently with the same limit, so the whole wait is
                // bounded by about 135 seconds rather than 270.
                TimeSpan waitLimit = TimeSpan.FromSeconds(135);
                Task<bool> checkBoxTask = FiscalReceiptProcessor.BeginShutdownQuiesceAsync(waitLimit);
                Task<bool> miniT400Task = MiniT400Service.BeginShutdownQuiesceAsync(waitLimit);
                bool[] waitResults = await Task.WhenAll(checkBoxTask, miniT400Task);
                checkBoxIdle = waitResults[0];
                miniT400Idle = waitResults[1];

                // The throw lands in the catch below, which lifts both quiesces so fiscal requests
                // can resume while the application stays open.
                if (!checkBoxIdle || !miniT400Idle)
                {
                    throw new TimeoutException("Одна з фіскальних операцій не завершилася за 135 секунд. NorvaFen залишено відкритим, щоб не перервати запис чека або синхронізацію РРО.");
                }

                reportStage?.Invoke(
                    "Збереження локальної бази…",
                    "Виконується SQLite WAL checkpoint, локальна резервна копія та коректне завершення сесії.");
                // Moved to a thread-pool thread so the checkpoint and file copies do not freeze
                // the UI that displays the reportStage messages.
                await Task.Run(() => CompleteLocalShutdown(refreshEndOfDayBackup));

                if (!_remoteSyncAttempted)
                {
                    reportStage?.Invoke(
                        "Завершення резервного копіювання…",
                        "NorvaFen коротко очікує вже заплановану віддалену синхронізацію. Локальні дані вже збережені.");
                    // Set before starting, so App_OnExit will not wait on the sync again even if
                    // this attempt throws or times out.
                    _remoteSyncAttempted = true;
                    try
                    {
                        Task<string> remoteTask = _backupService.SyncPendingRemoteCopiesAsync();
                        // WhenAny completes when either task finishes and does not rethrow the
                        // sync's exception, so this wait ends after at most 8 seconds.
                        await Task.WhenAny(remoteTask, Task.Delay(TimeSpan.FromSeconds(8)));
                    }
                    catch (Exception exception)
                    {
                        try { File.AppendAllText(AppPaths.BackupErrorLogPath, DateTime.Now.ToString("O") + Environment.NewLine + exception + Environment.NewLine); } catch { }
                    }
                }
            }
            catch
            {
                // Any exception, whether the timeout above or a failure in the local shutdown,
                // lifts both quiesces before rethrowing, so the caller can keep NorvaFen running.
                FiscalReceiptProcessor.CancelShutdownQuiesce();
                MiniT400Service.CancelShutdownQuiesce();
                throw;
            }
        }

        /// <summary>
        /// Runs once under _shutdownLock: the first caller checkpoints, backs up, clears pools and
        /// ends the session, and later callers return immediately. A checkpoint exception
        /// propagates without setting _localShutdownCompleted, so a later call tries again. Backup
        /// failures are only logged and do not keep the session from ending.
        /// </summary>
        private void CompleteLocalShutdown(bool refreshEndOfDayBackup)
        {
            lock (_shutdownLock)
            {
                if (_localShutdownCompleted) return;

                // Runs before the backups, so the WAL contents are already merged into the main
                // database file when the backups are taken.
                Database.CheckpointWalAndTruncate();
                try
                {
                    if (refreshEndOfDayBackup) _backupService.RefreshEndOfDayBackup(DateTime.Today);
                    _backupService.EnsureRollingBackup();
                }
                catch (Exception exception)
                {
                    try { File.AppendAllText(AppPaths.BackupErrorLogPath, DateTime.Now.ToString("O") + Environment.NewLine + exception + Environment.NewLine); } catch { }
                }
                // Cleared after the backups and before EndSession, closing pooled connections that
                // could keep the database files open.
                try { SqliteConnection.ClearAllPools(); } catch { }
                _recoveryService.EndSession();
                _localShutdownCompleted = true;
            }
        }

        /// <summary>
        /// Only the owning process releases. ReleaseMutex failures are ignored, and nulling the
        /// field makes a second call do nothing.
        /// </summary>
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
        /// The Local\ prefix scopes the mutex to the current Windows session, and the zero timeout
        /// makes a second launch fail immediately instead of waiting.
        /// </summary>
        private bool AcquireSingleInstance()
        {
            _singleInstanceMutex = new Mutex(false, @"Local\NorvaFen.SingleInstance.v011");
            try
            {
                _ownsMutex = _singleInstanceMutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited without releasing the mutex; this process now owns it,
                // so startup continues.
                _ownsMutex = true;
            }
            return _ownsMutex;
        }

        private void RegisterCrashHandlers()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Unobserved task faults are only logged, unlike the two handlers above, which mark
            // the run as fatal.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        /// <summary>
        /// e.Handled is left false, so WPF still terminates the application after the fault is
        /// logged.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _fatalException = true;
            _recoveryService.LogFatal(e.Exception);
        }

        private void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            _fatalException = true;
            // ExceptionObject need not be an Exception; a non-exception value is wrapped using its
            // string form, so LogFatal always receives an Exception.
            _recoveryService.LogFatal(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
        }

        /// <summary>
        /// Background backup/sync tasks are deliberately non-fatal, but an observed exception is
        /// still logged.
        /// </summary>
        private void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            DiagnosticsService.WriteOperationalLog("unobserved-task", e.Exception);
            // Marking the fault observed stops the runtime from escalating it.
            e.SetObserved();
        }

        /// <summary>
        /// Writes a diagnostic log with process bitness, directories and the full exception chain,
        /// then shows the user only the innermost message. The log path is appended whenever it
        /// could be resolved.
        /// </summary>
        private static void ShowStartupError(Exception ex)
        {
            // Example: an outer exception wrapping a FileNotFoundException displays the
            // FileNotFoundException's message.
            Exception root = ex;
            while (root.InnerException != null) root = root.InnerException;

            string logPath = null;
            try
            {
                logPath = AppPaths.StartupErrorLogPath;
                // WriteAllText overwrites the file, so only the latest startup failure is kept.
                File.WriteAllText(logPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                    "Process: " + (Environment.Is64BitProcess ? "x64" : "x86") + Environment.NewLine +
                    "OS 64-bit: " + Environment.Is64BitOperatingSystem + Environment.NewLine +
                    "Base directory: " + AppDomain.CurrentDomain.BaseDirectory + Environment.NewLine +
                    "Data directory: " + AppPaths.DataDirectory + Environment.NewLine + Environment.NewLine +
                    ex);
            }
            catch { }

            var text = "Не вдалося запустити NorvaFen.\n\nПричина: " + root.Message;
            if (!string.IsNullOrWhiteSpace(logPath)) text += "\n\nТехнічний журнал:\n" + logPath;

            MessageBox.Show(text, "Помилка запуску", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private static void EnsureNativeSqlitePresent()
        {
            // Microsoft.Data.Sqlite loads native e_sqlite3.dll lazily through P/Invoke. Checking
            // this file before any SQLite call gives a readable error if the ZIP was partially
            // extracted and the app was started without the native dependency.
            string nativePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "e_sqlite3.dll");
            if (!File.Exists(nativePath))
            {
                throw new FileNotFoundException(
                    "Не знайдено e_sqlite3.dll поруч із NorvaFen.exe. Перезбери v0.23.1 після NuGet Restore і запускай програму з усієї папки bin, а не копіюй лише NorvaFen.exe.",
                    nativePath);
            }
        }
    }
}
