/*
 * Shows one customer's card: the customer and their debt history are loaded by id from the
 * repository, copied into the text fields and grid, and the action buttons are enabled by
 * permission. Edit, debt payment, debt write-off and credit sale each open a modal child window
 * owned by this one, and then reload so the figures match the repository. Sale details open from
 * the selected debt row. The loaded customer is held in a field shared by all handlers, and each
 * handler does nothing while that field is null.
 */
using System;
using System.Linq;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class CustomerDetailsWindow : Window
    {
        private readonly CustomerRepository _repository = new CustomerRepository();
        private readonly User _currentUser;
        private readonly long _customerId;
        private Customer _customer;

        public CustomerDetailsWindow(User currentUser, long customerId)
        {
            _currentUser = currentUser;
            _customerId = customerId;
            InitializeComponent();
            // These buttons depend only on the user's permissions, so they are set once here; the
            // credit sale button also depends on the customer's flags, so it is set in Reload.
            EditCustomerButton.IsEnabled = PermissionService.Has(_currentUser, "customers.edit");
            PayDebtButton.IsEnabled = PermissionService.Has(_currentUser, "debt.payment");
            WriteOffDebtButton.IsEnabled = PermissionService.Has(_currentUser, "debt.adjust");
            // The first load is deferred to Loaded, so the not-found branch in Reload closes a
            // window that is already shown.
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            try
            {
                _customer = _repository.GetById(_customerId);
                if (_customer == null)
                {
                    MessageBox.Show("Клієнта не знайдено.");
                    Close();
                    return;
                }

                NameText.Text = _customer.Name;
                // Blank parts are dropped before joining, so a customer with only a phone shows
                // just the phone and no separator.
                ContactText.Text = string.Join("  •  ", new[] { _customer.Phone, _customer.Email }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
                CommentText.Text = _customer.Comment ?? string.Empty;
                // N2 uses the current culture and always shows two decimals, e.g. 1234.5 becomes
                // 1,234.50 under an English culture.
                DebtText.Text = _customer.CurrentDebt.ToString("N2") + " грн";
                OverdueText.Text = _customer.OverdueDebt.ToString("N2") + " грн";
                PurchasesText.Text = _customer.TotalPurchases.ToString("N2") + " грн";
                LimitText.Text = _customer.CreditLimitDisplay;
                DebtGrid.ItemsSource = _repository.GetDebtHistory(_customerId);
                CreditSaleButton.IsEnabled = _customer.IsActive
                    && _customer.CreditAllowed
                    && PermissionService.Has(_currentUser, "sales.debt");
                StatusText.Text = _customer.CreditAllowed
                    ? "Продаж у борг дозволено."
                    : "Продаж у борг заборонено в картці клієнта.";
            }
            catch (Exception ex)
            {
                // On failure the fields keep whatever the previous load put there; only the status
                // line reports the error.
                StatusText.Text = "Помилка: " + ex.Message;
            }
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_customer == null) return;
            var editor = new CustomerEditWindow(_currentUser, _customer) { Owner = this };
            // GetValueOrDefault treats a null result (window closed without a result) as false, so
            // the card is reloaded only after a confirmed save.
            if (editor.ShowDialog().GetValueOrDefault())
            {
                Reload();
            }
        }

        private void DebtGrid_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenSelectedSale();
        }

        private void OpenSaleButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedSale();
        }

        private void OpenSelectedSale()
        {
            var transaction = DebtGrid.SelectedItem as CustomerDebtTransaction;
            // Debt rows without a sale id, and an empty selection, are both refused with the same
            // message.
            if (transaction == null || !transaction.SaleId.HasValue)
            {
                MessageBox.Show("Для вибраної операції немає пов'язаного продажу.");
                return;
            }

            // If the sale is not found, nothing opens and no message is shown.
            var sale = new SaleRepository().GetById(transaction.SaleId.Value);
            if (sale == null) return;
            new SaleDetailsWindow(sale, _currentUser) { Owner = this }.ShowDialog();
        }

        private void CreditSaleButton_OnClick(object sender, RoutedEventArgs e)
        {
            // CreditAllowed is checked again here from the loaded customer, not only through the
            // button's enabled state.
            if (_customer == null || !_customer.CreditAllowed) return;
            var salesView = new SalesView(_currentUser, _customer, true);
            var host = new Window
            {
                Title = "Продаж у борг — " + _customer.Name,
                Width = 1180,
                Height = 760,
                MinWidth = 980,
                MinHeight = 620,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Content = salesView
            };
            // Posting a sale closes the host, which returns control from ShowDialog below.
            salesView.SalePosted += (s, args) => host.Close();
            host.ShowDialog();
            // The card reloads however the host window was closed, because a sale may have changed
            // the debt.
            Reload();
        }

        private void PayDebtButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A debt of zero or less counts as no debt, so payment is refused.
            if (_customer == null || _customer.CurrentDebt <= 0m)
            {
                MessageBox.Show("У клієнта немає боргу.");
                return;
            }

            var window = new DebtAdjustmentWindow(_customer, _currentUser, false) { Owner = this };
            if (window.ShowDialog().GetValueOrDefault())
            {
                Reload();
            }
        }

        private void WriteOffButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_customer == null || _customer.CurrentDebt <= 0m)
            {
                MessageBox.Show("У клієнта немає боргу.");
                return;
            }

            // This is the same dialog as payment, opened with its last argument set to true.
            var window = new DebtAdjustmentWindow(_customer, _currentUser, true) { Owner = this };
            if (window.ShowDialog().GetValueOrDefault())
            {
                Reload();
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
