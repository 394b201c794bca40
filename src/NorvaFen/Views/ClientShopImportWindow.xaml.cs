/*
 * Imports data from a Client-Shop Firebird backup in two stages. Analyze restores and inspects the
 * chosen file on a worker thread and keeps the resulting preview. Import then runs the service's
 * Import on that preview with the checked options, sending progress back through the dispatcher.
 * The _busy flag, set by SetBusy around both stages, stops browsing, analysis, import, F5, Escape
 * and closing while work runs. ReplacePreview controls the preview's lifetime: whenever a preview
 * is replaced or dropped, including on close, the service is asked to clean up its prepared
 * source.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class ClientShopImportWindow : Window
    {
        private readonly ClientShopImportService _service = new ClientShopImportService();
        private readonly User _currentUser;
        private ClientShopImportPreview _preview;
        private bool _busy;

        public ClientShopImportWindow(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // This check runs after InitializeComponent and throws UnauthorizedAccessException, so
            // whoever opens the window must handle a refused user.
            if (!PermissionService.Has(_currentUser, "migration.clientshop"))
                throw new UnauthorizedAccessException("Немає права на імпорт Client-Shop.");
            Loaded += ClientShopImportWindow_OnLoaded;
            Closing += ClientShopImportWindow_OnClosing;
            PreviewKeyDown += ClientShopImportWindow_OnPreviewKeyDown;
        }

        private void ClientShopImportWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            GbakPathTextBox.Text = _service.FindGbak(null) ?? string.Empty;
            // A password is filled in only when the box is still empty.
            if (string.IsNullOrEmpty(FirebirdPasswordBox.Password))
                FirebirdPasswordBox.Password = "masterkey";
            ReloadRuns();
            SourcePathTextBox.Focus();
        }

        private void ReloadRuns()
        {
            // Any failure to read run history clears the grid instead of breaking the window.
            try { RunsGrid.ItemsSource = _service.GetRuns(30); }
            catch { RunsGrid.ItemsSource = null; }
        }

        private void BrowseSourceButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var dialog = new OpenFileDialog
            {
                Title = "Виберіть резервну копію Client-Shop",
                Filter = "Client-Shop / Firebird (*.gbk;*.fbk;*.zup;*.fdb)|*.gbk;*.fbk;*.zup;*.fdb|Усі файли (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) != true) return;
            // A new file makes the old preview, and its prepared source, obsolete. Import stays
            // disabled until the new file is analyzed.
            ReplacePreview(null);
            SourcePathTextBox.Text = dialog.FileName;
            PreviewSummaryText.Text = "Файл вибрано. Натисніть «Проаналізувати».";
            PreviewDetailsText.Text = new FileInfo(dialog.FileName).Length.ToString("N0") + " байт";
            ImportButton.IsEnabled = false;
        }

        private void BrowseGbakButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var dialog = new OpenFileDialog
            {
                Title = "Вкажіть gbak.exe",
                Filter = "Firebird gbak (gbak.exe)|gbak.exe|EXE (*.exe)|*.exe"
            };
            if (dialog.ShowDialog(this) == true) GbakPathTextBox.Text = dialog.FileName;
        }

        private async void AnalyzeButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var source = (SourcePathTextBox.Text ?? string.Empty).Trim();
            // Analysis needs an existing file. A missing path stops here, before the busy state is
            // set.
            if (!File.Exists(source))
            {
                MessageBox.Show(this, "Спочатку виберіть файл Client-Shop.", "Перенесення",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SetBusy(true, "Відновлюю та перевіряю базу Client-Shop...", 8);
            try
            {
                // Control values are read on the UI thread before Task.Run, because the worker
                // thread must not touch WPF controls.
                var gbak = (GbakPathTextBox.Text ?? string.Empty).Trim();
                var user = (FirebirdUserTextBox.Text ?? string.Empty).Trim();
                var password = FirebirdPasswordBox.Password;
                var preview = await Task.Run(() =>
                    _service.Analyze(source, gbak, user, password));
                // Replacing the preview also cleans up the previous one if it was a different
                // object.
                ReplacePreview(preview);
                // When the preview reports a gbak path, that path replaces the text box value.
                if (!string.IsNullOrWhiteSpace(preview.GbakPath)) GbakPathTextBox.Text = preview.GbakPath;
                PreviewSummaryText.Text = preview.Summary;
                // When there is no purchase or sale date, the null-conditional falls through to a
                // dash.
                PreviewDetailsText.Text =
                    "Штрихкодів: " + preview.BarcodeCount.ToString("N0") +
                    " · товарів із ненульовим залишком: " + preview.ProductWithStockCount.ToString("N0") +
                    " · позицій у чеках: " + preview.SaleItemCount.ToString("N0") +
                    " · позитивний борг клієнтів: " + preview.TotalPositiveCustomerDebt.ToString("N2") + " грн\n" +
                    "Останній прихід: " + (preview.LatestPurchaseAt?.ToString("dd.MM.yyyy HH:mm") ?? "—") +
                    " · останній продаж: " + (preview.LatestSaleAt?.ToString("dd.MM.yyyy HH:mm") ?? "—");
                StatusText.Text = "База Client-Shop перевірена. Можна починати синхронізацію.";
                ProgressBar.Value = 100;
                ImportButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // On failure any earlier preview is dropped as well, so Import cannot run against
                // a file that failed analysis.
                ReplacePreview(null);
                StatusText.Text = "Не вдалося проаналізувати файл.";
                ProgressBar.Value = 0;
                MessageBox.Show(this, "Не вдалося відкрити базу Client-Shop.\n\n" + ex.Message,
                    "Перенесення", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { SetBusy(false); }
        }

        private async void ImportButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Import needs a preview from a successful analysis.
            if (_busy || _preview == null) return;
            var options = ReadOptions();
            // Stock, purchases, prices and sales all depend on products, and debts depend on
            // clients. For example, Sales checked with Catalogs unchecked shows the warning and
            // nothing is imported.
            if (!options.ImportCatalogs &&
                (options.ImportCurrentStock || options.ImportPurchaseHistory ||
                 options.ImportPriceHistory || options.ImportSalesHistory))
            {
                MessageBox.Show(this,
                    "Для залишків, закупівель, цін або продажів потрібно також переносити товари.",
                    "Перенесення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!options.ImportCounterparties && options.ImportCurrentCustomerDebt)
            {
                MessageBox.Show(this, "Для перенесення боргів потрібно також переносити клієнтів.",
                    "Перенесення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var confirmation =
                "Почати синхронізацію з Client-Shop?\n\n" +
                "Перед змінами NorvaFen автоматично створить PRE_IMPORT резервну копію. " +
                "Уже імпортовані записи будуть оновлені за ID Client-Shop, а нові — додані.";
            if (options.ImportSalesHistory)
                confirmation += "\n\nУвімкнена повна історія продажів. На великій базі це може тривати кілька хвилин.";
            // No is the default button, so pressing Enter on the prompt does not start the sync.
            if (MessageBox.Show(this, confirmation, "Синхронізація Client-Shop",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            SetBusy(true, "Підготовка імпорту...", 1);
            try
            {
                var user = (FirebirdUserTextBox.Text ?? string.Empty).Trim();
                var password = FirebirdPasswordBox.Password;
                // The service calls this from the worker thread. BeginInvoke queues the UI update
                // without waiting, and the value is clamped to 0..100, so 140 shows as 100 and -5
                // as 0.
                Action<string, int> progress = (text, value) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    StatusText.Text = text;
                    ProgressBar.Value = Math.Max(0, Math.Min(100, value));
                }));
                // _preview is read inside the worker. It cannot change meanwhile because every
                // path that replaces it is blocked while _busy is set.
                var result = await Task.Run(() =>
                    _service.Import(_preview, options, _currentUser.Id, user, password, progress));
                StatusText.Text = "Синхронізацію завершено. Страховочна копія: " + result.BackupPath;
                ProgressBar.Value = 100;
                ReloadRuns();
                MessageBox.Show(this,
                    result.ToDisplayText() + "\n\nСтраховочна копія:\n" + result.BackupPath,
                    "Client-Shop → NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Синхронізацію перервано через помилку. PRE_IMPORT backup збережено.";
                MessageBox.Show(this,
                    "Імпорт не завершено.\n\n" + ex.Message +
                    "\n\nПеред імпортом NorvaFen створив резервну копію, тому зміни можна відкотити.",
                    "Client-Shop → NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                // The run history is refreshed after a failed import too.
                ReloadRuns();
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Only a ticked box counts, so an unchecked or indeterminate box both give false.
        /// </summary>
        private ClientShopImportOptions ReadOptions()
        {
            return new ClientShopImportOptions
            {
                ImportCatalogs = CatalogsCheckBox.IsChecked == true,
                ImportCounterparties = CounterpartiesCheckBox.IsChecked == true,
                ImportCurrentStock = StockCheckBox.IsChecked == true,
                ImportCurrentCustomerDebt = DebtCheckBox.IsChecked == true,
                ImportPurchaseHistory = PurchasesCheckBox.IsChecked == true,
                ImportPriceHistory = PricesCheckBox.IsChecked == true,
                ImportSalesHistory = SalesCheckBox.IsChecked == true
            };
        }

        private void SalesCheckBox_OnChanged(object sender, RoutedEventArgs e)
        {
            // This handler can fire while XAML is still loading, before these named elements are
            // assigned, so it exits until both exist.
            if (SalesCheckBox == null || SourceHintText == null) return;
            SourceHintText.Text = SalesCheckBox.IsChecked == true
                ? "Повна історія продажів увімкнена. Вона переноситься без впливу на поточний склад/касу; актуальні залишки синхронізуються окремо. На великій базі операція може тривати кілька хвилин."
                : "Підтримуються .gbk / .fbk / .zup і вже відновлена .fdb. Якщо Firebird не встановлений, NorvaFen автоматично завантажить службовий portable Firebird 2.5.9.";
        }

        /// <summary>
        /// A null status or progress leaves the current text or bar value as it is.
        /// </summary>
        private void SetBusy(bool busy, string status = null, int? progress = null)
        {
            _busy = busy;
            AnalyzeButton.IsEnabled = !busy;
            // Import is enabled only when idle and a preview exists. This overrides the explicit
            // enable made inside Analyze, since SetBusy(false) runs last.
            ImportButton.IsEnabled = !busy && _preview != null;
            if (status != null) StatusText.Text = status;
            if (progress.HasValue) ProgressBar.Value = progress.Value;
        }

        private void ReplacePreview(ClientShopImportPreview next)
        {
            // Passing back the same object does not trigger cleanup. Cleanup errors are swallowed
            // so they never block replacing the preview.
            if (_preview != null && !ReferenceEquals(_preview, next))
            {
                try { _service.CleanupPreparedSource(_preview); }
                catch { }
            }
            _preview = next;
        }

        private void ClientShopImportWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (_busy)
            {
                // Closing is cancelled while work is in flight. Otherwise the prepared source
                // would be cleaned up under a running task.
                e.Cancel = true;
                MessageBox.Show(this, "Дочекайтеся завершення поточної операції імпорту.",
                    "Перенесення", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // On a real close the current preview's prepared source is cleaned up.
            ReplacePreview(null);
        }

        private void ClientShopImportWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape is always consumed but closes the window only when idle.
                if (!_busy) Close();
            }
            else if (e.Key == Key.F5 && !_busy && _preview != null)
            {
                e.Handled = true;
                // F5 re-runs analysis of the current path only once a preview exists. The async
                // handler is started without being awaited.
                AnalyzeButton_OnClick(this, new RoutedEventArgs());
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // While busy, the Close button does nothing.
            if (!_busy) Close();
        }
    }
}
