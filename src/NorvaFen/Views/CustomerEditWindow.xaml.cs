/*
 * Creates or edits a customer in a modal dialog. The constructor checks the edit permission, then
 * fills the fields when the customer already has an id. Save parses the discount and the optional
 * credit limit, writes every field into the same Customer instance, saves it through the
 * repository together with the current user's id, and closes with a true result. Callers read the
 * Customer property afterwards, for example to get the id of a newly saved customer.
 */
using System;
using System.Globalization;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class CustomerEditWindow : Window
    {
        private readonly CustomerRepository _repository = new CustomerRepository();
        private readonly User _currentUser;
        private readonly Customer _customer;

        public Customer Customer
        {
            get { return _customer; }
        }

        public CustomerEditWindow(User currentUser, Customer customer = null)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            // The permission check runs before the customer or any control is set up.
            PermissionService.Demand(_currentUser, "customers.edit", "створення або редагування клієнта");
            _customer = customer ?? new Customer();
            InitializeComponent();
            // An id of 0 marks a customer that has not been saved yet; a new one is left with
            // empty fields.
            Title = _customer.Id == 0L ? "Новий клієнт" : "Редагування клієнта";

            if (_customer.Id != 0L)
            {
                NameBox.Text = _customer.Name;
                PhoneBox.Text = _customer.Phone;
                EmailBox.Text = _customer.Email;
                // The format "0.##" drops trailing zeros, e.g. 5.50 shows as 5.5 with the
                // culture's decimal mark, which TryParseDecimal reads back.
                DiscountBox.Text = _customer.DiscountPercent.ToString("0.##", CultureInfo.CurrentCulture);
                CreditLimitBox.Text = _customer.CreditLimit.HasValue
                    ? _customer.CreditLimit.Value.ToString("0.##", CultureInfo.CurrentCulture)
                    : string.Empty;
                CreditAllowedBox.IsChecked = _customer.CreditAllowed;
                ActiveBox.IsChecked = _customer.IsActive;
                CommentBox.Text = _customer.Comment;
            }

            Loaded += (s, e) =>
            {
                NameBox.Focus();
                NameBox.SelectAll();
            };
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;

            decimal discount;
            if (!TryParseDecimal(DiscountBox.Text, out discount))
            {
                ErrorText.Text = "Вкажіть коректну знижку.";
                DiscountBox.Focus();
                DiscountBox.SelectAll();
                return;
            }

            // An empty limit field is kept as null rather than zero.
            decimal? creditLimit = null;
            if (!string.IsNullOrWhiteSpace(CreditLimitBox.Text))
            {
                decimal parsedLimit;
                if (!TryParseDecimal(CreditLimitBox.Text, out parsedLimit))
                {
                    ErrorText.Text = "Вкажіть коректний ліміт боргу або залиште поле порожнім.";
                    CreditLimitBox.Focus();
                    CreditLimitBox.SelectAll();
                    return;
                }

                creditLimit = parsedLimit;
            }

            _customer.Name = NameBox.Text;
            _customer.Phone = PhoneBox.Text;
            _customer.Email = EmailBox.Text;
            _customer.Comment = CommentBox.Text;
            _customer.DiscountPercent = discount;
            // IsChecked is nullable; only an explicit true counts, and the indeterminate state
            // becomes false.
            _customer.CreditAllowed = CreditAllowedBox.IsChecked == true;
            _customer.CreditLimit = creditLimit;
            _customer.IsActive = ActiveBox.IsChecked == true;

            try
            {
                _repository.Save(_customer, _currentUser.Id);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // DialogResult stays unset, so the dialog stays open and shows the error.
                ErrorText.Text = ex.Message;
            }
        }

        private static bool TryParseDecimal(string text, out decimal value)
        {
            // Spaces are removed and commas become dots before an invariant parse, e.g. "1 250,5"
            // becomes "1250.5", which parses as 1250.5, while "1,250.5" becomes "1.250.5" and
            // fails.
            var normalized = (text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.');
            return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
