/*
 * Records a settlement with a supplier for a session total, either in full or in part. The status
 * combo drives UpdateMode, which locks the amount to the total for a full payment or unlocks it
 * for entry. UpdateDebt shows the debt that would remain. Confirm validates the amount and fills
 * Settlement, which the caller reads after a true dialog result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Models;

namespace NorvaFen.Views;

public partial class SupplierSettlementWindow : Window
{
    private readonly decimal _total;
    private readonly long _supplierId;

    public SupplierSettlement Settlement { get; private set; } = null!;

    public SupplierSettlementWindow(long supplierId, string supplierName, decimal total)
    {
        _supplierId = supplierId;
        // The total is rounded to cents once, so all comparisons and displays use the same value.
        _total = decimal.Round(total, 2);
        InitializeComponent();
        InfoText.Text = "Постачальник: " + supplierName + " · Сума сесії: " + _total.ToString("N2") + " грн";
        AmountBox.Text = _total.ToString("0.00", CultureInfo.CurrentCulture);
        UpdateMode();
        Loaded += (_, _) => StatusBox.Focus();
    }

    private void StatusBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selection can change while the XAML is still loading, before AmountBox exists, so
        // the handler returns early in that case.
        if (AmountBox is null) return;
        UpdateMode();
    }

    private void UpdateMode()
    {
        // No selection, or an item without a tag, is treated as Full.
        var mode = (StatusBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Full";
        if (mode == "Full")
        {
            AmountBox.Text = _total.ToString("0.00", CultureInfo.CurrentCulture);
            AmountBox.IsEnabled = false;
            ConfirmButton?.Focus();
        }
        else
        {
            AmountBox.IsEnabled = true;
            AmountBox.Focus();
            AmountBox.SelectAll();
        }

        UpdateDebt();
    }

    private decimal ParseAmount()
    {
        var raw = (AmountBox.Text ?? "").Trim().Replace(" ", "").Replace(',', '.');
        if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            return -1;
        return decimal.Round(amount, 2);
    }

    private void AmountBox_OnTextChanged(object sender, TextChangedEventArgs e) => UpdateDebt();

    private void UpdateDebt()
    {
        if (AmountBox is null || DebtText is null) return;
        var amount = ParseAmount();
        if (amount < 0) amount = 0;
        // Debt is clamped at 0. For example, a total of 100 with 120 typed shows 0.00.
        var debt = Math.Max(0, _total - amount);
        DebtText.Text = "Залишиться борг: " + debt.ToString("N2") + " грн";
    }

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        var mode = (StatusBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Full";
        var amount = mode == "Full" ? _total : ParseAmount();
        // The 0.004 tolerance absorbs rounding. With a total of 100.00, a partial amount of 99.99
        // passes, but 100.00 is refused because that would be a full payment.
        if (mode == "Partial" && (amount <= 0 || amount >= _total - 0.004m))
        {
            ErrorText.Text = "Для часткової оплати введіть суму більшу за 0 і меншу за " + _total.ToString("N2") + " грн.";
            AmountBox.Focus();
            AmountBox.SelectAll();
            return;
        }
        // This check applies to every mode and also rejects the -1 that ParseAmount returns for
        // unparsable text.
        if (amount <= 0 || amount > _total + 0.004m)
        {
            ErrorText.Text = "Вкажіть коректну суму оплати.";
            return;
        }

        Settlement = new SupplierSettlement
        {
            SupplierId = _supplierId,
            Amount = amount,
            PaymentMethod = "Cash",
            Comment = CommentBox.Text,
            CashRegisterId = 1
        };

        DialogResult = true;
    }

    private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }
}
