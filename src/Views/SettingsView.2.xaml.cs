using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        // Завантаження сторінки та спільні помічники

        private async void SettingsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_loaded) return;
            DataFolderText.Text = AppPaths.DataDirectory;
            BackupsGrid.ItemsSource = Backups;
            LoadBackupSettings();
            RefreshBackups();
            LoadFiscalSettings();
            LoadMiniT400Settings();
            LoadCloudSyncSettings();
            _loaded = true;
            await RefreshGoogleDriveStatusAsync();
        }

        private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F5) return;
            e.Handled = true;
            RefreshBackups();
            _ = RefreshGoogleDriveStatusAsync();
        }

        private void SelectComboItemByTag(ComboBox box, string tag)
        {
            if (box == null) return;
            foreach (object entry in box.Items)
            {
                ComboBoxItem item = entry as ComboBoxItem;
                if (item != null && string.Equals(Convert.ToString(item.Tag), tag, StringComparison.OrdinalIgnoreCase))
                {
                    box.SelectedItem = item;
                    return;
                }
            }
        }

        private string SelectedTag(ComboBox box, string fallback)
        {
            string tag = Convert.ToString((box?.SelectedItem as ComboBoxItem)?.Tag);
            return string.IsNullOrWhiteSpace(tag) ? fallback : tag;
        }

        private string ThemeDisplay(string theme)
        {
            if (string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase)) return "темна тема";
            if (string.Equals(theme, "Contrast", StringComparison.OrdinalIgnoreCase)) return "контрастна тема";
            return "світла тема";
        }

        private void LoadBackupSettings()
        {
            BackupSettings settings = _settingsService.Load();
            NetworkEnabledCheckBox.IsChecked = settings.NetworkEnabled;
            NetworkPathTextBox.Text = settings.NetworkPath ?? string.Empty;
            NetworkStatusText.Text = settings.NetworkEnabled
                ? "Мережеве дублювання увімкнено: " + settings.NetworkPath
                : "Мережеве дублювання вимкнено.";
        }

        private void RefreshBackups()
        {
            try
            {
                Backups.Clear();
                foreach (BackupInfo backup in _backupService.GetBackups()) Backups.Add(backup);
                BackupInfo automatic = Backups.FirstOrDefault(x => x.FileName.StartsWith("NorvaFen_AUTO_", StringComparison.OrdinalIgnoreCase)
                                                              || x.FileName.StartsWith("NorvaFen_EOD_", StringComparison.OrdinalIgnoreCase));
                AutomaticBackupStatusText.Text = (automatic == null
                        ? "Автоматичних копій ще немає. Вона з’явиться під час наступного запуску або закриття NorvaFen."
                        : "Остання автоматична копія: " + automatic.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " · " + automatic.SizeText + ".")
                    + " Усього копій у папці: " + Backups.Count + ". " + AppPaths.BackupDirectory;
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
                GoogleDriveBackupStatus status = await _googleDrive.GetStatusAsync();
                BackupSettings settings = _settingsService.Load();
                GoogleDriveStatusText.Text = status.Message
                    + (string.IsNullOrWhiteSpace(status.AccountEmail) ? string.Empty : " · " + status.AccountEmail)
                    + (status.Connected ? " · копій у Drive: " + status.RemoteBackupCount : string.Empty)
                    + (status.LastBackupAt.HasValue ? " · остання: " + status.LastBackupAt.Value.ToString("dd.MM.yyyy HH:mm") : string.Empty)
                    + (settings.GoogleDriveEnabled ? " · автоматичне дублювання увімкнено." : " · автоматичне дублювання вимкнено.");
            }
            catch (Exception ex)
            {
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
            SelectComboItemByTag(FiscalEnvironmentComboBox, settings.Environment);
            SelectComboItemByTag(FiscalAuthModeComboBox, settings.AuthMode);
            FiscalCashierLoginBox.Text = settings.CashierLogin ?? string.Empty;
        }

        private void LoadMiniT400Settings()
        {
            MiniT400Settings settings = _miniT400SettingsService.Load();
            MiniT400EnabledCheckBox.IsChecked = settings.Enabled;
            MiniT400FiscalizeSalesCheckBox.IsChecked = settings.FiscalizeSales;
            MiniT400DisableQuantityCheckBox.IsChecked = settings.DisableRroQuantityAccounting;
            MiniT400VerifyProductWritesCheckBox.IsChecked = settings.VerifyProductWrites;
            MiniT400PortComboBox.ItemsSource = MiniT400ProtocolClient.GetPortNames()
                .Concat(string.IsNullOrWhiteSpace(settings.PortName) ? new string[0] : new[] { settings.PortName })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            MiniT400PortComboBox.SelectedItem = settings.PortName;
            MiniT400BaudComboBox.ItemsSource = MiniT400SettingsService.GetSupportedBaudRates();
            MiniT400BaudComboBox.SelectedItem = settings.BaudRate;
            MiniT400ParityComboBox.ItemsSource = new[] { "None", "Even", "Odd", "Mark", "Space" };
            MiniT400ParityComboBox.SelectedItem = MiniT400SettingsService.NormalizeParity(settings.Parity);
            MiniT400StopBitsComboBox.ItemsSource = new[] { 1, 2 };
            MiniT400StopBitsComboBox.SelectedItem = settings.StopBits == 2 ? 2 : 1;
            MiniT400TaxGroupComboBox.ItemsSource = new[] { 0, 1, 2, 3, 4, 5 };
            MiniT400TaxGroupComboBox.SelectedItem = settings.TaxGroup;
            MiniT400CashierNumberBox.Text = settings.CashierNumber.ToString();
            MiniT400DepartmentBox.Text = settings.Department.ToString();
        }

        private void LoadCloudSyncSettings()
        {
            CloudSyncEnabledCheckBox.IsChecked = _cloudSyncSettingsService.Load().Enabled;
        }
    }
}
