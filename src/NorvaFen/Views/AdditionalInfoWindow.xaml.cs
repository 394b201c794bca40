/*
 * Read-only summary window. On each Loaded it queries the product, purchase, customer and cash
 * repositories and writes counts and hryvnia totals into its text blocks.
 */
using System;
using System.Windows;
using NorvaFen.Data;

namespace NorvaFen.Views
{
    public partial class AdditionalInfoWindow : Window
    {
        public AdditionalInfoWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => Reload();
        }

        /// <summary>
        /// A repository failure puts the error in StatusText. Fields filled before the failure keep
        /// their new values, and later ones keep their previous text.
        /// </summary>
        private void Reload()
        {
            try
            {
                var products = new ProductRepository();
                var purchases = new PurchaseRepository();
                var customers = new CustomerRepository();
                var cash = new CashRepository();
                ProductsCountText.Text = products.ProductCount().ToString();
                ActiveProductsText.Text = products.ActiveProductCount().ToString();
                CategoriesCountText.Text = products.CategoryCount().ToString();
                PurchasesCountText.Text = purchases.PurchaseCount().ToString();
                // GetExpectedBalance is read only when GetOpenShift(1) returns a shift; otherwise
                // 0.00 is shown.
                ExpectedCashText.Text = (cash.GetOpenShift(1) == null ? 0 : cash.GetExpectedBalance(1)).ToString("N2") + " грн";
                OverdueDebtText.Text = customers.TotalOverdueDebt().ToString("N2") + " грн";
                DebtorsText.Text = customers.DebtorCount().ToString();
                CustomerDebtText.Text = customers.TotalDebt().ToString("N2") + " грн";
                StatusText.Text = string.Empty;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося завантажити інформацію: " + ex.Message;
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
