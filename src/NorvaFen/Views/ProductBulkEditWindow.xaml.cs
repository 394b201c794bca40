/*
 * Lets a user pick many products from a filterable grid, describe changes to category, unit,
 * active flag, name, prices, minimums and stock, preview them and apply them as one batch. The
 * constructor checks the edit right and enables the stock controls only with the inventory-count
 * right. Products load on a worker thread into _rows on Loaded and on each warehouse change,
 * keeping checkmarks by product id. A collection view over _rows filters with a predicate that
 * reads the filter controls directly. Preview builds a validated request, shows the service's
 * preview for confirmation and then calls Apply before reloading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class ProductBulkEditWindow : Window
    {
        private readonly User _user;
        /// <summary>
        /// One service instance handles loading candidates, previewing and applying, all from
        /// worker threads.
        /// </summary>
        private readonly ProductBulkEditService _service = new ProductBulkEditService();
        private readonly ProductRepository _products = new ProductRepository();
        private readonly InventoryRepository _inventory = new InventoryRepository();
        /// <summary>
        /// Holds every loaded row; selection counts and the request read all of it, while the grid
        /// and the visible-row buttons go through _view.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ProductBulkSelectionRow> _rows = new System.Collections.ObjectModel.ObservableCollection<ProductBulkSelectionRow>();
        /// <summary>
        /// Stays null until the first load finishes, so VisibleRows and RefreshFilter check for
        /// null.
        /// </summary>
        private System.ComponentModel.ICollectionView? _view;
        /// <summary>
        /// Re-entry guard: a load requested while another runs returns at once and does not reload
        /// for the newer warehouse.
        /// </summary>
        private bool _loading;

        public ProductBulkEditWindow(User user)
        {
            _user = user;
            // Runs before InitializeComponent, so the permission check happens before any control
            // or choice list is built.
            PermissionService.Demand(_user, "products.edit", "масового редагування товарів");
            InitializeComponent();
            ConfigureChoices();
            // BuildRequest also forces StockOperation to None when this group is disabled, so a
            // stock choice cannot reach the request without the right.
            StockGroup.IsEnabled = PermissionService.Has(_user, "inventory.count");
            if (!StockGroup.IsEnabled)
                StockGroup.ToolTip = "Для зміни залишків потрібне право створення та проведення інвентаризацій.";
            // Loading waits for Loaded; selection changes raised while ConfigureChoices fills
            // WarehouseBox are ignored by the IsLoaded check in its handler.
            Loaded += async (_, __) => await LoadProductsAsync();
        }

        private void ConfigureChoices()
        {
            // Categories are fetched once and used for both the filter list and the action list.
            var categories = _products.GetCategories();
            // The leading entry has a null Id, which FilterRow treats as no category filter.
            CategoryFilterBox.ItemsSource = new[] { new FilterChoice("Усі групи", null) }
                .Concat(categories.Select(x => new FilterChoice(x.Name, x.Id))).ToList();
            CategoryFilterBox.SelectedIndex = 0;

            // The first entry has Change false and leaves categories alone; "Без групи" has Change
            // true with a null id and an empty name; each category entry carries its id and name.
            CategoryActionBox.ItemsSource = new[]
            {
                new CategoryActionChoice("Не змінювати", false, null, null),
                new CategoryActionChoice("Без групи", true, null, string.Empty)
            }.Concat(categories.Select(x => new CategoryActionChoice(x.Name, true, x.Id, x.Name))).ToList();
            CategoryActionBox.SelectedIndex = 0;

            StatusFilterBox.ItemsSource = new[]
            {
                new Choice<int>("Усі стани", 0), new Choice<int>("Активні", 1), new Choice<int>("Неактивні", 2)
            };
            StatusFilterBox.SelectedIndex = 0;
            StockFilterBox.ItemsSource = new[]
            {
                new Choice<int>("Будь-який залишок", 0), new Choice<int>("Більше нуля", 1),
                new Choice<int>("Нуль", 2), new Choice<int>("Від’ємний", 3), new Choice<int>("Нижче мінімуму", 4)
            };
            StockFilterBox.SelectedIndex = 0;

            // Index 0 is the keep-unit entry, and BuildRequest checks both the index and the typed
            // text against it.
            UnitActionBox.ItemsSource = new[] { "Не змінювати" }.Concat(UnitRules.CommonUnits).ToList();
            UnitActionBox.SelectedIndex = 0;
            ActiveActionBox.ItemsSource = new[]
            {
                new Choice<int>("Не змінювати", 0), new Choice<int>("Зробити активними", 1), new Choice<int>("Зробити неактивними", 2)
            };
            ActiveActionBox.SelectedIndex = 0;

            NameOperationBox.ItemsSource = new[]
            {
                new Choice<BulkNameOperation>("Не змінювати", BulkNameOperation.None),
                new Choice<BulkNameOperation>("Додати префікс", BulkNameOperation.Prefix),
                new Choice<BulkNameOperation>("Додати суфікс", BulkNameOperation.Suffix),
                new Choice<BulkNameOperation>("Знайти й замінити", BulkNameOperation.Replace)
            };
            NameOperationBox.SelectedIndex = 0;

            // One array is shared by the purchase and minimum-stock boxes; the retail and
            // minimum-price boxes get copies with one extra operation each.
            var numeric = new[]
            {
                new Choice<BulkNumericOperation>("Не змінювати", BulkNumericOperation.None),
                new Choice<BulkNumericOperation>("Встановити значення", BulkNumericOperation.Set),
                new Choice<BulkNumericOperation>("Збільшити на %", BulkNumericOperation.IncreasePercent),
                new Choice<BulkNumericOperation>("Зменшити на %", BulkNumericOperation.DecreasePercent),
                new Choice<BulkNumericOperation>("Додати суму", BulkNumericOperation.Add),
                new Choice<BulkNumericOperation>("Відняти суму", BulkNumericOperation.Subtract)
            };
            PurchaseOperationBox.ItemsSource = numeric;
            PurchaseOperationBox.SelectedIndex = 0;
            // Markup from cost exists only for the retail price.
            RetailOperationBox.ItemsSource = numeric.Concat(new[]
            {
                new Choice<BulkNumericOperation>("Націнка від собівартості, %", BulkNumericOperation.MarkupFromPurchase)
            }).ToList();
            RetailOperationBox.SelectedIndex = 0;
            // Percent of the new retail price exists only for the minimum price.
            MinimumPriceOperationBox.ItemsSource = numeric.Concat(new[]
            {
                new Choice<BulkNumericOperation>("% від нової роздрібної", BulkNumericOperation.PercentOfRetail)
            }).ToList();
            MinimumPriceOperationBox.SelectedIndex = 0;
            MinimumStockOperationBox.ItemsSource = numeric;
            MinimumStockOperationBox.SelectedIndex = 0;
            // The default ShopTenth matches the fallback BuildRequest uses when nothing is
            // selected.
            RoundingBox.ItemsSource = new[]
            {
                new Choice<BulkRoundingMode>("Правило магазину: вниз до 0,10", BulkRoundingMode.ShopTenth),
                new Choice<BulkRoundingMode>("До найближчих 0,10", BulkRoundingMode.NearestTenth),
                new Choice<BulkRoundingMode>("Вгору до 0,10", BulkRoundingMode.UpTenth),
                new Choice<BulkRoundingMode>("До найближчих 0,50", BulkRoundingMode.NearestHalf),
                new Choice<BulkRoundingMode>("Вгору до 0,50", BulkRoundingMode.UpHalf),
                new Choice<BulkRoundingMode>("Вгору до цілої гривні", BulkRoundingMode.UpWhole),
                new Choice<BulkRoundingMode>("До наступного закінчення ,90", BulkRoundingMode.NextEnding90)
            };
            RoundingBox.SelectedIndex = 0;

            StockOperationBox.ItemsSource = new[]
            {
                new Choice<BulkStockOperation>("Не змінювати", BulkStockOperation.None),
                new Choice<BulkStockOperation>("Зробити залишок 0", BulkStockOperation.SetZero),
                new Choice<BulkStockOperation>("Встановити точний залишок", BulkStockOperation.SetExact),
                new Choice<BulkStockOperation>("Додати кількість", BulkStockOperation.Add),
                new Choice<BulkStockOperation>("Відняти кількість", BulkStockOperation.Subtract)
            };
            StockOperationBox.SelectedIndex = 0;
            WarehouseBox.ItemsSource = _inventory.GetWarehouses();
            // With no warehouses nothing is selected, and loading and the request fall back to
            // warehouse id 1.
            if (WarehouseBox.Items.Count > 0) WarehouseBox.SelectedIndex = 0;
        }

        private async System.Threading.Tasks.Task LoadProductsAsync()
        {
            if (_loading) return;
            _loading = true;
            PreviewButton.IsEnabled = false;
            LoadStatusText.Text = "Завантаження…";
            try
            {
                long warehouseId = (WarehouseBox.SelectedItem as Warehouse)?.Id ?? 1;
                // Checked ids are captured before the rows are cleared, so after a reload only
                // products still returned keep their checkmark; with 5 and 9 checked and only 5
                // returned, only 5 stays checked.
                var selected = new HashSet<long>(_rows.Where(x => x.IsSelected).Select(x => x.Id));
                // Candidates are capped at 10000; the collection is touched only after the await,
                // back on the UI thread.
                var products = await System.Threading.Tasks.Task.Run(() => _service.LoadCandidates(warehouseId, 10000));
                // Handlers are detached from the old rows so discarded rows stop triggering
                // recounts.
                foreach (var row in _rows) row.PropertyChanged -= Row_OnPropertyChanged;
                _rows.Clear();
                foreach (var product in products)
                {
                    // IsSelected is set before the handler is attached, so restoring checkmarks
                    // does not recount once per row; RefreshFilter recounts once at the end.
                    var row = new ProductBulkSelectionRow { Product = product, IsSelected = selected.Contains(product.Id) };
                    row.PropertyChanged += Row_OnPropertyChanged;
                    _rows.Add(row);
                }
                // GetDefaultView returns the same view for the same collection, so reassigning the
                // filter on each load does not pile up views.
                _view = System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
                _view.Filter = FilterRow;
                ProductsGrid.ItemsSource = _view;
                // A count at the 10000 cap is flagged, since more products may exist beyond it.
                LoadStatusText.Text = "Завантажено товарів: " + products.Count + (products.Count >= 10000 ? " (досягнуто ліміт пакета)" : string.Empty);
                RefreshFilter();
            }
            catch (Exception ex)
            {
                // If LoadCandidates throws, the previous rows and their handlers are left as they
                // were.
                ErrorText.Text = "Не вдалося завантажити товари: " + ex.Message;
            }
            finally
            {
                // Runs even after a failure, so Preview is re-enabled.
                _loading = false;
                PreviewButton.IsEnabled = true;
            }
        }

        private bool FilterRow(object item)
        {
            // Every active condition must pass, while the text query needs to match only one of
            // five fields.
            if (!(item is ProductBulkSelectionRow row)) return false;
            string query = (FilterBox.Text ?? string.Empty).Trim();
            if (query.Length > 0 && !Contains(row.Name, query) && !Contains(row.InternalCode, query)
                && !Contains(row.Sku, query) && !Contains(row.BarcodeDisplay, query) && !Contains(row.CategoryName, query))
                return false;
            if (CategoryFilterBox.SelectedItem is FilterChoice category && category.Id.HasValue && row.Product.CategoryId != category.Id) return false;
            int status = (StatusFilterBox.SelectedItem as Choice<int>)?.Value ?? 0;
            if (status == 1 && !row.IsActive || status == 2 && row.IsActive) return false;
            int stock = (StockFilterBox.SelectedItem as Choice<int>)?.Value ?? 0;
            // Stock options: 1 keeps quantity above zero, 2 keeps quantity within 0.000001 of
            // zero, 3 keeps negatives, 4 keeps quantity below MinimumStock; 0.0000005 passes both
            // 1 and 2.
            if (stock == 1 && row.StockQuantity <= 0m || stock == 2 && Math.Abs(row.StockQuantity) >= .000001m
                || stock == 3 && row.StockQuantity >= 0m || stock == 4 && row.StockQuantity >= row.MinimumStock) return false;
            // Bounds are inclusive, and an empty or unparsable bound is ignored; "12,5" filters at
            // 12.5.
            if (TryNumber(PriceFromBox.Text, out decimal priceFrom) && row.RetailPrice < priceFrom) return false;
            if (TryNumber(PriceToBox.Text, out decimal priceTo) && row.RetailPrice > priceTo) return false;
            return true;
        }

        /// <summary>
        /// Re-applies the predicate and updates the counts after any filter control changes.
        /// </summary>
        private void Filter_OnChanged(object sender, EventArgs e) => RefreshFilter();
        private void RefreshFilter()
        {
            _view?.Refresh();
            UpdateSelectionText();
        }

        private void Row_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only checkmark changes affect the counts, so other property changes are ignored.
            if (e.PropertyName == nameof(ProductBulkSelectionRow.IsSelected)) UpdateSelectionText();
        }

        /// <summary>
        /// Enumerates the view, so only rows passing the current filter are returned.
        /// </summary>
        private IEnumerable<ProductBulkSelectionRow> VisibleRows()
            => _view == null ? Enumerable.Empty<ProductBulkSelectionRow>() : _view.Cast<ProductBulkSelectionRow>();

        /// <summary>
        /// Only filtered-in rows are checked; hidden rows keep their state.
        /// </summary>
        private void SelectVisibleButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var row in VisibleRows()) row.IsSelected = true;
        }
        private void InvertVisibleButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var row in VisibleRows()) row.IsSelected = !row.IsSelected;
        }
        /// <summary>
        /// Unlike the two buttons above, this clears hidden rows too.
        /// </summary>
        private void ClearSelectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var row in _rows) row.IsSelected = false;
        }
        private void UpdateSelectionText()
        {
            // The null check covers calls that arrive before the named element is assigned.
            if (SelectionText != null)
                SelectionText.Text = "Вибрано: " + _rows.Count(x => x.IsSelected) + " · показано: " + VisibleRows().Count();
        }

        private void NameOperationBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var operation = (NameOperationBox.SelectedItem as Choice<BulkNameOperation>)?.Value ?? BulkNameOperation.None;
            // The find box is used only by replace; the value box by every operation except None.
            NameFindBox.IsEnabled = operation == BulkNameOperation.Replace;
            NameValueBox.IsEnabled = operation != BulkNameOperation.None;
        }

        private async void WarehouseBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The IsLoaded check skips the selection made while the window is being built.
            if (IsLoaded) await LoadProductsAsync();
        }

        private async void PreviewButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            ProductBulkEditRequest request;
            // Validation messages from BuildRequest are shown before anything is disabled.
            try { request = BuildRequest(); }
            catch (Exception ex) { ErrorText.Text = ex.Message; return; }

            PreviewButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                List<ProductBulkPreviewRow> preview;
                // Preview errors are caught here so they get the batch prefix; the outer finally
                // still re-enables the controls.
                try { preview = await System.Threading.Tasks.Task.Run(() => _service.Preview(request)); }
                catch (Exception previewEx)
                {
                    ErrorText.Text = "Пакет не застосовано: " + previewEx.Message;
                    return;
                }
                // The wait cursor is cleared before the modal preview so the user gets a normal
                // pointer.
                Mouse.OverrideCursor = null;
                var window = new ProductBulkPreviewWindow(preview) { Owner = this };
                // Any result other than true cancels the batch with nothing applied.
                if (window.ShowDialog() != true) return;

                // Zeroing asks once more, counting preview rows whose stock changes, and defaults
                // to No.
                if (request.StockOperation == BulkStockOperation.SetZero)
                {
                    var confirm = MessageBox.Show(this,
                        "Ви збираєтеся обнулити фактичні залишки " + preview.Count(x => x.StockChanged) + " товарів. Буде створено проведену інвентаризацію та PRE_BULK_PRODUCTS backup.\n\nПродовжити?",
                        "Обнулення залишків", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    if (confirm != MessageBoxResult.Yes) return;
                }

                // The whole window is disabled so no control can change while Apply runs.
                IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                // Apply receives the same request and preview rows the user just confirmed.
                var result = await System.Threading.Tasks.Task.Run(() => _service.Apply(request, preview, _user));
                MessageBox.Show(this,
                    "Пакет застосовано повністю.\n\nВибрано: " + result.SelectedCount + "\nЗмінено карток: " + result.CatalogChangedCount
                    + "\nЗмінено залишків: " + result.StockChangedCount
                    + (string.IsNullOrWhiteSpace(result.InventoryNumber) ? string.Empty : "\nІнвентаризація: " + result.InventoryNumber)
                    + "\n\nРезервна копія:\n" + result.BackupFilePath,
                    "Масове редагування", MessageBoxButton.OK, MessageBoxImage.Information);
                // Checks are cleared first, so the reload captures no ids and starts with nothing
                // selected.
                foreach (var row in _rows) row.IsSelected = false;
                await LoadProductsAsync();
            }
            catch (Exception ex)
            {
                // Catches failures from Apply, the result message or the reload.
                ErrorText.Text = "Пакет не застосовано: " + ex.Message;
            }
            finally
            {
                IsEnabled = true;
                PreviewButton.IsEnabled = true;
                Mouse.OverrideCursor = null;
            }
        }

        private ProductBulkEditRequest BuildRequest()
        {
            // Takes checked rows from the whole list, including rows hidden by the current filter.
            var ids = _rows.Where(x => x.IsSelected).Select(x => x.Id).ToList();
            if (ids.Count == 0) throw new InvalidOperationException("Позначте хоча б один товар.");
            var category = CategoryActionBox.SelectedItem as CategoryActionChoice;
            int activeAction = (ActiveActionBox.SelectedItem as Choice<int>)?.Value ?? 0;
            string unitText = (UnitActionBox.Text ?? string.Empty).Trim();
            // The unit box accepts typed text: choosing "кг" from the list sets a change, index 0
            // does not, and the text comparison catches the keep label under another index.
            bool changeUnit = UnitActionBox.SelectedIndex != 0 && !string.Equals(unitText, "Не змінювати", StringComparison.OrdinalIgnoreCase);
            // Typed text that matches no list entry leaves the index at -1 and forces a change.
            if (UnitActionBox.SelectedIndex < 0 && unitText.Length > 0) changeUnit = true;

            var request = new ProductBulkEditRequest
            {
                ProductIds = ids,
                ChangeCategory = category?.Change == true,
                CategoryId = category?.CategoryId,
                CategoryName = category?.CategoryName,
                ChangeUnit = changeUnit,
                UnitName = unitText,
                ChangeActive = activeAction != 0,
                IsActive = activeAction == 1,
                NameOperation = (NameOperationBox.SelectedItem as Choice<BulkNameOperation>)?.Value ?? BulkNameOperation.None,
                NameFind = NameFindBox.Text,
                NameValue = NameValueBox.Text,
                PurchasePriceOperation = (PurchaseOperationBox.SelectedItem as Choice<BulkNumericOperation>)?.Value ?? BulkNumericOperation.None,
                RetailPriceOperation = (RetailOperationBox.SelectedItem as Choice<BulkNumericOperation>)?.Value ?? BulkNumericOperation.None,
                MinimumPriceOperation = (MinimumPriceOperationBox.SelectedItem as Choice<BulkNumericOperation>)?.Value ?? BulkNumericOperation.None,
                MinimumStockOperation = (MinimumStockOperationBox.SelectedItem as Choice<BulkNumericOperation>)?.Value ?? BulkNumericOperation.None,
                RetailRounding = (RoundingBox.SelectedItem as Choice<BulkRoundingMode>)?.Value ?? BulkRoundingMode.ShopTenth,
                StockOperation = StockGroup.IsEnabled ? (StockOperationBox.SelectedItem as Choice<BulkStockOperation>)?.Value ?? BulkStockOperation.None : BulkStockOperation.None,
                WarehouseId = (WarehouseBox.SelectedItem as Warehouse)?.Id ?? 1,
                Comment = CommentBox.Text
            };
            // Values are read only after the operations are known, so empty boxes beside None
            // operations do not fail validation.
            request.PurchasePriceValue = ReadValue(request.PurchasePriceOperation, PurchaseValueBox, "собівартості");
            request.RetailPriceValue = ReadValue(request.RetailPriceOperation, RetailValueBox, "роздрібної ціни / націнки");
            request.MinimumPriceValue = ReadValue(request.MinimumPriceOperation, MinimumPriceValueBox, "мінімальної ціни");
            request.MinimumStockValue = ReadValue(request.MinimumStockOperation, MinimumStockValueBox, "мінімального залишку");
            // None and SetZero need no entry and store 0; the other stock operations need a
            // non-negative number, with direction given by Add or Subtract.
            request.StockValue = request.StockOperation == BulkStockOperation.None || request.StockOperation == BulkStockOperation.SetZero
                ? 0m : ReadRequired(StockValueBox, "зміни фактичного залишку");
            return request;
        }

        private static decimal ReadValue(BulkNumericOperation operation, TextBox box, string label)
            => operation == BulkNumericOperation.None ? 0m : ReadRequired(box, label);

        /// <summary>
        /// Negative input is rejected, so decreases must use a subtract or decrease-percent
        /// operation.
        /// </summary>
        private static decimal ReadRequired(TextBox box, string label)
        {
            if (!TryNumber(box.Text, out decimal value) || value < 0m)
                throw new InvalidOperationException("Вкажіть невід’ємне числове значення для " + label + ".");
            return value;
        }

        /// <summary>
        /// Comma becomes dot before parsing with the invariant culture, so "12,5" and "12.5" both
        /// give 12.5; empty text returns false.
        /// </summary>
        private static bool TryNumber(string? text, out decimal value)
            => decimal.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Matches case-insensitively under the current culture; callers skip the check when the
        /// query is empty.
        /// </summary>
        private static bool Contains(string? source, string query)
            => (source ?? string.Empty).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;

        /// <summary>
        /// Pairs a label with a value; ToString returns the label, which an item control shows when
        /// no template or display path is set.
        /// </summary>
        private sealed class Choice<T>
        {
            public Choice(string label, T value) { Label = label; Value = value; }
            public string Label { get; }
            public T Value { get; }
            public override string ToString() => Label;
        }
        private sealed class FilterChoice
        {
            public FilterChoice(string label, long? id) { Label = label; Id = id; }
            public string Label { get; }
            public long? Id { get; }
        }
        /// <summary>
        /// Change false means leave the category; Change true with a null id and an empty name
        /// means no category.
        /// </summary>
        private sealed class CategoryActionChoice
        {
            public CategoryActionChoice(string label, bool change, long? id, string? name)
            { Label = label; Change = change; CategoryId = id; CategoryName = name; }
            public string Label { get; }
            public bool Change { get; }
            public long? CategoryId { get; }
            public string? CategoryName { get; }
        }
    }
}
