/*
 * Edits one draft session of a purchase. Items live in an observable collection that drives the
 * grid and the totals. Each add, edit or removal goes through a modal item window or a
 * confirmation and then saves the whole draft right away. Save-and-close, posting and closing the
 * window all go through SaveDraft, with flags that stop a second save on close, overlapping item
 * editors and repeated posting. Posting saves, confirms, optionally builds a supplier settlement,
 * calls PostSession, reloads the session and ends the dialog.
 */
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace NorvaFen.Views
{
    public partial class PurchaseSessionEditWindow : Window
    {
        private readonly PurchaseRepository _repository = new PurchaseRepository();
        private readonly Purchase _purchase;
        private readonly User _currentUser;
        /// <summary>
        /// Read once from the purchases.edit permission in the constructor; every editing path
        /// checks it.
        /// </summary>
        private readonly bool _canEdit;
        private readonly ObservableCollection<PurchaseItem> _items = new ObservableCollection<PurchaseItem>();
        private PurchaseSession _session;
        /// <summary>
        /// Set after an explicit save or a successful post, so Window_OnClosing does not save
        /// again.
        /// </summary>
        private bool _skipClosingSave;
        /// <summary>
        /// Blocks a second PostSession call and item editing while a post runs; it is reset only
        /// when posting fails.
        /// </summary>
        private bool _postingSession;
        /// <summary>
        /// Makes CompleteDialog act once, and stops the item editor from opening once completion
        /// has begun.
        /// </summary>
        private bool _dialogCompletionStarted;
        /// <summary>
        /// Prevents a second item editor from opening while one is shown.
        /// </summary>
        private bool _itemEditorOpen;

        /// <summary>
        /// After posting this is the instance reloaded from the repository, not the one passed in.
        /// </summary>
        public PurchaseSession SavedSession { get { return _session; } }

        public PurchaseSessionEditWindow(Purchase purchase, PurchaseSession session, User currentUser)
        {
            _purchase = purchase ?? throw new ArgumentNullException("purchase");
            _session = session ?? throw new ArgumentNullException("session");
            _currentUser = currentUser ?? throw new ArgumentNullException("currentUser");
            InitializeComponent();

            _canEdit = PermissionService.Has(_currentUser, "purchases.edit");
            AddItemButton.IsEnabled = _canEdit;
            EditItemButton.IsEnabled = _canEdit;
            RemoveItemButton.IsEnabled = _canEdit;
            SaveAndCloseButton.IsEnabled = _canEdit;
            // Posting needs both the edit and the post permission.
            PostButton.IsEnabled = _canEdit && PermissionService.Has(_currentUser, "purchases.post");
            SessionDatePicker.IsEnabled = _canEdit;
            CommentBox.IsReadOnly = !_canEdit;
            // Rows are never edited inline; changes go only through the item window.
            ItemsGrid.IsReadOnly = true;

            ItemsGrid.DataContext = _items;
            // A session whose date is DateTime.MinValue shows today instead.
            SessionDatePicker.SelectedDate = _session.SessionDate == DateTime.MinValue ? DateTime.Today : _session.SessionDate;
            CommentBox.Text = _session.Comment ?? string.Empty;
            TitleText.Text = _session.Number + " · сесія закупівлі";
            PurchaseInfoText.Text =
                "Закупівля: " + purchase.Number +
                "   •   Постачальник: " + (string.IsNullOrWhiteSpace(purchase.SupplierName) ? "—" : purchase.SupplierName) +
                "   •   Склад: " + (string.IsNullOrWhiteSpace(purchase.WarehouseName) ? "—" : purchase.WarehouseName) +
                (string.IsNullOrWhiteSpace(purchase.DocumentNumber) ? string.Empty : "   •   Накладна: " + purchase.DocumentNumber);

            // Null Items is treated as empty. Items are copied before the change handler is
            // attached, and the explicit call below fills the totals.
            foreach (PurchaseItem item in _session.Items ?? Enumerable.Empty<PurchaseItem>()) _items.Add(item);
            // This fires only on add, remove or replace. A property change on an existing item,
            // such as a merged quantity, raises no event, which is why OpenItemEditor recalculates
            // itself.
            _items.CollectionChanged += delegate { RecalculateTotals(); };
            RecalculateTotals();
            Closing += Window_OnClosing;
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // This checks the permission at key time rather than _canEdit; OpenItemEditor checks
            // _canEdit as well.
            if (!PermissionService.Has(_currentUser, "purchases.edit")) return;
            if (e.Key != Key.Space) return;
            IInputElement focused = Keyboard.FocusedElement;
            // Space opens a new item only when focus is not in a control where Space already means
            // something.
            if (focused is System.Windows.Controls.Primitives.TextBoxBase) return;
            if (focused is System.Windows.Controls.ComboBox) return;
            if (focused is System.Windows.Controls.Button) return;
            if (focused is System.Windows.Controls.DatePicker) return;

            e.Handled = true;
            OpenItemEditor(null);
        }

        private void AddProductButton_OnClick(object sender, RoutedEventArgs e) { OpenItemEditor(null); }
        private void EditItemButton_OnClick(object sender, RoutedEventArgs e) { OpenSelectedItem(); }
        private void ItemsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) { OpenSelectedItem(); }

        private void OpenSelectedItem()
        {
            if (!_canEdit) return;
            var selected = ItemsGrid.SelectedItem as PurchaseItem;
            if (selected != null) OpenItemEditor(selected);
        }

        private void OpenItemEditor(PurchaseItem source)
        {
            if (!_canEdit) return;
            // Refuses while an editor is open, a post is running or the dialog is completing.
            if (_itemEditorOpen || _postingSession || _dialogCompletionStarted) return;
            ErrorText.Text = string.Empty;
            SaveStateText.Text = string.Empty;

            PurchaseSessionItemWindow itemWindow = null;
            try
            {
                // The flag is cleared in finally, even if creating or showing the window throws. A
                // cancel or a null result changes nothing and returns focus to the grid.
                _itemEditorOpen = true;
                itemWindow = new PurchaseSessionItemWindow(_currentUser, source) { Owner = this };
                if (itemWindow.ShowDialog() != true || itemWindow.ResultItem == null) { ItemsGrid.Focus(); return; }
            }
            finally { _itemEditorOpen = false; }

            PurchaseItem result = itemWindow.ResultItem;
            if (source == null)
            {
                // Matching rule: an item with ProductId > 0 matches by id. An item without an id
                // matches another id-less item by a non-blank InternalCode, ignoring case. For
                // example, adding 3 of a product already present with 5 leaves one line of 8.
                PurchaseItem existing = _items.FirstOrDefault(x =>
                    (result.ProductId > 0 && x.ProductId == result.ProductId) ||
                    (result.ProductId <= 0 && x.ProductId <= 0 &&
                     !string.IsNullOrWhiteSpace(result.InternalCode) &&
                     string.Equals(x.InternalCode, result.InternalCode, StringComparison.OrdinalIgnoreCase)));
                if (existing != null)
                {
                    // On a merge the quantity is summed, while prices, stock figures and barcodes
                    // are replaced by the newly entered values.
                    existing.Quantity += result.Quantity;
                    existing.UnitCost = result.UnitCost;
                    existing.RetailPrice = result.RetailPrice;
                    existing.MarkupPercent = result.MarkupPercent;
                    existing.CurrentRetailPrice = result.CurrentRetailPrice;
                    existing.BookStockQuantity = result.BookStockQuantity;
                    existing.ActualStockQuantity = result.ActualStockQuantity;
                    existing.Barcodes = result.Barcodes ?? new System.Collections.Generic.List<string>();
                    // Barcode becomes the first barcode in the list, or the result's single
                    // Barcode when the list is empty.
                    existing.Barcode = existing.Barcodes.FirstOrDefault() ?? result.Barcode;
                    SaveStateText.Text = "Товар уже був у сесії — кількість збільшено.";
                }
                else _items.Add(result);
            }
            else
            {
                // Editing uses the same matching rule but skips the edited line itself. A
                // collision is refused rather than merged.
                PurchaseItem duplicate = _items.FirstOrDefault(x =>
                    !object.ReferenceEquals(x, source) &&
                    ((result.ProductId > 0 && x.ProductId == result.ProductId) ||
                     (result.ProductId <= 0 && x.ProductId <= 0 &&
                      !string.IsNullOrWhiteSpace(result.InternalCode) &&
                      string.Equals(x.InternalCode, result.InternalCode, StringComparison.OrdinalIgnoreCase))));
                if (duplicate != null)
                {
                    ErrorText.Text = "Такий товар уже є в іншій позиції цієї сесії. Змініть кількість у наявній позиції або видаліть одну з них.";
                    ItemsGrid.SelectedItem = source;
                    ItemsGrid.Focus();
                    return;
                }
                int index = _items.IndexOf(source);
                // The line is replaced at the same index, which keeps the order and raises a
                // Replace change.
                if (index >= 0) _items[index] = result;
            }

            // Needed for the merge case, where no collection event fires.
            RecalculateTotals();
            // Every change is saved as a draft at once.
            SaveDraft(true);
            ItemsGrid.Focus();
        }

        private void RemoveItemButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_canEdit) return;
            var selected = ItemsGrid.SelectedItem as PurchaseItem;
            if (selected == null) return;
            if (MessageBox.Show("Видалити позицію «" + selected.ProductName + "» із чернетки сесії?", "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _items.Remove(selected);
            RecalculateTotals();
            SaveDraft(true);
            ItemsGrid.Focus();
        }

        /// <summary>
        /// Copies the date, comment, Draft status and a snapshot list of the items into _session,
        /// then saves. It returns false without saving when the user cannot edit, or with a message
        /// when the repository throws. _session keeps the copied values even when the save fails,
        /// and callers stop on false.
        /// </summary>
        private bool SaveDraft(bool showSuccess)
        {
            if (!_canEdit) return false;
            ErrorText.Text = string.Empty;
            try
            {
                _session.SessionDate = SessionDatePicker.SelectedDate ?? DateTime.Today;
                _session.Comment = CommentBox.Text;
                _session.Status = "Draft";
                _session.Items = _items.ToList();
                _repository.SaveDraftSession(_session, _currentUser.Id);
                if (showSuccess) SaveStateText.Text = "Збережено · можна закрити сесію і повернутися пізніше.";
                return true;
            }
            catch (Exception exception)
            {
                ErrorText.Text = "Не вдалося зберегти чернетку: " + exception.Message;
                SaveStateText.Text = string.Empty;
                return false;
            }
        }

        private void RecalculateTotals()
        {
            // Sums each item's LineTotal and RetailLineTotal, formatted with N2.
            TotalCostText.Text = _items.Sum(x => x.LineTotal).ToString("N2") + " грн";
            TotalRetailText.Text = _items.Sum(x => x.RetailLineTotal).ToString("N2") + " грн";
        }

        private void SaveAndCloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!SaveDraft(false)) return;
            // Set before ending the dialog, because setting DialogResult triggers Closing, which
            // would otherwise save again.
            _skipClosingSave = true;
            CompleteDialog(true);
        }

        private void PostButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "purchases.post"))
            {
                MessageBox.Show("Недостатньо прав для проведення сесії.");
                return;
            }
            ErrorText.Text = string.Empty;
            // An empty session cannot be posted.
            if (_items.Count == 0)
            {
                ErrorText.Text = "Додайте хоча б один товар.";
                return;
            }
            // The draft is saved before confirming, so the posted data matches the screen. If the
            // user declines, the saved draft remains.
            if (!SaveDraft(false)) return;
            if (MessageBox.Show(
                    "Провести сесію " + _session.Number + "?\n\nПісля проведення нові товари будуть створені в загальній базі, а всі позиції будуть зараховані на склад. Поки сесія проведена, редагування заблоковане; після безпечного розпроведення її можна змінити та провести повторно.",
                    "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                SupplierSettlement settlement = null;
                // A settlement is built only for a purchase with a supplier; otherwise null is
                // passed to PostSession.
                if (_purchase.SupplierId.HasValue)
                {
                    // decimal.Round defaults to banker's rounding: line totals of 10.005 and 2.10
                    // sum to 12.105, which rounds to 12.10.
                    var total = decimal.Round(_items.Sum(x => x.LineTotal), 2);
                    string supplierName = string.IsNullOrWhiteSpace(_purchase.SupplierName) ? "Постачальник" : _purchase.SupplierName;
                    // No is the default button. Yes opens the settlement window, and cancelling
                    // that window abandons posting, leaving the saved draft.
                    if (MessageBox.Show(
                            "Розрахуватися з постачальником з каси?\n\nТак — NorvaFen вилучить оплату з поточної касової зміни.\nНі — чек буде вважатися повністю оплаченим з іншого джерела, а каса не зміниться.",
                            "NorvaFen · " + supplierName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        var settlementWindow = new SupplierSettlementWindow(_purchase.SupplierId.Value, supplierName, total) { Owner = this };
                        if (settlementWindow.ShowDialog() != true) return;
                        settlement = settlementWindow.Settlement;
                    }
                    else
                    {
                        // No records the full total as paid by the External method, with the fixed
                        // register id shown.
                        settlement = new SupplierSettlement { SupplierId = _purchase.SupplierId.Value, Amount = total, PaymentMethod = "External", Comment = "Оплачено з іншого джерела під час проведення сесії.", CashRegisterId = 1 };
                    }
                }

                // This check sits after both dialogs and just before the repository call.
                if (_postingSession) return;

                _postingSession = true;
                PostButton.IsEnabled = false;

                _repository.PostSession(_session.Id, _currentUser.Id, settlement);
                // Reloads the session so SavedSession reflects its state after posting.
                _session = _repository.GetSessionById(_session.Id);
                _skipClosingSave = true;
                MessageBox.Show(
                    "Сесію " + _session.Number + " проведено.\n\nТовари додані в базу та на склад.",
                    "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
                CompleteDialog(true);
            }
            catch (Exception exception)
            {
                // Resets the flag and re-enables Post from the current permission so the user can
                // retry.
                _postingSession = false;
                PostButton.IsEnabled = PermissionService.Has(_currentUser, "purchases.post");
                ErrorText.Text = "Не вдалося провести сесію. Жодних складських змін не виконано: " + exception.Message;
            }
        }

        /// <summary>
        /// Sets DialogResult only once. If the window was not shown as a dialog, setting
        /// DialogResult throws InvalidOperationException, so it falls back to Close.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted) return;
            _dialogCompletionStarted = true;
            try { DialogResult = result; }
            catch (InvalidOperationException) { Close(); }
        }

        /// <summary>
        /// Autosaves a Draft session on any other close, such as the title-bar button. If that save
        /// fails, the close is cancelled so the error shows and edits are kept. Nothing is saved
        /// after an explicit save or post, without edit rights, or when the status is not Draft.
        /// </summary>
        private void Window_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_skipClosingSave || !_canEdit || _session == null ||
                !string.Equals(_session.Status, "Draft", StringComparison.OrdinalIgnoreCase)) return;
            if (!SaveDraft(false)) e.Cancel = true;
        }
    }
}
