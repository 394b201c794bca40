/*
 * The settings screen for the signed-in user. The constructor first loads saved language,
 * main-menu, module, appearance, negative-stock and license state into the controls. It then
 * shows, hides or enables each card, category button and action button from the user's super-admin
 * flag and named permission keys, and opens the "Theme" category. The view is its own DataContext,
 * so the XAML binds to the public collections declared here. Language and main-menu choices are
 * read from their settings services and written back only when the matching save button is
 * clicked.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        private bool _loaded;
        private bool _loadingAppearance;
        /// <summary>
        /// May be null. Every direct IsSuperAdmin check below tests for null first, and the
        /// main-menu load and save fall back to user id 0 when it is null.
        /// </summary>
        private readonly NorvaFen.Models.User _currentUser;
        /// <summary>
        /// The public collections are exposed as properties because the constructor sets
        /// DataContext to this view, which lets the XAML bind to them by name.
        /// </summary>
        public ObservableCollection<BackupInfo> Backups { get; } = new ObservableCollection<BackupInfo>();
        public ObservableCollection<ModuleOption> ModuleOptions { get; } = new ObservableCollection<ModuleOption>();
        /// <summary>
        /// Three fixed choices. The save handler takes the combo box's selected value, normalizes
        /// it and stores it as the language code.
        /// </summary>
        public ObservableCollection<AppLanguageChoice> LanguageChoices { get; } = new ObservableCollection<AppLanguageChoice>
        {
            new AppLanguageChoice { Code = "uk", NativeName = "Українська" },
            new AppLanguageChoice { Code = "en", NativeName = "English" },
            new AppLanguageChoice { Code = "ru", NativeName = "Русский" }
        };
        public ObservableCollection<MainMenuOption> MainMenuOptions { get; } = new ObservableCollection<MainMenuOption>();

        /// <summary>
        /// Each SettingsView creates its own instance of every service and repository listed here
        /// when it is constructed.
        /// </summary>
        private readonly BackupService _backupService = new BackupService();
        private readonly BackupSettingsService _settingsService = new BackupSettingsService();
        private readonly GoogleDriveBackupService _googleDrive = new GoogleDriveBackupService();
        private readonly AppearanceSettingsService _appearanceService = new AppearanceSettingsService();
        private readonly LanguageSettingsService _languageSettingsService = new LanguageSettingsService();
        private readonly MainMenuSettingsService _mainMenuSettingsService = new MainMenuSettingsService();
        private readonly CheckBoxSettingsService _checkBoxSettingsService = new CheckBoxSettingsService();
        private readonly FiscalRepository _fiscalRepository = new FiscalRepository();
        private readonly FiscalReceiptProcessor _fiscalReceiptProcessor = new FiscalReceiptProcessor();
        private readonly MiniT400SettingsService _miniT400SettingsService = new MiniT400SettingsService();
        private readonly MiniT400Service _miniT400Service = new MiniT400Service();
        private readonly ProductExcelService _productExcelService = new ProductExcelService();
        private readonly TransferPackageService _transferPackageService = new TransferPackageService();
        private readonly DatabaseHealthService _databaseHealthService = new DatabaseHealthService();
        private readonly BusinessLogicAuditService _businessLogicAuditService = new BusinessLogicAuditService();
        private readonly SelfTestService _selfTestService = new SelfTestService();
        private readonly NetworkIdentityService _networkIdentityService = new NetworkIdentityService();
        private readonly CloudSyncSettingsService _cloudSyncSettingsService = new CloudSyncSettingsService();
        private readonly CloudSyncService _cloudSyncService = new CloudSyncService();
        private readonly SystemDiagnosticsService _systemDiagnosticsService = new SystemDiagnosticsService();
        private readonly ReleaseCandidateService _releaseCandidateService = new ReleaseCandidateService();
        private readonly ModuleSettingsService _moduleSettingsService = new ModuleSettingsService();
        private readonly CostIntegrityRepairService _costIntegrityRepairService = new CostIntegrityRepairService();
        private readonly NegativeStockControlRepository _negativeStockControlRepository = new NegativeStockControlRepository();
        private readonly LicenseService _licenseService = new LicenseService();

        public SettingsView(User currentUser)
        {
            _currentUser = currentUser;
            // This must run before the Load* calls and the visibility rules, because they write to
            // named controls that only exist after the XAML is loaded.
            InitializeComponent();
            // Assigning the DataContext here lets bindings to ModuleOptions, MainMenuOptions and
            // LanguageChoices resolve against this instance.
            DataContext = this;
            LoadLanguageSettings();
            LoadMainMenuSettings();
            LoadModuleSettings();
            LoadAppearanceSettings();
            LoadNegativeStockSettings();
            LoadLicenseStatus();
            // The users card is shown only to a super admin, and its category button copies the
            // card's visibility.
            UsersCard.Visibility = _currentUser != null && _currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            UsersCategoryButton.Visibility = UsersCard.Visibility;
            // A super admin sees this card even without the migration permission.
            ClientShopImportCard.Visibility = PermissionService.Has(_currentUser, "migration.clientshop") || (_currentUser != null && _currentUser.IsSuperAdmin)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The card needs either permission, but each button is enabled only by its own. A user
            // with export rights alone sees the card with the import button disabled.
            ProductExcelCard.Visibility = PermissionService.HasAny(_currentUser, "products.excel_export", "products.excel_import")
                ? Visibility.Visible
                : Visibility.Collapsed;
            ExportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_export");
            ImportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_import");
            TransferPackageCard.Visibility = PermissionService.HasAny(_currentUser, "data.transfer_export", "data.transfer_restore")
                ? Visibility.Visible
                : Visibility.Collapsed;
            CreateTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_export");
            ImportTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_restore");
            // This reads the Visibility already assigned to the three cards above, so it has to
            // stay after them. The category is hidden only when all three cards are collapsed.
            TransferCategoryButton.Visibility = (ProductExcelCard.Visibility == Visibility.Visible
                || TransferPackageCard.Visibility == Visibility.Visible
                || ClientShopImportCard.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
            ResetDatabaseButton.Visibility = _currentUser != null && _currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            // Computed once and applied to the eight maintenance cards below. For a user who is
            // not a super admin, all eight are collapsed.
            var superAdminMaintenanceVisibility = _currentUser != null && _currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            DataRepairCard.Visibility = superAdminMaintenanceVisibility;
            CostIntegrityRepairCard.Visibility = superAdminMaintenanceVisibility;
            DatabaseHealthCard.Visibility = superAdminMaintenanceVisibility;
            BusinessLogicAuditCard.Visibility = superAdminMaintenanceVisibility;
            AutomatedSelfTestCard.Visibility = superAdminMaintenanceVisibility;
            ReleaseCandidateCard.Visibility = superAdminMaintenanceVisibility;
            SystemDiagnosticsCard.Visibility = superAdminMaintenanceVisibility;
            SupportDiagnosticsCard.Visibility = superAdminMaintenanceVisibility;
            // The category button is shown to every user, whatever the visibility of the cards
            // above.
            MaintenanceCategoryButton.Visibility = Visibility.Visible;
            // Without backups.view the backup panel is disabled rather than hidden, and its
            // category button is collapsed.
            BackupPanel.IsEnabled = PermissionService.Has(_currentUser, "backups.view");
            BackupCategoryButton.Visibility = PermissionService.Has(_currentUser, "backups.view") ? Visibility.Visible : Visibility.Collapsed;
            // Fiscal access has two levels. prro.view shows the category and enables the refresh
            // and recovery buttons, while prro.manage enables the configuration card and the save,
            // test, shift and retry actions.
            FiscalCategoryButton.Visibility = PermissionService.Has(_currentUser, "prro.view") ? Visibility.Visible : Visibility.Collapsed;
            FiscalConfigCard.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            SaveFiscalSettingsButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            TestFiscalConnectionButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            OpenFiscalShiftButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            CloseFiscalShiftButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            RetryFiscalQueueButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            RefreshFiscalQueueButton.IsEnabled = PermissionService.Has(_currentUser, "prro.view");
            OpenFiscalRecoveryButton.IsEnabled = PermissionService.Has(_currentUser, "prro.view");
            // The MINI-T400 section follows the same view/manage split, using its own permission
            // keys.
            MiniT400CategoryButton.Visibility = PermissionService.Has(_currentUser, "rro.minit400.view") ? Visibility.Visible : Visibility.Collapsed;
            MiniT400ConfigCard.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            SaveMiniT400SettingsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            TestMiniT400Button.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            FindMiniT400Button.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            // Both conditions must hold: the user is a super admin and the director-network module
            // is enabled.
            NetworkCategoryButton.Visibility = _currentUser != null && _currentUser.IsSuperAdmin
                && ModuleRuntime.IsEnabled("director-network") ? Visibility.Visible : Visibility.Collapsed;
            ModulesCategoryButton.Visibility = _currentUser != null && _currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            // One permission shows the category and enables both of its buttons.
            StockControlCategoryButton.Visibility = PermissionService.Has(_currentUser, "sales.negative_stock_configure")
                ? Visibility.Visible : Visibility.Collapsed;
            SaveStockControlButton.IsEnabled = PermissionService.Has(_currentUser, "sales.negative_stock_configure");
            ManageStockExceptionsButton.IsEnabled = PermissionService.Has(_currentUser, "sales.negative_stock_configure");
            // This button depends only on whether the module is enabled, with no permission check.
            WarehouseSetupButton.Visibility = ModuleRuntime.IsEnabled("multi-location-transfers") ? Visibility.Visible : Visibility.Collapsed;
            RemoveLicenseButton.Visibility = _currentUser != null && _currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            // Runs after every visibility assignment, so "Theme" is the category shown first.
            ShowSettingsCategory("Theme");
            // The handler is attached last. It runs when the control is loaded into the visual
            // tree, not during construction.
            Loaded += SettingsView_OnLoaded;
        }

        private void LoadLanguageSettings()
        {
            // The stored code is normalized before it is selected, while the status line passes
            // the raw stored code to LanguageNativeName.
            var settings = _languageSettingsService.Load();
            LanguageComboBox.SelectedValue = AppLanguageCodes.Normalize(settings.LanguageCode);
            LanguageStatusText.Text = LocalizationService.T("Поточна мова")
                                      + ": "
                                      + LocalizationService.LanguageNativeName(settings.LanguageCode)
                                      + ".";
        }

        private void SaveLanguageButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Convert.ToString turns a null selection into an empty string before Normalize
                // receives it.
                var languageCode = AppLanguageCodes.Normalize(Convert.ToString(LanguageComboBox.SelectedValue));
                // Only the language code is saved. The message below tells the user that NorvaFen
                // must be fully closed and started again for the change to apply.
                _languageSettingsService.Save(new LanguageSettings { LanguageCode = languageCode });
                LanguageStatusText.Text = LocalizationService.T("Налаштування мови збережено. Повністю закрийте та знову запустіть NorvaFen.");
                MessageBox.Show(Window.GetWindow(this), "Налаштування мови збережено. Повністю закрийте та знову запустіть NorvaFen.", "Потрібен перезапуск", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception from normalizing or saving is shown to the user with its message,
                // and the status text is left unchanged.
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти мову.\n\n" + ex.Message, "Налаштування мови", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadMainMenuSettings()
        {
            // A null user loads the settings stored under id 0.
            var settings = _mainMenuSettingsService.Load(_currentUser?.Id ?? 0);
            // The list is cleared first, so calling this again rebuilds the options instead of
            // appending duplicates.
            MainMenuOptions.Clear();
            // Eleven sections are added in a fixed order. Each key is what
            // SaveMainMenuButton_OnClick writes into the settings, and the title and description
            // are the source strings for translation.
            AddMainMenuOption(settings, "Dashboard", "Головна", "Підсумки магазину, швидкі дії та борги постачальникам.");
            AddMainMenuOption(settings, "Sales", "Продаж", "Продажі, чеки, паралельні кошики та повернення.");
            AddMainMenuOption(settings, "Purchases", "Закупівлі", "Закупівлі, сесії, постачальники та оплата боргів.");
            AddMainMenuOption(settings, "InventoryWriteOff", "Списання / Інвентаризація", "Списання товарів, інвентаризації та контроль залишків.");
            AddMainMenuOption(settings, "Products", "Товари / Склад", "Товари, категорії, ціни, рух і масове редагування.");
            AddMainMenuOption(settings, "Customers", "Повернення боргу", "Борги покупців, погашення та списання боргу.");
            AddMainMenuOption(settings, "Finance", "Фінанси", "Касові зміни, внесення, вилучення та фінансові операції.");
            AddMainMenuOption(settings, "Reports", "Звіти", "Звіти, аналітика й експорт даних.");
            AddMainMenuOption(settings, "Modules", "Модулі", "Увімкнені додаткові можливості NorvaFen.");
            AddMainMenuOption(settings, "Fiscal", "ПРРО / CheckBox", "Програмна фіскалізація через CheckBox.");
            AddMainMenuOption(settings, "MiniT400", "РРО MINI-T400", "Робота з фізичним фіскальним реєстратором MINI-T400.");
            MainMenuStatusText.Text = LocalizationService.T("Налаштування цього користувача завантажено.");
        }

        private void AddMainMenuOption(MainMenuSettings settings, string key, string title, string description)
        {
            // Title and description are translated when the option is built, so they stay in the
            // language that was active at that moment. IsVisible comes from the loaded settings
            // for this key.
            MainMenuOptions.Add(new MainMenuOption
            {
                Key = key,
                Title = LocalizationService.T(title),
                Description = LocalizationService.T(description),
                IsVisible = settings.IsVisible(key)
            });
        }

        private void SaveMainMenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A new settings object is filled from the current options instead of editing the
                // loaded one. Each of the eleven keys gets an explicit visible or hidden value.
                var settings = new MainMenuSettings();
                foreach (var option in MainMenuOptions)
                    settings.SetVisible(option.Key, option.IsVisible);
                // This is saved under the same user id that LoadMainMenuSettings used, including 0
                // when there is no user.
                _mainMenuSettingsService.Save(_currentUser?.Id ?? 0, settings);
                // The status text states that the changes take effect immediately.
                MainMenuStatusText.Text = LocalizationService.T("Головне меню оновлено. Зміни застосовано одразу.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося зберегти налаштування головного меню.\n\n" + ex.Message, "Налаштування головного меню", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowAllMainMenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            // This only changes the options in memory. Nothing is stored until the save button is
            // clicked, as the status message says.
            foreach (var option in MainMenuOptions)
                option.IsVisible = true;
            MainMenuStatusText.Text = LocalizationService.T("Усі розділи позначено для показу. Натисніть «Зберегти меню».");
        }

        private void LoadModuleSettings()
        {
            // Clearing first lets this method be called again without duplicating options.
            ModuleOptions.Clear();
            var settings = _moduleSettingsService.Load();
            // One option is created per entry in the static definition list. Each option's Enabled
            // flag is looked up in the saved settings by the definition's key.
            foreach (var definition in ModuleSettingsService.Definitions)
                ModuleOptions.Add(new ModuleOption { Definition = definition, Enabled = settings.IsEnabled(definition.Key) });
            // The count covers enabled options only. For example, with three of them enabled the
            // message says the saved configuration contains 3 enabled modules, and adds that the
            // running session keeps the configuration read at startup. With none enabled it
            // reports a light mode where all extra modules are off.
            ModuleStatusText.Text = ModuleOptions.Any(x => x.Enabled)
                ? $"Збережена конфігурація містить {ModuleOptions.Count(x => x.Enabled)} увімкнених модулів. Поточний сеанс продовжує працювати з конфігурацією, прочитаною під час запуску."
                : "Легкий режим: усі додаткові модулі вимкнені.";
        }
    }
}
