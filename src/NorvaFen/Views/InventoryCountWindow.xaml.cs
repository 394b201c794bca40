/*
 * Shows one stocktaking document in a modal window and lets a user with the "inventory.count"
 * permission record physical counts and post the document. LoadInventory fetches the document on
 * Loaded, copies its items into an observable collection behind a filtered view, and sets every
 * control by whether the status is "Posted" and whether the user may count. Counts arrive by
 * scanning a code, by picking from product search, or by typing into the grid's quantity column,
 * and each one is written to the repository at once through SaveInventoryItem. SaveDraft stores
 * the comment and the full item list; it runs on save and close, before posting and from the
 * closing handler, while posting sets flags so the close that follows skips that save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class InventoryCountWindow : Window
    {
        private readonly InventoryRepository _repository = new InventoryRepository();
        /// <summary>
        /// Document loading, item saves and posting go through _repository; _productRepository is
        /// used only to resolve scanned codes.
        /// </summary>
        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly User _currentUser;
        private readonly long _inventoryId;
        private InventoryDocument _inventory;
        /// <summary>
        /// Replaced with a fresh collection on each load; the grid, the view and the statistics all
        /// read this instance, and rows added by CountProduct are appended here so they appear
        /// without reloading.
        /// </summary>
        private ObservableCollection<InventoryItem> _items = new ObservableCollection<InventoryItem>();
        /// <summary>
        /// Default collection view over _items, filtered by FilterItem; it stays null until a load
        /// succeeds, which FilterBox_OnTextChanged checks.
        /// </summary>
        private ICollectionView _view;
        /// <summary>
        /// Set just before the dialog closes after a successful post so Window_OnClosing skips its
        /// auto-save, since the in-memory status still says draft at that point.
        /// </summary>
        private bool _closingAfterPost;
        /// <summary>
        /// Permission captured once at construction; PostButton_OnClick checks the permission again
        /// at click time.
        /// </summary>
        private readonly bool _canCount;
        /// <summary>
        /// Blocks a second post while one is running; only the failure handler clears it.
        /// </summary>
        private bool _postingInventory;
        /// <summary>
        /// Makes CompleteDialog act only on its first call.
        /// </summary>
        private bool _dialogCompletionStarted;
        /// <summary>
        /// True when the stored comment starts with the audit marker prefix; this turns on the red
        /// hint, the read-only comment, the extra confirmation and the backup before posting.
        /// </summary>
        private bool _isNegativeStockAuditDraft;
        /// <summary>
        /// Backup made just before posting an audit draft; its file path is appended to the result
        /// message, and it stays null for ordinary drafts.
        /// </summary>
        private BackupInfo _negativeStockBackup;

        public InventoryCountWindow(User currentUser, long inventoryId)
        {
            _currentUser = currentUser;
            _inventoryId = inventoryId;
            InitializeComponent();
            // Controls get permission-only states here; LoadInventory later also disables them for
            // posted documents.
            _canCount = PermissionService.Has(_currentUser, "inventory.count");
            AddScanButton.IsEnabled = _canCount;
            SearchProductButton.IsEnabled = _canCount;
            SaveCloseButton.IsEnabled = true;
            PostButton.IsEnabled = _canCount;
            if (!_canCount)
                ItemsGrid.IsReadOnly = true;
            // Loading is deferred to the Loaded event, so it runs once the window is shown.
            Loaded += delegate { LoadInventory(); };
        }

        private void LoadInventory()
        {
            try
            {
                _inventory = _repository.GetInventory(_inventoryId, null);
                // A missing document closes the window with no message.
                if (_inventory == null)
                {
                    Close();
                    return;
                }
                _items = new ObservableCollection<InventoryItem>(_inventory.Items);
                ItemsGrid.DataContext = _items;
                _view = CollectionViewSource.GetDefaultView(_items);
                _view.Filter = FilterItem;
                TitleText.Text = "Інвентаризація " + _inventory.Number;
                MetaText.Text = _inventory.WarehouseName + " · snapshot "
                    + _inventory.SnapshotAt.ToString("dd.MM.yyyy HH:mm")
                    + " · " + _inventory.CreatedByName;
                CommentBox.Text = _inventory.Comment ?? string.Empty;
                // The audit flag comes only from a fixed text prefix on the comment, compared
                // ordinally; any other comment marks an ordinary draft.
                _isNegativeStockAuditDraft = (_inventory.Comment ?? string.Empty)
                    .StartsWith("[АУДИТ ВІД’ЄМНИХ ЗАЛИШКІВ]", StringComparison.Ordinal);
                // The status match ignores case, so "posted" or "POSTED" also locks the document.
                bool posted = string.Equals(_inventory.Status, "Posted", StringComparison.OrdinalIgnoreCase);
                StatusText.Text = posted ? "Проведено" : "Чернетка";
                StatusBadge.Background = FindResource(posted ? "SuccessBrush" : "WarningBrush") as Brush;
                StatusText.Foreground = FindResource(posted ? "SuccessTextBrush" : "WarningTextBrush") as Brush;
                ItemsGrid.IsReadOnly = posted || !_canCount;
                ScanBox.IsEnabled = !posted && _canCount;
                AddScanButton.IsEnabled = !posted && _canCount;
                SearchProductButton.IsEnabled = !posted && _canCount;
                SaveCloseButton.IsEnabled = true;
                PostButton.IsEnabled = !posted && _canCount;
                // Audit drafts keep the comment read-only; because SaveDraft stores
                // CommentBox.Text, this also keeps the marker prefix, and with it the flag, from
                // being edited out.
                CommentBox.IsReadOnly = posted || !_canCount || _isNegativeStockAuditDraft;
                PostButton.Visibility = posted || !_canCount ? Visibility.Collapsed : Visibility.Visible;
                SaveCloseButton.Content = posted || !_canCount ? "Закрити" : "Зберегти і закрити";
                // Posted audit documents get no hint; only open audit drafts show the warning in
                // the error brush.
                if (_isNegativeStockAuditDraft && !posted)
                {
                    HintText.Text = "Контроль від’ємних залишків: нуль не підставлено. "
                        + "Фізично перерахуйте кожен товар і внесіть фактичну кількість; непораховане залиште порожнім.";
                    HintText.Foreground = FindResource("ErrorBrush") as Brush;
                }
                UpdateStats();
                // Drafts the user may count focus the scan box for immediate scanning; otherwise
                // focus goes to the filter.
                if (!posted && _canCount)
                    ScanBox.Focus();
                else
                    FilterBox.Focus();
            }
            catch (Exception ex)
            {
                // Any load failure, including a missing resource brush that FindResource cannot
                // find, shows the error and closes the window.
                MessageBox.Show(this, "Не вдалося відкрити інвентаризацію.\n\n" + ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// Keeps a row when the trimmed filter text is empty or occurs, ignoring case in the
        /// current culture, in the product name, internal code or barcode; for example "abc"
        /// matches a barcode containing "ABC". Objects that are not items are hidden.
        /// </summary>
        private bool FilterItem(object obj)
        {
            InventoryItem item = obj as InventoryItem;
            if (item == null) return false;
            string q = (FilterBox.Text ?? string.Empty).Trim();
            if (q.Length == 0) return true;
            return Contains(item.ProductName, q) || Contains(item.InternalCode, q) || Contains(item.Barcode, q);
        }

        private static bool Contains(string source, string q)
        {
            // A null or empty source never matches, so rows without a barcode are matched only by
            // name or code.
            return !string.IsNullOrEmpty(source) && source.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void FilterBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-runs FilterItem for every row; before a successful load there is no view to
            // refresh.
            if (_view != null) _view.Refresh();
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F7 follows the search button's enabled state, so it does nothing for posted
            // documents or for users without count permission.
            if (e.Key == Key.F7 && SearchProductButton.IsEnabled)
            {
                OpenProductSearch();
                e.Handled = true;
            }
        }

        private void ScanBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter submits the scan; marking the key handled stops the routed event there.
            if (e.Key != Key.Enter) return;
            CountByScan();
            e.Handled = true;
        }

        private void AddScanButton_OnClick(object sender, RoutedEventArgs e)
        {
            CountByScan();
        }

        private void SearchProductButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenProductSearch();
        }

        private void CountByScan()
        {
            // Empty input is ignored. An unknown code beeps, reports it in the hint line and
            // selects the text so the next scan replaces it. A found product is counted once and
            // the box is cleared for the next scan.
            string value = (ScanBox.Text ?? string.Empty).Trim();
            if (value.Length == 0) return;
            Product product = ResolveProduct(this, _productRepository, value);
            if (product == null)
            {
                SystemSounds.Beep.Play();
                HintText.Text = "Товар не знайдено: " + value;
                ScanBox.SelectAll();
                return;
            }
            CountProduct(product);
            ScanBox.Clear();
            ScanBox.Focus();
        }

        /// <summary>
        /// An active product whose internal code equals the value wins; otherwise active products
        /// with that exact barcode are collected. One match is returned directly, several open a
        /// picker preset with the value, and no match, an inactive code match with no barcode hit,
        /// or a cancelled picker all give null. It is static and takes the owner window and the
        /// repository as arguments.
        /// </summary>
        internal static Product ResolveProduct(Window owner, ProductRepository productRepository, string value)
        {
            Product byCode = productRepository.GetByInternalCodeExact(value);
            if (byCode != null && byCode.IsActive) return byCode;
            List<Product> products = productRepository.GetProductsByBarcodeExact(value)
                .Where(x => x.IsActive).ToList();
            if (products.Count == 1) return products[0];
            if (products.Count > 1)
            {
                ProductPickerWindow picker = new ProductPickerWindow(null, value, true)
                {
                    Owner = owner
                };
                if (picker.ShowDialog() == true)
                    return picker.SelectedProduct;
            }
            return null;
        }

        /// <summary>
        /// Opens the search picker with no preset query; a cancelled dialog or an empty selection
        /// counts nothing, and focus returns to the scan box in every case.
        /// </summary>
        private void OpenProductSearch()
        {
            ProductPickerWindow picker = new ProductPickerWindow(null, null, false)
            {
                Owner = this
            };
            if (picker.ShowDialog() == true && picker.SelectedProduct != null)
                CountProduct(picker.SelectedProduct);
            ScanBox.Focus();
        }

        /// <summary>
        /// Each call adds exactly one unit. A product missing from the document is first added
        /// through EnsureInventoryProduct and then read back as a row; if that read returns null,
        /// nothing is counted.
        /// </summary>
        private void CountProduct(Product product)
        {
            InventoryItem item = _items.FirstOrDefault(x => x.ProductId == product.Id);
            if (item == null)
            {
                _repository.EnsureInventoryProduct(_inventoryId, product.Id);
                item = _repository.GetInventoryItemByProduct(_inventoryId, product.Id);
                if (item == null) return;
                _items.Add(item);
            }
            DateTime now = DateTime.Now;
            item.CountedAt = now;
            // The expected quantity is fetched for the moment of counting rather than the snapshot
            // time, and it is stored on the item next to CountedAt.
            item.ExpectedAtCount = _repository.GetExpectedAt(_inventoryId, product.Id, now);
            // Null counts as zero: the first scan gives 1, and a third scan of the same product
            // gives 3; the row is saved right away.
            item.ActualQuantity = (item.ActualQuantity ?? 0m) + 1m;
            _repository.SaveInventoryItem(_inventoryId, item);
            ItemsGrid.SelectedItem = item;
            ItemsGrid.ScrollIntoView(item);
            UpdateStats();
        }

        private void ItemsGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits to the quantity column of a draft are handled. The column is
            // recognised by its header text, so changing that header in XAML turns this handler
            // off.
            if (_inventory == null || string.Equals(_inventory.Status, "Posted", StringComparison.OrdinalIgnoreCase)) return;
            if (e.EditAction != DataGridEditAction.Commit) return;
            InventoryItem item = e.Row.Item as InventoryItem;
            if (item == null) return;
            if (!string.Equals(Convert.ToString(e.Column.Header), "Фактично", StringComparison.Ordinal)) return;
            TextBox editor = e.EditingElement as TextBox;
            if (editor == null) return;
            // Clearing the cell marks the item uncounted again, with both quantity and time set to
            // null, which differs from an explicit 0.
            if (string.IsNullOrWhiteSpace(editor.Text))
            {
                item.ActualQuantity = null;
                item.CountedAt = null;
                _repository.SaveInventoryItem(_inventoryId, item);
                // The recount is queued on the dispatcher, so it runs after this edit-ending
                // handler returns rather than inside it.
                Dispatcher.BeginInvoke((Action)UpdateStats);
                return;
            }
            decimal quantity;
            // Non-numeric or negative input cancels the commit, which keeps the cell editing with
            // the hint shown; nothing is saved.
            if (!TryDecimal(editor.Text, out quantity) || quantity < 0m)
            {
                e.Cancel = true;
                HintText.Text = "Фактична кількість має бути числом 0 або більше.";
                return;
            }
            DateTime now = DateTime.Now;
            item.ActualQuantity = quantity;
            item.CountedAt = now;
            item.ExpectedAtCount = _repository.GetExpectedAt(_inventoryId, item.ProductId, now);
            _repository.SaveInventoryItem(_inventoryId, item);
            Dispatcher.BeginInvoke((Action)UpdateStats);
        }

        internal static bool TryDecimal(string text, out decimal value)
        {
            // Trims the text, strips spaces and turns commas into dots, then parses with the
            // invariant culture. For example "1 234,5" becomes "1234.5" and parses to 1234.5,
            // while "1,234.5" becomes "1.234.5" and fails. Negative numbers parse, and the grid
            // handler rejects them.
            return decimal.TryParse((text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private void UpdateStats()
        {
            // Counts rows with any quantity, including 0, and rows whose HasDifference is true,
            // across all items whatever the filter.
            int counted = _items.Count(x => x.ActualQuantity.HasValue);
            int diff = _items.Count(x => x.HasDifference);
            ProgressText.Text = "Пораховано: " + counted + " / " + _items.Count;
            DifferenceText.Text = "Розбіжностей: " + diff;
        }

        private void SaveDraft()
        {
            // Does nothing, with no message, without count permission or for a posted document;
            // exceptions from saving propagate to the caller.
            if (!_canCount) return;
            if (_inventory == null || string.Equals(_inventory.Status, "Posted", StringComparison.OrdinalIgnoreCase)) return;
            // Pending cell and row edits are committed first so values still in an editor reach
            // the items before the whole list is saved.
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _inventory.Comment = CommentBox.Text;
            _inventory.Items = _items.ToList();
            _repository.SaveInventory(_inventory, _currentUser.Id);
        }

        private void SaveCloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only drafts are saved, and a failed save keeps the window open with the error. Close
            // then triggers Window_OnClosing, which saves the draft again.
            if (_inventory != null && !string.Equals(_inventory.Status, "Posted", StringComparison.OrdinalIgnoreCase))
            {
                try { SaveDraft(); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            Close();
        }

        private void PostButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "inventory.count"))
            {
                MessageBox.Show("Недостатньо прав для проведення інвентаризації.");
                return;
            }
            try
            {
                // Saving first makes PostInventory work from the counts on screen; if saving
                // fails, the catch below reports it before the posting guard is set.
                SaveDraft();
                // Uncounted rows need explicit consent, defaulting to No; posting then covers only
                // the counted rows.
                int uncounted = _items.Count(x => !x.ActualQuantity.HasValue);
                if (uncounted > 0 && MessageBox.Show(this,
                        "Не пораховано товарів: " + uncounted + ".\n\n"
                        + "Вони залишаться без коригування. Провести інвентаризацію лише за порахованими позиціями?",
                        "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                if (_isNegativeStockAuditDraft && MessageBox.Show(this,
                        "Це контрольна інвентаризація від’ємних залишків.\n\n"
                        + "Після проведення для порахованих позицій будуть створені окремі складські коригування. "
                        + "Старі продажі, закупівлі та рухи не переписуються. Перед записом NorvaFen створить перевірену "
                        + "страхову копію.\n\n"
                        + "Ви фізично перерахували внесені позиції та перевірили фактичну кількість?",
                        "Проведення контрольної інвентаризації",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                // The guard is checked after the confirmations, and the button is disabled as well
                // while posting runs.
                if (_postingInventory) return;
                _postingInventory = true;
                PostButton.IsEnabled = false;
                // For audit drafts the backup is made before PostInventory; if it throws, nothing
                // is posted and the catch re-enables posting.
                if (_isNegativeStockAuditDraft)
                    _negativeStockBackup = new BackupService().CreatePreNegativeStockAuditBackup();
                InventoryPostResult result = _repository.PostInventory(_inventoryId, _currentUser.Id);
                MessageBox.Show(this,
                    "Інвентаризацію проведено.\n\n"
                    + "Пораховано: " + result.CountedItems + "\n"
                    + "Скориговано позицій: " + result.CorrectedItems + "\n"
                    + "Не пораховано: " + result.UncountedItems + "\n"
                    + "Загальне коригування кількості: " + result.NetQuantityCorrection.ToString("N3")
                    + (_negativeStockBackup == null
                        ? string.Empty
                        : "\n\nСтрахова копія:\n" + _negativeStockBackup.FilePath),
                    "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
                // Set before completion so the closing handler skips SaveDraft on a document that
                // storage now holds as posted.
                _closingAfterPost = true;
                CompleteDialog(true);
            }
            catch (Exception ex)
            {
                // Failure clears the guard and restores the button so the user can retry.
                _postingInventory = false;
                PostButton.IsEnabled = _canCount;
                MessageBox.Show(this, "Не вдалося провести інвентаризацію.\n\n" + ex.Message,
                    "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CompleteDialog(bool result)
        {
            // Setting DialogResult closes a window opened with ShowDialog. WPF throws
            // InvalidOperationException when the window was not shown modally, and the fallback
            // then just closes it.
            if (_dialogCompletionStarted) return;
            _dialogCompletionStarted = true;
            try { DialogResult = result; }
            catch (InvalidOperationException) { Close(); }
        }

        private void Window_OnClosing(object sender, CancelEventArgs e)
        {
            // Auto-saves each draft on every close, including closing from the title bar; the save
            // is skipped after posting, when nothing loaded, or for posted documents.
            if (_closingAfterPost || _inventory == null || string.Equals(_inventory.Status, "Posted", StringComparison.OrdinalIgnoreCase))
                return;
            try { SaveDraft(); }
            catch (Exception ex)
            {
                // When the auto-save fails the user decides, and the default No cancels the close
                // so unsaved counts are not lost.
                if (MessageBox.Show(this, "Не вдалося автоматично зберегти інвентаризацію:\n\n"
                        + ex.Message + "\n\n"
                        + "Закрити вікно без збереження?", "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    e.Cancel = true;
            }
        }
    }
}
