/*
 * Lets the user search for a customer and return one as a dialog result. Typing restarts a short
 * timer, so the repository search runs once after a pause, not on every keystroke. In credit-only
 * mode, a debt-only checkbox is shown and both flags are passed to the search. Enter,
 * double-click, the select button and creating a new customer all end in CompleteDialog, which
 * refetches the chosen customer and sets the result only once.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class CustomerPickerWindow : Window
    {
        private readonly CustomerRepository _repository = new CustomerRepository();
        /// <summary>
        /// This timer debounces typing: each change restarts it, and the search runs only once 180
        /// ms pass with no typing.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        private readonly User _currentUser;
        private readonly bool _creditOnly;
        private bool _dialogCompletionStarted;

        public Customer SelectedCustomer { get; private set; }

        public CustomerPickerWindow(User currentUser, bool creditOnly = false)
        {
            _currentUser = currentUser;
            _creditOnly = creditOnly;
            InitializeComponent();
            DebtOnlyBox.Visibility = _creditOnly ? Visibility.Visible : Visibility.Collapsed;
            DebtOnlyBox.IsChecked = false;
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                Reload();
            };
            Loaded += (s, e) =>
            {
                Reload();
                SearchBox.Focus();
            };
            // The timer is stopped on close, so a pending tick cannot reload a closed window.
            Closed += (s, e) => _timer.Stop();
        }

        private void Reload()
        {
            // The checkbox counts only in credit-only mode; elsewhere it is hidden and ignored.
            bool debtOnly = _creditOnly && DebtOnlyBox.IsChecked == true;
            CustomersGrid.ItemsSource = _repository.SearchForPicker(SearchBox.Text, debtOnly, _creditOnly, debtOnly ? 1000 : 0);
        }

        private void DebtOnlyBox_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
            SearchBox.Focus();
        }

        private void SearchBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Text changes before load are ignored, since the Loaded handler runs the first
            // search.
            if (!IsLoaded) return;
            _timer.Stop();
            _timer.Start();
        }

        private void SearchBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                // Down moves focus from the search box to the grid, selecting the first row if
                // none is selected.
                if (CustomersGrid.Items.Count > 0 && CustomersGrid.SelectedIndex < 0) CustomersGrid.SelectedIndex = 0;
                CustomersGrid.Focus();
                if (CustomersGrid.SelectedItem != null) CustomersGrid.ScrollIntoView(CustomersGrid.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // Enter in the search box picks a row on its own only when exactly one result is
                // shown; otherwise there must already be a selection.
                if (CustomersGrid.SelectedItem == null && CustomersGrid.Items.Count == 1) CustomersGrid.SelectedIndex = 0;
                Select();
                e.Handled = true;
            }
        }

        private void CustomersGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // Enter inside the grid picks the first row when none is selected, whatever the
                // number of rows.
                if (CustomersGrid.SelectedItem == null && CustomersGrid.Items.Count > 0) CustomersGrid.SelectedIndex = 0;
                Select();
                e.Handled = true;
            }
        }

        private void NewButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "customers.edit"))
            {
                return;
            }

            var editor = new CustomerEditWindow(_currentUser) { Owner = this };
            if (editor.ShowDialog().GetValueOrDefault())
            {
                Reload();
                // The new customer is fetched again by the id set during save; in credit-only mode
                // the dialog stays open if that customer has no credit allowed.
                SelectedCustomer = _repository.GetById(editor.Customer.Id);
                if (SelectedCustomer != null && (!_creditOnly || SelectedCustomer.CreditAllowed))
                {
                    CompleteDialog(true);
                }
            }
        }

        private void SelectButton_OnClick(object sender, RoutedEventArgs e)
        {
            Select();
        }

        private void CustomersGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Select();
        }

        private void Select()
        {
            var row = CustomersGrid.SelectedItem as Customer;
            if (row == null) return;
            // If the fresh read returns null, the grid row itself is returned.
            SelectedCustomer = _repository.GetById(row.Id) ?? row;
            CompleteDialog(true);
        }

        private void CompleteDialog(bool result)
        {
            // The flag ensures the dialog result is set once, even if Enter and a double-click
            // both arrive.
            if (_dialogCompletionStarted) return;
            _dialogCompletionStarted = true;
            _timer.Stop();

            try
            {
                // WPF throws InvalidOperationException when DialogResult is set on a window not
                // shown with ShowDialog, so the window then just closes.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(false);
        }
    }
}
