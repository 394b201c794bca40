/*
 * Asks for a supplier payment amount and method. On confirm it validates the amount and exposes
 * Amount, PaymentMethod and Comment for the caller to read after a true dialog result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Models;

namespace NorvaFen.Views;

public partial class SupplierPaymentWindow : Window
{
    public decimal Amount { get; private set; }
    public string PaymentMethod { get; private set; }
    public string Comment => CommentBox.Text;
    private readonly Supplier _supplier;

    public SupplierPaymentWindow(Supplier supplier)
    {
        _supplier = supplier;
        InitializeComponent();
        TitleText.Text = "Оплата · " + supplier.Name;
        // Prefills the current debt, or 0 when there is none.
        AmountBox.Text = (supplier.Debt > 0 ? supplier.Debt : 0).ToString("0.00", CultureInfo.CurrentCulture);
        Loaded += (_, _) => { AmountBox.Focus(); AmountBox.SelectAll(); };
    }

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Commas become dots and parsing uses the invariant culture, so '12,5' and '12.5' both
        // give 12.5. Zero, negative or unparsable input is refused.
        if (!decimal.TryParse((AmountBox.Text ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            ErrorText.Text = "Введіть коректну суму.";
            return;
        }
        Amount = decimal.Round(value, 2);
        PaymentMethod = (MethodBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Other";
        DialogResult = true;
    }
}
