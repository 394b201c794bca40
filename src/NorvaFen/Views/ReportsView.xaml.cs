/*
 * Shows a sales summary for a chosen date range and one detail grid per tab, fetching both from
 * repositories off the UI thread, and exports the shown grid to a semicolon-separated CSV file.
 * ReloadAsync fills the summary figures and then forces LoadSelectedTabAsync, while tab switches
 * and the dormant-days combo call LoadSelectedTabAsync directly, which can reuse data cached per
 * period and tab. Every load bumps a version counter and rechecks it after each await, so only the
 * newest request writes to the screen. Export rereads the grid's text columns and their binding
 * paths to build the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;
using NorvaFen.Infrastructure;

namespace NorvaFen.Views
{
    public partial class ReportsView : UserControl
    {
        private readonly ReportRepository _reports = new ReportRepository();
        /// <summary>
        /// Checked for the reports.export permission both when the view is built and again on every
        /// export.
        /// </summary>
        private readonly User _currentUser;
        /// <summary>
        /// Set on the first Loaded event, so selection events raised before then are ignored and a
        /// later Loaded after re-attachment does not reload.
        /// </summary>
        private bool _loaded;
        // A newer request makes the results of older ones stale; tab data is cached per period.
        private int _summaryRequestVersion;
        private int _tabRequestVersion;
        /// <summary>
        /// Keys have the form fromTicks|toTicks|tabTag|days; the whole cache is dropped on every
        /// full reload.
        /// </summary>
        private readonly Dictionary<string, object> _tabCache = new Dictionary<string, object>(StringComparer.Ordinal);
        // Loads run one at a time so a slow old request cannot overwrite the selected data.
        private readonly SemaphoreSlim _summaryLoadGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _tabLoadGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Export starts disabled without the reports.export permission; the default period is
        /// today minus six days through today, seven days in all.
        /// </summary>
        public ReportsView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            ExportButton.IsEnabled = PermissionService.Has(_currentUser, "reports.export");
            FromDate.SelectedDate = DateTime.Today.AddDays(-6);
            ToDate.SelectedDate = DateTime.Today;
            Loaded += ReportsView_OnLoaded;
        }

        private async void ReportsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree; only the
            // first time loads data.
            if (_loaded) return;
            _loaded = true;
            await ReloadAsync();
            Focus();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e) => await ReloadAsync();

        private async void ReportsTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as the grids and the dormant
            // combo, so only events raised by the tab control itself switch tabs.
            if (!_loaded || e.Source != ReportsTabs) return;
            await LoadSelectedTabAsync();
        }

        private async void DormantDaysCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This handler can run during InitializeComponent, before the named fields are set,
            // hence the null checks; it refetches only while the dormant tab is shown.
            if (!_loaded || ReportsTabs == null || DormantGrid == null) return;
            var selectedTab = ReportsTabs.SelectedItem as TabItem;
            if (selectedTab != null && string.Equals(Convert.ToString(selectedTab.Tag), "DormantGrid", StringComparison.Ordinal))
            {
                await LoadSelectedTabAsync();
            }
        }

        private async void ReportsView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the tunnelling preview phase, so F5 and Ctrl+E reach this view before the
            // focused child control sees the key.
            if (e.Key == Key.F5) { e.Handled = true; await ReloadAsync(); return; }
            if (e.Key == Key.E && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ExportCurrentGrid();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The period is validated first; if it is invalid an error is shown and the previous
        /// figures stay on screen.
        /// </summary>
        private async Task ReloadAsync()
        {
            DateTime from;
            DateTime to;
            try
            {
                GetPeriod(out from, out to);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося сформувати звіт.\n\n" + ex.Message, "NorvaFen",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Bumping both counters marks any summary or tab load still running as stale, and
            // clearing the cache makes every tab fetch again for the new period.
            int version = ++_summaryRequestVersion;
            _tabRequestVersion++;
            _tabCache.Clear();
            try
            {
                await _summaryLoadGate.WaitAsync();
                ReportSummary s;
                try
                {
                    // Rechecked after waiting for the gate, so a reload overtaken by a newer one
                    // returns without querying; the finally block still releases the gate.
                    if (!IsLoaded || version != _summaryRequestVersion) return;
                    s = await Task.Run(() => _reports.GetSummary(from, to));
                }
                finally
                {
                    _summaryLoadGate.Release();
                }
                // Checked again after the fetch, because a newer reload or unloading the view may
                // have happened while it ran.
                if (!IsLoaded || version != _summaryRequestVersion) return;
                RevenueText.Text = s.NetRevenue.ToString("N2") + " грн";
                CostText.Text = s.NetCost.ToString("N2") + " грн";
                ProfitText.Text = s.GrossProfit.ToString("N2") + " грн";
                MarginText.Text = s.MarginPercent.ToString("N1") + " %";
                ReturnsText.Text = s.Returns.ToString("N2") + " грн";
                // Shown as receipts / returns, e.g. 42 / 3.
                CountText.Text = s.ReceiptCount + " / " + s.ReturnCount;
                AverageText.Text = s.AverageReceipt.ToString("N2") + " грн";
                CashSalesText.Text = s.CashSales.ToString("N2") + " грн";
                CardSalesText.Text = s.CardSales.ToString("N2") + " грн";
                DebtSalesText.Text = s.DebtSales.ToString("N2") + " грн";

                // Force skips the cache lookup, so the selected tab is refetched for the same
                // period as the summary just shown.
                await LoadSelectedTabAsync(force: true);
            }
            catch (Exception ex)
            {
                // Errors from a stale request, or after the view is unloaded, are dropped
                // silently.
                if (IsLoaded && version == _summaryRequestVersion)
                {
                    MessageBox.Show("Не вдалося сформувати звіт.\n\n" + ex.Message, "NorvaFen",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Maps the selected tab's Tag to a grid name, falling back to ProductsGrid when no tab is
        /// selected or the tag is blank, then serves cached data or fetches it off the UI thread.
        /// </summary>
        private async Task LoadSelectedTabAsync(bool force = false)
        {
            DateTime from;
            DateTime to;
            try
            {
                GetPeriod(out from, out to);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося завантажити цей звіт.\n\n" + ex.Message, "NorvaFen",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var selected = ReportsTabs.SelectedItem as TabItem;
            var key = selected == null ? "ProductsGrid" : Convert.ToString(selected.Tag);
            if (string.IsNullOrWhiteSpace(key)) key = "ProductsGrid";
            var dormantDays = GetDormantDays();
            // Dormancy is measured up to midnight at the start of the day after the end date, so
            // the whole end day counts.
            var asOf = (ToDate.SelectedDate ?? DateTime.Today).Date.AddDays(1);
            // The day count joins the key only for the dormant tab, e.g.
            // fromTicks|toTicks|DormantGrid|90; other tabs keep one entry per period whatever the
            // combo shows.
            var cacheKey = from.Ticks + "|" + to.Ticks + "|" + key + "|" + (key == "DormantGrid" ? dormantDays.ToString() : string.Empty);
            object cached;
            if (!force && _tabCache.TryGetValue(cacheKey, out cached))
            {
                ApplyTabData(key, cached);
                return;
            }
            int version = ++_tabRequestVersion;
            try
            {
                await _tabLoadGate.WaitAsync();
                object data;
                try
                {
                    if (!IsLoaded || version != _tabRequestVersion) return;
                    data = await Task.Run(() => LoadTabData(key, from, to, asOf, dormantDays));
                }
                finally
                {
                    _tabLoadGate.Release();
                }
                if (!IsLoaded || version != _tabRequestVersion) return;
                // The user may have switched tabs during the fetch; data for a tab no longer shown
                // is neither cached nor applied.
                var currentTab = ReportsTabs.SelectedItem as TabItem;
                var currentKey = currentTab == null ? "ProductsGrid" : Convert.ToString(currentTab.Tag);
                if (!string.Equals(key, currentKey, StringComparison.Ordinal)) return;
                _tabCache[cacheKey] = data;
                ApplyTabData(key, data);
            }
            catch (Exception ex)
            {
                if (IsLoaded && version == _tabRequestVersion)
                {
                    MessageBox.Show("Не вдалося завантажити цей звіт.\n\n" + ex.Message, "NorvaFen",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it only calls repositories and never touches controls.
        /// Each tag maps to a query with a fixed row cap, any unknown tag gets product sales, and
        /// the stock, customer-debt and supplier-debt queries take no dates.
        /// </summary>
        private object LoadTabData(string key, DateTime from, DateTime to, DateTime asOf, int dormantDays)
        {
            switch (key)
            {
                case "CategoriesGrid": return _reports.GetCategorySales(from, to, 1000);
                case "UsersGrid": return _reports.GetUserSales(from, to, 1000);
                case "PurchasesGrid": return _reports.GetPurchases(from, to, 5000);
                case "StockGrid": return new StockRepository().SearchBalances("", 1L, 5000);
                case "DormantGrid": return _reports.GetDormantProducts(asOf, dormantDays, 5000);
                case "WriteOffGrid": return _reports.GetWriteOffs(from, to, 5000);
                case "DiscrepancyGrid": return _reports.GetPurchaseReconciliationShortages(from, to, 5000);
                case "CashGrid": return _reports.GetCashMovements(from, to, 10000);
                case "DebtGrid": return new CustomerRepository().Search("", true, 5000, null, null);
                case "SupplierDebtGrid": return _reports.GetSupplierDebts(5000);
                case "PricesGrid": return _reports.GetPriceHistory(from, to, 10000);
                default: return _reports.GetProductSales(from, to, 5000);
            }
        }

        /// <summary>
        /// The grid is found by an x:Name equal to the tab tag; a missing grid is left untouched,
        /// and data that is not a sequence leaves the grid empty.
        /// </summary>
        private void ApplyTabData(string key, object data)
        {
            var grid = FindName(key) as DataGrid;
            if (grid != null) grid.ItemsSource = data as System.Collections.IEnumerable;
        }

        /// <summary>
        /// The end date becomes an exclusive bound at the next midnight so the last day is
        /// included; equal dates give a one-day range, and an end before the start throws, which
        /// callers show as an error.
        /// </summary>
        private void GetPeriod(out DateTime from, out DateTime toExclusive)
        {
            from = (FromDate.SelectedDate ?? DateTime.Today).Date;
            var to = (ToDate.SelectedDate ?? DateTime.Today).Date;
            toExclusive = to.AddDays(1);
            if (toExclusive <= from) throw new InvalidOperationException("Кінцева дата не може бути раніше початкової.");
        }

        private int GetDormantDays()
        {
            var item = DormantDaysCombo.SelectedItem as ComboBoxItem;
            int days;
            // With nothing selected or a non-numeric Tag the count falls back to 90.
            return item == null || !int.TryParse(Convert.ToString(item.Tag), out days) ? 90 : days;
        }

        private void ExportButton_OnClick(object sender, RoutedEventArgs e) => ExportCurrentGrid();

        private void ExportCurrentGrid()
        {
            // Permission is rechecked here because Ctrl+E reaches this method even while the
            // export button is disabled.
            if (!PermissionService.Has(_currentUser, "reports.export")) { MessageBox.Show("Недостатньо прав для експорту звітів."); return; }
            try
            {
                var grid = GetSelectedGrid();
                if (grid == null) throw new InvalidOperationException("Для цієї вкладки немає таблиці для експорту.");
                if (grid.Items.Count == 0) { MessageBox.Show("У поточному звіті немає рядків для експорту."); return; }
                var tab = ReportsTabs.SelectedItem as TabItem;
                var reportName = SanitizeFileName(tab == null ? "Звіт" : Convert.ToString(tab.Header));
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Експорт звіту для Excel",
                    Filter = "CSV для Excel (*.csv)|*.csv",
                    FileName = "NorvaFen_" + reportName + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".csv",
                    AddExtension = true, DefaultExt = ".csv"
                };
                // ShowDialog returns false or null when the user cancels; only true goes on to
                // write the file.
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                WriteGridCsv(grid, dialog.FileName);
                MessageBox.Show("Звіт збережено.\n\n" + dialog.FileName, "Експорт завершено",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося експортувати звіт.\n\n" + ex.Message, "NorvaFen",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same tab-Tag-to-grid-name mapping as loading, so export writes whichever grid
        /// the selected tab names.
        /// </summary>
        private DataGrid GetSelectedGrid()
        {
            var selected = ReportsTabs.SelectedItem as TabItem;
            var key = selected == null ? "ProductsGrid" : Convert.ToString(selected.Tag);
            return FindName(key) as DataGrid;
        }

        // Excel opens semicolon-separated Cyrillic CSV reliably on Windows/Ukrainian
        // locales.
        private static void WriteGridCsv(DataGrid grid, string path)
        {
            // Passing true to UTF8Encoding writes a byte-order mark, and the sep=; first line
            // tells Excel which separator the file uses.
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                writer.WriteLine("sep=;");
                bool first = true;
                // Only text columns are exported; other column types are skipped in the header and
                // in every row alike, so the cells stay under their headers.
                foreach (DataGridColumn column in grid.Columns)
                {
                    var textColumn = column as DataGridTextColumn;
                    if (textColumn == null) continue;
                    if (!first) writer.Write(';');
                    writer.Write(Csv(Convert.ToString(textColumn.Header)));
                    first = false;
                }
                writer.WriteLine();
                // Rows come from ItemsSource when it is set, otherwise from Items, and each cell
                // is reread through its column's binding path rather than taken from the rendered
                // cell.
                foreach (object item in grid.ItemsSource ?? grid.Items)
                {
                    first = true;
                    foreach (DataGridColumn column in grid.Columns)
                    {
                        var textColumn = column as DataGridTextColumn;
                        if (textColumn == null) continue;
                        var binding = textColumn.Binding as Binding;
                        var raw = GetBoundValue(item, binding);
                        if (!first) writer.Write(';');
                        writer.Write(Csv(FormatValue(raw, binding)));
                        first = false;
                    }
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Walks a dotted path such as Product.Name one public instance property at a time; a null
        /// step, a missing property or a blank path gives null, which becomes an empty cell, and
        /// indexer paths resolve to null too.
        /// </summary>
        private static object GetBoundValue(object item, Binding binding)
        {
            if (item == null || binding == null || binding.Path == null || string.IsNullOrWhiteSpace(binding.Path.Path)) return null;
            object current = item;
            foreach (var part in binding.Path.Path.Split('.'))
            {
                if (current == null) return null;
                var property = current.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance);
                if (property == null) return null;
                current = property.GetValue(current, null);
            }
            return current;
        }

        /// <summary>
        /// Output depends only on the value's type: dates use dd.MM.yyyy HH:mm, and decimals and
        /// doubles keep up to three fraction digits with the current culture's separator, e.g. 12.5
        /// gives 12,5 under a comma-decimal culture.
        /// </summary>
        private static string FormatValue(object value, Binding binding)
        {
            if (value == null) return string.Empty;
            var date = value as DateTime?;
            if (date.HasValue) return date.Value.ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
            if (value is DateTime) return ((DateTime)value).ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
            if (value is decimal) return ((decimal)value).ToString("0.###", CultureInfo.CurrentCulture);
            if (value is double) return ((double)value).ToString("0.###", CultureInfo.CurrentCulture);
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private static string Csv(string value)
        {
            value = value ?? string.Empty;
            // A field is quoted only when it holds a separator, a quote or a line break, with
            // inner quotes doubled, e.g. Bolt; M6 becomes "Bolt; M6" and 6" nail becomes "6""
            // nail".
            if (value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0) return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Blank headers become Звіт; characters invalid in file names, and spaces, become
        /// underscores, e.g. Cash / flow gives Cash___flow.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            value = string.IsNullOrWhiteSpace(value) ? "Звіт" : value.Trim();
            foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value.Replace(' ', '_');
        }
    }
}
