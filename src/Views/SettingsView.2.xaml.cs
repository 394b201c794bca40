using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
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
            NetworkSchemaText.Text = "Схема " + snapshot.SchemaVersion + " · протокол v" + snapshot.ProtocolVersion + " · " + snapshot.PayloadContract
                + " · SyncOutbox: очікують " + (snapshot.PendingOutboxCount + snapshot.RetryOutboxCount) + ", надіслано " + snapshot.SentOutboxCount
                + ", помилок " + snapshot.FailedOutboxCount;

            CloudSyncSettings settings = _cloudSyncSettingsService.Load();
            CloudServiceUrlText.Text = settings.ServiceUrl;
            CloudSyncEnabledCheckBox.IsChecked = settings.Enabled;
            CloudSyncStatusText.Text = (_cloudSyncSettingsService.IsEnrolled() ? "Каса зареєстрована в кабінеті директора." : "Каса ще не зареєстрована в кабінеті директора.")
                + (settings.Enabled ? " Синхронізацію увімкнено." : " Синхронізацію вимкнено.")
                + (snapshot.LastPushAtUtc.HasValue ? " Остання передача: " + snapshot.LastPushAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + "." : string.Empty)
                + (string.IsNullOrWhiteSpace(snapshot.LastError) ? string.Empty : " Остання помилка: " + snapshot.LastError);
        }

        private void SaveCloudSyncSettingsFromCard()
        {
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
                SaveCloudSyncSettingsFromCard();
                string code = CloudEnrollmentCodeText.Text;
                CloudEnrollmentResult result = await Task.Run(() => _cloudSyncService.EnrollAsync(code));
                if (result.Enrolled) CloudEnrollmentCodeText.Text = string.Empty;
                LoadNetworkFoundation();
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
                SyncRunResult result = await Task.Run(() => _cloudSyncService.RunOnceAsync(CancellationToken.None));
                LoadNetworkFoundation();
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
                CloudSyncService.OpenDirectorCabinet();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося відкрити кабінет директора.\n\n" + ex.Message, "Кабінет директора", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
