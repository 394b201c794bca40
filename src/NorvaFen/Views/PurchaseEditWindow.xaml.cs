/*
 * Dialog that creates a new purchase header. The constructor calls the edit-permission demand
 * before building the UI, then loads suppliers and warehouses and selects the first warehouse.
 * Create first requires a warehouse. It then resolves the supplier from the selection or from
 * typed text: it reuses a matching active supplier, refuses a hidden one, or saves a new supplier
 * when the user may manage suppliers. Finally it builds a Purchase and saves it, and on success
 * the caller reads CreatedPurchase once DialogResult is true.
 */
using System;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PurchaseEditWindow : Window
    {
        private readonly PurchaseRepository _repository = new PurchaseRepository();
        private readonly SupplierRepository _supplierRepository = new SupplierRepository();
        private readonly User _currentUser;

        public Purchase CreatedPurchase { get; private set; }

        public PurchaseEditWindow(User currentUser)
        {
            _currentUser = currentUser;
            PermissionService.Demand(_currentUser, "purchases.edit", "створення закупівлі");
            InitializeComponent();
            // Only users who may manage suppliers can type a free name; everyone else can only
            // pick from the list.
            SupplierBox.IsEditable = PermissionService.Has(_currentUser, "suppliers.manage");
            DocumentDatePicker.SelectedDate = DateTime.Today;
            // The list is loaded with GetAll(true), while the typed-name lookup in
            // CreateButton_OnClick calls GetAll(false) and checks IsActive itself.
            SupplierBox.ItemsSource = _supplierRepository.GetAll(true);
            var warehouses = _repository.GetWarehouses();
            WarehouseBox.ItemsSource = warehouses;
            // With no warehouses the selection stays empty, and Create stops at the warehouse
            // check.
            if (warehouses.Count > 0) WarehouseBox.SelectedIndex = 0;
            Loaded += delegate { SupplierBox.Focus(); };
        }

        private void CreateButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            var warehouse = WarehouseBox.SelectedItem as Warehouse;
            if (warehouse == null)
            {
                ErrorText.Text = "Оберіть склад.";
                WarehouseBox.Focus();
                return;
            }

            var supplier = SupplierBox.SelectedItem as Supplier;
            // A picked item wins; the typed text is looked up only when nothing is selected.
            string typedName = (SupplierBox.Text ?? string.Empty).Trim();
            if (supplier == null && typedName.Length > 0)
            {
                // The comparison ignores case under the current culture and the first match wins,
                // so typing "acme" reuses an existing "ACME".
                foreach (Supplier candidate in _supplierRepository.GetAll(false))
                {
                    if (string.Equals(candidate.Name, typedName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // A match that is inactive stops creation instead of being reused or
                        // duplicated under the same name.
                        if (!candidate.IsActive)
                        {
                            ErrorText.Text = "Цього постачальника приховано. Відновіть його у довіднику «Постачальники», перш ніж створювати нову закупівлю.";
                            SupplierBox.Focus();
                            return;
                        }
                        supplier = candidate;
                        break;
                    }
                }

                if (supplier == null)
                {
                    // Permission is checked again here rather than relying only on the combo being
                    // editable.
                    if (!PermissionService.Has(_currentUser, "suppliers.manage"))
                    {
                        ErrorText.Text = "Оберіть існуючого постачальника. Створення нового постачальника не дозволено для цього користувача.";
                        SupplierBox.Focus();
                        return;
                    }
                    supplier = new Supplier { Name = typedName };
                    // The supplier is saved before the purchase so it has an Id for SupplierId. If
                    // CreatePurchase later throws, this supplier stays saved.
                    _supplierRepository.Save(supplier, _currentUser.Id);
                }
            }

            // With nothing selected and empty text, SupplierId is null and SupplierName is empty,
            // so the purchase has no supplier.
            var purchase = new Purchase
            {
                SupplierId = supplier == null ? (long?)null : supplier.Id,
                SupplierName = supplier?.Name ?? typedName,
                WarehouseId = warehouse.Id,
                WarehouseName = warehouse.Name,
                DocumentNumber = DocumentNumberBox.Text,
                DocumentDate = DocumentDatePicker.SelectedDate ?? DateTime.Today,
                Comment = CommentBox.Text
            };

            try
            {
                _repository.CreatePurchase(purchase, _currentUser.Id);
                CreatedPurchase = purchase;
                // On success DialogResult ends the modal dialog. On an exception the window stays
                // open and shows the message, so the user can retry.
                DialogResult = true;
            }
            catch (Exception exception)
            {
                ErrorText.Text = "Не вдалося створити закупівлю: " + exception.Message;
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
