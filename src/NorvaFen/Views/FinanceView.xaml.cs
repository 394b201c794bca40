/*
 * Runs the cash-register screen for one fixed register: it shows whether a cash shift is open, the
 * shift's balances split by movement type, its movements and the recent shifts, and lets the user
 * open or close a shift and record or edit cash-in and cash-out movements. Reload is the central
 * refresh, and every handler that changes data calls it afterwards so buttons, totals and grids
 * are rebuilt from the repositories. Opening and closing go through the shift coordinator, which
 * may also handle a linked fiscal shift, while cash movements write straight to the cash
 * repository. Each action checks a permission string twice: when its button is enabled and again
 * inside its handler.
 */
using System;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class FinanceView : UserControl
    {
        /// <summary>
        /// Every repository and coordinator call passes this id, so the view only ever reads and
        /// changes register 1.
        /// </summary>
        private const long RegisterId = 1L;
        private readonly CashRepository _repository = new CashRepository();
        private readonly SupplierRepository _supplierRepository = new SupplierRepository();
        private readonly User _currentUser;
        /// <summary>
        /// Set by each Reload; null means the register has no open shift. Only Reload reads it, to
        /// fill the shift texts and the movements grid.
        /// </summary>
        private CashShift _openShift;
        /// <summary>
        /// Shared by the cash-in and cash-out handlers so that one movement write finishes before
        /// another starts. Their finally blocks always clear it, even when the write throws.
        /// </summary>
        private bool _cashMovementBusy;
        private readonly FiscalRepository _fiscalRepository = new FiscalRepository();
        /// <summary>
        /// The coordinator's IsLinkedModeEnabled decides whether the fiscal status text is shown
        /// and which progress text the open and close handlers display.
        /// </summary>
        private readonly CashFiscalShiftCoordinator _shiftCoordinator = new CashFiscalShiftCoordinator();

        public FinanceView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // The first Reload waits for the Loaded event instead of running in the constructor.
            // WPF can raise Loaded again if the control is re-added to the visual tree, and each
            // time the screen is reloaded.
            Loaded += (_, __) => Reload();
        }

        private void Reload()
        {
            try
            {
                // Expired shifts are auto-closed before the open shift is read, so a shift the
                // repository closes here is never shown as open.
                _repository.AutoCloseExpiredShift(RegisterId);
                _openShift = _repository.GetOpenShift(RegisterId);
                bool opened = _openShift != null;
                // Visibility follows the shift state, while IsEnabled below follows permissions.
                // The two are set independently, so a visible button can still be disabled.
                OpenShiftButton.Visibility = opened ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                CashInButton.Visibility = opened ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                CashOutButton.Visibility = opened ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                CloseShiftButton.Visibility = opened ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                OpenShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
                CloseShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
                CashInButton.IsEnabled = PermissionService.Has(_currentUser, "cash.movement");
                CashOutButton.IsEnabled = PermissionService.Has(_currentUser, "cash.movement");
                EditMovementButton.IsEnabled = PermissionService.Has(_currentUser, "cash.movement_edit");

                if (opened)
                {
                    decimal expected = _repository.GetExpectedBalance(RegisterId);
                    // The breakdown is keyed by movement-type strings; Value turns a missing key
                    // into zero.
                    var breakdown = _repository.GetOpenShiftBreakdown(RegisterId);

                    ShiftStatusText.Text = "Відкрита";
                    string fiscalText = string.Empty;
                    if (_shiftCoordinator.IsLinkedModeEnabled())
                    {
                        // The fiscal link is found by the local shift id. No link shows a "not
                        // linked" note, and a link with a null status shows UNKNOWN.
                        var link = _fiscalRepository.GetShiftForLocalCashShift(_openShift.Id);
                        fiscalText = link == null ? " · ПРРО: не зв’язано" : " · ПРРО: " + (link.Status ?? "UNKNOWN");
                    }
                    ShiftDetailsText.Text = $"Зміна #{_openShift.Id} · {_openShift.OpenedAt:dd.MM.yyyy HH:mm} · {_openShift.OpenedByName}" + fiscalText;
                    OpeningBalanceText.Text = _openShift.OpeningBalance.ToString("N2") + " грн";
                    CashSalesText.Text = Value(breakdown, "Sale").ToString("N2") + " грн";
                    DebtPaymentsText.Text = "Погашення боргів: " + Value(breakdown, "DebtPayment").ToString("N2") + " грн";
                    // Math.Abs shows the withdrawal total without a sign whatever sign it is
                    // stored with, so a CashOut value of -250 appears as 250.00.
                    CashInOutText.Text = "Внесення: +" + Value(breakdown, "CashIn").ToString("N2") + " · вилучення: " + Math.Abs(Value(breakdown, "CashOut")).ToString("N2") + " грн";
                    ExpectedBalanceText.Text = expected.ToString("N2") + " грн";

                    // At most 500 movements of the open shift are loaded.
                    MovementsGrid.ItemsSource = _repository.GetMovements(_openShift.Id, 500);
                    MovementTitleText.Text = $"Рухи поточної зміни #{_openShift.Id}";
                }
                else
                {
                    ShiftStatusText.Text = "Закрита";
                    ShiftDetailsText.Text = "Відкрийте зміну перед першою готівковою операцією.";
                    OpeningBalanceText.Text = "0,00 грн";
                    CashSalesText.Text = "0,00 грн";
                    DebtPaymentsText.Text = "Погашення боргів: 0,00 грн";
                    CashInOutText.Text = "Внесення: 0,00 · вилучення: 0,00 грн";
                    ExpectedBalanceText.Text = "0,00 грн";
                    // Clearing the source empties the movements grid when no shift is open.
                    MovementsGrid.ItemsSource = null;
                    MovementTitleText.Text = "Рухи поточної зміни";
                }

                // Recent shifts are refreshed in both branches, capped at 100.
                ShiftsGrid.ItemsSource = _repository.GetRecentShifts(RegisterId, 100);
            }
            catch (Exception ex)
            {
                // Any failure ends the refresh early. Controls set before the failure keep their
                // new values and the rest keep the old ones.
                System.Windows.MessageBox.Show("Не вдалося завантажити касу.\n\n" + ex.Message,
                    "NorvaFen", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private static decimal Value(System.Collections.Generic.Dictionary<string, decimal> values, string key)
        {
            decimal result;
            // A missing key yields 0m, so a shift with no debt payments shows 0.00.
            return values.TryGetValue(key, out result) ? result : 0m;
        }

        private async void OpenShiftButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.shift"))
                return;

            // Автоматично відкриваємо з фактичного залишку попередньої зміни.
            decimal suggestedAmount = _repository.GetSuggestedOpeningBalance(RegisterId);
            CashAmountWindow window = new CashAmountWindow("Відкриття касової зміни", "Початковий залишок готівки",
                "Відкрити зміну", "Автоматично підставлено фактичний залишок при закритті попередньої зміни. За потреби суму можна виправити вручну.", suggestedAmount, false, false);
            window.Owner = System.Windows.Window.GetWindow(this);
            // ShowDialog returns a nullable bool, and GetValueOrDefault treats a null result, such
            // as a window closed without a result, as cancel.
            if (!window.ShowDialog().GetValueOrDefault())
                return;

            // The button stays disabled across the await, so a second click cannot start another
            // open while the coordinator runs. The finally block re-enables it even if Reload has
            // since collapsed it.
            OpenShiftButton.IsEnabled = false;
            try
            {
                ShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Відкриваю локальну та фіскальну зміни…"
                    : "Відкриваю касову зміну…";
                var result = await _shiftCoordinator.OpenAsync(RegisterId, window.Amount, _currentUser.Id);
                // Reload runs before the message box so the new shift is already on screen. The
                // message is shown only in linked mode, with a warning icon when the result
                // carries warning text.
                Reload();
                if (result.LinkedMode)
                    System.Windows.MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning),
                        "ПРРО / зміна", System.Windows.MessageBoxButton.OK,
                        string.IsNullOrWhiteSpace(result.Warning) ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                ShowError(ex);
                // Reloading after a failure shows whatever state the repositories hold after the
                // error.
                Reload();
            }
            finally
            {
                OpenShiftButton.IsEnabled = true;
            }
        }

        private void CashInButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.movement"))
                return;

            CashAmountWindow window = new CashAmountWindow("Внесення коштів", "Сума внесення",
                "Внести", "Внесення збільшує фактичну готівку в касі та очікуваний залишок.", 0m, true, true);
            window.Owner = System.Windows.Window.GetWindow(this);
            if (!window.ShowDialog().GetValueOrDefault())
                return;

            // The busy flag is checked only after the dialog closes, just before the write.
            if (_cashMovementBusy)
                return;
            _cashMovementBusy = true;
            CashInButton.IsEnabled = false;
            CashOutButton.IsEnabled = false;
            try
            {
                _repository.AddCashIn(RegisterId, window.Amount, window.Comment, _currentUser.Id);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                _cashMovementBusy = false;
                // Buttons are re-enabled from the permission check, not set to true, so a user
                // without "cash.movement" does not get them back.
                CashInButton.IsEnabled = PermissionService.Has(_currentUser, "cash.movement");
                CashOutButton.IsEnabled = PermissionService.Has(_currentUser, "cash.movement");
            }
        }

        private void CashOutButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.movement"))
                return;

            CashAmountWindow window = new CashAmountWindow("Вилучення коштів", "Сума вилучення",
                "Вилучити", "Вилучення зменшує очікувану суму готівки в касі.", 0m, true, true, null, _supplierRepository.GetAll(true));
            window.Owner = System.Windows.Window.GetWindow(this);
            if (!window.ShowDialog().GetValueOrDefault())
                return;

            if (_cashMovementBusy)
                return;
            _cashMovementBusy = true;
            CashInButton.IsEnabled = false;
            CashOutButton.IsEnabled = false;
            try
            {
                _repository.AddCashOut(RegisterId, window.Amount, window.Comment, _currentUser.Id, window.SelectedSupplierId);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                _cashMovementBusy = false;
                CashInButton.IsEnabled = PermissionService.Has(_currentUser, "cash.movement");
                CashOutButton.IsEnabled = PermissionService.Has(_currentUser, "cash.movement");
            }
        }

        private async void CloseShiftButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.shift"))
                return;

            // The expected balance is read before the dialog. It is quoted in the prompt and
            // prefilled as the counted amount, so accepting the default gives a zero difference.
            decimal expected = _repository.GetExpectedBalance(RegisterId);
            CashAmountWindow window = new CashAmountWindow("Закриття касової зміни", "Фактична готівка в касі",
                "Закрити зміну", "За програмою в касі очікується " + expected.ToString("N2") + " грн. Порахуйте фактичну готівку і введіть суму нижче.", expected, false, false);
            window.Owner = System.Windows.Window.GetWindow(this);
            if (!window.ShowDialog().GetValueOrDefault())
                return;

            CloseShiftButton.IsEnabled = false;
            try
            {
                ShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Перевіряю фіскальну чергу та закриваю Checkbox…"
                    : "Закриваю касову зміну…";
                ShiftCoordinationResult close = await _shiftCoordinator.CloseAsync(RegisterId, window.Amount, _currentUser.Id);
                CashShift shift = close.LocalShift;
                // If the coordinator returns no local shift, the message falls back to the
                // expected amount read before the dialog and a difference of 0.
                string message = close.Message + "\nОчікувалось: " + (shift?.ExpectedClosingBalance ?? expected).ToString("N2") + " грн"
                    + "\nФактично: " + window.Amount.ToString("N2") + " грн"
                    + "\nРізниця: " + (shift?.Difference ?? 0m).ToString("N2") + " грн";
                if (!string.IsNullOrWhiteSpace(close.Warning)) message += "\n\n" + close.Warning;
                System.Windows.MessageBox.Show(message,
                    close.LinkedMode ? "ПРРО / зміна" : "NorvaFen", System.Windows.MessageBoxButton.OK,
                    Math.Abs(shift?.Difference ?? 0m) > 0.004m || !string.IsNullOrWhiteSpace(close.Warning)
                        ? System.Windows.MessageBoxImage.Warning
                        : System.Windows.MessageBoxImage.Information);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
                Reload();
            }
            finally
            {
                CloseShiftButton.IsEnabled = true;
            }
        }

        private void TodayWithdrawalsButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // The dialog is opened for today's date, and the view reloads after it closes however
            // it was closed.
            CashWithdrawalsWindow window = new CashWithdrawalsWindow(DateTime.Today, _currentUser);
            window.Owner = System.Windows.Window.GetWindow(this);
            window.ShowDialog();
            Reload();
        }

        private void EditMovementButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.movement_edit"))
            {
                System.Windows.MessageBox.Show("Недостатньо прав для редагування руху коштів.");
                return;
            }

            CashMovement selected = MovementsGrid.SelectedItem as CashMovement;
            if (selected == null)
            {
                System.Windows.MessageBox.Show("Виберіть внесення або вилучення.");
                return;
            }
            // Only cash-in and cash-out movements can be edited by hand, and every other movement
            // type is refused with a message.
            if (selected.MovementType != "CashIn" && selected.MovementType != "CashOut")
            {
                System.Windows.MessageBox.Show("Операції продажу, повернення та погашення боргу вручну не редагуються.");
                return;
            }

            bool outMovement = selected.MovementType == "CashOut";
            CashAmountWindow window = new CashAmountWindow(outMovement ? "Редагування вилучення" : "Редагування внесення",
                outMovement ? "Сума вилучення" : "Сума внесення", "Зберегти",
                "Виправлення змінить існуючий рух коштів, а не створить новий.", Math.Abs(selected.Amount), true, true, selected.Comment,
                outMovement ? _supplierRepository.GetAll(true) : null, selected.SupplierId);
            window.Owner = System.Windows.Window.GetWindow(this);
            if (!window.ShowDialog().GetValueOrDefault())
                return;

            try
            {
                // The supplier id is sent only for a cash-out; a cash-in always sends null.
                _repository.UpdateManualMovement(selected.Id, window.Amount, window.Comment, _currentUser.Id, outMovement ? window.SelectedSupplierId : null);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void RefreshButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Reload();
        }

        private void ShiftsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            CashShift selected = ShiftsGrid.SelectedItem as CashShift;
            if (selected == null)
                return;

            try
            {
                // Picking a past shift replaces the current shift's movements in the grid. The
                // next Reload with an open shift puts the current shift's movements back.
                MovementsGrid.ItemsSource = _repository.GetMovements(selected.Id, 500);
                MovementTitleText.Text = "Рухи зміни #" + selected.Id + " (" + selected.StatusDisplay + ")";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// A single error box shared by all handlers, showing only the exception message.
        /// </summary>
        private static void ShowError(Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "NorvaFen", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }
}
