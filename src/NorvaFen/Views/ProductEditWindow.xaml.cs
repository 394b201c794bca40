/*
 * Edits one product in a modal dialog, creating a new one when null is passed. The constructor
 * checks the edit permission, reserves an internal code for a new product and fills the fields;
 * barcodes live in a bound collection changed by AddBarcode and RemoveSelectedBarcode. Save adds
 * any barcode left in the input, validates the numbers, writes every field back onto the same
 * Product and hands it to the repository.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class ProductEditWindow : Window
    {
        private readonly User _currentUser;
        private readonly Product _product;
        private readonly ProductRepository _repository = new ProductRepository();
        /// <summary>
        /// Working copy of the product's barcodes; the grid binds to it and Save copies it onto the
        /// product as a new list.
        /// </summary>
        private readonly ObservableCollection<string> _barcodes = new ObservableCollection<string>();

        public ProductEditWindow(User currentUser, Product product)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            PermissionService.Demand(_currentUser, "products.edit", "створення або редагування товару");
            _product = product ?? new Product();
            InitializeComponent();
            Loaded += (s, e) => { NameBox.Focus(); NameBox.SelectAll(); };
            // Only a new product (Id 0) with a blank code gets one reserved; an existing product
            // keeps its stored code even if that code is blank.
            if (_product.Id == 0 && string.IsNullOrWhiteSpace(_product.InternalCode)) _product.InternalCode = _repository.ReserveNextInternalCode();
            BarcodesGrid.ItemsSource = _barcodes;
            LoadData();
        }

        private void LoadData()
        {
            var categories = _repository.GetCategories();
            // The placeholder with Id 0 stands for no category; Save turns any Id of 0 or below
            // back into null.
            categories.Insert(0, new ProductCategory { Id = 0, Name = "— без категорії —" });
            CategoryBox.ItemsSource = categories;
            // A product without a category selects the placeholder by its value 0, given as a
            // long.
            CategoryBox.SelectedValue = _product.CategoryId ?? 0L;
            UnitBox.ItemsSource = UnitRules.CommonUnits;
            NameBox.Text = _product.Name ?? string.Empty;
            InternalCodeBox.Text = _product.InternalCode ?? string.Empty;
            SkuBox.Text = _product.Sku ?? string.Empty;
            UnitBox.Text = string.IsNullOrWhiteSpace(_product.UnitName) ? "шт" : _product.UnitName;
            PurchasePriceBox.Text = _product.PurchasePrice.ToString("0.####", CultureInfo.CurrentCulture);
            // Purchase price is locked for a saved product that has stock on hand; a new product
            // or one at zero stock can still edit it.
            if (_product.Id > 0 && _product.StockQuantity != 0)
            {
                PurchasePriceBox.IsReadOnly = true;
                PurchasePriceBox.ToolTip = "Середня собівартість розраховується автоматично з проведених приходів.";
            }
            // Each amount has its own format: retail always shows one decimal, while purchase,
            // minimum price and minimum stock show up to four, two and three.
            RetailPriceBox.Text = _product.RetailPrice.ToString("0.0", CultureInfo.CurrentCulture);
            MinimumPriceBox.Text = _product.MinimumPrice.ToString("0.##", CultureInfo.CurrentCulture);
            MinimumStockBox.Text = _product.MinimumStock.ToString("0.###", CultureInfo.CurrentCulture);
            // Loaded barcodes pass clearInput false, which skips the other-product lookup and
            // leaves the input box alone.
            foreach (string code in _product.Barcodes ?? new List<string>()) AddBarcode(code, false);
            ActiveBox.IsChecked = _product.IsActive;
        }

        private void BarcodeInputBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Штрихсканер введення не входить у поле назви товару.
            // Завершальний Enter після штрихкоду саме додає код у список, а не
            // переміщує курсор у поле назви.
            if (e.Key != Key.Return) return;
            AddBarcode(BarcodeInputBox.Text);
            e.Handled = true;
        }

        private void AddBarcodeButton_OnClick(object sender, RoutedEventArgs e) => AddBarcode(BarcodeInputBox.Text);

        /// <summary>
        /// Adds one trimmed code unless it is empty or already listed, ignoring case, so 'abc1' is
        /// refused when 'ABC1' exists. For user input it asks before taking a code another product
        /// has, then clears and refocuses the box; a refused code stays selected.
        /// </summary>
        private void AddBarcode(string value, bool clearInput = true)
        {
            string code = (value ?? string.Empty).Trim();
            if (code.Length == 0) return;
            if (_barcodes.Any(x => string.Equals(x, code, StringComparison.OrdinalIgnoreCase)))
            {
                ErrorText.Text = "Такий штрихкод вже існує в цього товару.";
                if (clearInput) { BarcodeInputBox.SelectAll(); BarcodeInputBox.Focus(); }
                return;
            }
            // The product's own Id is excluded, so a code it already stores in the database does
            // not trigger the warning.
            var existing = clearInput ? _repository.GetProductsByBarcodeExact(code).Where(x => x.Id != _product.Id).ToList() : new List<Product>();
            if (existing.Count > 0)
            {
                string names = string.Join(", ", existing.Take(3).Select(x => "«" + x.Name + "»"));
                // Дубль штрихкоду не вважається критичною помилкою. Він
                // дозволений, але попередження знижує ризик помилкового введення.
                MessageBoxResult answer = MessageBox.Show("Такий штрихкод є у іншого товару, ви впевнені, що хочете його додати?\n\n" + names,
                    "Дубль штрихкоду", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes)
                {
                    if (clearInput) { BarcodeInputBox.SelectAll(); BarcodeInputBox.Focus(); }
                    return;
                }
            }
            _barcodes.Add(code);
            ErrorText.Text = string.Empty;
            // Після скану або Enter штрихкод очевидно потрапляє у список.
            // Поле одразу очищується й повертає фокус, щоб можна було додати наступний код.
            if (clearInput) { BarcodeInputBox.Clear(); BarcodeInputBox.Focus(); }
        }

        private void RemoveBarcodeButton_OnClick(object sender, RoutedEventArgs e) => RemoveSelectedBarcode();

        private void RemoveBarcodeMenuItem_OnClick(object sender, RoutedEventArgs e) => RemoveSelectedBarcode();

        // Видалення вибраного штрихкоду з клавіатури клавішею Delete.
        private void BarcodesGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete) return;
            RemoveSelectedBarcode();
            e.Handled = true;
        }

        private void RemoveSelectedBarcode()
        {
            string value = BarcodesGrid.SelectedItem as string;
            if (!string.IsNullOrWhiteSpace(value)) _barcodes.Remove(value);
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            // Штрихкод, що залишився в полі вводу, спершу додається до
            // списку, замість того щоб його проігнорувати.
            if (!string.IsNullOrWhiteSpace(BarcodeInputBox.Text))
            {
                string pending = BarcodeInputBox.Text.Trim();
                AddBarcode(pending);
                // AddBarcode leaves the text in the box whenever it refuses the code, so remaining
                // text or a missing code stops the save here.
                if (!string.IsNullOrWhiteSpace(BarcodeInputBox.Text) || !_barcodes.Any(x => string.Equals(x, pending, StringComparison.OrdinalIgnoreCase))) return;
            }
            // Checks run in field order and stop at the first failure, focusing that box; nothing
            // is written to the product until all pass.
            if (string.IsNullOrWhiteSpace(NameBox.Text)) { ErrorText.Text = "Вкажіть назву товару."; NameBox.Focus(); return; }
            if (!TryMoney(PurchasePriceBox.Text, out decimal purchase) || purchase < 0) { ErrorText.Text = "Перевірте собівартість. Значення не може бути від’ємним."; PurchasePriceBox.Focus(); PurchasePriceBox.SelectAll(); return; }
            if (!TryMoney(RetailPriceBox.Text, out decimal retail) || retail < 0) { ErrorText.Text = "Перевірте роздрібну ціну. Значення не може бути від’ємним."; RetailPriceBox.Focus(); RetailPriceBox.SelectAll(); return; }
            if (!TryMoney(MinimumPriceBox.Text, out decimal minPrice) || minPrice < 0) { ErrorText.Text = "Перевірте мінімальну ціну. Значення не може бути від’ємним."; MinimumPriceBox.Focus(); MinimumPriceBox.SelectAll(); return; }
            if (!TryMoney(MinimumStockBox.Text, out decimal minStock) || minStock < 0) { ErrorText.Text = "Перевірте мінімальний залишок. Значення не може бути від’ємним."; MinimumStockBox.Focus(); MinimumStockBox.SelectAll(); return; }
            var category = CategoryBox.SelectedItem as ProductCategory;
            _product.Name = NameBox.Text.Trim();
            _product.InternalCode = InternalCodeBox.Text.Trim();
            _product.Sku = SkuBox.Text.Trim();
            _product.CategoryId = category == null || category.Id <= 0 ? (long?)null : category.Id;
            _product.UnitName = UnitRules.Normalize(UnitBox.Text);
            _product.PurchasePrice = purchase;
            // The stored retail price is what PricingRules.ToRetailTenth returns, and it is
            // written back to the box at once, so the box shows it even if the save fails.
            _product.RetailPrice = PricingRules.ToRetailTenth(retail);
            RetailPriceBox.Text = _product.RetailPrice.ToString("0.0", CultureInfo.CurrentCulture);
            _product.MinimumPrice = minPrice;
            _product.MinimumStock = minStock;
            _product.IsActive = ActiveBox.IsChecked == true;
            _product.IsWeighted = UnitRules.IsMeasuredUnit(_product.UnitName);
            _product.Barcodes = _barcodes.ToList();
            // The product was changed in place, so after a failed save the caller's object already
            // holds the edited values while the window stays open.
            try { _repository.Save(_product, _currentUser.Id, null); DialogResult = true; }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19) { ErrorText.Text = "Не вдалося зберегти штрихкод: дубль у цьому самому товарі."; }
            catch (Exception ex) { ErrorText.Text = "Не вдалося зберегти товар: " + ex.Message; }
        }

        /// <summary>
        /// Tries the current culture with group separators disallowed, then the invariant culture
        /// with commas turned into dots. Under a dot-decimal culture '12,5' fails the first parse
        /// and becomes 12.5 in the second; null fails both.
        /// </summary>
        private static bool TryMoney(string text, out decimal value)
        {
            if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)) return true;
            return decimal.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
