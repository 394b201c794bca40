/*
 * Edits a stock write-off in a dialog: once loaded it fills the warehouse list and, for an
 * existing document, its saved lines; products are added by scan or the F7 picker, quantities are
 * edited in the grid, and Save posts a new document or updates the loaded one. Each line shows the
 * stock before the write-off, computed as the current warehouse balance plus what the loaded
 * document already took. For that reason the per-product posted totals must be filled before any
 * line asks for its stock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class WriteOffWindow : Window
    {
        private readonly InventoryRepository _repository = new InventoryRepository();
        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly StockRepository _stockRepository = new StockRepository();
        private readonly ObservableCollection<WriteOffItem> _items = new ObservableCollection<WriteOffItem>();
        /// <summary>
        /// Per product, the total quantity the loaded document already wrote off; empty for a new
        /// document, so nothing is added back.
        /// </summary>
        private readonly Dictionary<long, decimal> _postedQuantities = new Dictionary<long, decimal>();
        private readonly User _currentUser;
        /// <summary>
        /// Null opens a new document; a value loads that document for editing.
        /// </summary>
        private readonly long? _documentId;
        private WriteOffDocument _document;
        /// <summary>
        /// Set while a save runs so a second click returns at once; it stays set after success
        /// because the dialog then closes.
        /// </summary>
        private bool _saving;

        public WriteOffWindow(User currentUser, long? documentId = null)
        {
            _currentUser = currentUser;
            _documentId = documentId;
            InitializeComponent();
            // Binding the observable collection makes added and removed lines appear in the grid.
            ItemsGrid.ItemsSource = _items;
            // Loading runs once the window has loaded; any failure there shows a message and
            // closes the window.
            Loaded += delegate { LoadDocument(); };
        }

        private void LoadDocument()
        {
            try
            {
                List<Warehouse> warehouses = _repository.GetWarehouses();
                // The list is bound before the document is read so the saved warehouse can be
                // selected from it by id.
                WarehouseBox.ItemsSource = warehouses;
                if (_documentId.HasValue)
                {
                    _document = _repository.GetWriteOff(_documentId.Value);
                    // A missing document closes the window instead of opening an empty editor.
                    if (_document == null)
                    {
                        MessageBox.Show(this, "Списання не знайдено.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Close();
                        return;
                    }
                    TitleText.Text = "Редагування списання " + _document.Number;
                    MetaText.Text = _document.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " · " + _document.WarehouseName + " · " + _document.CreatedByName;
                    WarehouseBox.SelectedItem = warehouses.FirstOrDefault(x => x.Id == _document.WarehouseId);
                    // The warehouse is locked while editing, because the added-back posted
                    // quantities only fit the warehouse the document was posted from.
                    WarehouseBox.IsEnabled = false;
                    ReasonBox.Text = _document.Reason;
                    CommentBox.Text = _document.Comment ?? string.Empty;
                    SaveButton.Content = "Зберегти зміни";
                    // All lines are totalled first, so a product on two lines gets its full posted
                    // quantity added back; lines of 2 and 3 add back 5.
                    foreach (WriteOffItem item in _document.Items)
                    {
                        decimal quantity;
                        _postedQuantities.TryGetValue(item.ProductId, out quantity);
                        _postedQuantities[item.ProductId] = quantity + item.Quantity;
                    }
                    // StockBefore is set here rather than by the selection handler, which returns
                    // early while the collection is still empty.
                    foreach (WriteOffItem item in _document.Items)
                    {
                        item.StockBefore = GetStockBefore(item.ProductId);
                        _items.Add(item);
                    }
                }
                else
                {
                    TitleText.Text = "Нове списання";
                    MetaText.Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " · " + _currentUser.DisplayName;
                    // A new document starts on the first warehouse; with none, SelectedWarehouseId
                    // stays 0.
                    if (warehouses.Count > 0)
                        WarehouseBox.SelectedIndex = 0;
                }
                UpdateTotal();
                ScanBox.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не вдалося відкрити списання.\n\n" + ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// Id of the selected warehouse, or 0 when nothing is selected.
        /// </summary>
        private long SelectedWarehouseId
        {
            get
            {
                Warehouse warehouse = WarehouseBox.SelectedItem as Warehouse;
                return warehouse == null ? 0 : warehouse.Id;
            }
        }

        /// <summary>
        /// Balance in the selected warehouse plus what the loaded document already wrote off: a
        /// balance of 7 after the document took 3 shows 10. TryGetValue leaves 0 for products the
        /// document did not contain.
        /// </summary>
        private decimal GetStockBefore(long productId)
        {
            decimal posted;
            _postedQuantities.TryGetValue(productId, out posted);
            return _stockRepository.GetBalance(productId, SelectedWarehouseId) + posted;
        }

        private void WarehouseBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped before loading and while there are no lines, so setting the selection during
            // load does not query stock.
            if (!IsLoaded || _items.Count == 0) return;
            foreach (WriteOffItem item in _items)
                item.StockBefore = GetStockBefore(item.ProductId);
            // The refresh makes the recomputed stock values show in the existing rows.
            ItemsGrid.Items.Refresh();
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase so F7 opens the search whichever control has focus.
            if (e.Key == Key.F7)
            {
                OpenProductSearch();
                e.Handled = true;
            }
        }

        private void ScanBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter submits the typed or scanned value; marking it handled keeps the key from
            // reaching other controls.
            if (e.Key != Key.Enter) return;
            AddByScan();
            e.Handled = true;
        }

        private void AddScanButton_OnClick(object sender, RoutedEventArgs e)
        {
            AddByScan();
        }

        private void SearchProductButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenProductSearch();
        }

        private void AddByScan()
        {
            // Null text counts as empty and surrounding spaces are trimmed; an empty value does
            // nothing.
            string value = (ScanBox.Text ?? string.Empty).Trim();
            if (value.Length == 0) return;
            // Product lookup is shared with the inventory count window.
            Product product = InventoryCountWindow.ResolveProduct(this, _productRepository, value);
            if (product == null)
            {
                SystemSounds.Beep.Play();
                HintText.Text = "Товар не знайдено: " + value;
                // Selecting the unknown value lets the next scan replace it.
                ScanBox.SelectAll();
                return;
            }
            AddProduct(product);
            ScanBox.Clear();
            ScanBox.Focus();
        }

        private void OpenProductSearch()
        {
            ProductPickerWindow picker = new ProductPickerWindow(null, null, false)
            {
                Owner = this
            };
            // Only a confirmed dialog with a chosen product adds a line; focus returns to the scan
            // box either way.
            if (picker.ShowDialog() == true && picker.SelectedProduct != null)
                AddProduct(picker.SelectedProduct);
            ScanBox.Focus();
        }

        private void AddProduct(Product product)
        {
            // One line per product: a repeat scan or pick adds 1 to the existing line instead of
            // creating a second one.
            WriteOffItem item = _items.FirstOrDefault(x => x.ProductId == product.Id);
            if (item == null)
            {
                // A new line takes its cost from the product's purchase price and its stock figure
                // from GetStockBefore.
                item = new WriteOffItem
                {
                    ProductId = product.Id,
                    InternalCode = product.InternalCode,
                    Barcode = product.PrimaryBarcode,
                    ProductName = product.Name,
                    UnitName = product.UnitName,
                    UnitCost = product.PurchasePrice,
                    StockBefore = GetStockBefore(product.Id)
                };
                _items.Add(item);
            }
            else
                item.Quantity += 1m;
            HintText.Text = string.Empty;
            // Selecting and scrolling to the line shows which row changed.
            ItemsGrid.SelectedItem = item;
            ItemsGrid.ScrollIntoView(item);
            UpdateTotal();
        }

        private void ItemsGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits of the quantity column are checked; the column is matched by
            // its header text, so renaming that header skips this check.
            if (e.EditAction != DataGridEditAction.Commit) return;
            WriteOffItem item = e.Row.Item as WriteOffItem;
            if (item == null) return;
            if (!string.Equals(Convert.ToString(e.Column.Header), "Кількість", StringComparison.Ordinal)) return;
            TextBox editor = e.EditingElement as TextBox;
            if (editor == null) return;
            decimal quantity;
            // The text must parse and be a valid quantity for the line's unit; otherwise the edit
            // is cancelled, the editor stays open and the hint explains why.
            if (!InventoryCountWindow.TryDecimal(editor.Text, out quantity) || !UnitRules.IsValidQuantity(item.UnitName, quantity))
            {
                e.Cancel = true;
                HintText.Text = "Кількість списання має бути числом більше 0.";
                return;
            }
            item.Quantity = quantity;
            HintText.Text = string.Empty;
            // The total update is queued on the dispatcher so it runs after the grid finishes the
            // edit.
            Dispatcher.BeginInvoke((Action)UpdateTotal);
        }

        private void RemoveItemButton_OnClick(object sender, RoutedEventArgs e)
        {
            WriteOffItem item = ItemsGrid.SelectedItem as WriteOffItem;
            if (item == null) return;
            // Removes the selected line only; with no selection nothing happens.
            _items.Remove(item);
            UpdateTotal();
        }

        private void UpdateTotal()
        {
            // Total cost is the sum of each line's LineTotal, formatted with two decimals.
            TotalText.Text = "Позицій: " + _items.Count + " · Собівартість: " + _items.Sum(x => x.LineTotal).ToString("N2") + " грн";
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_saving) return;
            // Pending cell and row edits are committed first so a quantity still being typed is
            // saved.
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _saving = true;
            try
            {
                if (_document == null)
                {
                    // A new document is posted with a snapshot list of the current lines.
                    _repository.PostWriteOff(new WriteOffDocument
                    {
                        WarehouseId = SelectedWarehouseId,
                        Reason = ReasonBox.Text,
                        Comment = CommentBox.Text,
                        Items = _items.ToList()
                    }, _currentUser.Id);
                }
                else
                {
                    // An existing document keeps its id and warehouse; only reason, comment and
                    // lines are replaced before the update.
                    _document.Reason = ReasonBox.Text;
                    _document.Comment = CommentBox.Text;
                    _document.Items = _items.ToList();
                    _repository.UpdateWriteOff(_document, _currentUser.Id);
                }
                // Setting DialogResult closes the dialog and reports success to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // A failure re-enables saving and keeps the window open with the error text.
                _saving = false;
                MessageBox.Show(this, "Не вдалося провести списання.\n\n" + ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
