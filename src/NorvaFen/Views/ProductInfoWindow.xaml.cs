/*
 * Shows one product read-only, by Id, with its barcodes, price and purchase history and stock
 * movements. Everything is fetched in Reload, which runs when the window loads and again after a
 * successful edit; Edit opens ProductEditWindow on a freshly loaded copy, and the edit button is
 * enabled only for users with products.edit.
 */
using System;
using System.Globalization;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class ProductInfoWindow : Window
    {
        private readonly User _currentUser;
        private readonly long _productId;
        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly StockRepository _stockRepository = new StockRepository();
        /// <summary>
        /// Set on each Reload; the fields are filled from it, while the history grids are loaded by
        /// Id.
        /// </summary>
        private Product _product;

        public ProductInfoWindow(User currentUser, long productId)
        {
            _currentUser = currentUser;
            _productId = productId;
            InitializeComponent();
            EditButton.IsEnabled = PermissionService.Has(_currentUser, "products.edit");
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            try
            {
                // A product that no longer exists closes the window after a notice instead of
                // showing empty fields.
                _product = _productRepository.GetById(_productId);
                if (_product == null)
                {
                    MessageBox.Show("Товар не знайдено.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    return;
                }
                TitleText.Text = _product.Name;
                SubtitleText.Text = "Код " + _product.InternalCode + (string.IsNullOrWhiteSpace(_product.Sku) ? string.Empty : " · Артикул " + _product.Sku);
                CodeText.Text = _product.InternalCode ?? "—";
                SkuText.Text = string.IsNullOrWhiteSpace(_product.Sku) ? "—" : _product.Sku;
                NameText.Text = _product.Name;
                CategoryText.Text = string.IsNullOrWhiteSpace(_product.CategoryName) ? "—" : _product.CategoryName;
                UnitText.Text = _product.UnitName;
                // Stock and minimum stock get the product's unit appended, prices the hryvnia
                // suffix.
                StockText.Text = _product.StockQuantity.ToString("0.###", CultureInfo.CurrentCulture) + " " + _product.UnitName;
                ActiveText.Text = _product.IsActive ? "Так" : "Ні";
                PurchasePriceText.Text = _product.PurchasePrice.ToString("0.####", CultureInfo.CurrentCulture) + " грн";
                RetailPriceText.Text = _product.RetailPrice.ToString("0.0", CultureInfo.CurrentCulture) + " грн";
                MinimumPriceText.Text = _product.MinimumPrice.ToString("0.##", CultureInfo.CurrentCulture) + " грн";
                MinimumStockText.Text = _product.MinimumStock.ToString("0.###", CultureInfo.CurrentCulture) + " " + _product.UnitName;
                BarcodesGrid.ItemsSource = _product.Barcodes;
                PriceHistoryGrid.ItemsSource = _productRepository.GetPriceHistory(_productId);
                PurchaseHistoryGrid.ItemsSource = _productRepository.GetPurchaseHistory(_productId);
                MovementsGrid.ItemsSource = _stockRepository.GetMovements(_productId, 1, 2000);
            }
            catch (Exception ex)
            {
                // Any load failure, including in the history queries, is shown in a message while
                // the window stays open with whatever fields were already filled.
                MessageBox.Show("Не вдалося завантажити інформацію про товар.\n\n" + ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A separate instance is fetched rather than passing _product, so a cancelled or
            // failed edit does not alter what this window displays.
            var product = _productRepository.GetById(_productId);
            if (product == null) return;
            var dialog = new ProductEditWindow(_currentUser, product) { Owner = this };
            // Only a confirmed save triggers a reload.
            if (dialog.ShowDialog() == true) Reload();
        }
    }
}
