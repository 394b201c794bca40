/*
 * Lists suppliers in a grid and shows the purchases and payments of the selected supplier,
 * refreshing those detail grids on every selection change. The new, edit and pay actions open
 * modal dialogs owned by this window. After a dialog confirms, Reload rebuilds the list and
 * reselects the affected supplier by Id, so the user keeps their place. All data goes through one
 * SupplierRepository instance held for the window's lifetime.
 */
using NorvaFen.Data;
using NorvaFen.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorvaFen.Views
{
    public partial class SuppliersWindow : Window
    {
        private readonly User _user;
        private readonly SupplierRepository _repo = new SupplierRepository();

        public SuppliersWindow(User user)
        {
            _user = user;
            // The permission check runs before InitializeComponent, so if it throws, the window
            // fails before any controls are built.
            NorvaFen.Security.PermissionService.Demand(_user, "suppliers.manage", "керування постачальниками та розрахунками");
            InitializeComponent();
            Loaded += (s, e) => Reload();
        }

        private Supplier Selected => SuppliersGrid.SelectedItem as Supplier;

        /// <summary>
        /// Rows are matched by Id rather than by reference, because each call returns new Supplier
        /// objects. With no match or no Id, the first row is selected. ReloadDetails is then called
        /// directly, so the detail grids are refreshed, or cleared on an empty list, even if no
        /// selection change event fires.
        /// </summary>
        private void Reload(long? id = null)
        {
            var rows = _repo.GetAll(false);
            SuppliersGrid.ItemsSource = rows;
            if (id.HasValue)
            {
                foreach (Supplier s in rows)
                {
                    if (s.Id == id.Value)
                    {
                        SuppliersGrid.SelectedItem = s;
                        break;
                    }
                }
            }
            if (SuppliersGrid.SelectedItem == null && rows.Count > 0)
                SuppliersGrid.SelectedIndex = 0;
            ReloadDetails();
        }

        private void ReloadDetails()
        {
            Supplier s = Selected;
            if (s == null)
            {
                PurchasesGrid.ItemsSource = null;
                PaymentsGrid.ItemsSource = null;
                return;
            }
            PurchasesGrid.ItemsSource = _repo.GetPurchases(s.Id, 500);
            PaymentsGrid.ItemsSource = _repo.GetPayments(s.Id, 500);
        }

        private void SuppliersGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ReloadDetails();
        }

        private void SuppliersGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditButton_OnClick(sender, e);
        }

        private void NewButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new SupplierEditWindow(_user, null) { Owner = this };
            if (dlg.ShowDialog() == true)
                Reload(dlg.Supplier.Id);
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;
            // The dialog gets a supplier fetched again by Id, not the grid row object.
            Supplier full = _repo.GetById(Selected.Id);
            var dlg = new SupplierEditWindow(_user, full) { Owner = this };
            if (dlg.ShowDialog() == true)
                Reload(dlg.Supplier.Id);
        }

        private void PayButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Selected == null)
            {
                MessageBox.Show("Оберіть постачальника.");
                return;
            }
            Supplier supplier = _repo.GetById(Selected.Id);
            var dlg = new SupplierPaymentWindow(supplier) { Owner = this };
            if (dlg.ShowDialog() != true)
                return;

            // The list reloads only after AddPayment succeeds. Any exception is shown as an error
            // message and the grids stay as they were.
            try
            {
                _repo.AddPayment(supplier.Id, dlg.Amount, dlg.PaymentMethod,
                    dlg.Comment, _user.Id, 1, null);
                Reload(supplier.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
