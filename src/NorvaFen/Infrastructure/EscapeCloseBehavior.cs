/*
 * Closes dialog windows when Escape is pressed, asking for confirmation first in windows that hold
 * editable data. Initialize registers one class handler for preview key-down on Window, including
 * events already marked handled, and repeat calls are ignored. The handler skips the main and
 * login windows. If a focused combo box has its list open, Escape only closes that list. For
 * listed window types, a Yes/No warning that defaults to No appears, and the window closes only on
 * Yes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Views;

namespace NorvaFen.Infrastructure;

internal static class EscapeCloseBehavior
{
    private static bool _initialized;
    /// <summary>
    /// Matched by exact runtime type, so subclasses of these windows close without asking.
    /// </summary>
    private static readonly HashSet<Type> ConfirmBeforeCloseTypes = new()
    {
        typeof(PurchaseSessionItemWindow),
        typeof(ProductEditWindow),
        typeof(CustomerEditWindow),
        typeof(PurchaseEditWindow),
        typeof(CategoryNameWindow),
        typeof(DebtAdjustmentWindow),
        typeof(DebtSalePaymentWindow),
        typeof(DiscountWindow),
        typeof(PaymentWindow),
        typeof(ReturnPaymentWindow),
        typeof(CashAmountWindow),
        typeof(SaleReturnWindow),
        typeof(WriteOffWindow),
    };

    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        EventManager.RegisterClassHandler(
            typeof(Window),
            Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(OnWindowPreviewKeyDown),
            true);
    }

    private static void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        if (sender is not Window window || window is MainWindow || window is LoginWindow)
        {
            return;
        }

        // Escape here only collapses the list and leaves the window open, so a second press is
        // needed to close it.
        if (Keyboard.FocusedElement is ComboBox combo && combo.IsDropDownOpen)
        {
            combo.IsDropDownOpen = false;
            e.Handled = true;
            return;
        }

        // Because the box defaults to No, pressing Enter in it keeps the window open; any result
        // other than Yes cancels the close.
        if (ConfirmBeforeCloseTypes.Contains(window.GetType())
            && MessageBox.Show(
                window,
                "Ви впевнені?\n\nНезбережені дані буде втрачено.",
                "NorvaFen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Handled = true;
            return;
        }

        // Once the window is being closed, no other handler acts on this Escape press.
        e.Handled = true;
        window.Close();
    }
}
