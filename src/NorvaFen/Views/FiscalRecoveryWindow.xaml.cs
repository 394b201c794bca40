/*
 * Shows fiscal receipt records from the repository's recovery query together with a status
 * summary, and lets a user with "prro.manage" reset the selected record and pass it to the
 * processor to verify or retry. The Retry button and the Enter key in the grid both go through
 * RetrySelectedAsync, which uses the _busy flag to block overlapping attempts. After each attempt,
 * whether it succeeds or throws, the list is reloaded so the grid shows the statuses the
 * repository now holds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class FiscalRecoveryWindow : Window
    {
        private readonly FiscalRepository _repository = new FiscalRepository();
        private readonly FiscalReceiptProcessor _processor = new FiscalReceiptProcessor();
        private readonly User _currentUser;
        /// <summary>
        /// Set and cleared only by RetrySelectedAsync, and also read by the grid key handler, so
        /// one retry cannot start while another is still awaiting.
        /// </summary>
        private bool _busy;

        public FiscalRecoveryWindow(User currentUser)
        {
            _currentUser = currentUser;
            // The view permission is checked before any controls are built.
            PermissionService.Demand(_currentUser, "prro.view", "перегляд ПРРО Recovery Center");
            InitializeComponent();
            // The button state is only a visual hint; RetrySelectedAsync checks "prro.manage"
            // again, because Enter in the grid skips the button.
            RetryButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            // Loading waits until the window is loaded, so the grid and summary exist before they
            // are filled.
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            try
            {
                var items = _repository.GetRecoveryItems(500);
                RecoveryGrid.ItemsSource = items;
                // Each item falls into exactly one of three counts: Error, NeedsReview (both
                // case-insensitive), or anything else as queued or in progress. For example,
                // statuses "Error", "needsreview" and "Pending" give 1, 1 and 1.
                SummaryText.Text = items.Count == 0
                    ? "Проблемних або незавершених фіскальних документів немає."
                    : $"Документів, що потребують перевірки: {items.Count} · Помилки: {items.Count(x => string.Equals(x.Status, "Error", StringComparison.OrdinalIgnoreCase))} · Потрібна увага: {items.Count(x => string.Equals(x.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))} · У черзі/обробці: {items.Count(x => !string.Equals(x.Status, "Error", StringComparison.OrdinalIgnoreCase) && !string.Equals(x.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))}";
                if (items.Count > 0)
                {
                    RecoveryGrid.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // On failure only the summary changes; the grid keeps whatever ItemsSource it had
                // before.
                SummaryText.Text = "Не вдалося прочитати локальну чергу ПРРО: " + ex.Message;
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private async void RetryButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RetrySelectedAsync();
        }

        private async void RecoveryGrid_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || _busy)
            {
                return;
            }

            // Marking the key handled stops the grid's own Enter handling from running as well.
            e.Handled = true;
            await RetrySelectedAsync();
        }

        private async Task RetrySelectedAsync()
        {
            if (_busy)
            {
                return;
            }

            if (!PermissionService.Has(_currentUser, "prro.manage"))
            {
                MessageBox.Show("Недостатньо прав для повторної перевірки фіскальних документів.", "ПРРО Recovery Center", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var item = RecoveryGrid.SelectedItem as FiscalReceiptRecord;
            if (item == null)
            {
                MessageBox.Show("Виберіть фіскальний документ.", "ПРРО Recovery Center", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The flag and the UI lock are set before the first await, so a second click or Enter
            // during the await is ignored.
            _busy = true;
            RetryButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Return documents are reset by ReturnId and all others by SaleId. When the
                // matching id is missing, nothing is reset, but the processor is still called.
                if (string.Equals(item.DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) && item.ReturnId.HasValue)
                {
                    _repository.ResetReturnForRetry(item.ReturnId.Value);
                }
                else if (item.SaleId.HasValue)
                {
                    _repository.ResetForRetry(item.SaleId.Value);
                }

                var result = await _processor.VerifyOrRetryAsync(item);
                // The reload runs before the message box, so the grid already shows the new status
                // behind the dialog.
                Reload();
                // Fiscalized results show an information icon, results that need review show a
                // warning, and all other results show information.
                MessageBox.Show(result.Message, "ПРРО Recovery Center", MessageBoxButton.OK, result.IsFiscalized ? MessageBoxImage.Information : result.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Reload();
                MessageBox.Show("Не вдалося перевірити фіскальний документ.\n\n" + ex.Message, "ПРРО Recovery Center", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                // The button is restored from the permission, not simply set to true.
                RetryButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
                Mouse.OverrideCursor = null;
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
