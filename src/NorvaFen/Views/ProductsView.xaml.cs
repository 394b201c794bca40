/*
 * Shows a searchable product grid for the current user, enables editing and category controls
 * according to permission checks, and loads rows from the repository off the UI thread. Typing
 * restarts a 250 ms timer, and its tick calls ReloadAsync. ReloadAsync uses two flags so that only
 * one search runs at a time and the latest query wins. Dialog handlers reload the grid after the
 * dialog closes; add and edit reload only when the dialog reports success. The info, movements,
 * edit and delete actions act on the selected row.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class ProductsView : UserControl
    {
        private readonly User _currentUser;
        private readonly ProductRepository _repository = new ProductRepository();
        /// <summary>
        /// Debounce timer: it is restarted on every keystroke, so a search starts only after 250 ms
        /// with no typing.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;

        /// <summary>
        /// _reloadRunning marks a ReloadAsync loop in progress; _reloadPending records a request
        /// made meanwhile, so the running loop repeats instead of starting a second overlapping
        /// search.
        /// </summary>
        private bool _reloadRunning;
        private bool _reloadPending;

        public ProductsView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();

            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // The timer stops before reloading so one pause in typing yields one reload; Unloaded
            // stops it so no tick fires for a view that is gone.
            _searchTimer.Tick += async (s, e) => { _searchTimer.Stop(); await ReloadAsync(); };
            Unloaded += (s, e) => _searchTimer.Stop();

            // Several handlers below repeat these permission checks before opening their dialogs.
            var canEdit = PermissionService.Has(_currentUser, "products.edit");
            AddProductButton.IsEnabled = canEdit;
            EditProductButton.IsEnabled = canEdit;
            DeleteProductButton.IsEnabled = canEdit;
            EditProductMenuItem.IsEnabled = canEdit;
            BulkEditButton.IsEnabled = canEdit;
            BulkEditMenuItem.IsEnabled = canEdit;
            CategoriesButton.IsEnabled = PermissionService.Has(_currentUser, "categories.manage");

            // The first load waits for Loaded because ReloadAsync drops results and the text
            // handler ignores input while IsLoaded is false.
            Loaded += async (s, e) =>
            {
                await ReloadAsync();
                SearchBox.Focus();
            };
        }

        /// <summary>
        /// Example: a search for "ab" is running when the text becomes "abc"; the timer's call only
        /// sets _reloadPending, the "ab" results are discarded, and the loop reruns with "abc".
        /// </summary>
        private async Task ReloadAsync()
        {
            if (_reloadRunning)
            {
                _reloadPending = true;
                return;
            }

            _reloadRunning = true;
            try
            {
                do
                {
                    _reloadPending = false;
                    // The query is captured before the await so it can be compared with the box
                    // text once the results arrive.
                    var query = SearchBox.Text ?? string.Empty;
                    try
                    {
                        // The search runs on the thread pool, capped at 500 rows; the continuation
                        // resumes on the UI thread, so the grid can be set directly.
                        var products = await Task.Run(() => _repository.Search(query, 500));
                        // If the view unloaded during the search, the results are dropped; the
                        // finally block still clears _reloadRunning.
                        if (!IsLoaded) return;
                        // The results are stale, so continue jumps to the loop condition, which
                        // sees _reloadPending and searches again with the current text.
                        if (_reloadPending || !string.Equals(query, SearchBox.Text ?? string.Empty, StringComparison.Ordinal))
                        {
                            _reloadPending = true;
                            continue;
                        }
                        ProductsGrid.ItemsSource = products;
                        // A count of 500 means the cap was reached, so the label warns that the
                        // list may be cut short.
                        CountText.Text = "Показано: " + products.Count + (products.Count >= 500 ? " (ліміт 500)" : string.Empty);
                        // Only the shown rows are summed: 3 units at 12.50 plus 2 at 4.00 give
                        // 45.50.
                        InventoryValueText.Text = "Вартість показаного залишку: " + products.Sum(x => x.StockQuantity * x.PurchasePrice).ToString("N2") + " грн";
                    }
                    catch (Exception ex)
                    {
                        // After an error, the loop still repeats if another reload was requested
                        // meanwhile.
                        if (IsLoaded) MessageBox.Show("Не вдалося завантажити товари.\n\n" + ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                } while (_reloadPending && IsLoaded);
            }
            finally
            {
                // Cleared in finally so an exception or an early return cannot block every later
                // reload.
                _reloadRunning = false;
            }
        }

        private Product SelectedProduct => ProductsGrid.SelectedItem as Product;

        private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes before Loaded, such as during initialization, do not start the timer.
            if (!IsLoaded) return;
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        private async void AddButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new ProductEditWindow(_currentUser, null) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true) await ReloadAsync();
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            EditSelected();
        }

        private void ProductsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditSelected();
        }

        private void ProductsGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks from the clicked element up to its row so a right-click selects that row
            // before a context-menu item reads SelectedProduct; clicks outside any row leave the
            // selection as it was.
            var row = ItemsControl.ContainerFromElement(ProductsGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            if (row != null) ProductsGrid.SelectedItem = row.Item;
        }

        private void ProductInfoMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            OpenProductInfo();
        }

        private async void OpenProductInfo()
        {
            var product = SelectedProduct;
            if (product == null) return;

            // The grid reloads after the info window closes, whatever its result.
            new ProductInfoWindow(_currentUser, product.Id) { Owner = Window.GetWindow(this) }.ShowDialog();
            await ReloadAsync();
        }

        private void ProductMovementsMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedMovements();
        }

        private void SelectedMovementsButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedMovements();
        }

        private void OpenSelectedMovements()
        {
            var product = SelectedProduct;
            if (product == null) return;
            new StockMovementsWindow(product.Id, product.Name) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void AllMovementsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A null product id paired with an all-products title opens the movements of every
            // product.
            new StockMovementsWindow(null, "Усі товари") { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void EditProductMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            EditSelected();
        }

        private async void EditSelected()
        {
            // Users without edit permission get the read-only info window, so double-click and the
            // edit actions still open something.
            if (!PermissionService.Has(_currentUser, "products.edit"))
            {
                OpenProductInfo();
                return;
            }
            var product = SelectedProduct;
            if (product == null) return;
            // Грід лише для показу — редагується свіжа копія з БД.
            var fresh = _repository.GetById(product.Id);
            var window = new ProductEditWindow(_currentUser, fresh) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true) await ReloadAsync();
        }

        private async void CategoriesButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "categories.manage")) return;
            new CategoriesWindow(_currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
            await ReloadAsync();
        }

        private async void BulkEditButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "products.edit")) return;
            new ProductBulkEditWindow(_currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
            await ReloadAsync();
        }

        private async void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            var product = SelectedProduct;
            if (product == null) return;

            var answer = MessageBox.Show(
                "Видалити товар «" + product.Name + "»?\n\n" +
                "У майбутніх версіях товари з історією руху видалятися не будуть — лише архівуватися.",
                "Підтвердження", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;

            try
            {
                // The current user's id is passed along with the product id.
                _repository.Delete(product.Id, _currentUser.Id);
                await ReloadAsync();
            }
            catch (SqliteException ex)
            {
                // Any SqliteException here is reported as the product still being referenced
                // elsewhere, and the user is advised to deactivate it; the grid is not reloaded.
                MessageBox.Show(
                    "Товар не можна видалити, бо на нього вже посилаються інші дані. Зробіть його неактивним.\n\n" + ex.Message,
                    "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
