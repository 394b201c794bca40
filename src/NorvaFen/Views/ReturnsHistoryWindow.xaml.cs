/*
 * Lists recent sale returns in a grid and lets an authorised user retry CheckBox fiscalization of
 * the selected return or open the recovery window. ReloadAsync is the only path that refreshes the
 * grid: the window load, the refresh button, a finished retry and a closed recovery window all
 * call it, and overlapping calls are merged through _reloadRunning and _reloadPending.
 * RetrySelectedAsync starts from the retry button or from Enter in the grid. It first runs status
 * checks that only show messages, and only a return with an unfinished CheckBox status is reset
 * and forced into a new attempt. The _busy flag stops a second retry from starting while one is
 * being awaited.
 */
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace NorvaFen.Views
{
    public partial class ReturnsHistoryWindow : Window
    {
        private readonly ReturnRepository _repository = new ReturnRepository();
        private readonly FiscalRepository _fiscalRepository = new FiscalRepository();
        private readonly FiscalReceiptProcessor _processor = new FiscalReceiptProcessor();
        private readonly User _currentUser;
        /// <summary>
        /// Set for the whole of a retry, and checked by both RetrySelectedAsync and the Enter
        /// handler.
        /// </summary>
        private bool _busy;
        private bool _reloadRunning;
        /// <summary>
        /// Set when ReloadAsync is called while a reload is already running, so the running loop
        /// loads once more instead of starting a second reload in parallel.
        /// </summary>
        private bool _reloadPending;

        public ReturnsHistoryWindow(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            RetryFiscalButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage") || PermissionService.Has(_currentUser, "rro.minit400.manage");
            Loaded += async delegate { await ReloadAsync(); };
        }

        private async Task ReloadAsync()
        {
            // A caller that reaches this point returns at once, before the grid is refreshed,
            // because the running call does the extra load.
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
                    try
                    {
                        // The selected return's Id is kept so the same return can be selected
                        // again by Id after ItemsSource is replaced.
                        var selectedId = (Grid.SelectedItem as SaleReturn) == null ? (long?)null : ((SaleReturn)Grid.SelectedItem).Id;
                        var rows = await Task.Run(() => _repository.GetRecentReturns(300));
                        // If the window closed during the load, nothing is shown, and the finally
                        // block still clears _reloadRunning.
                        if (!IsLoaded) return;
                        // A newer request arrived during the load, so these rows are dropped;
                        // continue jumps to the loop condition, which loads again.
                        if (_reloadPending) continue;
                        Grid.ItemsSource = rows;
                        if (selectedId.HasValue)
                        {
                            foreach (var row in rows)
                            {
                                if (row.Id == selectedId.Value)
                                {
                                    Grid.SelectedItem = row;
                                    break;
                                }
                            }
                        }
                        // Falls back to the first row when nothing was selected or the old return
                        // is no longer in the list.
                        if (Grid.SelectedItem == null && rows.Count > 0) Grid.SelectedIndex = 0;
                    }
                    catch (Exception ex)
                    {
                        if (IsLoaded) MessageBox.Show("Не вдалося завантажити історію повернень.\n\n" + ex.Message, "Історія повернень", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                while (_reloadPending && IsLoaded);
            }
            finally
            {
                _reloadRunning = false;
            }
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        private async void RetryFiscalButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RetrySelectedAsync();
        }

        private async void Grid_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return || _busy) return;
            // Marked as handled so the grid does not also act on Enter.
            e.Handled = true;
            await RetrySelectedAsync();
        }

        private async Task RetrySelectedAsync()
        {
            if (_busy) return;

            var row = Grid.SelectedItem as SaleReturn;
            if (row == null)
            {
                MessageBox.Show("Виберіть повернення.");
                return;
            }
            // Any MINI-T400 status marks this as a hardware return, which is never retried here,
            // and each state only shows a message.
            if (!string.IsNullOrWhiteSpace(row.MiniT400Status))
            {
                if (string.Equals(row.MiniT400Status, "Done", StringComparison.OrdinalIgnoreCase))
                    MessageBox.Show("Повернення вже фіскалізовано через MINI-T400ME" + (row.MiniT400ReceiptNumber.HasValue ? ": чек №" + row.MiniT400ReceiptNumber.Value + "." : ".") , "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                else if (string.Equals(row.MiniT400Status, "Pending", StringComparison.OrdinalIgnoreCase))
                    MessageBox.Show("Апаратний чек MINI-T400ME ще не запускався. Відкрийте розділ «РРО MINI-T400» і скористайтеся кнопкою «Завершити очікуючі». Там операція буде запущена лише після окремого підтвердження.", "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("Повернення MINI-T400ME має стан «" + row.MiniT400Status + "».\n\nNorvaFen не повторює апаратний фіскальний документ автоматично після невизначеного результату. Звірте фактичний чек/номер на РРО.\n\n" + (row.MiniT400LastError ?? string.Empty), "MINI-T400ME — потрібна увага", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(row.FiscalStatus))
            {
                MessageBox.Show("Це повернення було проведене як локальне й не має запису ПРРО або MINI-T400ME. Recovery не створює новий фіскальний документ заднім числом.", "Фіскалізація", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.Equals(row.FiscalStatus, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Це повернення вже фіскалізовано" + (string.IsNullOrWhiteSpace(row.FiscalCode) ? "." : ": " + row.FiscalCode + "."), "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The retry button is enabled for either the CheckBox or the MINI-T400 permission, so
            // the CheckBox right has to be checked here.
            if (!PermissionService.Has(_currentUser, "prro.manage"))
            {
                MessageBox.Show("Недостатньо прав для повторної фіскалізації CheckBox.", "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _busy = true;
            RetryFiscalButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // An existing fiscal record is reset first and the processor is then called with
                // force set, while a return with no record goes straight to the processor.
                if (_fiscalRepository.GetForReturn(row.Id) != null)
                {
                    _fiscalRepository.ResetReturnForRetry(row.Id);
                }

                var result = await _processor.TryFiscalizeReturnAsync(row.Id, force: true);
                await ReloadAsync();
                // The grid is reloaded before the message so the new status is already visible,
                // and a result that needs review gets a warning icon.
                MessageBox.Show(result.Message, "ПРРО / CheckBox", MessageBoxButton.OK,
                    result.IsFiscalized ? MessageBoxImage.Information : result.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                await ReloadAsync();
                MessageBox.Show("Не вдалося повторити фіскалізацію повернення.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                // Restores the same permission-based state that the constructor set.
                RetryFiscalButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage") || PermissionService.Has(_currentUser, "rro.minit400.manage");
                Mouse.OverrideCursor = null;
            }
        }

        private async void RecoveryCenterButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "prro.view"))
            {
                MessageBox.Show("Недостатньо прав для перегляду ПРРО Recovery Center.");
                return;
            }
            // The window opens as a modal dialog, and the list is reloaded after it closes so that
            // any changes made there show up.
            new FiscalRecoveryWindow(_currentUser) { Owner = this }.ShowDialog();
            await ReloadAsync();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
