/*
 * Loads stock movements for the given product synchronously in the constructor, binds them to the
 * grid and shows how many came back.
 */
using System.Windows;
using NorvaFen.Data;

namespace NorvaFen.Views;

public partial class StockMovementsWindow : Window
{
    public StockMovementsWindow(long? productId, string productName)
    {
        InitializeComponent();
        TitleText.Text = "Рух товару — " + productName;
        var repository = new StockRepository();
        var movements = repository.GetMovements(productId, 1, 1000);
        MovementsGrid.ItemsSource = movements;
        CountText.Text = "Операцій: " + movements.Count;
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
