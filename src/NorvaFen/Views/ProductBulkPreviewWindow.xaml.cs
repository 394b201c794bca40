/*
 * Previews bulk product changes for confirmation: rows fill the grid, a summary counts catalog and
 * stock changes, and Apply is enabled only when some row changes something.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class ProductBulkPreviewWindow : Window
    {
        public ProductBulkPreviewWindow(IReadOnlyList<ProductBulkPreviewRow> rows)
        {
            InitializeComponent();
            var list = (rows ?? Array.Empty<ProductBulkPreviewRow>()).ToList();
            PreviewGrid.ItemsSource = list;
            int cards = list.Count(x => x.CatalogChanged);
            int stocks = list.Count(x => x.StockChanged);
            // A row with both flags counts once, so 5 rows with 2 catalog, 2 stock and 1 of them
            // both give 2 unchanged.
            int unchanged = list.Count - list.Count(x => x.CatalogChanged || x.StockChanged);
            SummaryText.Text = "Вибрано: " + list.Count + " · картки товарів: " + cards + " · складські залишки: " + stocks + (unchanged > 0 ? " · без фактичних змін: " + unchanged : string.Empty);
            ApplyButton.IsEnabled = cards + stocks > 0;
        }

        private void ApplyButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
