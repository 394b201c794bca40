/*
 * A WPF window that lists one day's cash withdrawals from CashRepository, shows their total and
 * lets a user with the right permission correct a selected entry through CashAmountWindow. The
 * constructor keeps only the calendar day of the date and sets up the edit button from the user
 * that was passed in. Reload runs on Loaded and again after each successful edit, so the grid,
 * date and total always come fresh from the repository.
 */
using System;
using System.Linq;
using System.Windows;
using NorvaFen.Data;

namespace NorvaFen.Views
{
    public partial class CashWithdrawalsWindow : Window
    {
        private readonly DateTime _date;
        private readonly Models.User _currentUser;
        private readonly CashRepository _repository = new CashRepository();
        private readonly SupplierRepository _supplierRepository = new SupplierRepository();

        public CashWithdrawalsWindow(DateTime date, Models.User currentUser = null)
        {
            // Dropping the time of day means the repository query covers the whole day, whatever
            // time the caller passed.
            _date = date.Date;
            _currentUser = currentUser;
            InitializeComponent();
            // With no user the edit button is hidden. With a user who lacks "cash.movement_edit"
            // it is shown but disabled.
            EditButton.Visibility = currentUser == null ? Visibility.Collapsed : Visibility.Visible;
            EditButton.IsEnabled = currentUser != null && Security.PermissionService.Has(currentUser, "cash.movement_edit");
            Loaded += delegate { Reload(); };
        }

        private void Reload()
        {
            try
            {
                var withdrawals = _repository.GetCashOutsForDate(_date, 1L, 1000);
                WithdrawalsGrid.ItemsSource = withdrawals;
                DateText.Text = _date.ToString("dd.MM.yyyy");
                // Withdrawal amounts are summed and shown as a positive figure. For example,
                // amounts summing to -1250.5 display as 1,250.50 with the currency suffix, with
                // separators set by the current culture.
                TotalText.Text = System.Math.Abs(withdrawals.Sum(x => x.Amount)).ToString("N2") + " грн";
                StatusText.Text = withdrawals.Count == 0 ? "Сьогодні вилучень коштів не було." : string.Empty;
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "Не вдалося завантажити вилучення: " + ex.Message;
            }
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The permission is checked again on click, on top of the button's enabled state.
            if (!Security.PermissionService.Has(_currentUser, "cash.movement_edit")) { MessageBox.Show("Недостатньо прав для редагування вилучення."); return; }
            var mv = WithdrawalsGrid.SelectedItem as Models.CashMovement;
            if (mv == null || _currentUser == null) { MessageBox.Show("Виберіть вилучення."); return; }
            // The dialog is prefilled with the movement's absolute amount, its comment, its
            // supplier and the supplier list from GetAll(true).
            var dlg = new CashAmountWindow("Редагування вилучення", "Сума вилучення", "Зберегти",
                "Виправлення змінить існуючу операцію.", Math.Abs(mv.Amount), true,
                true, mv.Comment,
                _supplierRepository.GetAll(true),
                mv.SupplierId) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // If the update fails, the message is shown and the grid is not reloaded.
            try { _repository.UpdateManualMovement(mv.Id, dlg.Amount, dlg.Comment, _currentUser.Id, dlg.SelectedSupplierId); Reload(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
