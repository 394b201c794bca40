/*
 * Modal dialog that asks for a non-negative cash amount, with an optional or required comment and
 * an optional supplier choice. Callers read Amount, Comment and SelectedSupplierId after
 * DialogResult is true. Amount is set only on a successful confirm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class CashAmountWindow : Window
    {
        private readonly bool _commentRequired;

        public decimal Amount { get; private set; }
        public string Comment { get { return (CommentBox.Text ?? string.Empty).Trim(); } }
        public long? SelectedSupplierId
        {
            // Convert.ToInt64 accepts any numeric id the bound list supplies; no selection gives
            // null.
            get { return SupplierBox.SelectedValue == null ? (long?)null : Convert.ToInt64(SupplierBox.SelectedValue); }
        }

        public CashAmountWindow(string title, string amountLabel, string confirmText, string info, decimal initialAmount = 0m, bool showComment = true, bool commentRequired = false, string initialComment = null, IEnumerable<Supplier> suppliers = null, long? selectedSupplierId = null)
        {
            _commentRequired = commentRequired;
            InitializeComponent();
            Title = title;
            AmountLabel.Text = amountLabel;
            ConfirmButton.Content = confirmText;
            InfoText.Text = info ?? string.Empty;
            // Formatted in the current culture; parsing accepts a comma or a dot as the decimal
            // separator, so the prefilled value parses back either way.
            AmountBox.Text = initialAmount.ToString("0.00", CultureInfo.CurrentCulture);
            CommentPanel.Visibility = showComment ? Visibility.Visible : Visibility.Collapsed;
            CommentBox.Text = initialComment ?? string.Empty;
            if (commentRequired) CommentLabel.Text = "Коментар / причина *";

            // Suppliers are optional: without them the panel stays hidden, SelectedValue stays
            // null, and selectedSupplierId is ignored.
            if (suppliers != null)
            {
                SupplierPanel.Visibility = Visibility.Visible;
                // The window grows to make room for the supplier panel.
                Height = 430;
                // Materialized once so the combo box does not re-enumerate the caller's sequence.
                var list = suppliers.ToList();
                SupplierBox.ItemsSource = list;
                if (selectedSupplierId.HasValue) SupplierBox.SelectedValue = selectedSupplierId.Value;
            }

            Loaded += (s, e) => { AmountBox.Focus(); AmountBox.SelectAll(); };
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            decimal value;
            // Spaces are removed and a comma becomes a dot before an invariant-culture parse, so
            // "1 250,5" becomes "1250.5" and parses as 1250.5; empty text and negative values are
            // rejected.
            if (!decimal.TryParse(((AmountBox.Text ?? string.Empty).Trim()).Replace(" ", string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value) || value < 0)
            {
                ErrorText.Text = "Введіть коректну суму.";
                AmountBox.Focus();
                AmountBox.SelectAll();
                return;
            }

            // A whitespace-only comment counts as missing when a comment is required.
            if (_commentRequired && string.IsNullOrWhiteSpace(CommentBox.Text))
            {
                ErrorText.Text = "Вкажіть коментар або причину операції.";
                CommentBox.Focus();
                return;
            }

            // decimal.Round defaults to rounding half to even, so 10.125 becomes 10.12 and 10.135
            // becomes 10.14.
            Amount = decimal.Round(value, 2);
            DialogResult = true;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
