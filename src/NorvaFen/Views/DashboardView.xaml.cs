/*
 * Shows the day's cash, sales, stock, supplier-debt and negative-stock figures, and lets the user
 * open or close the cash shift and pay suppliers. Every refresh goes through ReloadAsync. It runs
 * BuildSnapshot on a thread-pool thread to query the repositories into a DashboardSnapshot, then
 * calls ApplySnapshot on the UI thread to fill the controls. A DispatcherTimer checks every 20
 * seconds whether the calendar day has changed and reloads if it has; it starts on Loaded and
 * stops on Unloaded. The shift, withdrawal, info and payment handlers reload after they finish, so
 * the figures reflect what was done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;
using NorvaFen.Infrastructure;

namespace NorvaFen.Views
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// The repositories live as long as the view and are used both from BuildSnapshot on a
        /// worker thread and from the click handlers on the UI thread.
        /// </summary>
        private readonly StockRepository _stock = new StockRepository();
        private readonly SaleRepository _sales = new SaleRepository();
        private readonly ReturnRepository _returns = new ReturnRepository();
        private readonly CashRepository _cash = new CashRepository();
        private readonly FiscalRepository _fiscal = new FiscalRepository();
        private readonly SupplierRepository _suppliers = new SupplierRepository();
        private readonly NegativeStockControlRepository _negativeStockControl = new NegativeStockControlRepository();
        /// <summary>
        /// Each tick only compares DateTime.Today with _displayedDay, so the timer triggers a
        /// reload only when the day changes, not every 20 seconds.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _dayTimer;
        private readonly User _currentUser;
        /// <summary>
        /// Read once in the constructor and then used by BuildSnapshot, ApplySnapshot and the
        /// supplier handlers, so a permission change while the view is open is not picked up.
        /// </summary>
        private readonly bool _canManageSuppliers;
        private readonly CashFiscalShiftCoordinator _shiftCoordinator = new CashFiscalShiftCoordinator();
        /// <summary>
        /// The day whose totals are on screen; only the timer tick moves it forward.
        /// </summary>
        private DateTime _displayedDay;
        /// <summary>
        /// These two flags serialise reloads. A call that arrives while another reload runs only
        /// sets _reloadPending, and the running call loops once more. Both flags are read and
        /// written only outside Task.Run, so they stay on the UI thread.
        /// </summary>
        private bool _reloadRunning;
        private bool _reloadPending;

        public DashboardView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // One cash.shift permission enables both shift buttons; ApplySnapshot later decides
            // which of the two is visible.
            _canManageSuppliers = PermissionService.Has(_currentUser, "suppliers.manage");
            DashboardOpenShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
            DashboardCloseShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
            SupplierDebtCard.Visibility = _canManageSuppliers ? Visibility.Visible : Visibility.Collapsed;
            SupplierDebtsTab.Visibility = _canManageSuppliers ? Visibility.Visible : Visibility.Collapsed;
            _displayedDay = DateTime.Today;

            _dayTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(20)
            };
            _dayTimer.Tick += DayTimer_OnTick;

            // Loaded can fire again when the control is re-added to the tree, so the timer is
            // started only if it isn't already running, and every load triggers a fresh reload.
            Loaded += async (sender, args) =>
            {
                if (!_dayTimer.IsEnabled) _dayTimer.Start();
                await ReloadAsync();
            };
            // Stopping here keeps the timer from reloading a detached view; the next Loaded
            // restarts it.
            Unloaded += (sender, args) => _dayTimer.Stop();
        }

        /// <summary>
        /// This handler is async void because it is an event handler; the catch keeps any reload
        /// exception from reaching the dispatcher.
        /// </summary>
        private async void DayTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                DateTime today = DateTime.Today;
                // The first tick after midnight sees a new Today, stores it and reloads so the
                // "today" totals start over; later ticks on the same day do nothing.
                if (today != _displayedDay)
                {
                    _displayedDay = today;
                    await ReloadAsync();
                }
            }
            catch
            {
                // Тихий рефреш при переході на новий календарний день
            }
        }

        /// <summary>
        /// Coalesces overlapping refresh requests. If a reload is already running, the call sets
        /// _reloadPending and returns at once. The running call repeats build-and-apply until no
        /// request is pending or the view is unloaded. For example, three clicks during one build
        /// cause a single extra pass, not three.
        /// </summary>
        private async Task ReloadAsync()
        {
            if (_reloadRunning)
            {
                _reloadPending = true;
                return;
            }

            _reloadRunning = true;
            try
            {
                do
                {
                    // Cleared before building, so any request that arrives during this build
                    // schedules exactly one more pass.
                    _reloadPending = false;

                    DashboardSnapshot snapshot;
                    try
                    {
                        // All repository queries run off the UI thread here, so BuildSnapshot must
                        // not touch controls; that is why it returns plain data.
                        snapshot = await System.Threading.Tasks.Task.Run(() => BuildSnapshot());
                    }
                    catch (Exception ex)
                    {
                        // The view may have been unloaded while the build ran, so the error is
                        // shown only if it is still loaded. A failure ends the whole loop.
                        if (IsLoaded)
                            StatusText.Text = "Не вдалося завантажити частину статистики: " + ex.Message;
                        return;
                    }

                    // Skips writing data into a view that was unloaded during the build.
                    if (!IsLoaded)
                        return;

                    ApplySnapshot(snapshot);
                } while (_reloadPending && IsLoaded);
            }
            finally
            {
                // Reset in finally so that an exception or early return cannot leave every later
                // call stuck at the _reloadPending branch.
                _reloadRunning = false;
            }
        }

        /// <summary>
        /// AutoCloseExpiredShift is called first, so GetOpenShift sees the state after any expired
        /// shift has been closed. The same 1L argument goes to the cash and stock calls here and in
        /// the shift handlers.
        /// </summary>
        private DashboardSnapshot BuildSnapshot()
        {
            _cash.AutoCloseExpiredShift(1L);
            CashShift shift = _cash.GetOpenShift(1L);
            string fiscalSuffix = string.Empty;
            // The fiscal suffix is built only when a shift is open and linked mode is on. A
            // missing link gives the "not linked" text, a link with a null Status shows UNKNOWN,
            // and in every other case the suffix stays empty.
            if (shift != null && _shiftCoordinator.IsLinkedModeEnabled())
            {
                FiscalShiftLinkRecord fiscalLink = _fiscal.GetShiftForLocalCashShift(shift.Id);
                fiscalSuffix = fiscalLink == null
                    ? " · ПРРО: не зв’язано"
                    : " · ПРРО: " + (fiscalLink.Status ?? "UNKNOWN");
            }

            // Only debts above 0.004 count, so tiny leftovers are treated as paid. For example, A
            // 120.00, B 120.00 and C 0.003 give the list A, B with a total of 240.00. Without the
            // permission the list is empty and the total is 0.
            List<Supplier> supplierDebts = _canManageSuppliers
                ? _suppliers.GetAll(false)
                    .Where(supplier => supplier.Debt > 0.004m)
                    .OrderByDescending(supplier => supplier.Debt)
                    .ThenBy(supplier => supplier.Name)
                    .ToList()
                : new List<Supplier>();

            // The 7 passed to GetRecentIncidentCount must stay in step with the 7 in the policy
            // label that ApplySnapshot writes.
            return new DashboardSnapshot
            {
                Shift = shift,
                FiscalSuffix = fiscalSuffix,
                CashBalance = _cash.GetCurrentCashBalance(1L),
                TodayCashSales = _sales.TodayPaymentTotal("Cash"),
                TodayCardSales = _sales.TodayPaymentTotal("Card"),
                TodayReceiptCount = _sales.TodayReceiptCount(),
                TodayRevenue = _sales.TodayRevenue(),
                TodayReturns = _returns.TodayReturns(),
                StockValue = _stock.TotalInventoryValue(1L),
                SoonEnding = _stock.GetSoonEndingProducts(1L),
                SupplierDebts = supplierDebts,
                SupplierDebtTotal = supplierDebts.Sum(x => x.Debt),
                NegativeStockIncidentCount = _negativeStockControl.GetRecentIncidentCount(7),
                NegativeStockPolicy = _negativeStockControl.GetSettings().Policy
            };
        }

        /// <summary>
        /// Runs on the UI thread and reads no repository, so the snapshot is its only input. An
        /// open shift shows the close button with success brushes; a closed shift shows the open
        /// button with error brushes.
        /// </summary>
        private void ApplySnapshot(DashboardSnapshot snapshot)
        {
            CashShift shift = snapshot.Shift;
            bool isOpen = shift != null;
            DashboardOpenShiftButton.Visibility = isOpen ? Visibility.Collapsed : Visibility.Visible;
            DashboardCloseShiftButton.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
            // FindResource throws if a key is missing; the "as" cast only yields null when the
            // resource is not a Brush.
            CashShiftCard.Background = FindResource(isOpen ? "SuccessBrush" : "ErrorBrush") as System.Windows.Media.Brush;
            System.Windows.Media.Brush semanticTextBrush = FindResource(isOpen ? "SuccessTextBrush" : "ErrorTextBrush") as System.Windows.Media.Brush;
            CashShiftStatusText.Foreground = semanticTextBrush;
            CashShiftDetailsText.Foreground = semanticTextBrush;
            CashShiftStatusText.Text = isOpen ? "Відкрита" : "Закрита";
            // For an open shift with Id 42 the text is "Зміна #42 · відкрита ", then the open time
            // in dd.MM.yyyy HH:mm, then FiscalSuffix.
            CashShiftDetailsText.Text = isOpen
                ? "Зміна #" + shift.Id + " · відкрита " + shift.OpenedAt.ToString("dd.MM.yyyy HH:mm") + snapshot.FiscalSuffix
                : "Готівкові операції потребують відкритої зміни";

            // N2 uses the current culture's separators and always shows two decimals.
            CashBalanceText.Text = snapshot.CashBalance.ToString("N2") + " грн";
            TodayCashSalesText.Text = snapshot.TodayCashSales.ToString("N2") + " грн";
            TodayCardSalesText.Text = snapshot.TodayCardSales.ToString("N2") + " грн";
            TodaySalesText.Text = snapshot.TodayReceiptCount.ToString();
            TodayRevenueText.Text = snapshot.TodayRevenue.ToString("N2") + " грн";
            TodayReturnsText.Text = snapshot.TodayReturns.ToString("N2") + " грн";
            StockValueText.Text = snapshot.StockValue.ToString("N2") + " грн";
            SoonEndingGrid.ItemsSource = snapshot.SoonEnding;
            LowStockText.Text = snapshot.SoonEnding.Count.ToString();
            SoonEndingTab.Header = "Скоро закінчиться (" + snapshot.SoonEnding.Count + ")";
            SupplierDebtTotalText.Text = snapshot.SupplierDebtTotal.ToString("N2") + " грн";
            SupplierDebtSummaryText.Text = "Загальний борг: " + snapshot.SupplierDebtTotal.ToString("N2") + " грн";
            SupplierDebtsGrid.ItemsSource = snapshot.SupplierDebts;
            SupplierDebtsTab.Header = "Борги постачальникам (" + snapshot.SupplierDebts.Count + ")";
            OpenSupplierDebtsButton.IsEnabled = _canManageSuppliers && snapshot.SupplierDebts.Count > 0;
            NegativeStockIncidentText.Text = snapshot.NegativeStockIncidentCount.ToString();
            NegativeStockPolicyText.Text = "за 7 днів · " + NegativeStockControlRepository.PolicyTitle(snapshot.NegativeStockPolicy);

            // Selects the first debtor when nothing is selected, then enables the pay button from
            // the actual selection rather than from the count.
            if (snapshot.SupplierDebts.Count > 0 && SupplierDebtsGrid.SelectedItem == null)
                SupplierDebtsGrid.SelectedIndex = 0;
            PaySupplierButton.IsEnabled = _canManageSuppliers && SupplierDebtsGrid.SelectedItem != null;

            // Clearing the status text removes an earlier load error once a reload succeeds.
            StatusText.Text = string.Empty;
        }


        /// <summary>
        /// Plain data carried from BuildSnapshot on the worker thread to ApplySnapshot on the UI
        /// thread. The list properties start empty, so counts work even if a list is never set.
        /// </summary>
        private sealed class DashboardSnapshot
        {
            public CashShift Shift { get; set; }
            public string FiscalSuffix { get; set; }
            public decimal CashBalance { get; set; }
            public decimal TodayCashSales { get; set; }
            public decimal TodayCardSales { get; set; }
            public int TodayReceiptCount { get; set; }
            public decimal TodayRevenue { get; set; }
            public decimal TodayReturns { get; set; }
            public decimal StockValue { get; set; }
            public List<LowStockProduct> SoonEnding { get; set; } = new List<LowStockProduct>();
            public List<Supplier> SupplierDebts { get; set; } = new List<Supplier>();
            public decimal SupplierDebtTotal { get; set; }
            public int NegativeStockIncidentCount { get; set; }
            public NegativeStockPolicy NegativeStockPolicy { get; set; }
        }
        /// <summary>
        /// The permission is checked again even though the button is disabled without it. The
        /// dialog is prefilled with GetSuggestedOpeningBalance, and cancelling changes nothing. The
        /// button stays disabled while OpenAsync runs, so a second click cannot start another open.
        /// </summary>
        private async void DashboardOpenShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.shift")) return;
            decimal suggestedOpening = _cash.GetSuggestedOpeningBalance(1L);
            CashAmountWindow dialog = new CashAmountWindow(
                "Відкриття касової зміни",
                "Початковий залишок готівки",
                "Відкрити зміну",
                "Автоматично підставлено фактичний залишок при закритті попередньої зміни. За потреби суму можна виправити вручну.",
                suggestedOpening) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;

            DashboardOpenShiftButton.IsEnabled = false;
            try
            {
                CashShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Відкриваю локальну та фіскальну зміни…"
                    : "Відкриваю касову зміну…";
                // Reloading before the message box means the dashboard already shows the new shift
                // state. The result message appears only in linked mode, with any warning added
                // after a blank line.
                ShiftCoordinationResult shiftResult = await _shiftCoordinator.OpenAsync(1L, dialog.Amount, _currentUser.Id);
                await ReloadAsync();
                if (shiftResult.LinkedMode)
                    MessageBox.Show(shiftResult.Message + (string.IsNullOrWhiteSpace(shiftResult.Warning) ? string.Empty : "\n\n" + shiftResult.Warning), "ПРРО / зміна");
            }
            catch (Exception ex)
            {
                // On failure the view also reloads, which replaces the "in progress" text written
                // above with the real shift state.
                MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                await ReloadAsync();
            }
            finally { DashboardOpenShiftButton.IsEnabled = true; }
        }

        /// <summary>
        /// Mirrors the open handler: the dialog is prefilled with GetExpectedBalance, and the
        /// actual amount the user enters goes to CloseAsync.
        /// </summary>
        private async void DashboardCloseShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.shift")) return;
            decimal expectedBalance = _cash.GetExpectedBalance(1L);
            CashAmountWindow dialog = new CashAmountWindow(
                "Закриття касової зміни",
                "Фактична готівка в касі",
                "Закрити зміну",
                "За програмою очікується " + expectedBalance.ToString("N2") + " грн.",
                expectedBalance) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true) return;

            DashboardCloseShiftButton.IsEnabled = false;
            try
            {
                CashShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Перевіряю ПРРО та закриваю зв’язані зміни…"
                    : "Закриваю касову зміну…";
                ShiftCoordinationResult shiftResult = await _shiftCoordinator.CloseAsync(1L, dialog.Amount, _currentUser.Id);
                await ReloadAsync();
                if (shiftResult.LinkedMode)
                    MessageBox.Show(shiftResult.Message + (string.IsNullOrWhiteSpace(shiftResult.Warning) ? string.Empty : "\n\n" + shiftResult.Warning), "ПРРО / зміна");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                await ReloadAsync();
            }
            finally { DashboardCloseShiftButton.IsEnabled = true; }
        }

        /// <summary>
        /// Reloads after the dialog closes whatever its result, so any change made inside it shows
        /// up.
        /// </summary>
        private async void WithdrawalsButton_OnClick(object sender, RoutedEventArgs e)
        {
            CashWithdrawalsWindow window = new CashWithdrawalsWindow(DateTime.Today, _currentUser)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            await ReloadAsync();
        }
        private async void AdditionalInfoButton_OnClick(object sender, RoutedEventArgs e)
        {
            AdditionalInfoWindow window = new AdditionalInfoWindow
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            await ReloadAsync();
        }
        /// <summary>
        /// Switches to the debts tab and focuses the grid, selecting the first row if none is
        /// selected so the pay button has a target.
        /// </summary>
        private void OpenSupplierDebtsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_canManageSuppliers) return;
            DashboardTabs.SelectedItem = SupplierDebtsTab;
            if (SupplierDebtsGrid.Items.Count > 0 && SupplierDebtsGrid.SelectedItem == null)
                SupplierDebtsGrid.SelectedIndex = 0;
            SupplierDebtsGrid.Focus();
        }

        /// <summary>
        /// Unlike the other dialogs, this one is not followed by a reload.
        /// </summary>
        private void OpenNegativeStockIncidentsButton_OnClick(object sender, RoutedEventArgs e)
        {
            NegativeStockIncidentsWindow window = new NegativeStockIncidentsWindow
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }

        private void SupplierDebtsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PaySupplierButton.IsEnabled = _canManageSuppliers && SupplierDebtsGrid.SelectedItem is Supplier;
        }

        /// <summary>
        /// Double-click reuses the pay handler, passing the mouse arguments as RoutedEventArgs.
        /// </summary>
        private void SupplierDebtsGrid_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SupplierDebtsGrid.SelectedItem is Supplier)
                PaySupplierButton_OnClick(sender, e);
        }

        /// <summary>
        /// Works on supplier debts chosen from the grid.
        /// </summary>
        private async void PaySupplierButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_canManageSuppliers) return;
            Supplier selected = SupplierDebtsGrid.SelectedItem as Supplier;
            if (selected == null)
            {
                MessageBox.Show("Оберіть постачальника.");
                return;
            }

            try
            {
                // The debt is re-read by Id because the grid row holds data from the last reload.
                // If the supplier is gone or the debt has dropped to 0.004 or less, the user is
                // told and the view reloads.
                Supplier supplier = _suppliers.GetById(selected.Id);
                if (supplier == null || supplier.Debt <= 0.004m)
                {
                    MessageBox.Show("Борг цього постачальника вже погашено.");
                    await ReloadAsync();
                    return;
                }

                SupplierPaymentWindow window = new SupplierPaymentWindow(supplier)
                {
                    Owner = Window.GetWindow(this)
                };
                if (window.ShowDialog() != true)
                    return;

                PaySupplierButton.IsEnabled = false;
                // AddPayment runs synchronously on the UI thread; the reload that follows
                // refreshes the list, the totals and the selection.
                _suppliers.AddPayment(
                    supplier.Id,
                    window.Amount,
                    window.PaymentMethod,
                    window.Comment,
                    _currentUser.Id,
                    1L,
                    null);
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                await ReloadAsync();
            }
            finally
            {
                // The button is recomputed from the current selection instead of simply
                // re-enabled, because the reload may have changed what is selected.
                PaySupplierButton.IsEnabled = _canManageSuppliers && SupplierDebtsGrid.SelectedItem is Supplier;
            }
        }
    }
}
