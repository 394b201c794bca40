/*
 * Shows the sales made beyond available stock within a period chosen in DaysBox, and re-reads the
 * log whenever the period changes after the window has loaded.
 */
using System;
using System.Windows;
using NorvaFen.Data;

namespace NorvaFen.Views
{
    /// <summary>Журнал продажів понад залишок за вибраний період.</summary>
    public partial class NegativeStockIncidentsWindow : Window
    {
        private readonly NegativeStockControlRepository _repository = new NegativeStockControlRepository();

        public NegativeStockIncidentsWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => Reload();
        }

        private int SelectedDays()
        {
            // The period comes from the selected item's Tag. If nothing is selected, the Tag is
            // missing, or the Tag is not numeric, it falls back to 30 days; for example, Tag "7"
            // gives 7 and an empty string gives 30.
            var text = System.Convert.ToString((DaysBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag);
            return int.TryParse(text, out var days) ? days : 30;
        }

        private void Reload()
        {
            try
            {
                var data = _repository.GetRecentIncidents(SelectedDays(), 500);
                IncidentsGrid.ItemsSource = data;
                // The count is the number of rows the repository returned for this call.
                StatusText.Text = "Операцій за вибраний період: " + data.Count + ".";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося прочитати журнал: " + ex.Message;
            }
        }

        private void DaysBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsLoaded) Reload();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
    }
}
