/*
 * Screen for the CheckBox fiscal service. It shows the live connection and fiscal shift state from
 * the API, plus local receipt queue counts and the 100 most recent receipts. It also offers open
 * shift, close shift, queue retry and a recovery dialog. Loading, the Refresh button and F5 all
 * run the same sequence: a synchronous queue read, then an awaited status call. Each action builds
 * a new API service from the stored settings and secrets and checks the permission again at click
 * time. It disables the whole control while waiting, stores and audits the returned shift on
 * success, and reports any failure in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using WinMessageBox = System.Windows.MessageBox;

namespace NorvaFen.Views
{
    public partial class FiscalControlCenterView : UserControl
    {
        private readonly User _currentUser;
        private readonly CheckBoxSettingsService _settingsService = new CheckBoxSettingsService();
        private readonly FiscalRepository _repository = new FiscalRepository();
        private readonly FiscalReceiptProcessor _processor = new FiscalReceiptProcessor();

        public FiscalControlCenterView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // Buttons are enabled once here from the permissions held at construction; the click
            // handlers still call Demand before doing anything.
            OpenShiftButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            CloseShiftButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            RetryQueueButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            RecoveryButton.IsEnabled = PermissionService.Has(_currentUser, "prro.view");
            // The queue is refreshed synchronously before the status request is awaited, so local
            // counts appear whether or not the API answers.
            Loaded += async (s, e) => { RefreshQueue(); await RefreshStatusAsync(); };
            PreviewKeyDown += async (s, e) => { if (e.Key == Key.F5) { e.Handled = true; RefreshQueue(); await RefreshStatusAsync(); } };
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e) { RefreshQueue(); await RefreshStatusAsync(); }

        private async System.Threading.Tasks.Task RefreshStatusAsync()
        {
            // Settings are reloaded on every refresh, so changes saved elsewhere show up on the
            // next refresh without reopening the view.
            var settings = _settingsService.Load();
            if (!settings.Enabled)
            {
                StatusText.Text = "ПРРО CheckBox вимкнено";
                ConnectionDetailsText.Text = "Увімкніть і налаштуйте підключення в Налаштування → ПРРО / CheckBox.";
                ShiftStatusText.Text = string.Empty;
                return;
            }
            StatusText.Text = "Перевіряю Checkbox…";
            try
            {
                // Any exception from the status call is shown as no connection with its message.
                // The shift state is then set to unknown rather than left over from a previous
                // refresh.
                var status = await new CheckBoxApiService(settings, _settingsService.LoadSecrets()).GetStatusAsync();
                ShowStatus(status);
            }
            catch (Exception ex)
            {
                StatusText.Text = "✕ Немає зв’язку з Checkbox";
                ConnectionDetailsText.Text = ex.Message;
                ShiftStatusText.Text = "Стан фіскальної зміни невідомий.";
            }
        }

        private void ShowStatus(CheckBoxConnectionStatus status)
        {
            StatusText.Text = "✓ Checkbox на зв’язку";
            ConnectionDetailsText.Text = "Касир: " + (string.IsNullOrWhiteSpace(status.CashierName) ? "—" : status.CashierName) + " · Середовище: " + status.Environment +
                (string.IsNullOrWhiteSpace(status.Message) ? string.Empty : " · " + status.Message);
            // A blank shift id means no active shift, whatever ShiftStatus holds. Otherwise status
            // and id are shown, plus the register fiscal number when it is not blank.
            ShiftStatusText.Text = string.IsNullOrWhiteSpace(status.ShiftId)
                ? "Активної фіскальної зміни немає."
                : "Фіскальна зміна: " + status.ShiftStatus + " · ID " + status.ShiftId +
                  (string.IsNullOrWhiteSpace(status.CashRegisterFiscalNumber) ? string.Empty : " · ФН ПРРО " + status.CashRegisterFiscalNumber);
        }

        private void RefreshQueue()
        {
            try
            {
                var stats = _repository.GetQueueStats();
                // The hint is added when errors plus NeedsReview is above zero: 2 errors and 0
                // reviews add it, 0 and 0 do not.
                QueueStatusText.Text = "Черга ПРРО: очікує " + stats.Pending + " · фіскалізовано " + stats.Done + " · помилки " + stats.Errors + " · потрібна увага " + stats.NeedsReview + "." +
                    (stats.Errors + stats.NeedsReview > 0 ? " Помилки й NeedsReview не повторюються автоматично: перевірте їх у Recovery Center." : string.Empty);
                ReceiptsGrid.ItemsSource = _repository.GetRecentReceipts(100);
            }
            catch (Exception ex)
            {
                QueueStatusText.Text = "Не вдалося прочитати локальну чергу ПРРО: " + ex.Message;
            }
        }

        private async void OpenShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", "відкриття фіскальної зміни");
                // Disabling the whole control blocks repeated clicks and other actions until the
                // finally block enables it again. The finally block also runs when Demand throws.
                IsEnabled = false;
                var status = await new CheckBoxApiService(_settingsService.Load(), _settingsService.LoadSecrets()).OpenShiftAsync();
                // The shift is stored locally and audited only after the API call succeeds; a
                // failure skips both and goes straight to the error box.
                _repository.UpsertShift(status);
                _repository.Audit(_currentUser.Id, "PRRO_SHIFT_OPEN", status, "manual");
                ShowStatus(status);
                WinMessageBox.Show(status.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { WinMessageBox.Show("Не вдалося відкрити фіскальну зміну.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; }
        }

        private async void CloseShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", "закриття фіскальної зміни");
                var stats = _repository.GetQueueStats();
                // The default answer is No. When the queue still holds pending documents, the
                // question adds their count, because they cannot be fiscalised in the closed
                // shift.
                if (WinMessageBox.Show("Закрити фіскальну зміну Checkbox і сформувати Z-звіт?" +
                        (stats.Pending > 0 ? "\n\nУ черзі ПРРО ще " + stats.Pending + " незавершених документів: після закриття зміни вони не зможуть бути фіскалізовані в ній." : string.Empty),
                        "Z-звіт ПРРО", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                IsEnabled = false;
                var status = await new CheckBoxApiService(_settingsService.Load(), _settingsService.LoadSecrets()).CloseShiftAsync();
                _repository.UpsertShift(status);
                _repository.Audit(_currentUser.Id, "PRRO_SHIFT_CLOSE", status, "manual");
                ShowStatus(status);
                WinMessageBox.Show(status.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { WinMessageBox.Show("Не вдалося закрити фіскальну зміну.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; }
        }

        private async void RetryQueueButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", "повторна відправка черги ПРРО");
                IsEnabled = false;
                // Passes 50 and force: true to the processor, then shows the returned count. A
                // zero count adds a note about automatic retries and the Recovery Center.
                int processed = await _processor.ProcessPendingReceiptsAsync(50, force: true);
                RefreshQueue();
                WinMessageBox.Show("Оброблено документів: " + processed + "." + (processed == 0 ? "\n\nДокументи з відкладеною повторною спробою будуть надіслані автоматично; окремий документ можна перевірити в Recovery Center." : string.Empty),
                    "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { WinMessageBox.Show("Не вдалося обробити чергу ПРРО.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; }
        }

        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens recovery modally, owned by the window that hosts this control. The queue
                // is refreshed afterwards whether the dialog closed normally or threw.
                new FiscalRecoveryWindow(_currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex) { WinMessageBox.Show(ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Warning); }
            RefreshQueue();
        }
    }
}
