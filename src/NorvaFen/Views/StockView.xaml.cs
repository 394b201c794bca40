/*
 * Lists stock balances filtered by the search box. The list reloads when the view loads, on
 * refresh, after the product info dialog closes, and 220 ms after the last keystroke. ReloadAsync
 * runs the repository search on a worker thread. It uses _reloadRunning and _reloadPending so only
 * one search runs at a time, and a request that arrives mid-search causes one more pass instead of
 * an overlapping one. Menu items and double-click open movement windows for the selected row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Views;

public partial class StockView : UserControl
{
    private readonly StockRepository _repository = new();
    private readonly User _currentUser;
    private readonly DispatcherTimer _searchTimer;
    /// <summary>
    /// _reloadRunning is true while a ReloadAsync loop is active, and _reloadPending records that
    /// another reload was requested in the meantime.
    /// </summary>
    private bool _reloadRunning;
    private bool _reloadPending;

    public StockView(User currentUser)
    {
        _currentUser = currentUser;
        InitializeComponent();
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // Each Tick stops the timer first, so it fires once per pause in typing.
        _searchTimer.Tick += async (_, _) =>
        {
            _searchTimer.Stop();
            await ReloadAsync();
        };
        // Stopping the timer on Unloaded keeps a pending tick from reloading a view that is no
        // longer shown.
        Unloaded += (_, _) => _searchTimer.Stop();
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        // A second caller only marks a pending reload and returns, and the running loop picks it
        // up.
        if (_reloadRunning) { _reloadPending = true; return; }
        _reloadRunning = true;
        try
        {
            do
            {
                _reloadPending = false;
                var query = SearchBox.Text ?? string.Empty;
                try
                {
                    var balances = await System.Threading.Tasks.Task.Run(() => _repository.SearchBalances(query, 1, 1000));
                    if (!IsLoaded) return;
                    // Results are dropped if another reload was requested or the box text changed
                    // during the search. For example, if the user types 'ab' after a search for
                    // 'a' has started, the loop repeats with the current text.
                    if (_reloadPending || !string.Equals(query, SearchBox.Text ?? string.Empty, StringComparison.Ordinal)) { _reloadPending = true; continue; }
                    StockGrid.ItemsSource = balances;
                    CountText.Text = "Позицій: " + balances.Count;
                    // The total covers only the rows returned, not all stock.
                    ValueText.Text = "Вартість показаного залишку: " + balances.Sum(x => x.InventoryValue).ToString("N2") + " грн";
                }
                catch (Exception exception)
                {
                    if (IsLoaded) MessageBox.Show("Не вдалося завантажити склад.\n\n" + exception.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            } while (_reloadPending && IsLoaded);
        }
        finally { _reloadRunning = false; }
    }

    private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded) return;
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void RefreshButton_OnClick(object sender, RoutedEventArgs e) { _searchTimer.Stop(); await ReloadAsync(); }
    private void SelectedMovementsButton_OnClick(object sender, RoutedEventArgs e) => OpenSelectedMovements();
    private void StockGrid_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenSelectedMovements();

    private void StockGrid_OnPreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A right-click selects the row under the cursor, so the context menu items act on that
        // row rather than on the previous selection.
        if (ItemsControl.ContainerFromElement(StockGrid, e.OriginalSource as DependencyObject) is DataGridRow row) StockGrid.SelectedItem = row.Item;
    }

    private async void ProductInfoMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (StockGrid.SelectedItem is not StockBalance balance) return;
        var window = new ProductInfoWindow(_currentUser, balance.ProductId) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        await ReloadAsync();
    }

    private void MovementsMenuItem_OnClick(object sender, RoutedEventArgs e) => OpenSelectedMovements();

    private void OpenSelectedMovements()
    {
        if (StockGrid.SelectedItem is not StockBalance balance) return;
        var window = new StockMovementsWindow(balance.ProductId, balance.ProductName) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void AllMovementsButton_OnClick(object sender, RoutedEventArgs e)
    {
        var window = new StockMovementsWindow(null, "Усі товари") { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }
}
