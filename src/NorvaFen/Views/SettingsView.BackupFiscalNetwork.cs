/*
 * Runs the backup, maintenance, fiscal, serial-device, Excel-import and cloud-sync parts of the
 * settings page. Button handlers call injected services and report results in status text blocks
 * or message boxes. Slow work goes to the thread pool through Task.Run, so controls are read
 * before the await and written after it, back on the UI thread. RunReportAsync and
 * WithWaitCursorAsync give most handlers the same pattern: set a busy state, do the work, show the
 * error text, then clean up. Backup and MiniT400 settings are reloaded from their service and
 * edited in place before saving, so stored fields that this page does not show keep their values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        // Завантаження сторінки та спільні помічники

        private async void SettingsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // WPF raises Loaded again each time the control is re-attached to the visual tree.
            // This flag limits the setup to the first time, so later visits do not reload every
            // section or query Google Drive again.
            if (_loaded) return;
            _loaded = true;
            DataFolderText.Text = AppPaths.DataDirectory;
            // The grid is bound to the Backups collection once. RefreshBackups later clears and
            // refills this same instance and never assigns a new one.
            BackupsGrid.ItemsSource = Backups;
            // The synchronous loaders run first, so every card is filled before the one awaited
            // network call below starts.
            LoadBackupSettings();
            RefreshBackups();
            LoadFiscalSettings();
            LoadMiniT400Settings();
            LoadNetworkFoundation();
            // RefreshGoogleDriveStatusAsync catches its own exceptions and writes them to its
            // status line, so awaiting it here raises nothing through this async void handler.
            await RefreshGoogleDriveStatusAsync();
        }

        private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels, so this runs for F5 pressed anywhere inside the control,
            // even when a child has focus. Any other key passes through untouched.
            if (e.Key != Key.F5) return;
            // Marking F5 handled stops it from reaching the focused child's own handlers.
            e.Handled = true;
            RefreshBackups();
            // The task is discarded because this handler is not async.
            // RefreshGoogleDriveStatusAsync writes any failure into its status text, so an error
            // on the discarded task is still shown.
            _ = RefreshGoogleDriveStatusAsync();
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag, converted to a string, equals tag ignoring
        /// case. Entries that are not ComboBoxItem are skipped. If nothing matches, the current
        /// selection stays as it was. For example, tag "prod" selects an item tagged "Prod". A null
        /// tag never matches, because a null or missing Tag converts to an empty string.
        /// </summary>
        private void SelectComboItemByTag(ComboBox box, string tag)
        {
            if (box == null) return;
            foreach (object entry in box.Items)
            {
                ComboBoxItem item = entry as ComboBoxItem;
                if (item != null && string.Equals(Convert.ToString(item.Tag), tag, StringComparison.OrdinalIgnoreCase))
                {
                    // The method returns after the first match, so if two items share a tag, the
                    // earlier one wins.
                    box.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the selected item's Tag as text. It returns fallback when the box is null,
        /// nothing is selected, the selection is not a ComboBoxItem, or the Tag is blank. For
        /// example, a selected Tag of "LoginPassword" returns that value, while no selection with
        /// fallback "PinCode" returns "PinCode".
        /// </summary>
        private string SelectedTag(ComboBox box, string fallback)
        {
            // Convert.ToString of a null object gives an empty string, so every missing step in
            // this chain ends at the blank check below.
            string tag = Convert.ToString((box?.SelectedItem as ComboBoxItem)?.Tag);
            return string.IsNullOrWhiteSpace(tag) ? fallback : tag;
        }

        /// <summary>
        /// Compares the theme name ignoring case. Any value other than Dark or Contrast, including
        /// null or an unknown name, maps to the light-theme label.
        /// </summary>
        private string ThemeDisplay(string theme)
        {
            if (string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase)) return "темна тема";
            if (string.Equals(theme, "Contrast", StringComparison.OrdinalIgnoreCase)) return "контрастна тема";
            return "світла тема";
        }

        // Кнопка вимкнена, поки звіт виконується у фоні; його текст або помилка — у рядку стану.
        private async Task RunReportAsync(Button button, TextBlock status, string busyText, string failText, Func<string> report)
        {
            try
            {
                // The button is disabled before the busy text is set, so a second click cannot
                // start a second run while the report executes.
                button.IsEnabled = false;
                status.Text = busyText;
                // Task.Run executes report on a thread-pool thread, so the delegate must not touch
                // controls. The await resumes on the UI thread, where the returned text replaces
                // the busy text.
                status.Text = await Task.Run(report);
            }
            catch (Exception ex)
            {
                // Only the exception message is added to failText. Callers end failText with ": "
                // or a space so the two read as one sentence.
                status.Text = failText + ex.Message;
            }
            finally
            {
                // The finally block runs on success, failure and early exit alike, so the button
                // is enabled again in every case.
                button.IsEnabled = true;
            }
        }

        // Курсор очікування на час дії; помилку обробляє failed.
        private async Task WithWaitCursorAsync(Func<Task> work, Action<Exception> failed)
        {
            try
            {
                // Mouse.OverrideCursor applies to the whole application, not just this control,
                // until it is set back to null.
                Mouse.OverrideCursor = Cursors.Wait;
                // The work delegate starts on the UI thread. Callers put their blocking calls
                // inside Task.Run and touch controls only around that await.
                await work();
            }
            catch (Exception ex)
            {
                // The catch block runs before the finally block, so the wait cursor is still set
                // while any message box opened by failed is on screen.
                failed(ex);
            }
            finally
            {
                // Setting the override to null returns each element to its own cursor.
                Mouse.OverrideCursor = null;
            }
        }

        private void LoadBackupSettings()
        {
            // The status line built here reflects the stored flag and path only. It does not check
            // whether the folder is reachable; TestNetworkButton_OnClick does that.
            BackupSettings settings = _settingsService.Load();
            NetworkEnabledCheckBox.IsChecked = settings.NetworkEnabled;
            // A stored null path is shown as an empty box, and SaveNetworkButton_OnClick saves it
            // back as an empty trimmed string.
            NetworkPathTextBox.Text = settings.NetworkPath ?? string.Empty;
            NetworkStatusText.Text = settings.NetworkEnabled
                ? "Мережеве дублювання увімкнено: " + settings.NetworkPath
                : "Мережеве дублювання вимкнено.";
        }

        private void RefreshBackups()
        {
            try
            {
                // The list is cleared before GetBackups runs. If enumeration fails partway, the
                // collection keeps whatever entries were added before the error, and only
                // StatusText reports the error.
                Backups.Clear();
                foreach (BackupInfo backup in _backupService.GetBackups()) Backups.Add(backup);
                // A file counts as automatic when its name starts with either the AUTO or the EOD
                // prefix, compared ignoring case. Names made by SaveAsButton_OnClick carry the
                // MANUAL prefix and are not counted. Which automatic copy is reported depends on
                // the order GetBackups returns.
                BackupInfo automatic = Backups.FirstOrDefault(x => x.FileName.StartsWith("NorvaFen_AUTO_", StringComparison.OrdinalIgnoreCase)
                                                              || x.FileName.StartsWith("NorvaFen_EOD_", StringComparison.OrdinalIgnoreCase));
                // Both branches get the same suffix: the total number of copies in the list and
                // the backup folder path. For example, with three copies, the text ends with the
                // count 3 followed by the folder.
                AutomaticBackupStatusText.Text = (automatic == null
                        ? "Автоматичних копій ще немає. Вона з’явиться під час наступного запуску або закриття NorvaFen."
                        : "Остання автоматична копія: " + automatic.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " · " + automatic.SizeText + ".")
                    + " Усього копій у папці: " + Backups.Count + ". " + AppPaths.BackupDirectory;
                // This replaces StatusText. Handlers that report their own outcome therefore call
                // RefreshBackups first and set StatusText after it.
                StatusText.Text = "Копій: " + Backups.Count + ".";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося прочитати список резервних копій: " + ex.Message;
            }
        }

        private async Task RefreshGoogleDriveStatusAsync()
        {
            try
            {
                GoogleDriveStatusText.Text = "Перевірка Google Drive…";
                // The settings are loaded after the await. When a handler saves GoogleDriveEnabled
                // and then calls this method, the line shows the new flag.
                GoogleDriveBackupStatus status = await _googleDrive.GetStatusAsync();
                BackupSettings settings = _settingsService.Load();
                // Each optional part is added only when it has a value: email when not blank, copy
                // count only when connected, and last backup time only when known. The
                // automatic-mirroring flag is always added. For example, a connected account with
                // 4 remote copies and no last backup gives message, email, count 4 and the flag.
                GoogleDriveStatusText.Text = status.Message
                    + (string.IsNullOrWhiteSpace(status.AccountEmail) ? string.Empty : " · " + status.AccountEmail)
                    + (status.Connected ? " · копій у Drive: " + status.RemoteBackupCount : string.Empty)
                    + (status.LastBackupAt.HasValue ? " · остання: " + status.LastBackupAt.Value.ToString("dd.MM.yyyy HH:mm") : string.Empty)
                    + (settings.GoogleDriveEnabled ? " · автоматичне дублювання увімкнено." : " · автоматичне дублювання вимкнено.");
            }
            catch (Exception ex)
            {
                // Every failure, including a failure to load settings, ends up on this line. The
                // method never rethrows.
                GoogleDriveStatusText.Text = "Не вдалося перевірити Google Drive: " + ex.Message;
            }
        }

        private void LoadFiscalSettings()
        {
            CheckBoxSettings settings = _checkBoxSettingsService.Load();
            FiscalEnabledCheckBox.IsChecked = settings.Enabled;
            AutoFiscalizeSalesCheckBox.IsChecked = settings.AutoFiscalizeSales;
            RetryPendingSalesCheckBox.IsChecked = settings.RetryPendingSales;
            LinkCashAndFiscalShiftsCheckBox.IsChecked = settings.LinkCashAndFiscalShifts;
            // The environment and auth mode are matched by tag. A stored value that no item
            // carries leaves the combo box on its current selection.
            SelectComboItemByTag(FiscalEnvironmentComboBox, settings.Environment);
            SelectComboItemByTag(FiscalAuthModeComboBox, settings.AuthMode);
            // No secret is loaded into the password boxes. They start empty, and
            // ReadFiscalSecretsFromControls treats an empty box as an instruction to keep the
            // stored value.
            FiscalCashierLoginBox.Text = settings.CashierLogin ?? string.Empty;
        }

        private void LoadMiniT400Settings()
        {
            MiniT400Settings settings = _miniT400SettingsService.Load();
            MiniT400EnabledCheckBox.IsChecked = settings.Enabled;
            MiniT400FiscalizeSalesCheckBox.IsChecked = settings.FiscalizeSales;
            MiniT400DisableQuantityCheckBox.IsChecked = settings.DisableRroQuantityAccounting;
            MiniT400VerifyProductWritesCheckBox.IsChecked = settings.VerifyProductWrites;
            // The port list merges the ports present now with the saved port, without duplicates
            // and ignoring case. A saved device that is unplugged therefore still appears and can
            // stay selected. For example, present COM3 and saved COM5 give the list COM3 and COM5,
            // with COM5 selected.
            MiniT400PortComboBox.ItemsSource = MiniT400ProtocolClient.GetPortNames()
                .Concat(string.IsNullOrWhiteSpace(settings.PortName) ? new string[0] : new[] { settings.PortName })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            MiniT400PortComboBox.SelectedItem = settings.PortName;
            MiniT400BaudComboBox.ItemsSource = MiniT400SettingsService.GetSupportedBaudRates();
            // If the stored rate is not in the supported list, WPF leaves nothing selected.
            // SaveMiniT400SettingsButton_OnClick then keeps the stored rate instead of replacing
            // it.
            MiniT400BaudComboBox.SelectedItem = settings.BaudRate;
            MiniT400ParityComboBox.ItemsSource = new[] { "None", "Even", "Odd", "Mark", "Space" };
            // The stored parity passes through NormalizeParity so that it can match one of the
            // five names in the list.
            MiniT400ParityComboBox.SelectedItem = MiniT400SettingsService.NormalizeParity(settings.Parity);
            MiniT400StopBitsComboBox.ItemsSource = new[] { 1, 2 };
            // Any stored stop-bit value other than 2 is shown as 1, matching the only two choices
            // offered.
            MiniT400StopBitsComboBox.SelectedItem = settings.StopBits == 2 ? 2 : 1;
            MiniT400TaxGroupComboBox.ItemsSource = new[] { 0, 1, 2, 3, 4, 5 };
            // Tax groups 0 to 5 are offered. A stored value outside that range selects nothing,
            // and saving then keeps the stored value.
            MiniT400TaxGroupComboBox.SelectedItem = settings.TaxGroup;
            // The cashier number and department are shown as plain text. On save they are parsed
            // back with int.TryParse, and non-numeric text is rejected there.
            MiniT400CashierNumberBox.Text = settings.CashierNumber.ToString();
            MiniT400DepartmentBox.Text = settings.Department.ToString();
        }

        // Резервні копії, мережева папка та Google Drive

        private void OpenDataFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The folder path is passed to Explorer as its argument, so the folder opens in a new
            // Explorer window.
            Process.Start("explorer.exe", AppPaths.DataDirectory);
        }

        private void OpenFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", AppPaths.BackupDirectory);
        }

        private async void CreateBackupButton_OnClick(object sender, RoutedEventArgs e)
        {
            await WithWaitCursorAsync(async () =>
            {
                StatusText.Text = "Створення резервної копії…";
                // The backup runs on the thread pool. After the await, the list is refreshed
                // before the success text is set, because RefreshBackups overwrites StatusText.
                BackupInfo backup = await Task.Run(() => _backupService.CreateManualBackup());
                RefreshBackups();
                StatusText.Text = "Резервну копію створено й перевірено: " + backup.FileName;
            }, ex =>
            {
                // On failure the status line gets a short note and the message box carries the
                // exception text. Both appear while the wait cursor is still set.
                StatusText.Text = "Помилка резервного копіювання.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося створити резервну копію.\n\n" + ex.Message, "Резервна копія", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        private async void SaveAsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The suggested name is the MANUAL prefix followed by the current local time in
            // year-month-day_hour-minute-second form. With AddExtension set, a typed name without
            // an extension gets .zip.
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Зберегти резервну копію NorvaFen",
                Filter = "Архів NorvaFen (*.zip)|*.zip|Файл бази SQLite (*.db)|*.db",
                DefaultExt = ".zip",
                AddExtension = true,
                FileName = "NorvaFen_MANUAL_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip"
            };
            // Cancelling the dialog returns before the wait cursor is set, so nothing is created.
            if (dialog.ShowDialog() != true) return;
            await WithWaitCursorAsync(async () =>
            {
                // The chosen path, .zip or .db, is passed to CreateBackupAt unchanged on the
                // thread pool.
                BackupInfo backup = await Task.Run(() => _backupService.CreateBackupAt(dialog.FileName));
                RefreshBackups();
                // The full path is shown rather than the file name, because the chosen location
                // can be outside the backup folder.
                StatusText.Text = "Резервну копію збережено й перевірено: " + backup.FilePath;
            }, ex =>
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти резервну копію.\n\n" + ex.Message, "Резервна копія", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        private async void VerifyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Verify acts on the grid's current selection. With no selection, it shows a hint and
            // does nothing else.
            BackupInfo backup = BackupsGrid.SelectedItem as BackupInfo;
            if (backup == null)
            {
                MessageBox.Show(Window.GetWindow(this), "Оберіть резервну копію у списку.", "Перевірка копії", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            await WithWaitCursorAsync(async () =>
            {
                string result = await Task.Run(() => _backupService.VerifyBackup(backup.FilePath));
                // Only a result of "ok", ignoring case, counts as intact. Any other string is
                // treated as the reason and shown in both the status line and the warning.
                bool ok = string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase);
                // The verdict is written onto the grid's own BackupInfo item, not onto a copy.
                backup.IntegrityStatus = ok ? "Справна" : "Пошкоджена";
                StatusText.Text = ok ? "Копія справна: " + backup.FileName : "Копія пошкоджена: " + backup.FileName + " · " + result;
                MessageBox.Show(Window.GetWindow(this), ok ? "Копія справна.\n\n" + backup.FilePath : "Копія пошкоджена і не придатна для відновлення.\n\n" + result, "Перевірка копії", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }, ex =>
            {
                // A check that throws also marks the copy as damaged, the same as a failed check.
                backup.IntegrityStatus = "Пошкоджена";
                MessageBox.Show(Window.GetWindow(this), "Копію не вдалося перевірити.\n\n" + ex.Message, "Перевірка копії", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        private void RestoreSelectedButton_OnClick(object sender, RoutedEventArgs e)
        {
            BackupInfo backup = BackupsGrid.SelectedItem as BackupInfo;
            if (backup == null)
            {
                MessageBox.Show(Window.GetWindow(this), "Оберіть резервну копію у списку.", "Відновлення", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Both restore buttons end up in RestoreBackup, one with the selected entry's path and
            // one with a file picked from disk.
            RestoreBackup(backup.FilePath);
        }

        private void RestoreFromFileButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The picker starts in the backup folder. The all-files filter lets any extension
            // reach RestoreBackup.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Оберіть резервну копію NorvaFen",
                Filter = "Резервні копії NorvaFen (*.zip;*.db)|*.zip;*.db|Усі файли (*.*)|*.*",
                InitialDirectory = AppPaths.BackupDirectory
            };
            if (dialog.ShowDialog() != true) return;
            RestoreBackup(dialog.FileName);
        }

        private async void RestoreBackup(string path)
        {
            // The confirmation defaults to No, so pressing Enter does not replace the database.
            MessageBoxResult answer = MessageBox.Show(Window.GetWindow(this), "Відновити базу з копії?\n\n" + path + "\n\nПоточна база буде замінена. Перед цим NorvaFen створить її резервну копію. Після відновлення перезапустіть програму.", "Відновлення", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            // Any answer other than Yes stops here, before the wait cursor or any service call.
            if (answer != MessageBoxResult.Yes) return;
            await WithWaitCursorAsync(async () =>
            {
                StatusText.Text = "Відновлення…";
                // Restore runs on the thread pool. The BackupInfo it returns is reported as the
                // copy of the state before restoring, both by name in the status line and by full
                // path in the message box.
                BackupInfo safety = await Task.Run(() => _backupService.Restore(path));
                RefreshBackups();
                StatusText.Text = "Базу відновлено. Копія попереднього стану: " + safety.FileName;
                // This handler does not restart the application. It only tells the user to close
                // and reopen it.
                MessageBox.Show(Window.GetWindow(this), "Базу відновлено.\n\nКопія стану перед відновленням:\n" + safety.FilePath + "\n\nПовністю закрийте та знову запустіть NorvaFen.", "Відновлення", MessageBoxButton.OK, MessageBoxImage.Information);
            }, ex =>
            {
                StatusText.Text = "Відновлення не виконано.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося відновити базу.\n\n" + ex.Message, "Відновлення", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        private void TestNetworkButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // TestNetworkPath runs directly on the UI thread. The text it returns is shown as
                // the writable target, and any exception is shown as the reason the folder is
                // unavailable.
                string target = _backupService.TestNetworkPath(NetworkPathTextBox.Text);
                NetworkStatusText.Text = "Папка доступна для запису: " + target;
            }
            catch (Exception ex)
            {
                NetworkStatusText.Text = "Папка недоступна: " + ex.Message;
            }
        }

        private async void SaveNetworkButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                BackupSettings settings = _settingsService.Load();
                // The flag is true only when the box is checked. An unchecked or indeterminate box
                // disables mirroring.
                settings.NetworkEnabled = NetworkEnabledCheckBox.IsChecked == true;
                // The path is trimmed before it is tested and stored, so surrounding spaces never
                // reach the saved settings.
                settings.NetworkPath = (NetworkPathTextBox.Text ?? string.Empty).Trim();
                // The folder is tested only when mirroring is enabled, so a disabled setting can
                // be saved with any path. If the test throws, the catch block runs and nothing is
                // saved.
                if (settings.NetworkEnabled) _backupService.TestNetworkPath(settings.NetworkPath);
                _settingsService.Save(settings);
                // Pending copies are sent only after the save succeeds, on the thread pool. The
                // text returned by SyncPendingNetworkCopies is appended to the saved message.
                NetworkStatusText.Text = "Мережеві налаштування збережено. " + await Task.Run(() => _backupService.SyncPendingNetworkCopies());
            }
            catch (Exception ex)
            {
                NetworkStatusText.Text = "Налаштування не збережено: " + ex.Message;
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти мережеву папку.\n\n" + ex.Message, "Мережева папка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ImportGoogleCredentialsButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Оберіть OAuth credentials.json (Desktop app)",
                Filter = "JSON (*.json)|*.json|Усі файли (*.*)|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The credentials file is imported synchronously. The status line is refreshed
                // only when the import succeeds; on failure only the message box appears.
                _googleDrive.ImportCredentials(dialog.FileName);
                await RefreshGoogleDriveStatusAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ConnectGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button stays disabled while the browser sign-in is pending. The finally
                // block enables it again whatever the outcome.
                ConnectGoogleButton.IsEnabled = false;
                GoogleDriveStatusText.Text = "Завершіть вхід Google у браузері…";
                GoogleDriveBackupStatus status = await _googleDrive.ConnectAsync();
                BackupSettings settings = _settingsService.Load();
                // Automatic mirroring is switched on and saved before the status refresh, so the
                // refreshed line shows it as enabled.
                settings.GoogleDriveEnabled = true;
                _settingsService.Save(settings);
                await RefreshGoogleDriveStatusAsync();
                // The account email is added to the message when the connect status carries one.
                // Otherwise the message ends with a period.
                MessageBox.Show(Window.GetWindow(this), "Google Drive підключено" + (string.IsNullOrWhiteSpace(status.AccountEmail) ? "." : ": " + status.AccountEmail), "Google Drive", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The status is refreshed on failure too, so the line does not stay on the browser
                // sign-in prompt.
                await RefreshGoogleDriveStatusAsync();
                MessageBox.Show(Window.GetWindow(this), "Не вдалося підключити Google Drive.\n\n" + ex.Message, "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ConnectGoogleButton.IsEnabled = true;
            }
        }

        private async void SyncGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                GoogleDriveStatusText.Text = "Відправлення копій у Google Drive…";
                // The service call is awaited directly, without Task.Run. It returns the number of
                // copies transferred.
                int transferred = await _backupService.SyncPendingGoogleDriveCopiesAsync();
                await RefreshGoogleDriveStatusAsync();
                // Zero transferred gives the up-to-date message. Any other count is shown. For
                // example, 2 gives a message reporting two transfers.
                StatusText.Text = transferred == 0 ? "Google Drive актуальний." : "Google Drive: передано " + transferred + ".";
            }
            catch (Exception ex)
            {
                // The catch block awaits the status refresh before showing the error box. The wait
                // cursor is still set at that point because the finally block has not run yet.
                await RefreshGoogleDriveStatusAsync();
                MessageBox.Show(Window.GetWindow(this), "Не вдалося відправити копії в Google Drive.\n\n" + ex.Message, "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private async void DownloadGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            await WithWaitCursorAsync(async () =>
            {
                StatusText.Text = "Завантаження найновішої копії з Google Drive…";
                // The download is awaited directly. The returned BackupInfo describes the local
                // file that was fetched.
                BackupInfo backup = await _backupService.DownloadLatestGoogleDriveBackupAsync();
                RefreshBackups();
                // The list is refreshed first, so the new file is present when it is reselected by
                // path, ignoring case. If no entry matches, the selection is cleared.
                BackupsGrid.SelectedItem = Backups.FirstOrDefault(x => string.Equals(x.FilePath, backup.FilePath, StringComparison.OrdinalIgnoreCase));
                // The status points the user to the restore button, which acts on the entry
                // selected above. The download itself does not restore anything.
                StatusText.Text = "Завантажено й перевірено: " + backup.FileName + ". Щоб відновити з неї базу, залиште її вибраною у списку й натисніть «Відновити».";
            }, ex =>
            {
                StatusText.Text = "Копію з Google Drive не завантажено.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося завантажити копію з Google Drive.\n\n" + ex.Message, "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        private async void OpenGoogleDriveButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = await _googleDrive.GetFolderUrlAsync();
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DisconnectGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The question defaults to No. Copies already in Drive are not touched by
            // disconnecting.
            MessageBoxResult answer = MessageBox.Show(Window.GetWindow(this), "Відключити Google Drive від NorvaFen?\n\nКопії, що вже є в Google Drive, залишаться там.", "Google Drive", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                // The setting is cleared only when DisconnectAsync succeeds. If it throws,
                // GoogleDriveEnabled keeps its stored value.
                await _googleDrive.DisconnectAsync();
                BackupSettings settings = _settingsService.Load();
                settings.GoogleDriveEnabled = false;
                _settingsService.Save(settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // This refresh sits outside the try block, so it runs after both success and failure.
            await RefreshGoogleDriveStatusAsync();
        }
        // Користувачі, очистка бази, міграція Client-Shop

        private void UsersButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Users other than a super admin, and a null user, return silently with no message.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            // The window is modal and owned by this page's window, so the page waits until it
            // closes.
            new UsersWindow(_currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void ResetDatabaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Reset needs the same super-admin check as the users window and returns silently
            // otherwise.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            MessageBoxResult answer = MessageBox.Show(Window.GetWindow(this), "Очистити робочу базу NorvaFen?\n\nТовари, продажі, закупівлі, борги та каса будуть видалені. Перед очисткою буде створено резервну копію PRE_RESET, з якої базу можна відновити.", "Очистка бази", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The reset runs synchronously on the UI thread. The BackupInfo it returns is
                // reported as the copy of the database before the reset.
                BackupInfo backup = new DatabaseResetService().ResetToCleanDatabase(_currentUser);
                RefreshBackups();
                // The cursor is cleared before the message box, so the box appears with the normal
                // cursor. The catch block does the same.
                Mouse.OverrideCursor = null;
                MessageBox.Show(Window.GetWindow(this), "Базу очищено.\n\nРезервна копія попередньої бази:\n" + backup.FilePath + "\n\nПовністю закрийте та знову запустіть NorvaFen.", "Очистка бази", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Очистка бази", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClientShopImportButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Access needs either the migration.clientshop permission or super-admin status. A
            // null user gets through only if PermissionService.Has grants it.
            if (!PermissionService.Has(_currentUser, "migration.clientshop") && (_currentUser == null || !_currentUser.IsSuperAdmin)) return;
            new ClientShopImportWindow(_currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        // Обслуговування

        private async void CheckDatabaseHealthButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunReportAsync(CheckDatabaseHealthButton, DatabaseHealthStatusText, "Перевірка бази…", "Не вдалося перевірити базу: ", () =>
            {
                // This delegate runs on the thread pool inside RunReportAsync, so it only builds
                // text and touches no control.
                DatabaseHealthReport report = _databaseHealthService.CheckWorkingDatabase(true);
                // The foreign-key sample is added on a new line only when it is not blank.
                return report.ToDisplayText()
                    + (string.IsNullOrWhiteSpace(report.ForeignKeySample) ? string.Empty : Environment.NewLine + report.ForeignKeySample);
            });
        }

        private async void CheckBusinessLogicButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunReportAsync(CheckBusinessLogicButton, BusinessLogicAuditStatusText, "Перевірка бізнес-логіки…", "Не вдалося перевірити бізнес-логіку: ", () =>
            {
                BusinessLogicAuditReport report = _businessLogicAuditService.CheckWorkingDatabase(true);
                // At most the first ten issues are listed, one per line, followed by the report
                // path when one was written.
                return report.ToDisplayText()
                    + string.Concat(report.Issues.Take(10).Select(x => Environment.NewLine + x))
                    + (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : Environment.NewLine + "Звіт: " + report.ReportPath);
            });
        }

        private async void RunAutomatedSelfTestButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The busy text says the self-test runs in a separate temporary database.
            await RunReportAsync(RunAutomatedSelfTestButton, AutomatedSelfTestStatusText, "Self-test виконується в окремій тимчасовій базі…", "Self-test не виконано: ", () =>
            {
                SelfTestReport report = _selfTestService.Run();
                return report.ToDisplayText()
                    + string.Concat(report.Cases.Where(x => !x.Passed).Select(x => Environment.NewLine + "FAIL · " + x.Name + " · " + x.Details))
                    + (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : Environment.NewLine + "Звіт: " + report.ReportPath);
            });
            // This runs after the report whether it succeeded or failed, because RunReportAsync
            // catches errors itself.
            LoadLicenseStatus();
        }

        private async void RepairAnomalousCostsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // This handler manages its own button state instead of using RunReportAsync,
                // because it needs a confirmation dialog between its two background steps.
                RepairAnomalousCostsButton.IsEnabled = false;
                CostIntegrityRepairStatusText.Text = "Аналіз собівартості…";
                // The analysis runs on the thread pool. Its short text is shown before any
                // decision, so the status is updated even when nothing is repaired.
                CostRepairAnalysis analysis = await Task.Run(() => _costIntegrityRepairService.Analyze());
                CostIntegrityRepairStatusText.Text = analysis.ToShortText();
                // When nothing can be repaired, the handler returns here. The finally block still
                // enables the button again.
                if (!analysis.HasRepairableValues) return;
                // The preview lists at most fifteen rows as code, name, current cost and suggested
                // cost. Costs use up to four decimals without trailing zeros, so 12.5 prints as
                // 12.5 and 3.14159 as 3.1416.
                string preview = string.Join(Environment.NewLine, analysis.PreviewRows.Take(15).Select(x => x.InternalCode + " · " + x.ProductName + ": " + x.CurrentCost.ToString("0.####") + " → " + x.SuggestedCost.ToString("0.####")));
                // The question defaults to No. Declining leaves the analysis text in the status
                // line.
                MessageBoxResult answer = MessageBox.Show(Window.GetWindow(this), analysis.ToShortText() + Environment.NewLine + Environment.NewLine + preview + Environment.NewLine + Environment.NewLine + "Виправити собівартість? Перед виправленням буде створено резервну копію.", "Виправлення собівартості", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes) return;
                // The repair runs on the thread pool with the current user's id.
                CostRepairResult result = await Task.Run(() => _costIntegrityRepairService.Repair(_currentUser.Id));
                // The sales-history check is shown as PASS or FAIL. The backup path and report
                // path are added only when the result has them.
                CostIntegrityRepairStatusText.Text = "Виправлено. Контроль історії продажів: " + (result.SalesHistoryVerified ? "PASS" : "FAIL")
                    + (result.Backup == null ? string.Empty : Environment.NewLine + "Резервна копія: " + result.Backup.FilePath)
                    + (string.IsNullOrWhiteSpace(result.ReportPath) ? string.Empty : Environment.NewLine + "Звіт: " + result.ReportPath);
                // The list is refreshed so that the backup made by the repair appears in the grid.
                RefreshBackups();
            }
            catch (Exception ex)
            {
                CostIntegrityRepairStatusText.Text = "Не вдалося виправити собівартість: " + ex.Message;
            }
            finally
            {
                RepairAnomalousCostsButton.IsEnabled = true;
            }
        }

        private async void RepairExtremeStockButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DataRepairService repair = new DataRepairService();
                // The count runs on the thread pool before anything is changed. Zero ends the
                // handler with a note and no dialog.
                int count = await Task.Run(() => repair.CountExtremeStockBalances());
                if (count == 0)
                {
                    RepairStockStatusText.Text = "Аномальних залишків не знайдено.";
                    return;
                }
                // The question shows the count found and defaults to No.
                MessageBoxResult answer = MessageBox.Show(Window.GetWindow(this), "Знайдено товарів з аномальним залишком: " + count + ".\n\nВиправити? Перед виправленням буде створено резервну копію.", "Виправлення залишків", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes) return;
                // CapExtremeStockBalances runs on the thread pool with the current user's id. The
                // same DataRepairService instance is used for both the count and the repair.
                StockRepairResult result = await Task.Run(() => repair.CapExtremeStockBalances(_currentUser.Id));
                // The status shows how many products were corrected, and the backup path when the
                // result carries one.
                RepairStockStatusText.Text = "Виправлено товарів: " + result.CorrectedProducts
                    + (result.Backup == null ? "." : ". Резервна копія: " + result.Backup.FilePath);
                RefreshBackups();
            }
            catch (Exception ex)
            {
                RepairStockStatusText.Text = "Не вдалося виправити залишки: " + ex.Message;
            }
        }

        private async void RunReleaseCandidateGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunReportAsync(RunReleaseCandidateGateButton, ReleaseCandidateStatusText, "RC gate виконується…", "RC gate не виконано: ", () =>
            {
                ReleaseCandidateReport report = _releaseCandidateService.Run();
                return report.ToDisplayText()
                    + string.Concat(report.Checks.Where(x => x.SeverityText != "PASS").Select(x => Environment.NewLine + x.SeverityText + " · " + x.Name + " · " + x.Summary))
                    + (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : Environment.NewLine + "Звіт: " + report.ReportPath);
            });
            // This runs after the gate, like the self-test, once RunReportAsync has finished.
            LoadLicenseStatus();
        }

        // Пакет перенесення між касою і складом

        private async void CreateTransferPackageButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Without the data.transfer_export permission, the handler returns silently before the
            // save dialog opens.
            if (!PermissionService.Has(_currentUser, "data.transfer_export")) return;
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Зберегти пакет перенесення NorvaFen",
                Filter = "Пакет NorvaFen (*.zip)|*.zip",
                DefaultExt = ".zip",
                AddExtension = true,
                FileName = "NorvaFen_TRANSFER_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip"
            };
            if (dialog.ShowDialog() != true) return;
            await WithWaitCursorAsync(async () =>
            {
                TransferPackageStatusText.Text = "Створення пакета…";
                // The package is built on the thread pool at the chosen path. This handler does
                // not refresh the backup list.
                BackupInfo package = await Task.Run(() => _transferPackageService.CreatePackage(dialog.FileName));
                TransferPackageStatusText.Text = "Пакет створено й перевірено: " + package.FilePath;
            }, ex =>
            {
                TransferPackageStatusText.Text = "Пакет не створено: " + ex.Message;
            });
        }

        private async void ImportTransferPackageButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Import needs the data.transfer_restore permission, which is separate from the export
            // permission.
            if (!PermissionService.Has(_currentUser, "data.transfer_restore")) return;
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Відкрити пакет перенесення NorvaFen",
                Filter = "Пакет NorvaFen (*.zip)|*.zip"
            };
            if (dialog.ShowDialog() != true) return;
            // The confirmation comes after the file is chosen and defaults to No. Declining
            // changes nothing.
            MessageBoxResult answer = MessageBox.Show(Window.GetWindow(this), "Замінити робочу базу даними з пакета?\n\nПеред заміною буде створено страховочну копію поточної бази.", "Пакет перенесення", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            await WithWaitCursorAsync(async () =>
            {
                TransferPackageStatusText.Text = "Перевірка та імпорт пакета…";
                // ImportPackage runs on the thread pool. The BackupInfo it returns is reported as
                // the safety copy of the database before the replacement. The list is refreshed so
                // that copy appears.
                BackupInfo safetyCopy = await Task.Run(() => _transferPackageService.ImportPackage(dialog.FileName));
                RefreshBackups();
                TransferPackageStatusText.Text = "Пакет імпортовано. Страховочна копія попередньої бази: " + safetyCopy.FilePath + ". Перезапустіть NorvaFen.";
            }, ex =>
            {
                TransferPackageStatusText.Text = "Пакет не імпортовано: " + ex.Message;
            });
        }

        // ПРРО / CheckBox

        private void FiscalAuthModeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only an exact, case-sensitive "LoginPassword" shows the login and password fields.
            // Any other tag, or no selection (which falls back to "PinCode"), shows the PIN
            // fields.
            bool loginPassword = SelectedTag(FiscalAuthModeComboBox, "PinCode") == "LoginPassword";
            FiscalPinLabel.Visibility = loginPassword ? Visibility.Collapsed : Visibility.Visible;
            // Each input copies its visibility from its label, so a label and its box always show
            // or hide together.
            FiscalPinCodeBox.Visibility = FiscalPinLabel.Visibility;
            FiscalLoginLabel.Visibility = loginPassword ? Visibility.Visible : Visibility.Collapsed;
            FiscalCashierLoginBox.Visibility = FiscalLoginLabel.Visibility;
            FiscalPasswordLabel.Visibility = FiscalLoginLabel.Visibility;
            FiscalCashierPasswordBox.Visibility = FiscalLoginLabel.Visibility;
        }

        private CheckBoxSettings ReadFiscalSettingsFromControls()
        {
            // The stored settings are read only for the two values the form cannot supply: the
            // environment fallback and TimeoutSeconds.
            CheckBoxSettings saved = _checkBoxSettingsService.Load();
            // A new object is built rather than the stored one edited. Any CheckBoxSettings
            // property not listed here gets a new instance's value, not the saved one.
            return new CheckBoxSettings
            {
                Enabled = FiscalEnabledCheckBox.IsChecked == true,
                Environment = SelectedTag(FiscalEnvironmentComboBox, saved.Environment),
                AuthMode = SelectedTag(FiscalAuthModeComboBox, "PinCode"),
                CashierLogin = (FiscalCashierLoginBox.Text ?? string.Empty).Trim(),
                TimeoutSeconds = saved.TimeoutSeconds,
                AutoFiscalizeSales = AutoFiscalizeSalesCheckBox.IsChecked == true,
                RetryPendingSales = RetryPendingSalesCheckBox.IsChecked == true,
                LinkCashAndFiscalShifts = LinkCashAndFiscalShiftsCheckBox.IsChecked == true
            };
        }

        // Порожнє поле пароля/ключа залишає збережене значення: секрети не показуються у формі.
        private CheckBoxSecrets ReadFiscalSecretsFromControls()
        {
            CheckBoxSecrets secrets = _checkBoxSettingsService.LoadSecrets();
            // The license key, access key and PIN are trimmed, while the cashier password is kept
            // exactly as typed. A box holding only spaces still counts as filled, so its trimmed
            // empty value replaces the stored one.
            if (FiscalLicenseKeyBox.Password.Length > 0) secrets.LicenseKey = FiscalLicenseKeyBox.Password.Trim();
            if (FiscalAccessKeyBox.Password.Length > 0) secrets.AccessKey = FiscalAccessKeyBox.Password.Trim();
            if (FiscalPinCodeBox.Password.Length > 0) secrets.CashierPinCode = FiscalPinCodeBox.Password.Trim();
            if (FiscalCashierPasswordBox.Password.Length > 0) secrets.CashierPassword = FiscalCashierPasswordBox.Password;
            return secrets;
        }

        private CheckBoxApiService CreateFiscalApi()
        {
            // Uses the saved settings and secrets, not what is typed in the form. The shift and
            // refresh actions therefore work with the stored configuration.
            return new CheckBoxApiService(_checkBoxSettingsService.Load(), _checkBoxSettingsService.LoadSecrets());
        }

        private void ShowFiscalStatus(CheckBoxConnectionStatus status)
        {
            // A blank cashier name is shown as a dash. The environment comes from the status
            // returned by the service.
            FiscalConnectionStatusText.Text = "✓ " + status.Message + " · касир: " + (string.IsNullOrWhiteSpace(status.CashierName) ? "—" : status.CashierName) + " · середовище: " + status.Environment + ".";
            // A blank ShiftId means no active fiscal shift. Otherwise the line shows status and
            // id, plus the fiscal number when it is present.
            FiscalShiftStatusText.Text = string.IsNullOrWhiteSpace(status.ShiftId)
                ? "Активної фіскальної зміни немає."
                : "Зміна " + status.ShiftStatus + " · ID " + status.ShiftId + (string.IsNullOrWhiteSpace(status.CashRegisterFiscalNumber) ? "." : " · ФН ПРРО " + status.CashRegisterFiscalNumber + ".");
        }

        private void SaveFiscalSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // When RequirePermission returns false, the handler stops before reading any control.
            if (!RequirePermission("prro.manage", "зміна налаштувань ПРРО")) return;
            try
            {
                // Both settings and secrets are read from the controls before either is saved. If
                // reading fails, nothing is written.
                CheckBoxSettings settings = ReadFiscalSettingsFromControls();
                CheckBoxSecrets secrets = ReadFiscalSecretsFromControls();
                _checkBoxSettingsService.Save(settings);
                _checkBoxSettingsService.SaveSecrets(secrets);
                // The secret boxes are cleared only after both saves succeed. A later save with
                // empty boxes then keeps the stored secrets.
                FiscalLicenseKeyBox.Clear();
                FiscalAccessKeyBox.Clear();
                FiscalPinCodeBox.Clear();
                FiscalCashierPasswordBox.Clear();
                // A blank stored license key adds a reminder to the saved message.
                FiscalConnectionStatusText.Text = "Налаштування ПРРО збережено" + (settings.Enabled ? "." : "; інтеграцію вимкнено.") +
                    (string.IsNullOrWhiteSpace(secrets.LicenseKey) ? " Ключ ліцензії каси ще не вказано." : string.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти налаштування ПРРО.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void TestFiscalConnectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("prro.manage", "перевірка підключення ПРРО")) return;
            TestFiscalConnectionButton.IsEnabled = false;
            FiscalConnectionStatusText.Text = "Перевіряю підключення до Checkbox…";
            try
            {
                // The test uses the unsaved form values, including any newly typed secrets, so
                // they can be tried before saving. Nothing is saved here.
                CheckBoxConnectionStatus status = await new CheckBoxApiService(ReadFiscalSettingsFromControls(), ReadFiscalSecretsFromControls()).TestConnectionAsync();
                ShowFiscalStatus(status);
            }
            catch (Exception ex)
            {
                FiscalConnectionStatusText.Text = "✕ Підключення не вдалося: " + ex.Message;
            }
            finally
            {
                // The button is enabled again only if the current user still holds prro.manage.
                TestFiscalConnectionButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            }
        }

        private async void RefreshFiscalShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Refreshing the shift has no permission check and uses the stored configuration
            // through CreateFiscalApi.
            FiscalShiftStatusText.Text = "Отримую стан фіскальної зміни…";
            try
            {
                ShowFiscalStatus(await CreateFiscalApi().GetStatusAsync());
            }
            catch (Exception ex)
            {
                FiscalShiftStatusText.Text = "Не вдалося отримати стан зміни: " + ex.Message;
            }
        }

        private async void OpenFiscalShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("prro.manage", "відкриття фіскальної зміни")) return;
            // The open and close actions both go through RunFiscalShiftAsync, each with its own
            // audit action name and failure text.
            await RunFiscalShiftAsync(OpenFiscalShiftButton, api => api.OpenShiftAsync(), "PRRO_SHIFT_OPEN", "Не вдалося відкрити фіскальну зміну.");
        }

        private async void CloseFiscalShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("prro.manage", "закриття фіскальної зміни")) return;
            // The pending count comes from the local queue. When it is above zero, a warning about
            // unfinished documents is added to the question.
            FiscalQueueStats stats = _fiscalRepository.GetQueueStats();
            // The question defaults to No. Any answer other than Yes returns before the fiscal API
            // is called.
            if (MessageBox.Show(Window.GetWindow(this), "Закрити фіскальну зміну Checkbox і сформувати Z-звіт?" +
                    (stats.Pending > 0 ? "\n\nУ черзі ПРРО ще " + stats.Pending + " незавершених документів: після закриття зміни вони не зможуть бути фіскалізовані в ній." : string.Empty),
                    "Z-звіт ПРРО", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            await RunFiscalShiftAsync(CloseFiscalShiftButton, api => api.CloseShiftAsync(), "PRRO_SHIFT_CLOSE", "Не вдалося закрити фіскальну зміну.");
        }

        // Зміна в Checkbox відкривається чи закривається вручну: її стан зберігається локально й потрапляє в журнал.
        private async Task RunFiscalShiftAsync(Button button, Func<CheckBoxApiService, Task<CheckBoxConnectionStatus>> call, string auditAction, string failText)
        {
            // The button passed in is disabled during the call and, in the finally block, enabled
            // again only for users with prro.manage.
            button.IsEnabled = false;
            try
            {
                // The order is: call the fiscal API, store the returned shift, audit it with the
                // current user's id (null when there is no user) and the source "manual", then
                // show it.
                CheckBoxConnectionStatus status = await call(CreateFiscalApi());
                _fiscalRepository.UpsertShift(status);
                _fiscalRepository.Audit(_currentUser?.Id, auditAction, status, "manual");
                ShowFiscalStatus(status);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), failText + "\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                button.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            }
        }

        private void RefreshFiscalQueueButton_OnClick(object sender, RoutedEventArgs e)
        {
            RefreshFiscalQueueStatus();
        }

        private void RefreshFiscalQueueStatus()
        {
            try
            {
                FiscalQueueStats stats = _fiscalRepository.GetQueueStats();
                // Pending, done, errors and needs-review counts are shown together. When errors
                // plus needs-review is above zero, a hint to check the recovery window is added.
                FiscalQueueStatusText.Text = "Очікує: " + stats.Pending + " · фіскалізовано: " + stats.Done + " · помилки: " + stats.Errors + " · потрібна увага: " + stats.NeedsReview + "." +
                    (stats.Errors + stats.NeedsReview > 0 ? " Помилки й NeedsReview перевірте в Recovery Center." : string.Empty);
            }
            catch (Exception ex)
            {
                FiscalQueueStatusText.Text = "Не вдалося прочитати чергу ПРРО: " + ex.Message;
            }
        }

        private async void RetryFiscalQueueButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("prro.manage", "повторна відправка черги ПРРО")) return;
            RetryFiscalQueueButton.IsEnabled = false;
            try
            {
                // The call passes 50 and force: true and returns the number of documents
                // processed.
                int processed = await _fiscalReceiptProcessor.ProcessPendingReceiptsAsync(50, force: true);
                // The queue text is rebuilt first. The processed count is then placed in front of
                // it. For example, 3 processed gives that count followed by the fresh queue
                // figures.
                RefreshFiscalQueueStatus();
                FiscalQueueStatusText.Text = "Оброблено документів: " + processed + ". " + FiscalQueueStatusText.Text;
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося обробити чергу ПРРО.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                RetryFiscalQueueButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            }
        }

        private void OpenFiscalRecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The recovery window is modal. If it fails to open, a warning is shown instead.
                new FiscalRecoveryWindow(_currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The queue line is refreshed after the window closes or fails to open, because the
            // window may have changed queue entries.
            RefreshFiscalQueueStatus();
        }

        // Імпорт товарів з Excel

        private async void ImportProductsExcelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // When RequirePermission refuses, nothing opens. The picker starts in the export
            // folder and accepts only .xlsx files.
            if (!RequirePermission("products.excel_import", "імпорт товарів з Excel")) return;

            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Імпорт товарів NorvaFen з Excel",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                InitialDirectory = AppPaths.ExportDirectory
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // The button is disabled before the first background step. The finally block
                // restores both the cursor and the button on every exit, including the early
                // returns inside the try block.
                ImportProductsExcelButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Перевірка файлу…";
                // The preview runs on the thread pool. It reads the file and reports counts and
                // errors without importing.
                ProductExcelImportPreview preview = await System.Threading.Tasks.Task.Run(() => _productExcelService.PreviewImport(dialog.FileName));
                // The wait cursor is cleared before any of the dialogs below, so they appear with
                // the normal cursor.
                Mouse.OverrideCursor = null;
                string summary = "Рядків: " + preview.DataRowCount + "\nНових товарів: " + preview.Created + "\nЗмінених: " + preview.Updated
                    + "\nБез змін: " + preview.Unchanged + "\nНових категорій: " + preview.NewCategories;
                // Any preview error cancels the whole import. Only the first twenty errors are
                // listed.
                if (preview.ErrorCount > 0)
                {
                    ProductExcelStatusText.Text = "У файлі є помилки: " + preview.ErrorCount + ". Імпорт не виконано.";
                    MessageBox.Show(Window.GetWindow(this), summary + "\nПомилок: " + preview.ErrorCount + "\n\n" + string.Join("\n", preview.Errors.Take(20))
                        + "\n\nВиправте файл і спробуйте ще раз.", "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A file whose rows are all unchanged stops here, even when Unchanged is above
                // zero.
                if (preview.Created == 0 && preview.Updated == 0)
                {
                    ProductExcelStatusText.Text = "Файл не містить змін. Без змін: " + preview.Unchanged + ".";
                    MessageBox.Show(Window.GetWindow(this), "Файл не містить змін.\n\n" + summary, "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (MessageBox.Show(Window.GetWindow(this), summary + "\n\nЦіни існуючих товарів не змінюються. Перед імпортом буде створено резервну копію.\n\nІмпортувати?",
                        "Excel → Товари", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    ProductExcelStatusText.Text = "Імпорт скасовано.";
                    return;
                }

                // The wait cursor is set again only for the real import step.
                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Імпорт товарів…";
                // Import reads the file again on the thread pool with the current user's id, so
                // this step works on the file as it is at this moment.
                ProductExcelImportResult result = await System.Threading.Tasks.Task.Run(() => _productExcelService.Import(dialog.FileName, _currentUser.Id));
                // The result's counts and backup path are shown both in the status line and in the
                // message box.
                ProductExcelStatusText.Text = "Імпортовано рядків: " + result.ImportedRows + ". Нових: " + result.Created + ", змінених: " + result.Updated
                    + ", без змін: " + result.Unchanged + ". Резервна копія: " + result.BackupFilePath;
                MessageBox.Show(Window.GetWindow(this), "Імпорт завершено.\n\nНових товарів: " + result.Created + "\nЗмінених: " + result.Updated
                    + "\nБез змін: " + result.Unchanged + "\n\nРезервна копія:\n" + result.BackupFilePath, "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ProductExcelStatusText.Text = "Помилка імпорту.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося імпортувати товари.\n\n" + ex.Message, "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                ImportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_import");
            }
        }

        // РРО MINI-T400ME: порти, пошук пристрою, збереження налаштувань і перевірка зв’язку

        private void RefreshMiniT400PortsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The current selection is read before the list is rebuilt, so it can be restored
            // afterwards.
            string current = Convert.ToString(MiniT400PortComboBox.SelectedItem);
            var ports = MiniT400ProtocolClient.GetPortNames().ToList();
            // A selected port that is no longer present is added back, so the selection survives
            // the refresh. For example, selected COM7 with only COM3 present gives COM3 and COM7.
            if (!string.IsNullOrWhiteSpace(current) && !ports.Contains(current, StringComparer.OrdinalIgnoreCase)) ports.Add(current);
            MiniT400PortComboBox.ItemsSource = ports;
            MiniT400PortComboBox.SelectedItem = current;
            // The count includes a port that was added back, so the example above reports two
            // ports.
            MiniT400ConnectionStatusText.Text = ports.Count == 0
                ? "COM-портів не знайдено. Підключіть MINI-T400ME або скористайтеся пошуком пристрою."
                : "Знайдено COM-портів: " + ports.Count + ".";
        }

        private void FindMiniT400Button_OnClick(object sender, RoutedEventArgs e)
        {
            var wizard = new MiniT400ConnectionWizardWindow { Owner = Window.GetWindow(this) };
            // Settings are applied only when the wizard closes with true and has a selected probe.
            if (wizard.ShowDialog() != true || wizard.SelectedProbe == null) return;
            var probe = wizard.SelectedProbe;
            // The existing list is taken as IEnumerable<string>. A missing or differently typed
            // source starts from an empty list, and the probe's port is added if it is not there,
            // ignoring case.
            var ports = (MiniT400PortComboBox.ItemsSource as IEnumerable<string> ?? Enumerable.Empty<string>()).ToList();
            if (!ports.Contains(probe.PortName, StringComparer.OrdinalIgnoreCase)) ports.Add(probe.PortName);
            MiniT400PortComboBox.ItemsSource = ports;
            MiniT400PortComboBox.SelectedItem = probe.PortName;
            MiniT400BaudComboBox.SelectedItem = probe.BaudRate;
            MiniT400ParityComboBox.SelectedItem = MiniT400SettingsService.NormalizeParity(probe.Parity);
            // Any probed stop-bit value other than 2 is shown as 1, the same as when loading.
            MiniT400StopBitsComboBox.SelectedItem = probe.StopBits == 2 ? 2 : 1;
            // Finding the device ticks the enabled box. Nothing is stored until the save button is
            // pressed.
            MiniT400EnabledCheckBox.IsChecked = true;
            MiniT400ConnectionStatusText.Text = "Знайдено MINI-T400ME: " + probe.PortName + ", " + probe.BaudRate + " бод, " + probe.Parity + ", стоп-біти " + probe.StopBits +
                ". Натисніть «Зберегти», щоб застосувати ці параметри.";
        }

        private void SaveMiniT400SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loading first means stored fields without a control on this page keep their
                // values when saved.
                var settings = _miniT400SettingsService.Load();
                settings.Enabled = MiniT400EnabledCheckBox.IsChecked == true;
                settings.FiscalizeSales = MiniT400FiscalizeSalesCheckBox.IsChecked == true;
                settings.DisableRroQuantityAccounting = MiniT400DisableQuantityCheckBox.IsChecked == true;
                settings.VerifyProductWrites = MiniT400VerifyProductWritesCheckBox.IsChecked == true;
                settings.PortName = Convert.ToString(MiniT400PortComboBox.SelectedItem) ?? string.Empty;
                // When no integer rate is selected, the stored rate is kept.
                settings.BaudRate = MiniT400BaudComboBox.SelectedItem is int baud ? baud : settings.BaudRate;
                settings.Parity = Convert.ToString(MiniT400ParityComboBox.SelectedItem) ?? "None";
                // When no integer stop-bit value is selected, 1 is stored.
                settings.StopBits = MiniT400StopBitsComboBox.SelectedItem is int stopBits ? stopBits : 1;
                // When no integer tax group is selected, the stored group is kept.
                settings.TaxGroup = MiniT400TaxGroupComboBox.SelectedItem is int taxGroup ? taxGroup : settings.TaxGroup;
                // Non-numeric text throws with a message naming the expected range. TryParse
                // accepts any integer, so out-of-range numbers pass this step and reach Validate.
                if (!int.TryParse(MiniT400CashierNumberBox.Text.Trim(), out int cashierNumber)) throw new InvalidOperationException("Номер касира MINI-T400ME повинен бути числом 1–8.");
                if (!int.TryParse(MiniT400DepartmentBox.Text.Trim(), out int department)) throw new InvalidOperationException("Відділ MINI-T400ME повинен бути числом 0–63.");
                settings.CashierNumber = cashierNumber;
                settings.Department = department;
                // Validate runs before the secrets are read or anything is saved, so a rejected
                // value leaves both stores unchanged.
                MiniT400SettingsService.Validate(settings);

                // Порожнє поле пароля залишає збережений пароль без змін.
                var secrets = _miniT400SettingsService.LoadSecrets();
                if (MiniT400CashierPasswordBox.Password.Length > 0)
                {
                    // A filled password box must parse as an unsigned number no greater than
                    // 999999999. For example, "1234" passes, "-1" fails to parse, and "1000000000"
                    // is over the limit.
                    if (!uint.TryParse(MiniT400CashierPasswordBox.Password.Trim(), out uint cashierPassword) || cashierPassword > 999999999)
                        throw new InvalidOperationException("Пароль касира MINI-T400ME повинен бути числом 0–999999999.");
                    secrets.CashierPassword = cashierPassword;
                }
                if (MiniT400ReportPasswordBox.Password.Length > 0)
                {
                    // The report password follows the same rule and range as the cashier password.
                    // An empty box keeps the stored value.
                    if (!uint.TryParse(MiniT400ReportPasswordBox.Password.Trim(), out uint reportPassword) || reportPassword > 999999999)
                        throw new InvalidOperationException("Пароль X/Z-звіту MINI-T400ME повинен бути числом 0–999999999.");
                    secrets.ReportPassword = reportPassword;
                }

                // Settings are saved before secrets. The password boxes are cleared only after
                // both saves succeed.
                _miniT400SettingsService.Save(settings);
                _miniT400SettingsService.SaveSecrets(secrets);
                MiniT400CashierPasswordBox.Clear();
                MiniT400ReportPasswordBox.Clear();
                // When the device is enabled, the message names the port and baud rate. Otherwise
                // it says the integration is off.
                MiniT400ConnectionStatusText.Text = "Налаштування MINI-T400ME збережено" + (settings.Enabled ? ": " + settings.PortName + ", " + settings.BaudRate + " бод." : ". Інтеграцію вимкнено.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти налаштування MINI-T400ME.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void TestMiniT400Button_OnClick(object sender, RoutedEventArgs e)
        {
            await RunReportAsync(TestMiniT400Button, MiniT400ConnectionStatusText, "Перевіряю зв’язок із MINI-T400ME…", "✕ Немає зв’язку з MINI-T400ME: ", () =>
            {
                // TestConnection runs on the thread pool through RunReportAsync. Its exception
                // message follows the failure prefix.
                var status = _miniT400Service.TestConnection();
                // A null signature is replaced by the default device label. The text also shows
                // the shift state, last receipt number and response time.
                return "✓ " + (status.Signature ?? "MINI-T400ME") + " · зміна " + (status.ShiftOpen ? "відкрита" : "закрита") +
                    " · останній чек №" + status.LastClosedReceiptNumber + " · відповідь " + status.ResponseTimeMs + " мс. " + status.Message;
            });
        }

        // Діагностика системи та пакет для підтримки

        private async void RunSystemDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunReportAsync(RunSystemDiagnosticsButton, SystemDiagnosticsStatusText, "Діагностика виконується…", "Діагностику не виконано: ", () =>
            {
                SystemDiagnosticsReport report = _systemDiagnosticsService.Run(true, true, true);
                // Checks whose severity is not Pass are listed with severity, area and summary,
                // followed by the report path when one was written.
                return report.ToDisplayText()
                    + string.Concat(report.Checks.Where(x => x.Severity != DiagnosticSeverity.Pass).Select(x => Environment.NewLine + x.SeverityText + " · " + x.Area + " · " + x.Summary))
                    + (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : Environment.NewLine + "Звіт: " + report.ReportPath);
            });
        }

        private async void CreateSupportDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunReportAsync(CreateSupportDiagnosticsButton, SupportDiagnosticsStatusText, "Створюю пакет діагностики…", "Не вдалося створити пакет діагностики: ",
                () => "Пакет діагностики створено:" + Environment.NewLine + new DiagnosticsService().CreateSupportBundle());
        }

        // --- Мережа: ідентичність магазину та хмарна синхронізація з кабінетом директора ---

        private void LoadNetworkFoundation()
        {
            NetworkIdentitySnapshot snapshot = _networkIdentityService.GetSnapshot();
            NetworkCompanyText.Text = snapshot.CompanyName;
            NetworkCompanyIdText.Text = snapshot.CompanyGlobalId;
            NetworkStoreText.Text = snapshot.StoreName;
            NetworkStoreIdText.Text = snapshot.StoreGlobalId;
            NetworkDeviceText.Text = snapshot.DeviceName;
            NetworkDeviceIdText.Text = snapshot.DeviceId;
            // The outbox waiting figure adds pending and retry entries. For example, 2 pending and
            // 1 retry are shown as 3 waiting, next to the sent and failed counts.
            NetworkSchemaText.Text = "Схема " + snapshot.SchemaVersion + " · протокол v" + snapshot.ProtocolVersion + " · " + snapshot.PayloadContract
                + " · SyncOutbox: очікують " + (snapshot.PendingOutboxCount + snapshot.RetryOutboxCount) + ", надіслано " + snapshot.SentOutboxCount
                + ", помилок " + snapshot.FailedOutboxCount;

            CloudSyncSettings settings = _cloudSyncSettingsService.Load();
            CloudServiceUrlText.Text = settings.ServiceUrl;
            CloudSyncEnabledCheckBox.IsChecked = settings.Enabled;
            // The status shows whether the device is enrolled, whether sync is on, the last push
            // converted from UTC to local time when known, and the last error when there is one.
            CloudSyncStatusText.Text = (_cloudSyncSettingsService.IsEnrolled() ? "Каса зареєстрована в кабінеті директора." : "Каса ще не зареєстрована в кабінеті директора.")
                + (settings.Enabled ? " Синхронізацію увімкнено." : " Синхронізацію вимкнено.")
                + (snapshot.LastPushAtUtc.HasValue ? " Остання передача: " + snapshot.LastPushAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + "." : string.Empty)
                + (string.IsNullOrWhiteSpace(snapshot.LastError) ? string.Empty : " Остання помилка: " + snapshot.LastError);
        }

        private void SaveCloudSyncSettingsFromCard()
        {
            // A new CloudSyncSettings object is saved with only Enabled and ServiceUrl set. The
            // URL is stored exactly as typed.
            _cloudSyncSettingsService.Save(new CloudSyncSettings
            {
                Enabled = CloudSyncEnabledCheckBox.IsChecked == true,
                ServiceUrl = CloudServiceUrlText.Text
            });
        }

        private void RefreshNetworkFoundationButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadNetworkFoundation();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося прочитати мережеву ідентичність.\n\n" + ex.Message, "Мережа", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CreateNetworkReadinessReportButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The report file is written first, and the card is reloaded before the path is
                // shown.
                string path = _networkIdentityService.WriteFoundationReport();
                LoadNetworkFoundation();
                MessageBox.Show(Window.GetWindow(this), "Звіт готовності мережі збережено:\n" + path, "Мережа", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося створити звіт готовності.\n\n" + ex.Message, "Мережа", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void EnrollCloudDeviceButton_OnClick(object sender, RoutedEventArgs e)
        {
            EnrollCloudDeviceButton.IsEnabled = false;
            try
            {
                // The card is saved first, so enrollment uses the service URL currently typed.
                SaveCloudSyncSettingsFromCard();
                // The code is read on the UI thread before Task.Run, because the thread-pool
                // delegate cannot read controls.
                string code = CloudEnrollmentCodeText.Text;
                CloudEnrollmentResult result = await Task.Run(() => _cloudSyncService.EnrollAsync(code));
                // The code box is cleared only when enrollment succeeds, so after a failure the
                // code can be corrected and sent again.
                if (result.Enrolled) CloudEnrollmentCodeText.Text = string.Empty;
                LoadNetworkFoundation();
                // The card is reloaded before the result message is written, so the message
                // replaces the status line built by LoadNetworkFoundation.
                CloudSyncStatusText.Text = result.Message;
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зареєструвати касу.\n\n" + ex.Message, "Кабінет директора", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                EnrollCloudDeviceButton.IsEnabled = true;
            }
        }

        private void SaveCloudSyncButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveCloudSyncSettingsFromCard();
                LoadNetworkFoundation();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти налаштування синхронізації.\n\n" + ex.Message, "Кабінет директора", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void SyncCloudNowButton_OnClick(object sender, RoutedEventArgs e)
        {
            SyncCloudNowButton.IsEnabled = false;
            CloudSyncStatusText.Text = "Синхронізація…";
            try
            {
                // One sync pass runs on the thread pool with no cancellation.
                SyncRunResult result = await Task.Run(() => _cloudSyncService.RunOnceAsync(CancellationToken.None));
                LoadNetworkFoundation();
                // As with enrollment, the card is reloaded first and the result message then
                // replaces its status line.
                CloudSyncStatusText.Text = result.Message;
            }
            catch (Exception ex)
            {
                CloudSyncStatusText.Text = "Синхронізацію не виконано: " + ex.Message;
            }
            finally
            {
                SyncCloudNowButton.IsEnabled = true;
            }
        }

        private void OpenDirectorCabinetButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // OpenDirectorCabinet is static and needs no saved settings here. Any exception
                // becomes an error box.
                CloudSyncService.OpenDirectorCabinet();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося відкрити кабінет директора.\n\n" + ex.Message, "Кабінет директора", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
