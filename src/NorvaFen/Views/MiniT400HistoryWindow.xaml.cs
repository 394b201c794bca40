/*
 * Shows the most recent MINI-T400ME documents with a status summary and lets a user with the
 * manage permission recover a document marked NeedsReview. Reload fills the grid and the summary,
 * then re-evaluates the reconcile button; selection changes re-evaluate it as well. A document is
 * reset to Pending only after an inspection on a background thread reports it safe to retry and
 * the user confirms, and then the grid is reloaded.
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
    public partial class MiniT400HistoryWindow
    {
        private readonly MiniT400Repository _repository = new MiniT400Repository();
        private readonly MiniT400Service _service = new MiniT400Service();
        private readonly User _currentUser;

        public MiniT400HistoryWindow(User currentUser)
        {
            _currentUser = currentUser;
            // The view permission is checked before InitializeComponent, so it runs before any
            // control is built or any data is loaded.
            PermissionService.Demand(_currentUser, "rro.minit400.view", "перегляд історії MINI-T400ME");
            InitializeComponent();
            // Data loads on Loaded rather than in the constructor, so the grid and summary
            // controls exist when Reload fills them.
            Loaded += (s, e) => Reload();
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.F5) { e.Handled = true; Reload(); }
                else if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            };
        }

        private void Reload()
        {
            // At most 500 rows are requested, and the same limit drives the truncation note in the
            // summary.
            var rows = _repository.GetRecentDocuments(500);
            HistoryGrid.ItemsSource = rows;
            // Selecting the first row gives the reconcile button a row to judge at once; with no
            // rows nothing is selected, and the button stays disabled.
            if (rows.Count > 0) HistoryGrid.SelectedIndex = 0;
            // Statuses are counted by exact match, so a status other than these three counts only
            // in the total. With 500 rows the note is added because older documents may exist, and
            // with 499 it is not.
            SummaryText.Text =
                "Документів: " + rows.Count + " · " +
                "завершено: " + rows.Count(x => x.Status == "Done") + " · " +
                "очікує: " + rows.Count(x => x.Status == "Pending") + " · " +
                "потрібна увага: " + rows.Count(x => x.Status == "NeedsReview") +
                (rows.Count >= 500 ? " · показано останні 500" : string.Empty);
            UpdateReconcileButton();
        }

        private void HistoryGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateReconcileButton();
        }

        private void UpdateReconcileButton()
        {
            var row = HistoryGrid.SelectedItem as MiniT400DocumentHistoryRow;
            // The case-insensitive status match and the manage permission must both hold; the
            // click handler demands the permission again.
            ReconcileButton.IsEnabled = row != null
                && string.Equals(row.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase)
                && PermissionService.Has(_currentUser, "rro.minit400.manage");
        }

        private async void ReconcileButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = HistoryGrid.SelectedItem as MiniT400DocumentHistoryRow;
            if (row == null) return;

            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.manage", "звірка проблемного чека MINI-T400ME");
                // The button stays off during the inspection so that a second reconciliation
                // cannot start. The finally block restores its proper state on every exit,
                // including the early returns.
                ReconcileButton.IsEnabled = false;
                // The continuation after await resumes on the UI thread, so the message boxes and
                // control updates below run there.
                var result = await Task.Run(() => _service.InspectNeedsReview(row.DocumentType, row.LocalId));
                if (!result.SafeToRetry)
                {
                    MessageBox.Show(
                        result.Message + "\n\nNorvaFen не буде автоматично повторювати цей чек.",
                        "MINI-T400ME — звірка",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // No is the default button, so pressing Enter declines the reset.
                var answer = MessageBox.Show(
                    result.Message + "\n\nПовернути документ у стан «Очікує»? Після цього його можна буде надрукувати через «Завершити очікуючі». Це НЕ друкує чек зараз.",
                    "MINI-T400ME — безпечне відновлення",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes) return;

                _service.ResetNeedsReviewToPending(row.DocumentType, row.LocalId);
                MessageBox.Show(
                    "Документ повернуто у стан «Очікує». UUID тут не використовується: безпечність визначена тим, що лічильник закритих чеків РРО не змінився.",
                    "MINI-T400ME",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Reload();
            }
            catch (Exception ex)
            {
                // Failures from the permission demand, the inspection, the reset or the reload are
                // shown here instead of escaping the async void handler.
                MessageBox.Show(
                    "Не вдалося звірити документ MINI-T400ME.\n\n" + ex.Message,
                    "MINI-T400ME",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                UpdateReconcileButton();
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
