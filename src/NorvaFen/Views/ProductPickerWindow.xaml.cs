/*
 * Modal product picker. The user types or scans into a search box, results reload after a short
 * pause, and Enter, a double click or the Select button returns the highlighted product through
 * SelectedProduct with a true dialog result. When opened with a barcode, it first lists only
 * active products with exactly that barcode and can close at once on a single match. Every way of
 * closing goes through CompleteDialog, which acts only on its first call.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class ProductPickerWindow : Window
    {
        private readonly ProductRepository _repository = new ProductRepository();
        /// <summary>
        /// Debounce timer: each keystroke restarts the 180 ms interval, so a search runs only once
        /// typing pauses that long.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        private readonly string _initialBarcode;
        private readonly bool _acceptExactBarcodeSingleSelection;
        /// <summary>
        /// Set by the first CompleteDialog call, so later selects or cancels do nothing (for
        /// example, an Enter arriving after a double click).
        /// </summary>
        private bool _dialogCompletionStarted;

        public Product SelectedProduct { get; private set; }

        public ProductPickerWindow(string initialSearch = null, string initialBarcode = null, bool acceptExactBarcodeSingleSelection = false)
        {
            _initialBarcode = (initialBarcode ?? string.Empty).Trim();
            _acceptExactBarcodeSingleSelection = acceptExactBarcodeSingleSelection;
            InitializeComponent();
            // A non-blank barcode takes precedence over initialSearch. The text is set before the
            // window loads, so the TextChanged handler ignores it and no timed search starts.
            SearchBox.Text = _initialBarcode.Length > 0 ? _initialBarcode : initialSearch ?? string.Empty;
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                Reload();
            };
            Loaded += (s, e) =>
            {
                if (_initialBarcode.Length > 0)
                {
                    // Кілька товарів з одним штрихкодом: показуємо лише їх, один — вибираємо одразу.
                    var variants = _repository.GetProductsByBarcodeExact(_initialBarcode).Where(x => x.IsActive).ToList();
                    // Auto-selection needs both the flag and exactly one active match. With
                    // several matches, or with the flag off, the matches are listed for the user
                    // to choose from.
                    if (_acceptExactBarcodeSingleSelection && variants.Count == 1)
                    {
                        SelectedProduct = variants[0];
                        CompleteDialog(true);
                        return;
                    }
                    if (variants.Count > 0)
                        ProductsGrid.ItemsSource = variants;
                    else
                        Reload();
                }
                else
                    Reload();
                if (ProductsGrid.Items.Count > 0) ProductsGrid.SelectedIndex = 0;
                SearchBox.Focus();
                SearchBox.SelectAll();
            };
            Closed += (s, e) => _timer.Stop();
        }

        private void Reload()
        {
            ProductsGrid.ItemsSource = _repository.SearchAdvanced(new ProductSearchCriteria { AnyText = SearchBox.Text }, 300, true);
        }

        private void SearchBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            _timer.Stop();
            _timer.Start();
        }

        private void SearchBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (ProductsGrid.Items.Count > 0 && ProductsGrid.SelectedIndex < 0) ProductsGrid.SelectedIndex = 0;
                ProductsGrid.Focus();
                if (ProductsGrid.SelectedItem != null) ProductsGrid.ScrollIntoView(ProductsGrid.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // A pending timed search runs immediately, so Enter picks from results for the
                // text just typed rather than from the previous list.
                if (_timer.IsEnabled)
                {
                    _timer.Stop();
                    Reload();
                }
                // Only a single result is picked automatically here; with several rows and none
                // selected, Select does nothing.
                if (ProductsGrid.SelectedItem == null && ProductsGrid.Items.Count == 1) ProductsGrid.SelectedIndex = 0;
                Select();
                e.Handled = true;
            }
        }

        private void ProductsGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                if (ProductsGrid.SelectedItem == null && ProductsGrid.Items.Count > 0) ProductsGrid.SelectedIndex = 0;
                Select();
                e.Handled = true;
            }
        }

        private void SelectButton_OnClick(object sender, RoutedEventArgs e)
        {
            Select();
        }

        private void ProductsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Select();
        }

        private void Select()
        {
            var row = ProductsGrid.SelectedItem as Product;
            if (row == null) return;
            SelectedProduct = row;
            CompleteDialog(true);
        }

        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted) return;
            _dialogCompletionStarted = true;
            _timer.Stop();

            try
            {
                // Setting DialogResult closes a window shown with ShowDialog. For a window shown
                // any other way WPF throws InvalidOperationException, and the window is closed
                // directly instead.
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
