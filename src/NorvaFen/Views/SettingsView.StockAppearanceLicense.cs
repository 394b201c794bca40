/*
 * Code-behind for several panels of the settings view: the negative-stock sales policy, optional
 * modules, creating a warehouse, appearance (theme, accent, font and per-colour hex boxes),
 * category navigation, license activation and the product export to Excel. Each handler reads its
 * WPF controls, calls a repository or service, and then reloads or rewrites the panel text so that
 * it shows the state that was actually stored. Combo boxes are read and selected by item Tag, and
 * colour TextBoxes are found by name as the colour property name plus "Box". The
 * _loadingAppearance flag is shared between LoadAppearanceSettings and the theme selection
 * handler. Changes are gated either by RequirePermission or by an IsSuperAdmin check on
 * _currentUser.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Fills the stock-control panel from the stored settings. Any read failure is written into
        /// the status text rather than thrown, so the panel still opens.
        /// </summary>
        private void LoadNegativeStockSettings()
        {
            try
            {
                NegativeStockSettings settings = _negativeStockControlRepository.GetSettings();
                // The policy enum name is matched against the combo items' Tags, so each Tag must
                // be spelled exactly like an enum member, for example "Block".
                SelectComboItemByTag(NegativeStockPolicyBox, settings.Policy.ToString());
                ShowStockForecastBox.IsChecked = settings.ShowCartForecast;
                // Called directly so the description always matches the policy just selected,
                // whether or not the selection-change handler has already run.
                UpdateNegativeStockPolicyDescription();
                // UpdatedAt is converted to local time and formatted as dd.MM.yyyy HH:mm. The " ·
                // name" suffix is added only when the updater name is not blank. With no
                // timestamp, the line ends right after the policy title with a period.
                StockControlStatusText.Text = "Поточний режим: " + NorvaFen.Data.NegativeStockControlRepository.PolicyTitle(settings.Policy)
                    + (settings.UpdatedAt.HasValue ? ". Змінено " + settings.UpdatedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + (string.IsNullOrWhiteSpace(settings.UpdatedByName) ? string.Empty : " · " + settings.UpdatedByName) : ".");
            }
            catch (Exception ex)
            {
                StockControlStatusText.Text = "Не вдалося прочитати налаштування: " + ex.Message;
            }
        }

        private void NegativeStockPolicyBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire while the XAML tree is still being built, before the
            // description text block exists. The null check skips that case.
            if (NegativeStockPolicyDescriptionText != null) UpdateNegativeStockPolicyDescription();
        }

        private void UpdateNegativeStockPolicyDescription()
        {
            // "Monitor" is the fallback tag when nothing is selected, so an empty selection lands
            // in the default branch below.
            NorvaFen.Models.NegativeStockPolicy selectedPolicy = NorvaFen.Data.NegativeStockControlRepository.ParsePolicy(SelectedTag(NegativeStockPolicyBox, "Monitor"));
            // Warn, Block and AdminOverride have their own texts. Monitor and any other value fall
            // to the default text, which says the till is not blocked and each deepening of a
            // shortage is logged.
            switch (selectedPolicy)
            {
                case NorvaFen.Models.NegativeStockPolicy.Warn:
                    NegativeStockPolicyDescriptionText.Text = "Продавець побачить список проблемних позицій і повинен буде свідомо підтвердити продовження.";
                    break;
                case NorvaFen.Models.NegativeStockPolicy.Block:
                    NegativeStockPolicyDescriptionText.Text = "Чек не буде проведено, доки кількість не зменшать або для товару/групи не створять контрольований виняток.";
                    break;
                case NorvaFen.Models.NegativeStockPolicy.AdminOverride:
                    NegativeStockPolicyDescriptionText.Text = "Чек блокується, але відповідальна особа може разово дозволити його своїм 4-значним PIN. PIN не зберігається.";
                    break;
                default:
                    NegativeStockPolicyDescriptionText.Text = "Каса не блокується. Кожна операція, що поглиблює мінус, фіксується в окремому журналі для подальшої перевірки.";
                    break;
            }
        }

        /// <summary>
        /// Requires the configure permission. It builds settings from the controls, saves them
        /// under the current user's id, then reloads the panel so the status line shows the new
        /// timestamp and user. The message tells the user the change applies immediately, with no
        /// restart.
        /// </summary>
        private void SaveStockControlButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("sales.negative_stock_configure", "налаштування контролю продажів")) return;
            try
            {
                // IsChecked is a nullable bool, and comparing it to true maps both null and false
                // to false.
                NorvaFen.Models.NegativeStockSettings settings = new NorvaFen.Models.NegativeStockSettings { Policy = NorvaFen.Data.NegativeStockControlRepository.ParsePolicy(SelectedTag(NegativeStockPolicyBox, "Monitor")), ShowCartForecast = ShowStockForecastBox.IsChecked == true };
                _negativeStockControlRepository.SaveSettings(settings, _currentUser.Id);
                // Re-reading from the repository shows what was stored rather than what was typed.
                LoadNegativeStockSettings();
                MessageBox.Show(Window.GetWindow(this), "Режим збережено й застосовано одразу. Перезапуск програми не потрібен.", "Контроль продажів", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Контроль продажів", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ManageStockExceptionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Uses the same permission key as saving the policy, so anyone who may change the
            // policy may also manage exceptions.
            if (!RequirePermission("sales.negative_stock_configure", "керування винятками продажу понад залишок")) return;
            new NegativeStockExceptionsWindow(_currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void OpenNegativeStockIncidentsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the incident journal as a modal dialog owned by this view's window.
            new NegativeStockIncidentsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }


        /// <summary>
        /// Only a super admin may save. Every ModuleOption is copied into a fresh ModuleSettings,
        /// the module dependency is checked, and the result is saved. Unlike the stock policy, the
        /// new module set only takes effect after a restart.
        /// </summary>
        private void SaveModulesButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                MessageBox.Show(Window.GetWindow(this), "Змінювати склад модулів може лише Головний Адмін.", "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ModuleSettings settings = new ModuleSettings();
            // Each option's Key names the module flag, and Enabled is its checkbox state.
            foreach (ModuleOption option in ModuleOptions) settings.SetEnabled(option.Key, option.Enabled);
            // Automatic replenishment depends on purchase orders. With replenishment on and
            // purchase orders off, a warning is shown and nothing is saved.
            if (settings.AutoReplenishment && !settings.PurchaseOrders)
            {
                MessageBox.Show(Window.GetWindow(this), "Модуль «Автоматичне поповнення запасів» використовує документи замовлень. Спочатку увімкніть «Замовлення постачальникам».", "Залежність модулів", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                _moduleSettingsService.Save(settings);
                // The status text keeps the restart reminder on the panel after the message box is
                // closed.
                ModuleStatusText.Text = "Налаштування збережено. Повністю закрийте та знову запустіть NorvaFen, щоб новий набір модулів набув чинності.";
                MessageBox.Show(Window.GetWindow(this), "Налаштування модулів збережено.\n\nЩоб модулі коректно з’явилися або повністю припинили роботу, перезапустіть NorvaFen.", "Потрібен перезапуск", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти модулі.\n\n" + ex.Message, "Модулі", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns without any message for a user who is not super admin. The confirmation defaults
        /// to No.
        /// </summary>
        private void DisableAllModulesButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            MessageBoxResult result = MessageBox.Show(Window.GetWindow(this), "Вимкнути всі додаткові модулі?\n\nОсновні продажі, закупівлі, борги, товари, склад, звіти та фіскалізація залишаться доступними. Дані модулів не видаляються і знову з’являться після повторного ввімкнення.", "Легкий режим", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes) return;
            // The bound options are cleared first so the save handler, which reads ModuleOptions,
            // sees them all off. With everything disabled, the dependency check in the save
            // handler always passes.
            foreach (ModuleOption option in ModuleOptions) option.Enabled = false;
            // Reuses the save handler, so the rights check, save and restart messages are not
            // duplicated.
            SaveModulesButton_OnClick(sender, e);
        }
        /// <summary>
        /// Builds a small name-entry dialog in code. IsDefault makes Enter press Add, and IsCancel
        /// makes Esc or Cancel close the dialog with a non-true result.
        /// </summary>
        private void WarehouseSetupButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            TextBox nameBox = new TextBox { Margin = new Thickness(14, 8, 14, 8), MinWidth = 300 };
            var addButton = new Button { Content = "Додати", IsDefault = true, MinWidth = 90, Margin = new Thickness(5) };
            var cancelButton = new Button { Content = "Скасувати", IsCancel = true, MinWidth = 90, Margin = new Thickness(5) };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "Назва нового складу або торгової точки", Margin = new Thickness(14, 14, 14, 0), FontWeight = FontWeights.SemiBold });
            panel.Children.Add(nameBox);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(8) };
            buttons.Children.Add(addButton); buttons.Children.Add(cancelButton);
            panel.Children.Add(buttons);
            var dialog = new Window { Title = "Новий склад / точка", Content = panel, SizeToContent = System.Windows.SizeToContent.WidthAndHeight, ResizeMode = System.Windows.ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this) };
            // Only Add sets DialogResult to true. Cancel, Esc and the window's close button leave
            // ShowDialog returning false or null, and the method returns.
            addButton.Click += (s, args) => { dialog.DialogResult = true; dialog.Close(); };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The name is passed as typed, with no trimming here. Any rejection from the
                // repository arrives in the catch block as a warning, and the message gives the
                // new id, for example "#3".
                long id = new NorvaFen.Data.StockTransferRepository().CreateWarehouse(nameBox.Text, _currentUser.Id);
                MessageBox.Show(Window.GetWindow(this), "Склад / точку створено (#" + id + "). Після перезапуску стане доступний розділ переміщень.", "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Помилка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }



        /// <summary>
        /// Turns PermissionService.Demand's UnauthorizedAccessException into a warning box and a
        /// false result. Any other exception type propagates to the calling handler.
        /// </summary>
        private bool RequirePermission(string permission, string action)
        {
            try
            {
                PermissionService.Demand(_currentUser, permission, action);
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void LoadAppearanceSettings()
        {
            // While the flag is set, ThemePreset_OnSelectionChanged ignores the combo changes made
            // below, so the stored custom colours are not overwritten by the preset palette. The
            // finally block clears the flag even if loading throws. The exception itself is not
            // caught here.
            _loadingAppearance = true;
            try
            {
                AppearanceSettings settings = _appearanceService.Load();
                SelectComboItemByTag(ThemeComboBox, settings.Theme);
                SelectComboItemByTag(AccentComboBox, settings.Accent);
                // The font size is formatted as a whole number in the invariant culture to match
                // the combo Tags, for example 14.0 becomes "14".
                SelectComboItemByTag(FontSizeComboBox, settings.FontSize.ToString("0", CultureInfo.InvariantCulture));
                BoldFontCheckBox.IsChecked = settings.BoldText;
                PopulateColorBoxes(settings);
                AppearanceStatusText.Text = "Поточні налаштування: " + ThemeDisplay(settings.Theme) + ", шрифт " + settings.FontSize.ToString("0") + (settings.BoldText ? ", жирний. Кольори можна змінювати окремо." : ". Кольори можна змінювати окремо.");
            }
            finally
            {
                _loadingAppearance = false;
            }
        }

        private void ThemePreset_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns during loading, and also while either combo is still null during
            // initialisation.
            if (_loadingAppearance || ThemeComboBox == null || AccentComboBox == null) return;
            // Picking a theme or accent replaces every colour box with that preset, discarding
            // hand-edited colours. Nothing is saved until Apply is pressed.
            AppearanceSettings preset = AppearanceSettingsService.CreatePreset(SelectedTag(ThemeComboBox, "Light"), SelectedTag(AccentComboBox, "Blue"));
            PopulateColorBoxes(preset);
            AppearanceStatusText.Text = "Палітру вибраної теми підготовлено. За потреби змініть окремі кольори та натисніть «Застосувати».";
        }

        /// <summary>
        /// Reads the controls, saves, and then applies. If Save throws, the new look is not
        /// applied. An invalid colour shows up here as a FormatException message. This message box
        /// is shown without an owner window.
        /// </summary>
        private void ApplyAppearanceButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                AppearanceSettings settings = ReadAppearanceFromControls();
                _appearanceService.Save(settings);
                _appearanceService.Apply(settings);
                AppearanceStatusText.Text = "Застосовано: " + ThemeDisplay(settings.Theme) + ", шрифт " + settings.FontSize.ToString("0") + (settings.BoldText ? ", жирний. " : ". ") + "Палітра застосована до відкритих і нових вікон NorvaFen.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося зберегти налаштування інтерфейсу.\n\n" + ex.Message, "Тема", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts from the preset for the chosen theme and accent, then overrides the font and each
        /// colour from its box. A property whose box does not exist keeps the preset colour. The
        /// first invalid value aborts the whole read with a FormatException that names the
        /// property.
        /// </summary>
        private AppearanceSettings ReadAppearanceFromControls()
        {
            string baseTheme = SelectedTag(ThemeComboBox, "Light");
            string accent = SelectedTag(AccentComboBox, "Blue");
            double fontSize;
            // Falls back to 13 when the tag is missing or does not parse. The invariant culture
            // makes "13.5" parse the same in every locale.
            if (!double.TryParse(SelectedTag(FontSizeComboBox, "13"), NumberStyles.Float, CultureInfo.InvariantCulture, out fontSize)) fontSize = 13;
            AppearanceSettings settings = AppearanceSettingsService.CreatePreset(baseTheme, accent);
            settings.FontSize = fontSize;
            settings.BoldText = BoldFontCheckBox.IsChecked == true;
            foreach (string propertyName in AppearanceSettingsService.ColorPropertyNames)
            {
                TextBox box = FindName(propertyName + "Box") as TextBox;
                if (box == null) continue;
                // A null Text becomes an empty string before trimming, and that empty string is
                // then checked by IsValidColor like any other value.
                string value = (box.Text ?? string.Empty).Trim();
                if (!AppearanceSettingsService.IsValidColor(value)) throw new FormatException("Некоректний колір «" + value + "» у полі " + propertyName + ". Використовуйте формат #RRGGBB.");
                AppearanceSettingsService.SetColor(settings, propertyName, value);
            }
            return settings;
        }

        private void PopulateColorBoxes(AppearanceSettings settings)
        {
            // Only boxes that exist are written, and a null colour from the settings shows as an
            // empty box.
            foreach (string propertyName in AppearanceSettingsService.ColorPropertyNames)
            {
                TextBox box = FindName(propertyName + "Box") as TextBox;
                if (box != null) box.Text = AppearanceSettingsService.GetColor(settings, propertyName) ?? string.Empty;
            }
        }

        /// <summary>
        /// Does the same as changing the theme combo, but works even when the selection is
        /// unchanged, since no selection event fires in that case.
        /// </summary>
        private void LoadPresetPaletteButton_OnClick(object sender, RoutedEventArgs e)
        {
            AppearanceSettings preset = AppearanceSettingsService.CreatePreset(SelectedTag(ThemeComboBox, "Light"), SelectedTag(AccentComboBox, "Blue"));
            PopulateColorBoxes(preset);
            AppearanceStatusText.Text = "Палітру базової теми завантажено в редактор. Натисніть «Застосувати», щоб зберегти її.";
        }

        /// <summary>
        /// Resets the controls to Light, Blue, 13 and not bold. The combo changes may also trigger
        /// the preset handler. The explicit PopulateColorBoxes and status text below then set the
        /// final Light/Blue palette and message. Nothing is saved until Apply.
        /// </summary>
        private void ResetAppearanceButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectComboItemByTag(ThemeComboBox, "Light");
            SelectComboItemByTag(AccentComboBox, "Blue");
            SelectComboItemByTag(FontSizeComboBox, "13");
            BoldFontCheckBox.IsChecked = false;
            PopulateColorBoxes(AppearanceSettingsService.CreatePreset("Light", "Blue"));
            AppearanceStatusText.Text = "Підготовлено стандартну світлу тему. Натисніть «Застосувати».";
        }

        /// <summary>
        /// Each colour button's Tag holds a colour property name, and its box is found as that name
        /// plus "Box". A button with no matching box does nothing.
        /// </summary>
        private void ColorButton_OnClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            string propertyName = Convert.ToString(button == null ? null : button.Tag);
            TextBox box = FindName(propertyName + "Box") as TextBox;
            if (box == null) return;
            // Uses the Windows Forms colour picker. FullOpen shows the custom-colour area at once.
            System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true };
            try
            {
                // Seeds the picker with the box's current colour when it is valid. A conversion
                // failure is swallowed, and the picker then opens with its default colour.
                if (AppearanceSettingsService.IsValidColor(box.Text))
                {
                    Color c = (Color)ColorConverter.ConvertFromString(box.Text.Trim());
                    // Only the RGB parts are carried over, so any alpha in the box is dropped.
                    dialog.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
                }
            }
            catch { }
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            // Writes the picked colour as uppercase #RRGGBB, for example R=255, G=128, B=0 gives
            // "#FF8000".
            box.Text = "#" + dialog.Color.R.ToString("X2") + dialog.Color.G.ToString("X2") + dialog.Color.B.ToString("X2");
        }



        private void SettingsCategoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // The button's Tag is the category key passed on, and a missing button or Tag gives a
            // null key.
            ShowSettingsCategory(Convert.ToString(button == null ? null : button.Tag));
        }

        /// <summary>
        /// The panel that matches the key becomes visible and the others collapse. An unknown or
        /// null key hides every panel and highlights no button. Panel matching is case-sensitive,
        /// while button matching ignores case, so "theme" highlights the Theme button but shows no
        /// panel.
        /// </summary>
        private void ShowSettingsCategory(string category)
        {
            ThemePanel.Visibility = category == "Theme" ? Visibility.Visible : Visibility.Collapsed;
            LanguagePanel.Visibility = category == "Language" ? Visibility.Visible : Visibility.Collapsed;
            MainMenuPanel.Visibility = category == "MainMenu" ? Visibility.Visible : Visibility.Collapsed;
            StockControlPanel.Visibility = category == "StockControl" ? Visibility.Visible : Visibility.Collapsed;
            ModulesPanel.Visibility = category == "Modules" ? Visibility.Visible : Visibility.Collapsed;
            LicensePanel.Visibility = category == "License" ? Visibility.Visible : Visibility.Collapsed;
            UsersPanel.Visibility = category == "Users" ? Visibility.Visible : Visibility.Collapsed;
            TransferPanel.Visibility = category == "Transfer" ? Visibility.Visible : Visibility.Collapsed;
            BackupPanel.Visibility = category == "Backups" ? Visibility.Visible : Visibility.Collapsed;
            FiscalPanel.Visibility = category == "Fiscal" ? Visibility.Visible : Visibility.Collapsed;
            MiniT400Panel.Visibility = category == "MiniT400" ? Visibility.Visible : Visibility.Collapsed;
            NetworkPanel.Visibility = category == "Network" ? Visibility.Visible : Visibility.Collapsed;
            MaintenancePanel.Visibility = category == "Maintenance" ? Visibility.Visible : Visibility.Collapsed;
            AboutPanel.Visibility = category == "About" ? Visibility.Visible : Visibility.Collapsed;
            // Scrolls back to the top so the newly shown panel starts at its beginning.
            SettingsScrollViewer.ScrollToTop();
            foreach (Button item in new[] { ThemeCategoryButton, LanguageCategoryButton, MainMenuCategoryButton, StockControlCategoryButton, ModulesCategoryButton, LicenseCategoryButton, UsersCategoryButton, TransferCategoryButton, BackupCategoryButton, FiscalCategoryButton, MiniT400CategoryButton, NetworkCategoryButton, MaintenanceCategoryButton, AboutCategoryButton })
            {
                // Every button is first reset to the normal style, so only one stays highlighted
                // afterwards. FindResource throws if a brush key is not found.
                item.Background = FindResource("SecondaryBrush") as Brush;
                item.Foreground = FindResource("TextBrush") as Brush;
                item.FontWeight = FontWeights.Normal;
            }
            var selected = new[] { ThemeCategoryButton, LanguageCategoryButton, MainMenuCategoryButton, StockControlCategoryButton, ModulesCategoryButton, LicenseCategoryButton, UsersCategoryButton, TransferCategoryButton, BackupCategoryButton, FiscalCategoryButton, MiniT400CategoryButton, NetworkCategoryButton, MaintenanceCategoryButton, AboutCategoryButton }
                .FirstOrDefault(x => string.Equals(Convert.ToString(x.Tag), category, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
            {
                // The matched button is then given the accent colours and semibold text.
                selected.Background = FindResource("AccentBrush") as Brush;
                selected.Foreground = FindResource("AccentTextBrush") as Brush;
                selected.FontWeight = FontWeights.SemiBold;
            }
        }


        /// <summary>
        /// Reads the license status and shows the computer ID, the state text and colour, and the
        /// details. Both self-test buttons are enabled only when the license is activated. A
        /// failure shows "could not check" with the exception message.
        /// </summary>
        private void LoadLicenseStatus()
        {
            try
            {
                NorvafenLicenseStatus status = _licenseService.GetStatus();
                LicenseComputerIdText.Text = status.ComputerId ?? string.Empty;
                RunAutomatedSelfTestButton.IsEnabled = status.IsActivated;
                RunReleaseCandidateGateButton.IsEnabled = status.IsActivated;
                if (!status.IsActivated)
                {
                    AutomatedSelfTestStatusText.Text = "Повний regression Self-Test містить тестовий запис закупівлі й доступний після активації.";
                    ReleaseCandidateStatusText.Text = "RC gate містить повний Self-Test і доступний після активації.";
                }
                else
                {
                    // Only the hints this method wrote itself, recognised by their opening words,
                    // are cleared. Results from earlier test runs stay visible.
                    if ((AutomatedSelfTestStatusText.Text ?? string.Empty).StartsWith("Повний regression", StringComparison.Ordinal)) AutomatedSelfTestStatusText.Text = string.Empty;
                    if ((ReleaseCandidateStatusText.Text ?? string.Empty).StartsWith("RC gate містить", StringComparison.Ordinal)) ReleaseCandidateStatusText.Text = string.Empty;
                }
                // Activated, WrongComputer and Invalid have their own texts. Any other state is
                // shown as demo mode in the warning colour.
                switch (status.State)
                {
                    case NorvafenLicenseState.Activated:
                        LicenseStatusText.Text = "Активовано";
                        LicenseStatusText.Foreground = FindResource("SuccessBrush") as Brush;
                        break;
                    case NorvafenLicenseState.WrongComputer:
                        LicenseStatusText.Text = "Ключ видано для іншого ПК";
                        LicenseStatusText.Foreground = FindResource("ErrorBrush") as Brush;
                        break;
                    case NorvafenLicenseState.Invalid:
                        LicenseStatusText.Text = "Ключ пошкоджений або недійсний";
                        LicenseStatusText.Foreground = FindResource("ErrorBrush") as Brush;
                        break;
                    default:
                        LicenseStatusText.Text = "Демонстраційний режим";
                        LicenseStatusText.Foreground = FindResource("WarningTextBrush") as Brush;
                        break;
                }
                // With no license object, only the status message is shown. Otherwise the license
                // id and owner are appended on a new line, with a dash when the owner name is
                // blank.
                LicenseDetailsText.Text = status.License == null
                    ? status.Message
                    : status.Message + System.Environment.NewLine + "Ліцензія: " + status.License.LicenseId
                        + " · Власник: " + (string.IsNullOrWhiteSpace(status.License.CustomerName) ? "—" : status.License.CustomerName)
                        + " · Повна версія · Усі модулі · Безстроково · Оновлення без обмежень";
            }
            catch (Exception ex)
            {
                LicenseStatusText.Text = "Не вдалося перевірити ліцензію";
                LicenseDetailsText.Text = ex.Message;
            }
        }

        private void CopyComputerIdButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Refreshes first, so the ID copied is the one the service reports now rather than a
            // stale value.
            LoadLicenseStatus();
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard, and that
                // case is reported in the error box.
                Clipboard.SetText(LicenseComputerIdText.Text ?? string.Empty);
                MessageBox.Show(Window.GetWindow(this), "Computer ID скопійовано. Надішліть його розробнику NorvaFen для створення ключа.", "Ліцензія", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося скопіювати ID.\n\n" + ex.Message, "Ліцензія", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ActivateLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The key text is passed as typed. The box is cleared only after a successful
                // activation, so a rejected key stays in place for correction.
                NorvafenLicenseStatus status = _licenseService.Activate(LicenseKeyTextBox.Text);
                LicenseKeyTextBox.Clear();
                LoadLicenseStatus();
                MessageBox.Show(Window.GetWindow(this), status.Message, "NorvaFen активовано", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Ключ не прийнято", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ImportLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The last filter allows any file. Whether the file is accepted is decided by
            // ActivateFromFile, and its exception message is what the user sees.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Оберіть ліцензію NorvaFen",
                Filter = "Ліцензія NorvaFen (*.norvafen-license)|*.norvafen-license|Текстовий файл (*.txt)|*.txt|Усі файли (*.*)|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                NorvafenLicenseStatus status = _licenseService.ActivateFromFile(dialog.FileName);
                LoadLicenseStatus();
                MessageBox.Show(Window.GetWindow(this), status.Message, "NorvaFen активовано", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Файл не прийнято", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RemoveLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Returns without any message for a user who is not super admin, and the confirmation
            // defaults to No. After removal, the reload shows the panel in its non-activated
            // state.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            MessageBoxResult answer = MessageBox.Show(Window.GetWindow(this), "Видалити локальну активацію з цього ПК?\n\nБаза й історія залишаться без змін, але запис закупівель буде заблоковано до повторної активації.", "Видалення активації", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                _licenseService.RemoveLicense();
                LicenseKeyTextBox.Clear();
                LoadLicenseStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Ліцензія", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenExportsFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Starts Explorer on the export directory. Exceptions from Process.Start are not
            // caught in this handler.
            Process.Start("explorer.exe", AppPaths.ExportDirectory);
        }

        private void OpenHelpButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the help window modally, passing null as its constructor argument.
            new HelpWindow(null) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>
        /// An async void event handler that checks the export permission and asks for a target
        /// file. The default file name carries a yyyy-MM-dd_HH-mm timestamp. It then runs the
        /// export on a thread-pool thread.
        /// </summary>
        private async void ExportProductsExcelButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("products.excel_export", "експорт товарів у Excel")) return;

            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Експорт товарів NorvaFen у Excel",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                InitialDirectory = AppPaths.ExportDirectory,
                FileName = "NorvaFen-Товари-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".xlsx"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // The button is disabled and the wait cursor shown while the export runs, so it
                // cannot be started twice.
                ExportProductsExcelButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Експорт товарів…";
                // Task.Run keeps the UI responsive, and the await resumes on the UI thread, where
                // the status text and message box are updated.
                ProductExcelExportResult result = await System.Threading.Tasks.Task.Run(() => _productExcelService.Export(dialog.FileName));
                ProductExcelStatusText.Text = "Експортовано товарів: " + result.ProductCount + ". Файл: " + result.FilePath;
                MessageBox.Show(Window.GetWindow(this), "Експорт завершено.\n\nТоварів: " + result.ProductCount + "\n\n" + result.FilePath, "Товари → Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ProductExcelStatusText.Text = "Помилка експорту.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося експортувати товари.\n\n" + ex.Message, "Товари → Excel", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The cursor override is cleared in every case, whether the export succeeded or
                // failed.
                Mouse.OverrideCursor = null;
                // The button is re-enabled from the permission check rather than set to true, so
                // it stays disabled for a user without export rights.
                ExportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_export");
            }
        }

    }
}
