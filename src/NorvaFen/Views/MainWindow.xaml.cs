/*
 * Hosts the signed-in user's main shell: a sidebar of navigation buttons whose enabled state comes
 * from permissions and whose visibility comes from per-user menu settings, plus a content area
 * that each button fills with a view. A 30-second dispatcher timer drives background maintenance:
 * auto-closing expired cash shifts on every tick, processing pending fiscal receipts at most once
 * a minute, and running backups every five minutes with remote sync every thirty. Closing is
 * intercepted so that unfinished sales are confirmed and the application's graceful shutdown
 * finishes before exit, while switching user bypasses that path. Sidebar width and collapsed state
 * are loaded on construction and saved on toggle, on splitter drag and on close.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set once in the constructor; every permission check, menu-settings load and sidebar-layout
    /// load or save is keyed by this user.
    /// </summary>
    private readonly User _currentUser;
    private readonly CashRepository _cashRepository = new();
    private readonly BackupService _backupService = new();
    private readonly MainMenuSettingsService _mainMenuSettingsService = new();
    private readonly SidebarLayoutSettingsService _sidebarLayoutSettingsService = new();
    private readonly FiscalReceiptProcessor _fiscalReceiptProcessor = new();
    private readonly DispatcherTimer _shiftTimer;
    /// <summary>
    /// Busy flags, 0 for idle and 1 for running, for the three maintenance jobs. They are set and
    /// cleared with Interlocked because the jobs run on thread-pool tasks, so a tick starts a job
    /// only if its previous run has finished.
    /// </summary>
    private int _cashMaintenanceRunning;
    private int _fiscalMaintenanceRunning;
    private int _backupMaintenanceRunning;
    /// <summary>
    /// Throttle timestamps; starting at MinValue makes the first tick run fiscal work, backup and
    /// remote sync at once.
    /// </summary>
    private DateTime _lastBackupMaintenance = DateTime.MinValue;
    private DateTime _lastFiscalMaintenance = DateTime.MinValue;
    private DateTime _lastNetworkSync = DateTime.MinValue;
    /// <summary>
    /// Width the sidebar returns to when expanded; the default 220 is replaced by the saved layout
    /// in the constructor.
    /// </summary>
    private double _sidebarExpandedWidth = 220;
    /// <summary>
    /// Cached so unposted receipts in Sales survive navigating to other sections; it stays null
    /// until Sales is first opened, which CanLeaveCurrentSession treats as nothing to lose.
    /// </summary>
    private SalesView? _salesView;
    /// <summary>
    /// _switchingUser lets the Close from SwitchUser pass the closing handler, _shutdownInProgress
    /// swallows repeat close requests during shutdown, and _allowFinalClose lets the close caused
    /// by Application.Shutdown through.
    /// </summary>
    private bool _switchingUser;
    private bool _shutdownInProgress;
    private bool _allowFinalClose;
    private bool _sidebarCollapsed;

    public MainWindow(User currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        UserNameText.Text = currentUser.DisplayName;
        RoleText.Text = currentUser.RoleDisplay;
        ApplyPermissions();
        ApplyMenuVisibility();
        ApplySavedSidebarLayout();
        // The event is static, so it is unsubscribed in Closed; otherwise the service would keep a
        // reference to this closed window.
        MainMenuSettingsService.SettingsChanged += MainMenuSettingsService_OnSettingsChanged;

        // Thirty seconds is the base tick; fiscal and backup work gate themselves on longer
        // intervals inside MaintenanceTick.
        _shiftTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _shiftTimer.Tick += (_, _) => MaintenanceTick();
        _shiftTimer.Start();
        PreviewKeyDown += MainWindow_OnPreviewKeyDown;
        Closing += MainWindow_OnClosing;
        // Saving the layout here covers every way the window closes, including a user switch.
        Closed += (_, _) =>
        {
            _shiftTimer.Stop();
            MainMenuSettingsService.SettingsChanged -= MainMenuSettingsService_OnSettingsChanged;
            SaveSidebarLayout();
        };
        // Runs maintenance once immediately instead of waiting for the first 30-second tick.
        MaintenanceTick();
        ShowDashboard();
    }

    private void ApplySavedSidebarLayout()
    {
        var layout = _sidebarLayoutSettingsService.Load(_currentUser?.Id ?? 0);
        // The stored width is clamped before use, so a bad saved value cannot produce an oversized
        // or tiny sidebar.
        _sidebarExpandedWidth = SidebarLayoutSettingsService.Clamp(layout.Width);
        SetSidebarCollapsed(layout.IsCollapsed);
    }

    private void SidebarToggleButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Only an expanded sidebar at least 150 wide (its MinWidth) is measured; when collapsed,
        // ActualWidth is 0 and would overwrite the remembered width.
        if (!_sidebarCollapsed && SidebarColumn.ActualWidth >= 150)
            _sidebarExpandedWidth = SidebarLayoutSettingsService.Clamp(SidebarColumn.ActualWidth);

        SetSidebarCollapsed(!_sidebarCollapsed);
        SaveSidebarLayout();
    }

    private void SidebarSplitter_OnDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (_sidebarCollapsed)
            return;

        // Writes the clamped value back as a fixed pixel width so the column matches what gets
        // saved.
        _sidebarExpandedWidth = SidebarLayoutSettingsService.Clamp(SidebarColumn.ActualWidth);
        SidebarColumn.Width = new GridLength(_sidebarExpandedWidth);
        SaveSidebarLayout();
    }

    private void SetSidebarCollapsed(bool collapsed)
    {
        _sidebarCollapsed = collapsed;
        // Keeps the content column as a star column so it takes whatever space the sidebar leaves.
        MainContentColumn.Width = new GridLength(1, GridUnitType.Star);

        if (collapsed)
        {
            // MinWidth must drop to 0 first, otherwise the 150 minimum would keep the column
            // visible despite the zero width.
            SidebarColumn.MinWidth = 0;
            SidebarColumn.Width = new GridLength(0);
            SidebarSplitterColumn.Width = new GridLength(0);
            SidebarBorder.Visibility = Visibility.Collapsed;
            SidebarSplitter.Visibility = Visibility.Collapsed;
            SidebarToggleButton.Content = "☰";
            SidebarToggleButton.ToolTip = "Розгорнути ліве меню";
            return;
        }

        SidebarBorder.Visibility = Visibility.Visible;
        SidebarSplitter.Visibility = Visibility.Visible;
        // Restores the 150–340 limits that the splitter drag is held to while expanded.
        SidebarColumn.MinWidth = 150;
        SidebarColumn.MaxWidth = 340;
        SidebarColumn.Width = new GridLength(SidebarLayoutSettingsService.Clamp(_sidebarExpandedWidth));
        SidebarSplitterColumn.Width = new GridLength(5);
        SidebarToggleButton.Content = "‹";
        SidebarToggleButton.ToolTip = "Згорнути ліве меню";
    }

    private void SaveSidebarLayout()
    {
        // Same capture rule as the toggle: a collapsed or undersized column keeps the last
        // remembered width.
        if (!_sidebarCollapsed && SidebarColumn.ActualWidth >= 150)
            _sidebarExpandedWidth = SidebarLayoutSettingsService.Clamp(SidebarColumn.ActualWidth);

        _sidebarLayoutSettingsService.Save(_currentUser?.Id ?? 0, _sidebarExpandedWidth, _sidebarCollapsed);
    }

    private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F1 opens help as a modal dialog owned by this window; marking the event handled stops
        // the key reaching the focused child.
        if (e.Key == Key.F1)
        {
            e.Handled = true;
            var help = new HelpWindow(null) { Owner = this };
            help.ShowDialog();
        }
        else if (e.Key == Key.L && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            // Ctrl+L is tested with a bitmask, so Ctrl+Shift+L also switches user.
            e.Handled = true;
            SwitchUser();
        }
    }

    private void SwitchUserButton_OnClick(object sender, RoutedEventArgs e)
    {
        SwitchUser();
    }

    /// <summary>
    /// Async void because it is an event handler; e.Cancel must be set before the first await,
    /// since WPF reads it as soon as the handler yields.
    /// </summary>
    private async void MainWindow_OnClosing(object sender, CancelEventArgs e)
    {
        // Closes started by SwitchUser, or by the final Application.Shutdown, pass through
        // untouched.
        if (_switchingUser || _allowFinalClose)
            return;

        // Every other close is cancelled; the real exit happens later through Application.Shutdown
        // once preparation succeeds.
        e.Cancel = true;
        if (_shutdownInProgress)
            return;

        if (!CanLeaveCurrentSession("закрити NorvaFen"))
            return;

        // When receipts are pending, the user already accepted losing them in
        // CanLeaveCurrentSession, so the generic exit question is skipped.
        if (_salesView is null || _salesView.PendingReceiptCount <= 0)
        {
            if (!ConfirmApplicationClose())
                return;
        }

        _shutdownInProgress = true;
        // Stopped so no new maintenance job starts while shutdown preparation runs.
        _shiftTimer.Stop();
        var previousTitle = PageTitle.Text;
        ShutdownProgressWindow? progressWindow = null;

        try
        {
            PageTitle.Text = "Завершення роботи…";
            Mouse.OverrideCursor = Cursors.Wait;

            progressWindow = new ShutdownProgressWindow
            {
                Owner = this
            };
            progressWindow.Show();
            progressWindow.Activate();
            IsEnabled = false;
            // Awaiting an empty background-priority operation yields to the dispatcher so the
            // progress window and disabled state render before the long shutdown work.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

            if (Application.Current is App app)
            {
                // Errors from the progress window are swallowed in the callback so a display
                // failure cannot abort shutdown preparation.
                await app.PrepareGracefulShutdownAsync(
                    refreshEndOfDayBackup: true,
                    reportStage: (stage, detail) =>
                    {
                        try { progressWindow?.SetStage(stage, detail); } catch { }
                    });
            }

            // Set before Shutdown so the Closing raised during application shutdown is let
            // through.
            _allowFinalClose = true;
            try { progressWindow?.CloseFromOwner(); } catch { }
            Mouse.OverrideCursor = null;
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // On failure the UI is fully restored and the timer restarted, leaving the window
            // usable so the user can try closing again.
            try { progressWindow?.CloseFromOwner(); } catch { }
            Mouse.OverrideCursor = null;
            IsEnabled = true;
            PageTitle.Text = previousTitle;
            _shutdownInProgress = false;
            _shiftTimer.Start();

            MessageBox.Show(
                this,
                "NorvaFen не зміг коректно завершити локальні операції, тому програму поки не закрито.\n\nПричина: " + ex.Message + "\n\nСпробуйте закрити програму ще раз.",
                "Не вдалося завершити роботу",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The login window becomes the application's main window and is shown before this one closes,
    /// and _switchingUser is set just before Close so the closing handler skips the shutdown
    /// sequence.
    /// </summary>
    private void SwitchUser()
    {
        if (!CanLeaveCurrentSession("змінити користувача"))
            return;

        var loginWindow = new LoginWindow();
        Application.Current.MainWindow = loginWindow;
        loginWindow.Show();
        _switchingUser = true;
        Close();
    }

    /// <summary>
    /// Returns true when there is nothing to lose; the action text is spliced into the warnings so
    /// the message names what the user tried to do.
    /// </summary>
    private bool CanLeaveCurrentSession(string action)
    {
        if (_salesView is null)
            return true;

        // A sale being posted blocks leaving outright, with no option to proceed.
        if (_salesView.IsPostingSale)
        {
            MessageBox.Show(
                this,
                "Зараз завершується проведення продажу. Дочекайтеся результату операції, а потім спробуйте " + action + " ще раз.",
                "Продаж виконується",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        var pendingReceipts = _salesView.PendingReceiptCount;
        if (pendingReceipts <= 0)
            return true;

        // Singular form only for exactly one receipt; for example, 3 pending gives "3 незавершені
        // чеки".
        var noun = pendingReceipts == 1 ? "незавершений чек" : "незавершені чеки";
        // Defaults to No, so pressing Enter keeps the session.
        var answer = MessageBox.Show(
            this,
            "У розділі «Продаж» залишилось " + pendingReceipts + " " + noun + ".\n\nВони ще не проведені й після " + action + " будуть втрачені. Продовжити?",
            "Незбережені чеки",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        return answer == MessageBoxResult.Yes;
    }

    private bool ConfirmApplicationClose()
    {
        var answer = MessageBox.Show(
            this,
            "Ви точно хочете закрити програму?\n\nПісля підтвердження NorvaFen коректно завершить поточні операції, перевірить базу та створить резервну копію. Це може зайняти кілька хвилин.",
            "Підтвердження виходу",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        return answer == MessageBoxResult.Yes;
    }

    private void MaintenanceTick()
    {
        // Cash auto-close is attempted on every tick, skipped only while the previous run is still
        // busy.
        if (Interlocked.CompareExchange(ref _cashMaintenanceRunning, 1, 0) == 0)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    _cashRepository.AutoCloseExpiredShift(1);
                }
                catch (Exception ex)
                {
                    // Failures are only logged; maintenance never shows errors to the user.
                    DiagnosticsService.WriteOperationalLog("cash-auto-close", ex);
                }
                finally
                {
                    Interlocked.Exchange(ref _cashMaintenanceRunning, 0);
                }
            });
        }

        // The time check comes before the busy flag, and the timestamp is updated only when a run
        // actually starts, so a busy tick is retried on the next one. Example: a run at 10:00:00
        // skips the 10:00:30 tick and qualifies at 10:01:00.
        if (DateTime.Now - _lastFiscalMaintenance >= TimeSpan.FromMinutes(1)
            && Interlocked.CompareExchange(ref _fiscalMaintenanceRunning, 1, 0) == 0)
        {
            _lastFiscalMaintenance = DateTime.Now;
            _ = Task.Run(async () =>
            {
                try
                {
                    await _fiscalReceiptProcessor.ProcessPendingReceiptsAsync(5, false);
                }
                catch (Exception ex)
                {
                    // Logging failures are ignored so the finally block still clears the busy
                    // flag.
                    try
                    {
                        File.AppendAllText(
                            AppPaths.CheckBoxLogPath,
                            DateTime.Now.ToString("O") + " [queue-maintenance-error] " + ex + Environment.NewLine);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _fiscalMaintenanceRunning, 0);
                }
            });
        }

        if (DateTime.Now - _lastBackupMaintenance < TimeSpan.FromMinutes(5))
            return;

        // Unlike fiscal work, the timestamp is stamped before the busy check, so a backup still
        // running skips a whole five-minute window.
        _lastBackupMaintenance = DateTime.Now;
        if (Interlocked.CompareExchange(ref _backupMaintenanceRunning, 1, 0) != 0)
            return;

        // Date and flags are captured on the UI thread when the tick fires. From 23:00, every
        // five-minute pass until midnight requests an end-of-day backup for today's date.
        var businessDate = DateTime.Today;
        var makeEod = DateTime.Now.Hour >= 23;
        // The sync timestamp is stamped when sync is scheduled, so a failed sync is retried only
        // after another 30 minutes.
        var syncRemote = DateTime.Now - _lastNetworkSync >= TimeSpan.FromMinutes(30);
        if (syncRemote)
            _lastNetworkSync = DateTime.Now;

        _ = Task.Run(async () =>
        {
            try
            {
                // The rolling backup runs on every pass, before any end-of-day backup or remote
                // sync.
                _backupService.EnsureRollingBackup();
                if (makeEod)
                    _backupService.EnsureEndOfDayBackup(businessDate);

                if (syncRemote)
                    await _backupService.SyncPendingRemoteCopiesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("backup-maintenance", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _backupMaintenanceRunning, 0);
            }
        });
    }

    private void ApplyPermissions()
    {
        // Each section button is enabled by its own view permission.
        SalesNavButton.IsEnabled = Security.PermissionService.Has(_currentUser, "sales.view");
        PurchasesNavButton.IsEnabled = Security.PermissionService.Has(_currentUser, "purchases.view");
        InventoryNavButton.IsEnabled = Security.PermissionService.Has(_currentUser, "inventory.view");
        ProductsNavButton.IsEnabled = Security.PermissionService.Has(_currentUser, "products.view");
        CustomersNavButton.IsEnabled = Security.PermissionService.Has(_currentUser, "customers.view");
        FinanceNavButton.IsEnabled = Security.PermissionService.Has(_currentUser, "finance.view");
        ReportsNavButton.IsEnabled = Security.PermissionService.Has(_currentUser, "reports.view");
        // Modules is enabled by any one of five section permissions, or for a super admin.
        ModulesNavButton.IsEnabled = Security.PermissionService.HasAny(_currentUser, "purchases.view", "inventory.view", "products.view", "customers.view", "reports.view") || _currentUser.IsSuperAdmin;
        FiscalNavButton.IsEnabled = Security.PermissionService.Has(_currentUser, "prro.view");
        MiniT400NavButton.IsEnabled = Security.PermissionService.Has(_currentUser, "rro.minit400.view");
        // Settings is always enabled, whatever the permissions.
        SettingsNavButton.IsEnabled = true;
    }

    /// <summary>
    /// Changes for other users are ignored, and calls from a background thread are marshalled
    /// synchronously onto the UI thread.
    /// </summary>
    private void MainMenuSettingsService_OnSettingsChanged(long userId)
    {
        if (_currentUser is null || _currentUser.Id != userId)
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(ApplyMenuVisibility);
            return;
        }

        ApplyMenuVisibility();
    }

    /// <summary>
    /// Visibility is applied independently of permissions, so a button can be visible yet disabled.
    /// </summary>
    private void ApplyMenuVisibility()
    {
        var settings = _mainMenuSettingsService.Load(_currentUser?.Id ?? 0);

        DashboardNavButton.Visibility = VisibleWhen(settings, "Dashboard");
        SalesNavButton.Visibility = VisibleWhen(settings, "Sales");
        PurchasesNavButton.Visibility = VisibleWhen(settings, "Purchases");
        // The inventory button is keyed "InventoryWriteOff", the same string as its Tag in
        // NavButton_OnClick.
        InventoryNavButton.Visibility = VisibleWhen(settings, "InventoryWriteOff");
        ProductsNavButton.Visibility = VisibleWhen(settings, "Products");
        CustomersNavButton.Visibility = VisibleWhen(settings, "Customers");
        FinanceNavButton.Visibility = VisibleWhen(settings, "Finance");
        ReportsNavButton.Visibility = VisibleWhen(settings, "Reports");
        // Modules also needs at least one module enabled at runtime, not just the menu setting.
        ModulesNavButton.Visibility = settings.IsVisible("Modules")
                                     && ModuleRuntime.AnyEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;
        FiscalNavButton.Visibility = VisibleWhen(settings, "Fiscal");
        MiniT400NavButton.Visibility = VisibleWhen(settings, "MiniT400");
        // Settings is never hidden by menu settings.
        SettingsNavButton.Visibility = Visibility.Visible;
    }

    private static Visibility VisibleWhen(MainMenuSettings settings, string key)
    {
        // Null settings collapse the button instead of throwing.
        return settings is not null && settings.IsVisible(key) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Routes by the button's Tag string; every section except Sales gets a new view on each click,
    /// so its on-screen state is discarded when the user navigates away.
    /// </summary>
    private void NavButton_OnClick(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        switch (button?.Tag as string)
        {
            case "Dashboard":
                ShowDashboard();
                break;
            case "Sales":
                PageTitle.Text = LocalizationService.T("Продаж");
                // Created once and reused so pending receipts persist across navigation.
                _salesView ??= new SalesView(_currentUser, null, false);
                MainContent.Content = _salesView;
                _salesView.FocusPrimaryInput();
                break;
            case "InventoryWriteOff":
                PageTitle.Text = LocalizationService.T("Списання / Інвентаризація");
                MainContent.Content = new InventoryWriteOffView(_currentUser);
                break;
            case "Products":
                PageTitle.Text = LocalizationService.T("Товари / Склад");
                // Products and stock share one page as two tabs, both built fresh on each visit.
                MainContent.Content = new TabControl { Items = { new TabItem { Header = LocalizationService.T("Товари"), Content = new ProductsView(_currentUser) }, new TabItem { Header = LocalizationService.T("Склад"), Content = new StockView(_currentUser) } } };
                break;
            case "Purchases":
                PageTitle.Text = LocalizationService.T("Закупівлі");
                MainContent.Content = new PurchasesView(_currentUser);
                break;
            case "Customers":
                PageTitle.Text = LocalizationService.T("Повернення боргу");
                MainContent.Content = new CustomersView(_currentUser);
                break;
            case "Finance":
                PageTitle.Text = LocalizationService.T("Фінанси");
                MainContent.Content = new FinanceView(_currentUser);
                break;
            case "Reports":
                PageTitle.Text = LocalizationService.T("Звіти");
                MainContent.Content = new ReportsView(_currentUser);
                break;
            case "Modules":
                PageTitle.Text = LocalizationService.T("Модулі");
                MainContent.Content = new ModulesHubView(_currentUser);
                break;
            case "Fiscal":
                PageTitle.Text = LocalizationService.T("ПРРО / CheckBox");
                MainContent.Content = new FiscalControlCenterView(_currentUser);
                break;
            case "MiniT400":
                PageTitle.Text = LocalizationService.T("РРО MINI-T400");
                MainContent.Content = new MiniT400ControlCenterView(_currentUser);
                break;
            case "Settings":
                PageTitle.Text = LocalizationService.T("Налаштування");
                MainContent.Content = new SettingsView(_currentUser);
                break;
            default:
                // An unknown or missing Tag shows a placeholder titled with the button's text, or
                // a generic title if there is none.
                PageTitle.Text = button?.Content?.ToString() ?? LocalizationService.T("Розділ");
                MainContent.Content = new PlaceholderView(PageTitle.Text);
                break;
        }
    }

    /// <summary>
    /// Rebuilt on every visit, like the other non-Sales sections.
    /// </summary>
    private void ShowDashboard()
    {
        PageTitle.Text = LocalizationService.T("Головна");
        MainContent.Content = new DashboardView(_currentUser);
    }
}
