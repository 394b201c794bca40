/*
 * Modal form that asks for a warehouse and an optional comment for a new inventory document. The
 * caller reads WarehouseId and Comment after ShowDialog returns true.
 */
using NorvaFen.Data;
using System.Windows;

namespace NorvaFen.Views
{
    /// <summary>Проста форма створення нового документа інвентаризації.</summary>
    public partial class NewInventoryWindow : Window
    {
        private readonly InventoryRepository _repository = new InventoryRepository();

        /// <summary>
        /// Stays 0 unless Create succeeds with a warehouse selected.
        /// </summary>
        public long WarehouseId { get; private set; }
        public string Comment => CommentBox.Text?.Trim();

        public NewInventoryWindow()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                // Warehouses are loaded when the window opens and the first one is preselected; if
                // there are none, Create shows a prompt instead of closing.
                var warehouses = _repository.GetWarehouses();
                WarehouseBox.ItemsSource = warehouses;
                if (warehouses.Count > 0)
                    WarehouseBox.SelectedIndex = 0;
                WarehouseBox.Focus();
            };
        }

        private void CreateButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(WarehouseBox.SelectedItem is NorvaFen.Models.Warehouse warehouse))
            {
                MessageBox.Show(this, "Оберіть склад.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            WarehouseId = warehouse.Id;
            // Setting DialogResult closes the modal form and makes ShowDialog return true.
            DialogResult = true;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
