using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        // РРО MINI-T400ME: порти, пошук пристрою, збереження налаштувань і перевірка зв’язку

        private void RefreshMiniT400PortsButton_OnClick(object sender, RoutedEventArgs e)
        {
            string current = Convert.ToString(MiniT400PortComboBox.SelectedItem);
            var ports = MiniT400ProtocolClient.GetPortNames().ToList();
            if (!string.IsNullOrWhiteSpace(current) && !ports.Contains(current, StringComparer.OrdinalIgnoreCase)) ports.Add(current);
            MiniT400PortComboBox.ItemsSource = ports;
            MiniT400PortComboBox.SelectedItem = current;
            MiniT400ConnectionStatusText.Text = ports.Count == 0
                ? "COM-портів не знайдено. Підключіть MINI-T400ME або скористайтеся пошуком пристрою."
                : "Знайдено COM-портів: " + ports.Count + ".";
        }

        private void FindMiniT400Button_OnClick(object sender, RoutedEventArgs e)
        {
            var wizard = new MiniT400ConnectionWizardWindow { Owner = Window.GetWindow(this) };
            if (wizard.ShowDialog() != true || wizard.SelectedProbe == null) return;
            var probe = wizard.SelectedProbe;
            var ports = (MiniT400PortComboBox.ItemsSource as IEnumerable<string> ?? Enumerable.Empty<string>()).ToList();
            if (!ports.Contains(probe.PortName, StringComparer.OrdinalIgnoreCase)) ports.Add(probe.PortName);
            MiniT400PortComboBox.ItemsSource = ports;
            MiniT400PortComboBox.SelectedItem = probe.PortName;
            MiniT400BaudComboBox.SelectedItem = probe.BaudRate;
            MiniT400ParityComboBox.SelectedItem = MiniT400SettingsService.NormalizeParity(probe.Parity);
            MiniT400StopBitsComboBox.SelectedItem = probe.StopBits == 2 ? 2 : 1;
            MiniT400EnabledCheckBox.IsChecked = true;
            MiniT400ConnectionStatusText.Text = "Знайдено MINI-T400ME: " + probe.PortName + ", " + probe.BaudRate + " бод, " + probe.Parity + ", стоп-біти " + probe.StopBits +
                ". Натисніть «Зберегти», щоб застосувати ці параметри.";
        }

        private void SaveMiniT400SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = _miniT400SettingsService.Load();
                settings.Enabled = MiniT400EnabledCheckBox.IsChecked == true;
                settings.FiscalizeSales = MiniT400FiscalizeSalesCheckBox.IsChecked == true;
                settings.DisableRroQuantityAccounting = MiniT400DisableQuantityCheckBox.IsChecked == true;
                settings.VerifyProductWrites = MiniT400VerifyProductWritesCheckBox.IsChecked == true;
                settings.PortName = Convert.ToString(MiniT400PortComboBox.SelectedItem) ?? string.Empty;
                settings.BaudRate = MiniT400BaudComboBox.SelectedItem is int baud ? baud : settings.BaudRate;
                settings.Parity = Convert.ToString(MiniT400ParityComboBox.SelectedItem) ?? "None";
                settings.StopBits = MiniT400StopBitsComboBox.SelectedItem is int stopBits ? stopBits : 1;
                settings.TaxGroup = MiniT400TaxGroupComboBox.SelectedItem is int taxGroup ? taxGroup : settings.TaxGroup;
                if (!int.TryParse(MiniT400CashierNumberBox.Text.Trim(), out int cashierNumber)) throw new InvalidOperationException("Номер касира MINI-T400ME повинен бути числом 1–8.");
                if (!int.TryParse(MiniT400DepartmentBox.Text.Trim(), out int department)) throw new InvalidOperationException("Відділ MINI-T400ME повинен бути числом 0–63.");
                settings.CashierNumber = cashierNumber;
                settings.Department = department;
                MiniT400SettingsService.Validate(settings);

                // Порожнє поле пароля залишає збережений пароль без змін.
                var secrets = _miniT400SettingsService.LoadSecrets();
                if (MiniT400CashierPasswordBox.Password.Length > 0)
                {
                    if (!uint.TryParse(MiniT400CashierPasswordBox.Password.Trim(), out uint cashierPassword) || cashierPassword > 999999999)
                        throw new InvalidOperationException("Пароль касира MINI-T400ME повинен бути числом 0–999999999.");
                    secrets.CashierPassword = cashierPassword;
                }
                if (MiniT400ReportPasswordBox.Password.Length > 0)
                {
                    if (!uint.TryParse(MiniT400ReportPasswordBox.Password.Trim(), out uint reportPassword) || reportPassword > 999999999)
                        throw new InvalidOperationException("Пароль X/Z-звіту MINI-T400ME повинен бути числом 0–999999999.");
                    secrets.ReportPassword = reportPassword;
                }

                _miniT400SettingsService.Save(settings);
                _miniT400SettingsService.SaveSecrets(secrets);
                MiniT400CashierPasswordBox.Clear();
                MiniT400ReportPasswordBox.Clear();
                MiniT400ConnectionStatusText.Text = "Налаштування MINI-T400ME збережено" + (settings.Enabled ? ": " + settings.PortName + ", " + settings.BaudRate + " бод." : ". Інтеграцію вимкнено.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти налаштування MINI-T400ME.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void TestMiniT400Button_OnClick(object sender, RoutedEventArgs e)
        {
            TestMiniT400Button.IsEnabled = false;
            MiniT400ConnectionStatusText.Text = "Перевіряю зв’язок із MINI-T400ME…";
            try
            {
                var status = await Task.Run(() => _miniT400Service.TestConnection());
                MiniT400ConnectionStatusText.Text = "✓ " + (status.Signature ?? "MINI-T400ME") + " · зміна " + (status.ShiftOpen ? "відкрита" : "закрита") +
                    " · останній чек №" + status.LastClosedReceiptNumber + " · відповідь " + status.ResponseTimeMs + " мс. " + status.Message;
            }
            catch (Exception ex)
            {
                MiniT400ConnectionStatusText.Text = "✕ Немає зв’язку з MINI-T400ME: " + ex.Message;
            }
            finally
            {
                TestMiniT400Button.IsEnabled = true;
            }
        }
    }
}
