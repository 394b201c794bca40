/*
 * A modal WPF dialog edits one purchase line, for either a brand-new product or one already in the
 * product repository. On save it builds a new PurchaseItem in ResultItem, which the caller reads
 * after ShowDialog. Construction demands the purchases.edit permission, then fills the form from
 * the optional source item or reserves a fresh internal code. Barcode entry, name search and the
 * picker window can switch the form to an existing product, which locks the master fields.
 * Quantity, total, unit cost, markup and retail price recalculate one another through TextChanged
 * handlers, and the shared _syncing flag stops programmatic writes from re-triggering those
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PurchaseSessionItemWindow : Window
    {
        private readonly User _currentUser;
        private readonly ProductRepository _productRepository = new ProductRepository();
        /// <summary>
        /// Null means a new line; when set, its Id, PurchaseId and SessionId are carried into
        /// ResultItem.
        /// </summary>
        private readonly PurchaseItem _source;
        /// <summary>
        /// Barcodes are shown one at a time; every change to the collection refreshes the viewer
        /// through the handler attached in the constructor.
        /// </summary>
        private readonly ObservableCollection<string> _barcodes = new ObservableCollection<string>();
        /// <summary>
        /// Zero or less means the product is not yet in the database. A positive id locks the
        /// master fields and is excluded when looking for barcode conflicts.
        /// </summary>
        private long _productId;
        /// <summary>
        /// Retail price at load time, passed through unchanged as CurrentRetailPrice on save.
        /// </summary>
        private decimal _currentRetailPrice;
        /// <summary>
        /// Set while code writes into boxes so the TextChanged handlers ignore those writes; every
        /// place that sets it resets it in a finally block.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// True once the user types into NewPriceBox. On lost focus and on save, the markup is then
        /// derived from the price instead of read from MarkupBox.
        /// </summary>
        private bool _newPriceEditedManually;
        /// <summary>
        /// Chooses the direction a quantity change flows: true keeps the total and recomputes unit
        /// cost, false keeps unit cost and recomputes the total. Editing the total sets it true;
        /// editing unit cost sets it false.
        /// </summary>
        private bool _totalDrivesUnitCost = true;
        /// <summary>
        /// Book stock captured when the product was loaded, reported back as BookStockQuantity.
        /// </summary>
        private decimal? _bookStockQuantity;
        /// <summary>
        /// -1 when no barcode is shown, otherwise the index into _barcodes of the displayed code.
        /// </summary>
        private int _barcodeIndex = -1;
        /// <summary>
        /// Makes CompleteDialog run once, so a second Save or Cancel cannot set DialogResult again.
        /// </summary>
        private bool _dialogCompletionStarted;

        public PurchaseItem ResultItem { get; private set; }

        public PurchaseSessionItemWindow(User currentUser, PurchaseItem source = null)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            // Demand runs before InitializeComponent, so a user without the permission is stopped
            // before any control is built.
            PermissionService.Demand(_currentUser, "purchases.edit", "редагування позиції закупівельної сесії");
            _source = source;
            InitializeComponent();
            // SetMasterFieldsEditable later sets this button's enabled state from editability
            // alone, so the click handler checks the permission again.
            CategoriesButton.IsEnabled = PermissionService.Has(_currentUser, "categories.manage");
            UnitBox.ItemsSource = UnitRules.CommonUnits;
            // Attached before LoadSource so barcodes added while loading update the viewer.
            _barcodes.CollectionChanged += (_, __) => RefreshBarcodeViewer();
            LoadCategories();
            LoadSource();
            // Focus is set in Loaded because controls cannot take keyboard focus before the window
            // is shown.
            Loaded += (_, __) =>
            {
                NameBox.Focus();
                NameBox.SelectAll();
            };
        }

        /// <summary>
        /// A placeholder with Id 0 is inserted so "no category" can be selected; a null selectedId
        /// selects it, and SaveButton_OnClick maps Id 0 back to a null CategoryId.
        /// </summary>
        private void LoadCategories(long? selectedId = null)
        {
            var categories = _productRepository.GetCategories();
            categories.Insert(0, new ProductCategory { Id = 0, Name = "— без групи —" });
            CategoryBox.ItemsSource = categories;
            CategoryBox.SelectedValue = selectedId ?? 0;
        }

        private void LoadSource()
        {
            // All box writes below happen under _syncing, so no recalculation fires while the form
            // is filled.
            _syncing = true;
            try
            {
                _barcodes.Clear();
                // New line: reserve the next internal code and start with quantity 1 and the
                // default 30% markup.
                if (_source == null)
                {
                    _productId = 0;
                    _barcodeIndex = -1;
                    RefreshBarcodeViewer();
                    CodeBox.Text = _productRepository.ReserveNextInternalCode();
                    QuantityBox.Text = "1";
                    UnitBox.Text = "шт";
                    UnitCostBox.Text = "0";
                    PurchaseTotalBox.Text = "0,00";
                    CurrentPriceBox.Text = "0,0";
                    MarkupBox.Text = 30m.ToString("0.##", CultureInfo.CurrentCulture);
                    NewPriceBox.Text = "0,0";
                    SetStockSnapshot(0, 0);
                    StateText.Text = "Новий товар · код зарезервовано · націнка за замовчуванням 30%";
                    SetMasterFieldsEditable(true);
                    return;
                }

                _productId = _source.ProductId;
                _currentRetailPrice = _source.CurrentRetailPrice;
                CodeBox.Text = _source.InternalCode ?? string.Empty;
                // Merges the list and the single Barcode field, trimmed and deduplicated
                // case-insensitively.
                foreach (string code in NormalizeBarcodes(_source.Barcodes, _source.Barcode)) _barcodes.Add(code);
                _barcodeIndex = _barcodes.Count > 0 ? 0 : -1;
                RefreshBarcodeViewer();
                NameBox.Text = _source.ProductName ?? string.Empty;
                SkuBox.Text = _source.Sku ?? string.Empty;
                LoadCategories(_source.CategoryId);
                UnitBox.Text = string.IsNullOrWhiteSpace(_source.UnitName) ? "шт" : _source.UnitName;
                QuantityBox.Text = _source.Quantity.ToString("0.###", CultureInfo.CurrentCulture);
                UnitCostBox.Text = _source.UnitCost.ToString("0.####", CultureInfo.CurrentCulture);
                PurchaseTotalBox.Text = _source.LineTotal.ToString("0.00", CultureInfo.CurrentCulture);
                CurrentPriceBox.Text = _source.CurrentRetailPrice.ToString("0.0", CultureInfo.CurrentCulture);
                MarkupBox.Text = _source.MarkupPercent.ToString("0.##", CultureInfo.CurrentCulture);
                NewPriceBox.Text = _source.RetailPrice.ToString("0.0", CultureInfo.CurrentCulture);
                // Book and actual stock that differ in the source are kept as recorded. Otherwise
                // a product already in the database has its stock re-read and used for both
                // values, and a new product falls back to the source values.
                if (_source.BookStockQuantity.HasValue && _source.ActualStockQuantity.HasValue &&
                    _source.BookStockQuantity.Value != _source.ActualStockQuantity.Value)
                    SetStockSnapshot(_source.BookStockQuantity.Value, _source.ActualStockQuantity);
                else if (_productId > 0)
                {
                    var product = _productRepository.GetById(_productId);
                    var stock = product?.StockQuantity ?? _source.BookStockQuantity ?? 0;
                    SetStockSnapshot(stock, stock);
                }
                else
                {
                    var book = _source.BookStockQuantity ?? 0;
                    SetStockSnapshot(book, _source.ActualStockQuantity ?? book);
                }
                StateText.Text = _productId > 0 ? "Існуючий товар · дані знайдено в базі" : "Новий товар · ще не доданий у загальну базу";
                SaveButton.Content = "Зберегти позицію";
                // Master fields stay editable only while the product is new.
                SetMasterFieldsEditable(_productId <= 0);
            }
            finally { _syncing = false; }
        }

        private void SetMasterFieldsEditable(bool editable)
        {
            NameBox.IsReadOnly = !editable;
            SkuBox.IsReadOnly = !editable;
            CategoryBox.IsEnabled = editable;
            UnitBox.IsEnabled = editable;
            CategoriesButton.IsEnabled = editable;
        }

        /// <summary>
        /// Only the book quantity is stored for the result; a null actual leaves the box empty,
        /// which save reads back as a null ActualStockQuantity.
        /// </summary>
        private void SetStockSnapshot(decimal bookQuantity, decimal? actualQuantity)
        {
            _bookStockQuantity = bookQuantity;
            BookStockText.Text = "За обліком: " + bookQuantity.ToString("0.###", CultureInfo.CurrentCulture);
            ActualStockBox.Text = actualQuantity.HasValue ? actualQuantity.Value.ToString("0.###", CultureInfo.CurrentCulture) : string.Empty;
        }

        /// <summary>
        /// Enter allows auto-resolving to an existing product; the Add button only appends.
        /// </summary>
        private void BarcodeBox_OnKeyDown(object sender, KeyEventArgs e) { if (e.Key != Key.Return) return; ResolveOrAddBarcode(true); e.Handled = true; }
        private void AddBarcodeButton_OnClick(object sender, RoutedEventArgs e) => ResolveOrAddBarcode(false);

        /// <summary>
        /// Checks run in order: duplicate in this item's own list (case-insensitive), internal code
        /// of another product, then a barcode owned by other products. Auto-loading happens only
        /// with allowAutoResolve, a still-new product and an empty name. Otherwise an internal-code
        /// clash is refused and a barcode clash asks for confirmation. On success the code is
        /// appended and selected, and the box is cleared, which SaveButton_OnClick relies on.
        /// </summary>
        private void ResolveOrAddBarcode(bool allowAutoResolve)
        {
            ErrorText.Text = string.Empty;
            var code = (BarcodeBox.Text ?? string.Empty).Trim();
            if (code.Length == 0) return;
            if (_barcodes.Any(x => string.Equals(x, code, StringComparison.OrdinalIgnoreCase)))
            { ErrorText.Text = "Такий штрихкод вже існує в цього товару."; BarcodeBox.SelectAll(); BarcodeBox.Focus(); return; }
            var internalCode = _productRepository.GetByInternalCodeExact(code);
            if (internalCode != null && internalCode.Id != _productId)
            {
                if (allowAutoResolve && _productId <= 0 && string.IsNullOrWhiteSpace(NameBox.Text)) { LoadExistingProduct(internalCode); StateText.Text = "Існуючий товар підтягнуто за кодом " + code; BarcodeBox.Clear(); QuantityBox.Focus(); QuantityBox.SelectAll(); return; }
                ErrorText.Text = "Це 5-значний код іншого товару «" + internalCode.Name + "»."; BarcodeBox.SelectAll(); BarcodeBox.Focus(); return;
            }
            var existing = _productRepository.GetProductsByBarcodeExact(code).Where(x => x.Id != _productId).ToList();
            if (existing.Count > 0)
            {
                if (allowAutoResolve && _productId <= 0 && string.IsNullOrWhiteSpace(NameBox.Text))
                {
                    if (existing.Count == 1) { LoadExistingProduct(existing[0]); StateText.Text = "Існуючий товар підтягнуто за штрихкодом " + code; }
                    else
                    {
                        // Several products share the barcode, so the picker opens with it as the
                        // query. Cancelling leaves the form unchanged, but the box is still
                        // cleared.
                        var p = new ProductPickerWindow(null, code, true) { Owner = this };
                        if (p.ShowDialog() == true && p.SelectedProduct != null) LoadExistingProduct(p.SelectedProduct);
                    }
                    BarcodeBox.Clear(); QuantityBox.Focus(); QuantityBox.SelectAll(); return;
                }
                // Names at most three of the conflicting products in the confirmation.
                string names = string.Join(", ", existing.Take(3).Select(x => "«" + x.Name + "»"));
                var decision = MessageBox.Show("Такий штрихкод є у іншого товару, ви впевнені, що хочете його додати?\n\n" + names,
                    "Дубль штрихкоду", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (decision != MessageBoxResult.Yes) { BarcodeBox.SelectAll(); BarcodeBox.Focus(); return; }
            }
            _barcodes.Add(code); _barcodeIndex = _barcodes.Count - 1; RefreshBarcodeViewer(); BarcodeBox.Clear(); BarcodeBox.Focus();
        }

        private void PreviousBarcodeButton_OnClick(object sender, RoutedEventArgs e) => MoveBarcode(-1);
        private void NextBarcodeButton_OnClick(object sender, RoutedEventArgs e) => MoveBarcode(1);
        private void RemoveBarcodeButton_OnClick(object sender, RoutedEventArgs e) => RemoveSelectedBarcode();
        /// <summary>
        /// Wraps at both ends: with 3 codes, index 2 plus 1 becomes 0, and index 0 minus 1 becomes
        /// 2.
        /// </summary>
        private void MoveBarcode(int direction) { if (_barcodes.Count == 0) return; _barcodeIndex += direction; if (_barcodeIndex < 0) _barcodeIndex = _barcodes.Count - 1; if (_barcodeIndex >= _barcodes.Count) _barcodeIndex = 0; RefreshBarcodeViewer(); }

        private void RefreshBarcodeViewer()
        {
            // Returns early if the display box does not exist yet.
            if (BarcodeDisplayBox == null) return;
            if (_barcodes.Count == 0) { _barcodeIndex = -1; BarcodeDisplayBox.Text = "— немає —"; BarcodeIndexText.Text = "0 / 0"; PreviousBarcodeButton.IsEnabled = false; NextBarcodeButton.IsEnabled = false; RemoveBarcodeButton.IsEnabled = false; return; }
            // An out-of-range index is clamped to the last code. Previous and Next below are
            // enabled only with two or more codes.
            if (_barcodeIndex < 0 || _barcodeIndex >= _barcodes.Count) _barcodeIndex = _barcodes.Count - 1;
            BarcodeDisplayBox.Text = _barcodes[_barcodeIndex]; BarcodeIndexText.Text = (_barcodeIndex + 1) + " / " + _barcodes.Count;
            PreviousBarcodeButton.IsEnabled = _barcodes.Count > 1; NextBarcodeButton.IsEnabled = _barcodes.Count > 1; RemoveBarcodeButton.IsEnabled = true;
        }

        private void RemoveSelectedBarcode()
        {
            if (_barcodeIndex < 0 || _barcodeIndex >= _barcodes.Count) return;
            // After removing the last element the index moves to the new last one: with 3 codes,
            // removing index 2 leaves index 1. An empty list gives -1.
            _barcodes.RemoveAt(_barcodeIndex); if (_barcodeIndex >= _barcodes.Count) _barcodeIndex = _barcodes.Count - 1; RefreshBarcodeViewer();
        }

        /// <summary>
        /// Left and Right inside the barcode display cycle codes. Up and Down move focus through
        /// the fixed field list, wrapping and skipping fields CanFocusField rejects. If focus is in
        /// none of the listed fields, the key is left unhandled.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (BarcodeDisplayBox.IsKeyboardFocusWithin && (e.Key == Key.Left || e.Key == Key.Right))
            {
                MoveBarcode(e.Key == Key.Left ? -1 : 1);
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Up && e.Key != Key.Down) return;

            // The order of this array is the Up/Down navigation order.
            var fields = new Control[]
            {
                NameBox,
                BarcodeBox,
                SkuBox,
                CategoryBox,
                QuantityBox,
                UnitBox,
                PurchaseTotalBox,
                NewPriceBox,
                UnitCostBox,
                MarkupBox,
                BarcodeDisplayBox,
                ActualStockBox
            };
            var focusedIndex = -1;
            for (var i = 0; i < fields.Length; i++)
                if (fields[i] != null && fields[i].IsKeyboardFocusWithin)
                {
                    focusedIndex = i;
                    break;
                }
            if (focusedIndex < 0) return;

            var direction = e.Key == Key.Down ? 1 : -1;
            var nextIndex = focusedIndex;
            // At most fields.Length attempts, so the loop ends even when no other field can take
            // focus.
            for (var attempt = 0; attempt < fields.Length; attempt++)
            {
                nextIndex += direction;
                if (nextIndex < 0) nextIndex = fields.Length - 1;
                if (nextIndex >= fields.Length) nextIndex = 0;
                if (!CanFocusField(fields[nextIndex])) continue;
                FocusField(fields[nextIndex]);
                e.Handled = true;
                return;
            }
        }

        private bool CanFocusField(Control control)
        {
            if (control == null || !control.IsEnabled || control.Visibility != Visibility.Visible) return false;
            // Read-only text boxes are skipped, except the barcode display, so arrow keys can
            // still reach it and cycle codes.
            if (control is TextBox textBox && textBox.IsReadOnly && textBox != BarcodeDisplayBox) return false;
            return control.Focusable;
        }

        private static void FocusField(Control control)
        {
            if (control == null || !control.IsEnabled) return;
            control.Focus();
            // Only editable text boxes get their contents selected.
            if (control is TextBox textBox && !textBox.IsReadOnly) textBox.SelectAll();
        }

        private void NameBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter with a non-blank name searches for it in the picker; on cancel the caret
            // returns to the end of the name.
            if (e.Key != Key.Return || string.IsNullOrWhiteSpace(NameBox.Text)) return;
            e.Handled = true;
            var query = NameBox.Text.Trim();
            var picker = new ProductPickerWindow(query, null, false) { Owner = this };
            if (picker.ShowDialog() == true && picker.SelectedProduct != null) { LoadExistingProduct(picker.SelectedProduct); QuantityBox.Focus(); QuantityBox.SelectAll(); }
            else { NameBox.Focus(); NameBox.CaretIndex = NameBox.Text?.Length ?? 0; }
        }

        /// <summary>
        /// Switches the form to an existing product under _syncing. Unit cost comes from its
        /// purchase price, and the total is the current quantity, or 1 if that is invalid, times
        /// that price: quantity 4 at 12.5 gives 50.00. Markup resets to 30% and the new price is
        /// recomputed from it, whatever the form held before.
        /// </summary>
        private void LoadExistingProduct(Product product)
        {
            if (product == null) return;
            _syncing = true;
            try
            {
                _productId = product.Id; _currentRetailPrice = product.RetailPrice;
                CodeBox.Text = product.InternalCode ?? string.Empty; NameBox.Text = product.Name ?? string.Empty; SkuBox.Text = product.Sku ?? string.Empty;
                LoadCategories(product.CategoryId); UnitBox.Text = string.IsNullOrWhiteSpace(product.UnitName) ? "шт" : product.UnitName;
                // Replaces all barcodes entered so far with the product's own list.
                _barcodes.Clear(); foreach (var code in product.Barcodes ?? new List<string>()) _barcodes.Add(code);
                _barcodeIndex = _barcodes.Count > 0 ? 0 : -1; RefreshBarcodeViewer();
                UnitCostBox.Text = product.PurchasePrice.ToString("0.####", CultureInfo.CurrentCulture);
                var quantity = TryDecimal(QuantityBox.Text, out var q) && q > 0 ? q : 1m;
                PurchaseTotalBox.Text = (quantity * product.PurchasePrice).ToString("0.00", CultureInfo.CurrentCulture);
                CurrentPriceBox.Text = product.RetailPrice.ToString("0.0", CultureInfo.CurrentCulture);
                MarkupBox.Text = 30m.ToString("0.##", CultureInfo.CurrentCulture);
                NewPriceBox.Text = PricingRules.FromMarkup(product.PurchasePrice, 30m).ToString("0.0", CultureInfo.CurrentCulture);
                StateText.Text = "Існуючий товар · код " + product.InternalCode; SetStockSnapshot(product.StockQuantity, product.StockQuantity);
                // Later quantity edits keep this unit cost and recompute the total.
                SetMasterFieldsEditable(false); _totalDrivesUnitCost = false;
            }
            finally { _syncing = false; }
        }

        private void ChooseExistingButton_OnClick(object sender, RoutedEventArgs e)
        {
            var picker = new ProductPickerWindow(NameBox.Text, null, false) { Owner = this };
            if (picker.ShowDialog() == true && picker.SelectedProduct != null) LoadExistingProduct(picker.SelectedProduct);
        }

        private void CategoriesButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The permission is checked again here because the button's enabled state is also
            // driven by editability.
            try { PermissionService.Demand(_currentUser, "categories.manage", "керування категоріями з закупівельної сесії"); }
            catch (UnauthorizedAccessException ex) { MessageBox.Show(this, ex.Message, "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var selected = CategoryBox.SelectedItem as ProductCategory;
            var window = new CategoriesWindow(_currentUser) { Owner = this };
            window.ShowDialog();
            // Reselects the previous category by id after the list is reloaded.
            LoadCategories(selected != null && selected.Id > 0 ? selected.Id : (long?)null);
        }

        /// <summary>
        /// The IsLoaded check ignores events raised before the window is loaded; the direction
        /// follows _totalDrivesUnitCost.
        /// </summary>
        private void QuantityBox_OnTextChanged(object sender, TextChangedEventArgs e) { if (!_syncing && IsLoaded) { if (_totalDrivesUnitCost) RecalculateUnitCostFromTotal(); else RecalculateTotalFromUnitCost(); } }
        private void PurchaseTotalBox_OnTextChanged(object sender, TextChangedEventArgs e) { if (!_syncing && IsLoaded) { _totalDrivesUnitCost = true; RecalculateUnitCostFromTotal(); } }
        private void UnitCostBox_OnTextChanged(object sender, TextChangedEventArgs e) { if (!_syncing && IsLoaded) { _totalDrivesUnitCost = false; RecalculateTotalFromUnitCost(); RecalculateRetailFromMarkup(); } }

        /// <summary>
        /// Rounds to four places, away from zero: total 100 and quantity 3 give 33.3333. An invalid
        /// quantity or total leaves every field untouched; on success the retail price follows.
        /// </summary>
        private void RecalculateUnitCostFromTotal()
        {
            if (!TryDecimal(QuantityBox.Text, out var quantity) || quantity <= 0) return;
            if (!TryDecimal(PurchaseTotalBox.Text, out var total) || total < 0) return;
            var unitCost = decimal.Round(total / quantity, 4, MidpointRounding.AwayFromZero);
            _syncing = true; try { UnitCostBox.Text = unitCost.ToString("0.####", CultureInfo.CurrentCulture); } finally { _syncing = false; }
            RecalculateRetailFromMarkup();
        }

        /// <summary>
        /// Quantity 3 at 12.5 gives 37.50. Retail is not recomputed here; UnitCostBox_OnTextChanged
        /// does that itself.
        /// </summary>
        private void RecalculateTotalFromUnitCost()
        {
            if (!TryDecimal(QuantityBox.Text, out var quantity) || quantity <= 0) return;
            if (!TryDecimal(UnitCostBox.Text, out var unitCost) || unitCost < 0) return;
            _syncing = true; try { PurchaseTotalBox.Text = (quantity * unitCost).ToString("0.00", CultureInfo.CurrentCulture); } finally { _syncing = false; }
        }

        private void MarkupBox_OnTextChanged(object sender, TextChangedEventArgs e) { if (!_syncing && IsLoaded) RecalculateRetailFromMarkup(); }
        /// <summary>
        /// An unparsable or negative cost or markup leaves the price as it is. After a recompute
        /// the price is derived again, so the manual flag is cleared.
        /// </summary>
        private void RecalculateRetailFromMarkup()
        {
            if (!TryDecimal(UnitCostBox.Text, out var unitCost) || !TryDecimal(MarkupBox.Text, out var markup) || unitCost < 0 || markup < 0) return;
            _syncing = true; try { NewPriceBox.Text = PricingRules.FromMarkup(unitCost, markup).ToString("0.0", CultureInfo.CurrentCulture); } finally { _syncing = false; }
            _newPriceEditedManually = false;
        }

        private void NewPriceBox_OnTextChanged(object sender, TextChangedEventArgs e) { if (!_syncing && IsLoaded) _newPriceEditedManually = true; }
        /// <summary>
        /// On leaving the price box, the value is rounded with ToRetailTenth. If it was typed by
        /// hand, the markup is recomputed from it. An unparsable or negative price changes nothing.
        /// </summary>
        private void NewPriceBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryDecimal(UnitCostBox.Text, out var unitCost) || !TryDecimal(NewPriceBox.Text, out var retail) || retail < 0) return;
            retail = PricingRules.ToRetailTenth(retail);
            _syncing = true;
            try
            {
                NewPriceBox.Text = retail.ToString("0.0", CultureInfo.CurrentCulture);
                if (_newPriceEditedManually) MarkupBox.Text = PricingRules.MarkupFromPrice(unitCost, retail).ToString("0.##", CultureInfo.CurrentCulture);
            }
            finally { _syncing = false; }
            _newPriceEditedManually = false;
        }

        /// <summary>
        /// A barcode still in the box is first run through the add path without auto-resolve.
        /// Saving stops unless the box was cleared and the code is now in the list, so a refused
        /// code or a declined duplicate blocks the save. Validation then stops at the first bad
        /// field and focuses it.
        /// </summary>
        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            if (!string.IsNullOrWhiteSpace(BarcodeBox.Text))
            {
                var pendingBarcode = BarcodeBox.Text.Trim();
                ResolveOrAddBarcode(false);
                if (!string.IsNullOrWhiteSpace(BarcodeBox.Text) || !_barcodes.Any(x => string.Equals(x, pendingBarcode, StringComparison.OrdinalIgnoreCase))) return;
            }
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            { ErrorText.Text = "Вкажіть назву товару або знайдіть існуючий товар."; NameBox.Focus(); return; }
            var unit = UnitRules.Normalize(UnitBox.Text);
            // Whether a quantity is valid depends on the unit, through UnitRules.
            if (!TryDecimal(QuantityBox.Text, out var quantity) || !UnitRules.IsValidQuantity(unit, quantity))
            { ErrorText.Text = "Кількість повинна бути більшою за нуль."; QuantityBox.Focus(); return; }
            if (!TryDecimal(UnitCostBox.Text, out var unitCost) || unitCost < 0)
            { ErrorText.Text = "Вкажіть коректну закупівельну ціну."; UnitCostBox.Focus(); return; }
            if (!TryDecimal(NewPriceBox.Text, out var retail) || retail < 0)
            { ErrorText.Text = "Вкажіть коректну нову роздрібну ціну."; NewPriceBox.Focus(); return; }
            retail = PricingRules.ToRetailTenth(retail);
            decimal markup;
            // A hand-typed price takes precedence over the markup box.
            if (_newPriceEditedManually) markup = PricingRules.MarkupFromPrice(unitCost, retail);
            else if (!TryDecimal(MarkupBox.Text, out markup) || markup < 0) { ErrorText.Text = "Вкажіть коректну націнку."; MarkupBox.Focus(); return; }
            decimal? actual = null;
            if (!string.IsNullOrWhiteSpace(ActualStockBox.Text))
            {
                if (!TryDecimal(ActualStockBox.Text, out var actualValue) || actualValue < 0)
                { ErrorText.Text = "Фактична кількість на складі повинна бути нуль або більше."; ActualStockBox.Focus(); ActualStockBox.SelectAll(); return; }
                actual = actualValue;
            }
            var category = CategoryBox.SelectedItem as ProductCategory;
            // The first cleaned barcode also becomes the single Barcode value.
            var barcodes = _barcodes.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A new PurchaseItem is built; the fields of _source are copied, not modified.
            ResultItem = new PurchaseItem
            {
                Id = _source?.Id ?? 0, PurchaseId = _source?.PurchaseId ?? 0, SessionId = _source?.SessionId, ProductId = _productId,
                InternalCode = (CodeBox.Text ?? string.Empty).Trim(), ProductName = NameBox.Text.Trim(), Sku = (SkuBox.Text ?? string.Empty).Trim(),
                Barcode = barcodes.FirstOrDefault() ?? string.Empty, Barcodes = barcodes, CategoryId = category != null && category.Id > 0 ? category.Id : (long?)null,
                CategoryName = category != null && category.Id > 0 ? category.Name : string.Empty, UnitName = unit, Quantity = quantity, UnitCost = unitCost,
                CurrentRetailPrice = _currentRetailPrice, RetailPrice = retail, MarkupPercent = markup, BookStockQuantity = _bookStockQuantity, ActualStockQuantity = actual
            };
            CompleteDialog(true);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e) => CompleteDialog(false);

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was not opened
        /// with ShowDialog; the window is then just closed.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted) return;
            _dialogCompletionStarted = true;
            try { DialogResult = result; }
            catch (InvalidOperationException) { Close(); }
        }

        /// <summary>
        /// Trims, drops blanks and keeps the first of case-insensitive duplicates: values "A1" and
        /// " a1 " with fallback "B2" give "A1", "B2".
        /// </summary>
        private static IEnumerable<string> NormalizeBarcodes(IEnumerable<string> values, string fallback)
        {
            var result = new List<string>();
            if (values != null) result.AddRange(values);
            if (!string.IsNullOrWhiteSpace(fallback)) result.Add(fallback);
            return result.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// First parses in the current culture without group separators. The fallback turns commas
        /// into dots and parses invariantly, so "12,5" and "12.5" both give 12.5 in either culture.
        /// Null or blank text returns false.
        /// </summary>
        private static bool TryDecimal(string text, out decimal value)
        {
            if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)) return true;
            return decimal.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }
    }
}
