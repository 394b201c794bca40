/*
 * Records either a write-off or a payment of a customer's debt, chosen by the writeOff flag. The
 * constructor checks the matching permission before building the UI, then adapts the texts and
 * hides the payment type for write-offs. ConfirmButton_OnClick parses the amount with
 * TryParseMoney, posts it through CustomerRepository and closes with DialogResult true on success.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class DebtAdjustmentWindow : Window
    {
        private readonly CustomerRepository _repository = new CustomerRepository();
        private readonly Customer _customer;
        private readonly User _currentUser;
        /// <summary>
        /// Chooses the permission, the texts and which repository method the confirm handler calls.
        /// </summary>
        private readonly bool _writeOff;
        /// <summary>
        /// Blocks a second post. It is cleared only on failure, because success closes the window.
        /// </summary>
        private bool _postingAdjustment;

        public DebtAdjustmentWindow(Customer customer, User currentUser, bool writeOff)
        {
            _customer = customer ?? throw new ArgumentNullException(nameof(customer));
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            _writeOff = writeOff;
            // Checked before InitializeComponent, so no controls are built until the permission
            // check has passed.
            PermissionService.Demand(
                _currentUser,
                writeOff ? "debt.adjust" : "debt.payment",
                writeOff ? "списання/коригування боргу" : "погашення боргу");

            InitializeComponent();
            CustomerText.Text = customer.Name;
            CurrentDebtText.Text = customer.CurrentDebt.ToString("N2") + " грн";
            // Prefilled with the full debt in "0.00" format under the current culture;
            // TryParseMoney reads a comma as a decimal point, so "1250,50" parses back as 1250.50.
            AmountBox.Text = customer.CurrentDebt.ToString("0.00", CultureInfo.CurrentCulture);

            Title = writeOff ? "Списання боргу" : "Погашення боргу";
            ConfirmButton.Content = writeOff ? "Списати борг" : "Погасити борг";
            AmountLabel.Text = writeOff ? "Сума списання" : "Сума погашення";
            CommentLabel.Text = writeOff ? "Причина списання *" : "Коментар";
            PaymentTypePanel.Visibility = writeOff ? Visibility.Collapsed : Visibility.Visible;

            Loaded += (s, e) =>
            {
                AmountBox.Focus();
                AmountBox.SelectAll();
            };
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            decimal amount;
            if (!TryParseMoney(AmountBox.Text, out amount))
            {
                ErrorText.Text = "Введіть коректну суму.";
                AmountBox.Focus(); AmountBox.SelectAll();
                return;
            }
            // The guard comes after parsing, so a bad amount only shows an error and never locks
            // the button.
            if (_postingAdjustment) return;
            _postingAdjustment = true;
            ConfirmButton.IsEnabled = false;
            try
            {
                if (_writeOff)
                    _repository.WriteOffDebt(_customer.Id, amount, CommentBox.Text, _currentUser.Id);
                else
                {
                    // Takes the selected item's Tag and falls back to Cash when nothing is
                    // selected or the Tag is missing.
                    string paymentType = (PaymentTypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Cash";
                    _repository.RecordDebtPayment(_customer.Id, amount, paymentType, CommentBox.Text, _currentUser.Id);
                }
                DialogResult = true;
            }
            catch (Exception ex)
            {
                _postingAdjustment = false;
                ConfirmButton.IsEnabled = true;
                ErrorText.Text = ex.Message;
            }
        }
        /// <summary>
        /// Treats null as empty, which fails to parse. Removes spaces and turns commas into dots,
        /// then parses with the invariant culture; for example, " 1 250,5 " becomes 1250.5.
        /// </summary>
        private static bool TryParseMoney(string text, out decimal value)
        {
            return decimal.TryParse(
                (text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value);
        }
        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
