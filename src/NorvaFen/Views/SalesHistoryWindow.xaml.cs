/*
 * Shows sales for a chosen date range in two grids, both bound to the same loaded list, and lets
 * the user open a sale, print a copy, return it or retry fiscalization. ReloadAsync is the single
 * loader: date changes, the buttons and finished return or retry actions all go through it. It
 * uses two flags to merge overlapping requests into one more pass. Handlers that act on a sale
 * read it again through SaleRepository.GetById by the row's Id before opening a dialog or
 * printing. Button availability comes from PermissionService checks in the constructor and from
 * the current receipt selection.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class SalesHistoryWindow : Window
    {
        /// <summary>
        /// Used on a pool thread inside ReloadAsync and on the UI thread by the action handlers.
        /// </summary>
        private readonly SaleRepository _repository = new SaleRepository();
        private readonly User _currentUser;
        private readonly FiscalReceiptProcessor _fiscalReceiptProcessor = new FiscalReceiptProcessor();
        private readonly ReceiptPrintService _receiptPrintService = new ReceiptPrintService();

        /// <summary>
        /// Stays false until the window's Loaded event, so date changes made during construction
        /// start no load; TodayButton_OnClick clears it briefly for the same reason.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Marks a ReloadAsync pass in progress.
        /// </summary>
        private bool _reloadRunning;
        /// <summary>
        /// Records that another reload request arrived while a pass was running, so the loop must
        /// run again.
        /// </summary>
        private bool _reloadPending;

        public SalesHistoryWindow(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();

            // Permissions are read once here; ReturnButton_OnClick and the fiscal path of
            // RetryFiscalButton_OnClick check again when clicked.
            ReturnButton.IsEnabled = PermissionService.Has(_currentUser, "sales.return");
            // Either permission enables the button because the retry handler covers both status
            // kinds; the FiscalStatus path still demands prro.manage.
            RetryFiscalButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage")
                || PermissionService.Has(_currentUser, "rro.minit400.manage");
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            // The first load waits for Loaded so that IsLoaded is true for the checks in
            // ReloadAsync.
            Loaded += async (s, e) =>
            {
                _loaded = true;
                await ReloadAsync();
            };
        }

        /// <summary>
        /// Loads up to 5000 sales for the picked period off the UI thread and binds them to both
        /// grids. A call made while a pass runs only sets _reloadPending and returns at once, so an
        /// awaiting caller resumes before fresh data appears, and the running pass then loops.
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
                    // Cleared at the start of each pass so only requests arriving after this point
                    // force another pass.
                    _reloadPending = false;

                    // An empty From falls back to today and an empty To falls back to From, so
                    // clearing both pickers loads today only.
                    DateTime from = FromDatePicker.SelectedDate ?? DateTime.Today;
                    DateTime to = ToDatePicker.SelectedDate ?? from;
                    // A reversed range clears the sales grid and ends the whole loop without
                    // querying; the finally block still releases _reloadRunning.
                    if (from.Date > to.Date)
                    {
                        HistorySummaryText.Text = "Дата «від» не може бути пізнішою за дату «до».";
                        SalesGrid.ItemsSource = null;
                        return;
                    }

                    // Captured before the await so the same sale can be reselected in the new
                    // list; this Id from SalesGrid is used for both grids.
                    long? selectedId = (SalesGrid.SelectedItem as Sale)?.Id;
                    HistorySummaryText.Text = "Завантаження історії…";
                    try
                    {
                        // The query runs on a pool thread with the from and to locals, not with
                        // values read from the pickers there.
                        List<Sale> sales = await Task.Run(() => _repository.GetSalesByPeriod(from, to, 5000));

                        // The window may have closed while the query ran; nothing is bound then.
                        if (!IsLoaded)
                            return;

                        DateTime currentFrom = FromDatePicker.SelectedDate ?? DateTime.Today;
                        DateTime currentTo = ToDatePicker.SelectedDate ?? currentFrom;
                        // Example: the user moves To from the 10th to the 12th while the 10th
                        // loads; the picker handler sets _reloadPending, this test sees it, and
                        // continue jumps to the while condition, which runs another pass for the
                        // 12th.
                        if (_reloadPending || currentFrom.Date != from.Date || currentTo.Date != to.Date)
                        {
                            _reloadPending = true;
                            continue;
                        }
                        SalesGrid.ItemsSource = sales;
                        ReceiptsGrid.ItemsSource = sales;
                        // Because the query is capped at 5000, exactly 5000 rows adds the
                        // truncation note even if no more sales exist.
                        string summary = "Продажів: " + sales.Count
                            + " · сума: " + sales.Sum(x => x.TotalAmount).ToString("N2") + " грн"
                            + (sales.Count >= 5000 ? " · показано перші 5000 чеків за період" : string.Empty);
                        HistorySummaryText.Text = summary;
                        ReceiptsSummaryText.Text = summary;

                        // When the old sale is missing from the new list, or nothing was selected,
                        // the first row is chosen; an empty list leaves no selection.
                        Sale previousSelection = selectedId.HasValue
                            ? sales.FirstOrDefault(x => x.Id == selectedId.Value)
                            : null;
                        if (previousSelection != null)
                            SalesGrid.SelectedItem = previousSelection;
                        else if (sales.Count > 0)
                            SalesGrid.SelectedIndex = 0;
                        if (previousSelection != null)
                            ReceiptsGrid.SelectedItem = previousSelection;
                        else if (sales.Count > 0)
                            ReceiptsGrid.SelectedIndex = 0;
                    }
                    catch (Exception ex)
                    {
                        // Errors after the window closes are dropped silently; the loop still
                        // repeats if a request is pending.
                        if (IsLoaded)
                        {
                            MessageBox.Show($"Не вдалося завантажити історію продажів.\n\n{ex.Message}",
                                "Історія продажів", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                } while (_reloadPending && IsLoaded);
            }
            finally
            {
                // Reset in finally so a return or exception cannot leave later calls only setting
                // _reloadPending.
                _reloadRunning = false;
            }
        }

        /// <summary>
        /// Does nothing before Loaded, or while TodayButton_OnClick resets the dates.
        /// </summary>
        private async void DatePicker_OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loaded)
            {
                await ReloadAsync();
            }
        }

        private async void TodayButton_OnClick(object sender, RoutedEventArgs e)
        {
            // With _loaded cleared, setting both pickers triggers no reload from the date handler,
            // and one explicit reload follows.
            _loaded = false;
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            _loaded = true;
            await ReloadAsync();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        private void SalesGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        private void OpenButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelected();
        }

        private void OpenReceiptButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedReceipt();
        }

        private void ReceiptsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedReceipt();
        }

        /// <summary>
        /// The dialog gets the sale read again by Id rather than the grid row; a sale not found
        /// opens nothing.
        /// </summary>
        private void OpenSelected()
        {
            if (SalesGrid.SelectedItem is not Sale sale)
                return;
            Sale fullSale = _repository.GetById(sale.Id);
            if (fullSale != null)
                new SaleDetailsWindow(fullSale, _currentUser) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Same as OpenSelected, but takes the selection from ReceiptsGrid.
        /// </summary>
        private void OpenSelectedReceipt()
        {
            if (ReceiptsGrid.SelectedItem is not Sale sale)
                return;
            Sale fullSale = _repository.GetById(sale.Id);
            if (fullSale != null)
                new SaleDetailsWindow(fullSale, _currentUser) { Owner = this }.ShowDialog();
        }

        private void ReceiptsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool hasSelection = ReceiptsGrid.SelectedItem is Sale;
            PrintReceiptCopyButton.IsEnabled = hasSelection;
            OpenReceiptButton.IsEnabled = hasSelection;
            // Only a sale whose MiniT400Status equals Done, in any letter case, and which has a
            // MiniT400ReceiptNumber can show the instructions.
            MiniKsefInstructionsButton.IsEnabled = ReceiptsGrid.SelectedItem is Sale s
                && string.Equals(s.MiniT400Status, "Done", StringComparison.OrdinalIgnoreCase)
                && s.MiniT400ReceiptNumber.HasValue;
        }

        private void PrintReceiptCopyButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (ReceiptsGrid.SelectedItem is not Sale selected)
            {
                MessageBox.Show("Виберіть чек.", "Чеки", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                Sale fullSale = _repository.GetById(selected.Id);
                // Thrown so a missing sale reaches the same error message box as a print failure.
                if (fullSale == null)
                    throw new InvalidOperationException("Продаж не знайдено в локальній базі.");

                // When PrintCopy returns false, the summary text stays as it was and no message
                // appears.
                if (_receiptPrintService.PrintCopy(fullSale))
                    ReceiptsSummaryText.Text = "Копію чека " + fullSale.Number + " передано у вибраний принтер Windows.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося надрукувати копію чека.\n\n" + ex.Message,
                    "Друк копії", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MiniKsefInstructionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // This handler checks only for a receipt number, not for a Done status.
            if (ReceiptsGrid.SelectedItem is not Sale selected || !selected.MiniT400ReceiptNumber.HasValue)
                return;

            long n = selected.MiniT400ReceiptNumber.Value;
            MessageBox.Show(
                "Оригінальний чек MINI-T400ME: №" + n + ".\n\n"
                + "Щоб надрукувати перевірену копію без створення нового продажу:\n"
                + "1. На MINI-T400ME введіть команду 777.\n"
                + "2. Введіть податковий пароль.\n"
                + "3. Оберіть «По чеках».\n"
                + "4. Початковий і кінцевий номер вкажіть однакові: " + n + ".\n\n"
                + "РРО надрукує копію з КСЕФ із перевіркою MAC. NorvaFen навмисно не запускає продаж повторно.",
                "Копія чека з MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void ReturnButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Permission is checked again at click time, not only through the button state set in
            // the constructor.
            if (!PermissionService.Has(_currentUser, "sales.return"))
            {
                MessageBox.Show("Недостатньо прав для оформлення повернення.");
                return;
            }

            if (SalesGrid.SelectedItem is not Sale selected)
            {
                MessageBox.Show("Виберіть чек.");
                return;
            }

            // The status checks below use the sale read back by Id, not the grid row.
            Sale sale = _repository.GetById(selected.Id);

            if (sale == null)
                return;

            // An empty FiscalStatus passes; any other value must equal Done, ignoring case.
            // Example: a Pending status stops here with a warning.
            if (!string.IsNullOrWhiteSpace(sale.FiscalStatus)
                && !string.Equals(sale.FiscalStatus, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Початковий продаж має незавершений стан ПРРО: " + sale.FiscalStatusDisplay + ".\n\n"
                    + "Спочатку дозвірте цей чек через «Повторити / перевірити ПРРО» або Recovery Center. "
                    + "Фіскальне повернення можна створювати лише від підтвердженого початкового чека.",
                    "ПРРО / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Same rule for MiniT400Status, so a sale passes only when each status is empty or
            // Done.
            if (!string.IsNullOrWhiteSpace(sale.MiniT400Status)
                && !string.Equals(sale.MiniT400Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Початковий продаж має незавершений стан MINI-T400ME: " + sale.MiniT400StatusDisplay + ".\n\n"
                    + "Повернення можна створювати лише від підтвердженого апаратного чека. Якщо стан NeedsReview — звірте чек безпосередньо на РРО.",
                    "MINI-T400ME / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var window = new SaleReturnWindow(sale, _currentUser) { Owner = this };
            // ShowDialog gives null or false on cancel; only true reloads the list.
            bool saved = window.ShowDialog() == true;
            if (saved)
                await ReloadAsync();
        }

        private async void RetryFiscalButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Unlike ReturnButton_OnClick, this handler checks the grid row as loaded, without
            // reading it again by Id.
            if (SalesGrid.SelectedItem is not Sale selected)
            {
                MessageBox.Show("Виберіть продаж.");
                return;
            }

            // Any non-empty MiniT400Status ends the handler with a message and never calls the
            // fiscal processor; only sales without it reach the FiscalStatus path.
            if (!string.IsNullOrWhiteSpace(selected.MiniT400Status))
            {
                if (string.Equals(selected.MiniT400Status, "Done", StringComparison.OrdinalIgnoreCase))
                    MessageBox.Show("Цей продаж уже фіскалізовано через MINI-T400ME"
                        + (selected.MiniT400ReceiptNumber.HasValue ? ": чек №" + selected.MiniT400ReceiptNumber.Value + "." : "."),
                        "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                else if (string.Equals(selected.MiniT400Status, "Pending", StringComparison.OrdinalIgnoreCase))
                    MessageBox.Show("Чек MINI-T400ME ще не запускався. Відкрийте розділ «РРО MINI-T400» → «Завершити очікуючі». Після підтвердження NorvaFen безпечно запустить лише Pending-документи.",
                        "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("Продаж MINI-T400ME має стан «" + selected.MiniT400Status + "».\n\nПісля невизначеного результату апаратний чек не можна повторювати автоматично. Звірте фактичний чек на РРО.\n\n" + (selected.MiniT400LastError ?? string.Empty),
                        "MINI-T400ME — потрібна увага", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // This path needs prro.manage even when the button was enabled by the other
            // permission.
            if (!PermissionService.Has(_currentUser, "prro.manage"))
            {
                MessageBox.Show("Недостатньо прав для повторної фіскалізації CheckBox.");
                return;
            }

            if (string.Equals(selected.FiscalStatus, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Цей чек уже фіскалізовано" + (string.IsNullOrWhiteSpace(selected.FiscalCode) ? "." : ": " + selected.FiscalCode + "."),
                    "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Disabled during the attempt so a second click cannot start another one.
            RetryFiscalButton.IsEnabled = false;
            try
            {
                var result = await _fiscalReceiptProcessor.TryFiscalizeSaleAsync(selected.Id, true);
                // Reloaded before the message so the grid shows the new status.
                await ReloadAsync();
                // The icon is Information when fiscalized, Warning when not fiscalized with
                // NeedsReview set, and Information otherwise.
                MessageBox.Show(result.Message, "ПРРО / CheckBox",
                    MessageBoxButton.OK,
                    result.IsFiscalized ? MessageBoxImage.Information : (result.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information));
            }
            catch (Exception ex)
            {
                await ReloadAsync();
                MessageBox.Show("Не вдалося повторити фіскалізацію.\n\n" + ex.Message, "ПРРО / CheckBox",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restored from the permissions, not from the state before the click.
                RetryFiscalButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage")
                    || PermissionService.Has(_currentUser, "rro.minit400.manage");
            }
        }

        private void ReturnsHistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            new ReturnsHistoryWindow(_currentUser) { Owner = this }.ShowDialog();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
