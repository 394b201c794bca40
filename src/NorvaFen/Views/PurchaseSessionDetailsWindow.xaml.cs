/*
 * Shows one PurchaseSession read-only: a title with the session and purchase numbers, an info
 * line, cost and retail totals and the item grid. Closing is the only action.
 */
using System.Windows;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class PurchaseSessionDetailsWindow : Window
    {
        public PurchaseSessionDetailsWindow(PurchaseSession session)
        {
            InitializeComponent();
            Title = "Сесія " + session.Number;
            TitleText.Text = "Сесія " + session.Number + " · " + session.PurchaseNumber;
            // Like the purchase details window but without session count, invoice or payment. A
            // blank supplier shows a dash, and the comment is added on a new line only when
            // present.
            InfoText.Text =
                "Дата: " + session.SessionDate.ToString("dd.MM.yyyy") +
                "   •   Постачальник: " + (string.IsNullOrWhiteSpace(session.SupplierName) ? "—" : session.SupplierName) +
                "   •   Склад: " + session.WarehouseName +
                (string.IsNullOrWhiteSpace(session.Comment) ? string.Empty : "\nКоментар: " + session.Comment);
            TotalCostText.Text = session.TotalCost.ToString("N2") + " грн";
            TotalRetailText.Text = session.TotalRetail.ToString("N2") + " грн";
            ItemsGrid.ItemsSource = session.Items;
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e) { Close(); }
    }
}
