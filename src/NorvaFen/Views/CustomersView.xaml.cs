/*
 * Shows the customer list in a WPF view, with a text search, an optional debt date range and
 * summary totals, and lets the user open, create, edit and delete customers. Typing restarts a 220
 * ms timer whose tick calls ReloadAsync, while checkbox and date changes call it directly.
 * ReloadAsync runs the repository search on a worker thread and uses two flags to merge
 * overlapping requests and drop results whose filters have since changed. Each dialog is modal and
 * is followed by a reload, and deletion checks permissions, asks for confirmation and can write
 * off debt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class CustomersView : UserControl
    {
        /// <summary>
        /// Used for each permission check, passed to every dialog, and its Id is sent with
        /// deletions.
        /// </summary>
        private readonly User _currentUser;
        private readonly CustomerRepository _repository = new CustomerRepository();
        /// <summary>
        /// Debounce timer: each keystroke stops and restarts it, so a search runs only once typing
        /// pauses for 220 ms.
        /// </summary>
        private readonly DispatcherTimer _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        /// <summary>
        /// True while a ReloadAsync loop is in progress. Both flags are only touched on the UI
        /// thread, because awaits resume on the WPF dispatcher.
        /// </summary>
        private bool _reloadRunning;
        /// <summary>
        /// Set when a reload is requested during a running one, so that the running loop makes one
        /// more pass instead of starting a second query.
        /// </summary>
        private bool _reloadPending;

        public CustomersView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // These defaults are set before the control is loaded, so handlers that check IsLoaded
            // skip reloading here, and the first query comes from Loaded.
            DebtOnlyBox.IsChecked = true;
            DebtFromPicker.SelectedDate = DateTime.Today.AddMonths(-6);
            DebtToPicker.SelectedDate = DateTime.Today;

            // Buttons only reflect the permission. Each action handler checks it again, because
            // the Delete key and direct calls bypass the buttons.
            bool canEdit = PermissionService.Has(_currentUser, "customers.edit");
            NewCustomerButton.IsEnabled = canEdit;
            EditCustomerButton.IsEnabled = canEdit;
            DeleteCustomerButton.IsEnabled = canEdit;

            _searchTimer.Tick += async (s, e) =>
            {
                // Stop first, so one pause in typing produces exactly one reload.
                _searchTimer.Stop();
                await ReloadAsync();
            };
            // Prevents a pending tick from querying after the view leaves the visual tree.
            Unloaded += (s, e) => _searchTimer.Stop();
            Loaded += async (s, e) => await ReloadAsync();
        }

        /// <summary>
        /// Реєстр клієнтів: тільки поточний список із колонками з бази.
        /// Запит виконується у фоні; якщо користувач змінив фільтр або пошук під час
        /// завантаження — одразу запускається наступний запит (без повторних десятків миготінь).
        /// </summary>
        private async Task ReloadAsync()
        {
            // A second caller returns at once, and its await completes before the requested data
            // is shown. The running loop picks up the request.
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
                    // Cleared before the filters are read, so any change from here on forces
                    // another pass.
                    _reloadPending = false;

                    // The filters are copied into locals so that the worker thread never touches
                    // controls, and so the result can be compared with the current controls later.
                    // The dates apply only when the debt filter is on.
                    bool debtOnly = DebtOnlyBox.IsChecked == true;
                    DateTime? from = debtOnly ? DebtFromPicker.SelectedDate : null;
                    DateTime? to = debtOnly ? DebtToPicker.SelectedDate : null;
                    string query = SearchBox.Text ?? string.Empty;

                    // For example, from 10.05 and to 01.05 gives this message with no query. The
                    // grid keeps its old list, and returning drops any pending request.
                    if (from.HasValue && to.HasValue && from.Value.Date > to.Value.Date)
                    {
                        StatusText.Text = "Дата «від» не може бути пізнішою за дату «до».";
                        return;
                    }

                    try
                    {
                        // Task.Run keeps the UI responsive, and the code after the await runs back
                        // on the UI thread.
                        var list = await Task.Run(() => _repository.Search(query, debtOnly, 1000, from, to));
                        // Drop the result if the view was unloaded while the query ran.
                        if (!IsLoaded)
                            return;
                        // Stale-result check. If the user typed "Ко" and then "Кол" while the
                        // query ran, the timer may not have fired yet, but the text differs, so
                        // the loop runs again without showing the outdated list.
                        if (_reloadPending
                            || !string.Equals(query, SearchBox.Text ?? string.Empty, StringComparison.Ordinal)
                            || debtOnly != (DebtOnlyBox.IsChecked == true)
                            || from != (debtOnly ? DebtFromPicker.SelectedDate : null)
                            || to != (debtOnly ? DebtToPicker.SelectedDate : null))
                        {
                            _reloadPending = true;
                            // Inside do-while, continue jumps to the loop condition, which is now
                            // true, so the query repeats while the view is loaded.
                            continue;
                        }

                        // Totals cover only the rows returned by this query, not the whole
                        // database.
                        CustomersGrid.ItemsSource = list;
                        TotalDebtText.Text = list.Sum(x => x.CurrentDebt).ToString("N2") + " грн";
                        // Amounts of 0.004 or less count as no debt, so a residual such as 0.003,
                        // which displays as 0.00, does not make a customer a debtor.
                        DebtorCountText.Text = list.Count(x => x.CurrentDebt > 0.004m).ToString();
                        OverdueDebtText.Text = list.Sum(x => x.OverdueDebt).ToString("N2") + " грн";
                        // A missing start date reads as "from the beginning" and a missing end
                        // date as "today".
                        string filter = debtOnly
                            ? " · борги " + (from.HasValue ? "від " + from.Value.ToString("dd.MM.yyyy") : "від початку")
                              + " до " + (to.HasValue ? to.Value.ToString("dd.MM.yyyy") : "сьогодні")
                            : string.Empty;
                        StatusText.Text = "Клієнтів у списку: " + list.Count + filter;
                    }
                    catch (Exception ex)
                    {
                        // Errors leave the previous grid contents in place and only update the
                        // status.
                        if (IsLoaded)
                            StatusText.Text = "Не вдалося завантажити клієнтів: " + ex.Message;
                    }
                }
                while (_reloadPending && IsLoaded);
            }
            finally
            {
                // Runs on every exit, including the date-range return and the stale-data path, so
                // later reloads are never blocked.
                _reloadRunning = false;
            }
        }

        private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores text changes before the view is loaded, such as initial binding.
            if (!IsLoaded)
                return;
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void DebtOnlyBox_OnChanged(object sender, RoutedEventArgs e)
        {
            // The null checks cover the handler firing before the picker fields are assigned.
            if (DebtFromPicker != null)
                DebtFromPicker.IsEnabled = DebtOnlyBox.IsChecked == true;
            if (DebtToPicker != null)
                DebtToPicker.IsEnabled = DebtOnlyBox.IsChecked == true;
            // The task is discarded, and ReloadAsync catches query errors itself.
            if (IsLoaded)
                _ = ReloadAsync();
        }

        private void DebtDatePicker_OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Date changes affect the query only when the debt filter is on.
            if (IsLoaded && DebtOnlyBox.IsChecked == true)
                _ = ReloadAsync();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        private async void NewButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "customers.edit"))
            {
                return;
            }

            var window = new CustomerEditWindow(_currentUser, null)
            {
                Owner = Window.GetWindow(this)
            };

            // Reloads only when the dialog reports success.
            if (window.ShowDialog() == true)
            {
                await ReloadAsync();
            }
        }

        private Customer Selected
        {
            // The as-cast yields null when nothing is selected or the item is not a Customer.
            get { return CustomersGrid.SelectedItem as Customer; }
        }

        private async void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "customers.edit"))
            {
                return;
            }

            var selected = Selected;
            if (selected == null)
            {
                return;
            }

            // Fetches a fresh copy by Id on the UI thread, so the dialog does not edit the grid
            // row object.
            var customer = _repository.GetById(selected.Id);
            var window = new CustomerEditWindow(_currentUser, customer)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() == true)
            {
                await ReloadAsync();
            }
        }

        private List<Customer> SelectedCustomers
        {
            get
            {
                // Null rows are dropped, and rows sharing an Id collapse to the first, so two grid
                // rows with Id 7 give one entry.
                return CustomersGrid.SelectedItems.Cast<Customer>().Where(x => x != null).GroupBy(x => x.Id).Select(x => x.First()).ToList();
            }
        }

        private void CustomersGrid_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Delete)
            {
                return;
            }

            // Marking the key as handled stops the grid's own Delete processing from running as
            // well.
            e.Handled = true;
            DeleteSelected();
        }

        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            DeleteSelected();
        }

        private async void DeleteSelected()
        {
            if (!PermissionService.Has(_currentUser, "customers.edit"))
            {
                return;
            }

            var selected = SelectedCustomers;
            if (selected.Count == 0)
            {
                MessageBox.Show(
                    "Виберіть клієнта або кількох клієнтів у списку.",
                    "Видалення клієнтів",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
                return;
            }

            // Uses the same 0.004 threshold as the debtor count.
            var debtors = selected.Where(x => x.CurrentDebt > 0.004m).ToList();
            bool hasDebt = debtors.Count > 0;
            decimal totalDebt = debtors.Sum(x => x.CurrentDebt);
            // Deleting a debtor needs the extra "debt.adjust" permission on top of
            // "customers.edit".
            if (hasDebt && !PermissionService.Has(_currentUser, "debt.adjust"))
            {
                MessageBox.Show(
                    "Серед вибраних клієнтів є боржники.\n\nДля видалення клієнта з боргом потрібне право «Списувати / коригувати борг».",
                    "Недостатньо прав",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            MessageBoxResult answer;
            // Both confirmations default to No, so pressing Enter does not delete.
            if (hasDebt)
            {
                string title = debtors.Count == 1 ? "Списати борг?" : "Списати борги?";
                string debtInfo = debtors.Count == 1
                    ? "Клієнт «" + debtors[0].Name + "» має борг " + totalDebt.ToString("N2") + " грн."
                    : "Борг мають " + debtors.Count + " із " + selected.Count + " вибраних клієнтів. "
                      + "Загальна сума: " + totalDebt.ToString("N2") + " грн.";
                string action = selected.Count == 1 ? "клієнт зникне" : "усі вибрані клієнти зникнуть";
                answer = MessageBox.Show(
                    title + "\n\n" + debtInfo + "\n"
                    + "Після натискання «Так» борг буде списано, а " + action + " з робочих списків. "
                    + "Історія продажів і запис про списання залишаться в базі.",
                    "Видалення клієнтів",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
            }
            else
            {
                string target = selected.Count == 1
                    ? "Видалити клієнта «" + selected[0].Name + "»?"
                    : "Видалити вибраних клієнтів: " + selected.Count + "?";
                answer = MessageBox.Show(
                    target + "\n\nКлієнти зникнуть з робочих списків, але "
                    + "залишаться у старих чеках та історії для коректних звітів.",
                    "Видалення клієнтів",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
            }

            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // hasDebt and the user's Id are passed along, and the returned amount is the debt
                // written off.
                decimal writtenOff = _repository.DeleteCustomers(selected.Select(x => x.Id), hasDebt, _currentUser.Id);
                // The status is set after the reload, because the reload writes its own count
                // message to the same text.
                await ReloadAsync();
                StatusText.Text = "Видалено клієнтів: " + selected.Count
                    + (writtenOff > 0.004m ? " · списано боргу: " + writtenOff.ToString("N2") + " грн" : string.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не вдалося видалити клієнтів.\n\n" + ex.Message,
                    "NorvaFen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Reloads after a failure so the list shows what actually remains in the database.
                await ReloadAsync();
            }
        }

        private void OpenButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelected();
        }

        private void CustomersGrid_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        /// <summary>
        /// Подвійний клік відкриває детальну картку клієнта.
        /// </summary>
        private async void OpenSelected()
        {
            // Opens only the current item, even when several rows are selected.
            var selected = Selected;
            if (selected == null)
            {
                return;
            }

            var window = new CustomerDetailsWindow(_currentUser, selected.Id)
            {
                Owner = Window.GetWindow(this)
            };
            // The dialog result is ignored, and the list is always reloaded afterwards.
            window.ShowDialog();

            // Після роботи всередині картки (борг, оплата, редагування)
            // список перечитується — баланси одразу актуальні.
            await ReloadAsync();
        }
    }
}
