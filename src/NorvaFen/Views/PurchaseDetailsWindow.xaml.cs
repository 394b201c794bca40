/*
 * Shows one Purchase in a read-only window: a title with its number, an info line, cost, retail
 * and payment totals, and its items in a grid. Closing is the only action.
 */
using System.Windows;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class PurchaseDetailsWindow : Window
    {
        public PurchaseDetailsWindow(Purchase purchase)
        {
            InitializeComponent();
            Title = "Закупівля " + purchase.Number;
            TitleText.Text = "Закупівля " + purchase.Number;
            // A blank supplier shows as a dash. The invoice-number segment and the comment are
            // added only when they are non-blank, and the comment goes on its own line.
            InfoText.Text =
                "Дата: " + purchase.DocumentDate.ToString("dd.MM.yyyy") +
                "   •   Постачальник: " + (string.IsNullOrWhiteSpace(purchase.SupplierName) ? "—" : purchase.SupplierName) +
                "   •   Склад: " + purchase.WarehouseName +
                "   •   Сесій: " + purchase.SessionCount +
                (string.IsNullOrWhiteSpace(purchase.DocumentNumber) ? string.Empty : "   •   Накладна: " + purchase.DocumentNumber) +
                (string.IsNullOrWhiteSpace(purchase.Comment) ? string.Empty : "\nКоментар: " + purchase.Comment);
            TotalCostText.Text = purchase.TotalCost.ToString("N2") + " грн";
            TotalRetailText.Text = purchase.TotalRetail.ToString("N2") + " грн";
            // Shows paid and debt as "paid / debt". Both use N2, which gives two decimals and the
            // current culture's group separators.
            PaymentText.Text = purchase.PaidAmount.ToString("N2") + " / " + purchase.DebtAmount.ToString("N2") + " грн";
            ItemsGrid.ItemsSource = purchase.Items;
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
