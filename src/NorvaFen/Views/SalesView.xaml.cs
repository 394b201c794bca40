/*
 * Runs a point-of-sale screen that keeps several customer receipts open at once. Each receipt is a
 * tab state holding its own cart, customer and typed cash text, and switching tabs loads that
 * state into the shared fields and into CartGrid. Products reach the current cart by scan, search
 * or one of four quick buttons, and most edits end in Recalculate, which picks automatic
 * promotions and rounds line totals before the totals are shown. Payments start from hotkeys or
 * buttons and can turn an unpaid remainder into customer debt. They then go into PostSale, which
 * checks permissions, fiscal settings, the shift and stock rules, commits the sale locally, and
 * only after that fiscalises or prints.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class SalesView : UserControl
    {
        /// <summary>
        /// The repositories and services are created once per view and called on the UI thread; the
        /// only exception is the printer call in PostSale, which runs through Task.Run.
        /// </summary>
        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly QuickProductsSettingsService _quickProductsSettingsService = new QuickProductsSettingsService();
        private readonly SaleRepository _saleRepository = new SaleRepository();
        private readonly NegativeStockControlRepository _negativeStockControlRepository = new NegativeStockControlRepository();
        private readonly CustomerRepository _customerRepository = new CustomerRepository();
        private readonly CashRepository _cashRepository = new CashRepository();
        private readonly CheckBoxSettingsService _checkBoxSettingsService = new CheckBoxSettingsService();
        private readonly FiscalReceiptProcessor _fiscalReceiptProcessor = new FiscalReceiptProcessor();
        private readonly MiniT400SettingsService _miniT400SettingsService = new MiniT400SettingsService();
        private readonly MiniT400Service _miniT400Service = new MiniT400Service();
        /// <summary>
        /// Fixed at construction from the module switch. When it is false, _optionalModules stays
        /// null, so every read of _optionalModules in this class is guarded by this flag.
        /// </summary>
        private readonly bool _promotionsEnabled;
        private readonly OptionalModulesRepository _optionalModules;
        /// <summary>
        /// Filled once in the constructor with promotions valid on that day and never reloaded, so
        /// ApplyPromotion always chooses from this snapshot.
        /// </summary>
        private readonly List<Promotion> _activePromotions = new List<Promotion>();
        /// <summary>
        /// Group of the current tab's customer, matched by ApplyPromotion against group-restricted
        /// promotions; null when promotions are off or the tab has no customer.
        /// </summary>
        private long? _selectedCustomerGroupId;
        /// <summary>
        /// One state per tab, in creation order. Nothing in this class removes entries, so
        /// PendingReceiptCount scans every tab opened in this view.
        /// </summary>
        private readonly List<CustomerTabState> _customerTabStates = new List<CustomerTabState>();
        /// <summary>
        /// _currentTab is the state bound to CartGrid; _selectedCustomer mirrors its Customer and
        /// is rewritten by SwitchToSelectedTab and SetCustomer.
        /// </summary>
        private CustomerTabState _currentTab;
        private Customer _selectedCustomer;
        private readonly User _currentUser;
        private readonly bool _creditMode;
        /// <summary>
        /// Tab numbers only increase, so each tab header number is unique within this view.
        /// </summary>
        private int _nextTabNumber = 1;
        /// <summary>
        /// Posting flag kept as an int so PostSale can claim it with Interlocked: 0 means idle, 1
        /// means a sale is being posted.
        /// </summary>
        private int _postingSale;
        private Button[] _quickProductButtons;
        /// <summary>
        /// One nullable product id per quick-button slot; LoadQuickProducts replaces this initial
        /// four-slot array with whatever the settings service returns.
        /// </summary>
        private long?[] _quickProductIds = new long?[4];

        private ObservableCollection<SaleItem> CurrentCart
        {
            // Null only before a tab has been switched to; methods that can run that early check
            // for null.
            get { return _currentTab == null ? null : _currentTab.Cart; }
        }

        public event EventHandler SalePosted;

        public bool IsPostingSale
        {
            // The volatile read pairs with the Interlocked writes in PostSale, so code outside the
            // view sees the current value of the flag.
            get { return Volatile.Read(ref _postingSale) != 0; }
        }

        public int PendingReceiptCount
        {
            get
            {
                // Counts tabs whose carts hold at least one line. For example, tabs with 2, 0 and
                // 1 lines give 2; a tab with a customer but no items is not pending.
                var count = 0;
                foreach (var state in _customerTabStates)
                    if (state.Cart != null && state.Cart.Count > 0)
                        count++;
                return count;
            }
        }

        public bool HasPendingReceipts
        {
            get { return PendingReceiptCount > 0; }
        }

        public SalesView(User currentUser, Customer presetCustomer = null, bool creditMode = false)
        {
            _currentUser = currentUser;
            _creditMode = creditMode;
            // Keeps promotions that are active, have started by today, have not ended before
            // today, and carry no promo code, so code-bound promotions are never applied
            // automatically here.
            _promotionsEnabled = ModuleRuntime.IsEnabled("promotions-loyalty");
            if (_promotionsEnabled)
            {
                _optionalModules = new OptionalModulesRepository();
                var today = DateTime.Today;
                _activePromotions.AddRange(_optionalModules.GetPromotions().Where(x =>
                    x.IsActive && x.StartsAt.Date <= today && (!x.EndsAt.HasValue || x.EndsAt.Value.Date >= today) && string.IsNullOrWhiteSpace(x.PromoCode)));
            }
            InitializeComponent();
            // Array position gives the slot index that RenderQuickProducts uses, while clicks
            // parse the slot from each button's Tag, so both must list the buttons in the same
            // order 0 to 3.
            _quickProductButtons = new[] { QuickProductButton1, QuickProductButton2, QuickProductButton3, QuickProductButton4 };
            LoadQuickProducts();

            // These flags only set the buttons' enabled state; every payment path also calls
            // PermissionService.Demand, so the F-key hotkeys still meet the same checks.
            CashButton.IsEnabled = PermissionService.Has(_currentUser, "sales.create");
            CardButton.IsEnabled = PermissionService.Has(_currentUser, "sales.create");
            MixedButton.IsEnabled = PermissionService.Has(_currentUser, "sales.create");
            DebtButton.IsEnabled = PermissionService.Has(_currentUser, "sales.debt");
            DiscountButton.IsEnabled = PermissionService.Has(_currentUser, "sales.discount");
            try
            {
                // If the negative-stock settings cannot be read, the forecast column stays visible
                // rather than hiding stock information.
                ProjectedStockColumn.Visibility = _negativeStockControlRepository.GetSettings().ShowCartForecast ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                ProjectedStockColumn.Visibility = Visibility.Visible;
            }

            // Normal mode opens two empty receipts. Credit mode keeps a single tab and hides the
            // add button, and its Ctrl+N, Ctrl+Tab and Ctrl+digit shortcuts are ignored as well.
            AddCustomerTab(false);
            if (!creditMode)
                AddCustomerTab(false);
            else
                AddCustomerTabButton.Visibility = Visibility.Collapsed;
            // SwitchToSelectedTab is called directly so that _currentTab and the grid source exist
            // before SetCustomer writes the preset customer into that tab.
            CustomerTabs.SelectedIndex = 0;
            SwitchToSelectedTab();

            if (presetCustomer != null)
                SetCustomer(presetCustomer);

            if (creditMode)
            {
                CashButton.Visibility = Visibility.Collapsed;
                CardButton.Visibility = Visibility.Collapsed;
                MixedButton.Visibility = Visibility.Collapsed;
                CashTenderPanel.Visibility = Visibility.Collapsed;
                CashChangePanel.Visibility = Visibility.Collapsed;
                HotkeysText.Text = "F5 провести в борг · F7 пошук · F9 знижка · Delete видалити позицію";
                StatusText.Text = "Режим продажу в борг для клієнта " + (presetCustomer == null ? string.Empty : presetCustomer.Name) + ".";
            }

            // Focus waits for Loaded, because the box can only take keyboard focus once the
            // control is in a loaded window.
            Loaded += delegate { BarcodeBox.Focus(); };
        }

        /// <summary>
        /// Creates a tab state and a TabItem whose Tag holds it; SwitchToSelectedTab reads the
        /// state back from that Tag. When select is true, the new tab becomes selected, and the
        /// selection handler then binds it.
        /// </summary>
        private void AddCustomerTab(bool select = true)
        {
            var state = new CustomerTabState { Number = _nextTabNumber++ };
            _customerTabStates.Add(state);

            var tab = new TabItem
            {
                Header = "Клієнт " + state.Number,
                Tag = state
            };
            CustomerTabs.Items.Add(tab);
            if (select)
                CustomerTabs.SelectedItem = tab;
        }

        private void AddCustomerTabButton_OnClick(object sender, RoutedEventArgs e)
        {
            AddCustomerTab();
            BarcodeBox.Focus();
        }

        private void CustomerTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selection changes inside CartGrid
            // also arrive here; only changes made by the tab control itself switch receipts.
            if (!ReferenceEquals(e.Source, CustomerTabs))
                return;

            // Pending grid edits are committed first, so typed values land in the old tab's cart
            // before ItemsSource is swapped to the new one.
            CommitCartEdit();
            SwitchToSelectedTab();
        }

        /// <summary>
        /// Copies the selected tab's cart, customer and cash text into the shared fields and
        /// controls, refreshes the customer's promotion group, and recalculates totals for that
        /// customer. A selected item without a CustomerTabState Tag leaves the current tab
        /// unchanged.
        /// </summary>
        private void SwitchToSelectedTab()
        {
            var tab = CustomerTabs.SelectedItem as TabItem;
            var state = tab == null ? null : tab.Tag as CustomerTabState;
            if (state == null)
                return;

            _currentTab = state;
            CartGrid.ItemsSource = state.Cart;
            _selectedCustomer = state.Customer;
            _selectedCustomerGroupId = _promotionsEnabled && state.Customer != null ? _optionalModules.GetCustomerGroupId(state.Customer.Id) : (long?)null;
            CashReceivedBox.Text = state.CashReceivedText ?? string.Empty;
            RenderCustomer();
            Recalculate();

            StatusText.Text = state.Cart.Count == 0
                ? "Клієнт " + state.Number + ": чек порожній."
                : "Клієнт " + state.Number + ": продовження відкладеного чека.";

            // Focus is queued at Background priority so it runs after the tab control finishes its
            // own selection and focus work.
            Dispatcher.BeginInvoke(new Action(() => BarcodeBox.Focus()), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CommitCartEdit()
        {
            try
            {
                // The cell is committed before the row, so a value still being typed is part of
                // the row commit that updates the SaleItem.
                CartGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                CartGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
                // Під час переходу між вкладками WPF може мати лише editing template без активної комірки.
            }
        }

        /// <summary>
        /// Handles Enter in this order: an exact five-digit internal code, then an exact barcode
        /// among active products, then a free search for input containing letters. For example,
        /// "12345" tries the internal code first and then barcodes, while "milk" finds no exact
        /// match and opens the search picker prefilled with it.
        /// </summary>
        private void BarcodeBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            e.Handled = true;
            var lookupText = (BarcodeBox.Text ?? string.Empty).Trim();
            if (lookupText.Length == 0)
                return;

            // 5-значний числовий код спершу трактуємо як внутрішній код товару.
            Product product = null;
            var isInternalCodeScan = lookupText.Length == 5 && lookupText.All(char.IsDigit);
            if (isInternalCodeScan)
                product = _productRepository.GetByInternalCodeExact(lookupText);

            // Штрихкод може належати розфасовці однієї базової SKU.
            if (product == null)
            {
                // Several active products can share one barcode. More than one match opens a
                // picker limited to that barcode; cancelling it leaves product null, so the later
                // steps still run.
                var variants = _productRepository.GetProductsByBarcodeExact(lookupText).Where(x => x.IsActive).ToList();
                if (variants.Count > 1)
                {
                    var exactPicker = new ProductPickerWindow(initialBarcode: lookupText, acceptExactBarcodeSingleSelection: true)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (exactPicker.ShowDialog() == true)
                        product = exactPicker.SelectedProduct;
                }
                else if (variants.Count == 1)
                    product = variants[0];
            }

            // Only input containing letters falls back to free search; numeric input that matched
            // nothing gets the not-found message instead. This branch returns whether or not the
            // picker added a product.
            if (product == null && lookupText.Any(char.IsLetter))
            {
                // Для текстового введення — назва, SKU або інший штрихкод.
                var searchPicker = new ProductPickerWindow(initialSearch: lookupText)
                {
                    Owner = Window.GetWindow(this)
                };
                if (searchPicker.ShowDialog() == true && searchPicker.SelectedProduct != null)
                {
                    AddProduct(searchPicker.SelectedProduct);
                    BarcodeBox.Clear();
                }
                else
                {
                    BarcodeBox.SelectAll();
                }

                BarcodeBox.Focus();
                return;
            }

            // An internal-code match is not filtered by IsActive the way barcode variants are, so
            // an inactive product found by code is reported here as not found.
            if (product == null || !product.IsActive)
            {
                StatusText.Text = "Товар зі штрихкодом/кодом «" + lookupText + "» не знайдено.";
                BarcodeBox.SelectAll();
                return;
            }

            AddProduct(product);
            BarcodeBox.Clear();
            BarcodeBox.Focus();
        }

        private void SearchProductButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenProductSearch();
        }

        /// <summary>
        /// Runs on the tunnelling PreviewKeyDown, so hotkeys work whichever child has focus and are
        /// marked handled before that child sees them. In credit mode the F2–F4, F6 and F8 keys and
        /// the tab shortcuts do nothing, while F5 debt sale, F7 search and F9 discount work in both
        /// modes.
        /// </summary>
        private void SalesView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var modifiers = Keyboard.Modifiers;
            var ctrl = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            if (!_creditMode && !ctrl && e.Key == Key.F2)
            {
                e.Handled = true;
                StartRegularPayment("Cash", false);
                return;
            }

            if (!_creditMode && !ctrl && e.Key == Key.F3)
            {
                e.Handled = true;
                StartRegularPayment("Card", false);
                return;
            }

            if (!_creditMode && !ctrl && e.Key == Key.F4)
            {
                e.Handled = true;
                StartRegularPayment("Mixed", false);
                return;
            }

            if (!ctrl && e.Key == Key.F5)
            {
                e.Handled = true;
                StartDebtSale();
                return;
            }

            if (!_creditMode && !ctrl && e.Key == Key.F6)
            {
                e.Handled = true;
                if (CashTenderPanel.Visibility == Visibility.Visible)
                {
                    CashReceivedBox.Focus();
                    CashReceivedBox.SelectAll();
                }
                return;
            }

            if (!ctrl && e.Key == Key.F7)
            {
                e.Handled = true;
                OpenProductSearch();
                return;
            }

            if (!_creditMode && !ctrl && e.Key == Key.F8)
            {
                e.Handled = true;
                SelectCustomer();
                return;
            }

            if (!ctrl && e.Key == Key.F9)
            {
                e.Handled = true;
                OpenDiscountForSelectedItem();
                return;
            }

            if (ctrl && e.Key == Key.N && !_creditMode)
            {
                e.Handled = true;
                AddCustomerTab();
                BarcodeBox.Focus();
                return;
            }

            if (ctrl && e.Key == Key.Tab && !_creditMode)
            {
                e.Handled = true;
                SwitchCustomerTab(shift ? -1 : 1);
                return;
            }

            // Key.D1 to Key.D9 are consecutive enum values, so Ctrl+1 to Ctrl+9 map to tab indexes
            // 0 to 8, and other keys fall outside that range. A digit past the last tab returns
            // without marking the key handled.
            var numberIndex = (int)e.Key - (int)Key.D1;
            if (ctrl && numberIndex >= 0 && numberIndex <= 8 && !_creditMode)
            {
                if (numberIndex < CustomerTabs.Items.Count)
                {
                    e.Handled = true;
                    CustomerTabs.SelectedIndex = numberIndex;
                }
                return;
            }

            if (ctrl && e.Key == Key.Up)
            {
                e.Handled = true;
                ChangeSelectedQuantity(1);
                return;
            }

            if (ctrl && e.Key == Key.Down)
            {
                e.Handled = true;
                ChangeSelectedQuantity(-1);
                return;
            }

            if (ctrl && e.Key == Key.Delete)
            {
                e.Handled = true;
                ClearCurrentCartWithConfirmation();
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (!string.IsNullOrWhiteSpace(BarcodeBox.Text))
                {
                    BarcodeBox.Clear();
                    StatusText.Text = "Введення скасовано.";
                }
                BarcodeBox.Focus();
                return;
            }

            // Plain Delete removes the selected cart line only when no other text box has focus
            // and the barcode box is empty. Otherwise Delete keeps its normal editing meaning
            // inside text fields.
            if (e.Key == Key.Delete)
            {
                var focused = Keyboard.FocusedElement as TextBox;
                if (focused != null && focused != BarcodeBox)
                    return;
                if (focused != null && !string.IsNullOrEmpty(BarcodeBox.Text))
                    return;
                if (!(CartGrid.SelectedItem is SaleItem))
                    return;

                e.Handled = true;
                RemoveSelectedItem();
            }
        }

        /// <summary>
        /// Lets the host return keyboard focus to the scan box. The call is queued at Background
        /// priority so it runs after pending layout and focus changes.
        /// </summary>
        public void FocusPrimaryInput()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BarcodeBox.Focus();
                BarcodeBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Wraps around in both directions, and adding count before the modulo keeps the index
        /// non-negative. For example, with three tabs, index 0 and delta -1 give (0 - 1 + 3) % 3 =
        /// 2; with fewer than two tabs nothing changes.
        /// </summary>
        private void SwitchCustomerTab(int delta)
        {
            var count = CustomerTabs.Items.Count;
            if (count < 2)
                return;
            var current = CustomerTabs.SelectedIndex < 0 ? 0 : CustomerTabs.SelectedIndex;
            CustomerTabs.SelectedIndex = (current + delta + count) % count;
        }

        private void OpenProductSearch()
        {
            var window = new ProductPickerWindow { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true && window.SelectedProduct != null)
                AddProduct(window.SelectedProduct);
            BarcodeBox.Focus();
        }

        /// <summary>
        /// Super admins and holders of products.edit may change quick-button assignments. This
        /// decides button enabling, the context menu items, and the checks in ConfigureQuickProduct
        /// and ClearQuickProductMenuItem_OnClick.
        /// </summary>
        private bool CanConfigureQuickProducts
        {
            get
            {
                return _currentUser != null && (_currentUser.IsSuperAdmin || PermissionService.Has(_currentUser, "products.edit"));
            }
        }

        private void LoadQuickProducts()
        {
            _quickProductIds = _quickProductsSettingsService.Load();
            RenderQuickProducts();
        }

        /// <summary>
        /// Each slot re-reads its product by id, so renamed or repriced products show their current
        /// name and price. An empty or unknown slot becomes a configure prompt that is clickable
        /// only for users who may configure, and a slot beyond the array's length is treated as
        /// empty.
        /// </summary>
        private void RenderQuickProducts()
        {
            if (_quickProductButtons == null)
                return;

            for (var index = 0; index < _quickProductButtons.Length; index++)
            {
                var button = _quickProductButtons[index];
                var quickProductId = index < _quickProductIds.Length ? _quickProductIds[index] : (long?)null;
                var product = quickProductId.HasValue ? _productRepository.GetById(quickProductId.Value) : null;

                if (product == null)
                {
                    button.Content = CreateQuickProductCaption(LocalizationService.T("+ Обрати товар"));
                    button.ToolTip = LocalizationService.T(CanConfigureQuickProducts
                        ? "Натисніть, щоб вибрати швидкий товар."
                        : "Швидкий товар ще не налаштовано адміністратором.");
                    button.IsEnabled = CanConfigureQuickProducts;
                }
                else
                {
                    button.Content = CreateQuickProductCaption(product.Name);
                    button.ToolTip = product.Name + " · " + product.RetailPrice.ToString("N2") + " " + LocalizationService.T("грн")
                        + Environment.NewLine + LocalizationService.T("ЛКМ — додати до чека. ПКМ — змінити швидкий товар.");
                    button.IsEnabled = true;
                }

                // Context menu items are matched by position: the first one configures the slot,
                // and the second clears it and also needs an assigned id.
                if (button.ContextMenu != null)
                {
                    var items = button.ContextMenu.Items.OfType<MenuItem>().ToArray();
                    if (items.Length > 0)
                        items[0].IsEnabled = CanConfigureQuickProducts;
                    if (items.Length > 1)
                        items[1].IsEnabled = CanConfigureQuickProducts && quickProductId.HasValue;
                }
            }
        }

        private static TextBlock CreateQuickProductCaption(string text)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 36,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        private void QuickProductButton_OnClick(object sender, RoutedEventArgs e)
        {
            int quickProductSlot;
            if (!TryGetQuickProductSlot(sender as Button, out quickProductSlot))
                return;

            // On an unassigned slot, a left click becomes configuration, and ConfigureQuickProduct
            // then checks permission itself.
            var productId = _quickProductIds[quickProductSlot];
            if (!productId.HasValue)
            {
                ConfigureQuickProduct(quickProductSlot);
                return;
            }

            var product = _productRepository.GetById(productId.Value);
            // The stored id can point to a product that is now missing or inactive. The slot keeps
            // its id and the cashier is told to reconfigure the button.
            if (product == null || !product.IsActive)
            {
                StatusText.Text = LocalizationService.T("Швидкий товар недоступний або неактивний. Змініть налаштування кнопки.");
                BarcodeBox.Focus();
                return;
            }

            AddProduct(product);
            BarcodeBox.Focus();
        }

        private void ConfigureQuickProductMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            int quickProductSlot;
            if (TryGetQuickProductSlot(GetQuickProductContextButton(sender as MenuItem), out quickProductSlot))
                ConfigureQuickProduct(quickProductSlot);
        }

        private void ClearQuickProductMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            int quickProductSlot;
            // Clears without confirmation and saves at once; permission is checked again here, not
            // only through the menu item's enabled state.
            if (!TryGetQuickProductSlot(GetQuickProductContextButton(sender as MenuItem), out quickProductSlot) || !CanConfigureQuickProducts)
                return;

            _quickProductIds[quickProductSlot] = null;
            SaveQuickProducts(LocalizationService.T("Швидку кнопку очищено."));
        }

        private void ConfigureQuickProduct(int slot)
        {
            if (!CanConfigureQuickProducts)
            {
                StatusText.Text = LocalizationService.T("Налаштовувати швидкі товари може адміністратор або користувач із правом редагування товарів.");
                BarcodeBox.Focus();
                return;
            }

            var picker = new ProductPickerWindow { Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() == true && picker.SelectedProduct != null)
            {
                // A product may sit in only one slot, so assigning it here empties any other slot
                // that held it. For example, product 7 in slot 2 assigned to slot 0 leaves slot 2
                // empty.
                for (var index = 0; index < _quickProductIds.Length; index++)
                {
                    if (index != slot && _quickProductIds[index] == picker.SelectedProduct.Id)
                        _quickProductIds[index] = null;
                }

                _quickProductIds[slot] = picker.SelectedProduct.Id;
                SaveQuickProducts(LocalizationService.T("Швидкий товар збережено: ") + picker.SelectedProduct.Name);
            }

            BarcodeBox.Focus();
        }

        private void SaveQuickProducts(string successMessage)
        {
            try
            {
                // After a successful save, the ids are reloaded from the settings service and the
                // buttons are re-rendered, so the display shows what was stored.
                _quickProductsSettingsService.Save(_quickProductIds);
                LoadQuickProducts();
                StatusText.Text = successMessage;
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("quick-products-settings-save", ex);
                MessageBox.Show(
                    LocalizationService.T("Не вдалося зберегти швидкі товари.") + Environment.NewLine + ex.Message,
                    "NorvaFen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static Button GetQuickProductContextButton(MenuItem item)
        {
            // The menu item's parent ContextMenu records the button it opened on in
            // PlacementTarget, and that tells the handler which slot was right-clicked.
            var menu = item == null ? null : ItemsControl.ItemsControlFromItemContainer(item) as ContextMenu;
            return menu == null ? null : menu.PlacementTarget as Button;
        }

        private static bool TryGetQuickProductSlot(Button button, out int slot)
        {
            slot = -1;
            if (button == null)
                return false;

            // The slot comes from the button's Tag parsed as an invariant integer, and only 0 to 3
            // are accepted, matching the four buttons.
            return int.TryParse(Convert.ToString(button.Tag, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out slot)
                && slot >= 0
                && slot < 4;
        }

        /// <summary>
        /// Scanning an item that already has a line adds to that line instead of creating a second
        /// one, so this path keeps at most one line per product in a cart. A new line takes its
        /// price, minimum price and stock from the product as read at scan time. The call does
        /// nothing while no tab is bound.
        /// </summary>
        private void AddProduct(Product product)
        {
            if (CurrentCart == null)
                return;

            var line = CurrentCart.FirstOrDefault(x => x.ProductId == product.Id);
            SaleItem addedOrUpdatedLine;
            if (line == null)
            {
                addedOrUpdatedLine = new SaleItem
                {
                    ProductId = product.Id,
                    InternalCode = product.InternalCode,
                    Barcode = product.PrimaryBarcode,
                    ProductName = product.Name,
                    Sku = product.Sku,
                    UnitName = UnitRules.Normalize(product.UnitName),
                    CategoryId = product.CategoryId,
                    Quantity = 1m,
                    UnitPrice = product.RetailPrice,
                    MinimumPrice = product.MinimumPrice,
                    LineTotal = product.RetailPrice,
                    AvailableStock = product.StockQuantity
                };
                CurrentCart.Add(addedOrUpdatedLine);
            }
            else
            {
                // Repeat scans always add exactly 1 whatever the unit, while the quantity buttons
                // and hotkeys use UnitRules.DefaultStep.
                line.Quantity += 1m;
                RecalculateLine(line);
                addedOrUpdatedLine = line;
            }

            // Selecting the line lets Ctrl+Up/Down, F9 and Delete act on the item just scanned.
            CartGrid.SelectedItem = addedOrUpdatedLine;
            CartGrid.ScrollIntoView(addedOrUpdatedLine);
            SetStockStatus(addedOrUpdatedLine, "Додано: " + product.Name);
            Recalculate();
        }

        private void CartGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is written to the SaleItem, so the
            // checks are queued at Background priority to run after the commit. An invalid
            // quantity resets to the unit's default step, a negative price to 0, and a price below
            // the minimum to the minimum.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var line = e.Row.Item as SaleItem;
                if (line != null)
                {
                    if (!UnitRules.IsValidQuantity(line.UnitName, line.Quantity))
                    {
                        MessageBox.Show("Кількість повинна бути більшою за нуль.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                        line.Quantity = UnitRules.DefaultStep(line.UnitName);
                    }
                    if (line.UnitPrice < 0)
                    {
                        MessageBox.Show("Ціна не може бути від'ємною.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                        line.UnitPrice = 0;
                    }

                    // The 0.0001 tolerance keeps a price equal to the minimum from failing on
                    // decimal residue. A MinimumPrice of 0 means the line has no floor.
                    if (line.MinimumPrice > 0 && line.UnitPrice + 0.0001m < line.MinimumPrice)
                    {
                        MessageBox.Show("Ціна товару «" + line.ProductName + "» не може бути нижчою за мінімальну: " + line.MinimumPrice.ToString("N2") + " грн.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                        line.UnitPrice = line.MinimumPrice;
                    }

                    // A manual discount that would push the unit price below the minimum is
                    // dropped rather than capped. For example, price 100, minimum 95 and a 10%
                    // discount give 90, which is under 95, so DiscountPercent becomes 0.
                    if (line.MinimumPrice > 0 && line.DiscountPercent > 0 && line.UnitPrice * (1 - line.DiscountPercent / 100m) + 0.0001m < line.MinimumPrice)
                    {
                        line.DiscountPercent = 0;
                    }

                    RecalculateLine(line);
                    SetStockStatus(line, "Позицію чека змінено.");
                }

                Recalculate();
                BarcodeBox.Focus();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void IncreaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            ChangeSelectedQuantity(1);
        }

        private void DecreaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            ChangeSelectedQuantity(-1);
        }

        /// <summary>
        /// Steps by the unit's default step, and a decrease at or below one step removes the line
        /// instead of reaching zero. For example, with step 1, quantity 3 becomes 2 and quantity 1
        /// is removed; pending grid edits are committed first so the step applies to the typed
        /// value.
        /// </summary>
        private void ChangeSelectedQuantity(int direction)
        {
            CommitCartEdit();
            var line = CartGrid.SelectedItem as SaleItem;
            if (line == null)
            {
                StatusText.Text = "Оберіть позицію в чеку.";
                BarcodeBox.Focus();
                return;
            }

            var step = UnitRules.DefaultStep(line.UnitName);
            if (direction > 0)
            {
                line.Quantity += step;
                RecalculateLine(line);
                SetStockStatus(line, "Кількість збільшено.");
            }
            else if (line.Quantity <= step)
            {
                CurrentCart.Remove(line);
                StatusText.Text = "Позицію прибрано з чека.";
            }
            else
            {
                line.Quantity -= step;
                RecalculateLine(line);
                SetStockStatus(line, "Кількість зменшено.");
            }

            Recalculate();
            BarcodeBox.Focus();
        }

        private void DiscountButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenDiscountForSelectedItem();
        }

        /// <summary>
        /// Permission is demanded before anything else, so a user without it gets a status message
        /// and no dialog. The chosen percentage is stored on the line, and RecalculateLine then
        /// applies whichever is larger, this manual amount or the promotion amount.
        /// </summary>
        private void OpenDiscountForSelectedItem()
        {
            try
            {
                PermissionService.Demand(_currentUser, "sales.discount", "застосування ручної знижки");
            }
            catch (UnauthorizedAccessException ex)
            {
                StatusText.Text = ex.Message;
                BarcodeBox.Focus();
                return;
            }

            CommitCartEdit();
            var line = CartGrid.SelectedItem as SaleItem;
            if (line == null)
            {
                StatusText.Text = "Оберіть позицію в чеку для знижки.";
                BarcodeBox.Focus();
                return;
            }

            var window = new DiscountWindow(line.ProductName, line.UnitPrice, line.MinimumPrice, line.DiscountPercent)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() == true)
            {
                line.DiscountPercent = window.DiscountPercent;
                RecalculateLine(line);
                Recalculate();
            }

            BarcodeBox.Focus();
        }

        private void CartGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // У DataGrid права кнопка миші не обирає рядок, тому позицію для ContextMenu
            // беремо з рядка, по якому реально клацнули правою кнопкою.
            var row = ItemsControl.ContainerFromElement(CartGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            // Right-clicking outside any row leaves the current selection unchanged.
            if (row != null)
                CartGrid.SelectedItem = row.Item;
        }

        private void ProductInfoMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var line = CartGrid.SelectedItem as SaleItem;
            if (line == null || line.ProductId <= 0)
                return;

            var window = new ProductInfoWindow(_currentUser, line.ProductId)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();

            // Після повернення з картки перечитуємо базові дані товару
            // й перераховуємо рядок без зміни його кількості.
            var product = _productRepository.GetById(line.ProductId);
            // Quantity and discount percent stay as they are, while name, unit, price, minimum,
            // stock and barcode are overwritten from the stored product, so a unit price typed
            // into this line is replaced.
            if (product != null)
            {
                line.ProductName = product.Name;
                line.UnitName = product.UnitName;
                line.UnitPrice = product.RetailPrice;
                line.MinimumPrice = product.MinimumPrice;
                line.AvailableStock = product.StockQuantity;
                line.Barcode = product.PrimaryBarcode;
                RecalculateLine(line);
                Recalculate();
            }

            BarcodeBox.Focus();
        }

        private void RemoveProductMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            RemoveSelectedItem();
        }

        private void RemoveButton_OnClick(object sender, RoutedEventArgs e)
        {
            RemoveSelectedItem();
        }

        /// <summary>
        /// Removes the selected line at once with no confirmation, unlike clearing the whole cart,
        /// and then recalculates totals.
        /// </summary>
        private void RemoveSelectedItem()
        {
            var line = CartGrid.SelectedItem as SaleItem;
            if (line == null || CurrentCart == null)
                return;

            CurrentCart.Remove(line);
            StatusText.Text = "Позицію «" + line.ProductName + "» прибрано з чека.";
            Recalculate();
            BarcodeBox.Focus();
        }

        private void ClearButton_OnClick(object sender, RoutedEventArgs e)
        {
            ClearCurrentCartWithConfirmation();
        }

        /// <summary>
        /// Clears only the current tab's cart, and only after a Yes; the tab's customer and typed
        /// cash text stay.
        /// </summary>
        private void ClearCurrentCartWithConfirmation()
        {
            if (CurrentCart == null || CurrentCart.Count == 0)
            {
                BarcodeBox.Focus();
                return;
            }

            if (MessageBox.Show("Очистити поточний чек?", "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                BarcodeBox.Focus();
                return;
            }

            CurrentCart.Clear();
            Recalculate();
            StatusText.Text = "Поточний чек очищено.";
            BarcodeBox.Focus();
        }

        private void SelectCustomerButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectCustomer();
        }

        private void SelectCustomer()
        {
            var window = new CustomerPickerWindow(_currentUser) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true)
                SetCustomer(window.SelectedCustomer);
            BarcodeBox.Focus();
        }

        private void ClearCustomerButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetCustomer(null);
            BarcodeBox.Focus();
        }

        /// <summary>
        /// Stores the customer on the current tab and refreshes the group id that ApplyPromotion
        /// matches. Passing null clears both the customer and the group.
        /// </summary>
        private void SetCustomer(Customer customer, bool recalculate = true)
        {
            _selectedCustomer = customer;
            if (_currentTab != null)
                _currentTab.Customer = customer;
            _selectedCustomerGroupId = _promotionsEnabled && customer != null ? _optionalModules.GetCustomerGroupId(customer.Id) : (long?)null;
            RenderCustomer();
            if (recalculate)
                Recalculate();
        }

        /// <summary>
        /// Shows the debt stored on the customer object, which is only as current as the last
        /// repository read that produced it.
        /// </summary>
        private void RenderCustomer()
        {
            if (_selectedCustomer == null)
            {
                CustomerText.Text = "не вибрано";
                CustomerDebtText.Text = string.Empty;
                ClearCustomerButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                CustomerText.Text = _selectedCustomer.Name;
                CustomerDebtText.Text = "Борг: " + _selectedCustomer.CurrentDebt.ToString("N2") + " грн";
                ClearCustomerButton.Visibility = Visibility.Visible;
            }
        }

        private void CashButton_OnClick(object sender, RoutedEventArgs e)
        {
            StartRegularPayment("Cash", false);
        }

        private void CardButton_OnClick(object sender, RoutedEventArgs e)
        {
            StartRegularPayment("Card", false);
        }

        private void MixedButton_OnClick(object sender, RoutedEventArgs e)
        {
            StartRegularPayment("Mixed", false);
        }

        private void CashReceivedBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The cash text is saved on the tab at every change, so a receipt that is switched
            // away keeps its tendered amount.
            if (_currentTab != null)
                _currentTab.CashReceivedText = CashReceivedBox.Text ?? string.Empty;
            UpdateCashChange();
        }

        /// <summary>
        /// Enter in the cash box posts a cash sale straight away, without the payment dialog.
        /// </summary>
        private void CashReceivedBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            e.Handled = true;
            StartRegularPayment("Cash", true);
        }

        /// <summary>
        /// Posts a sale paid by cash, card or a mix. With directCashFromMain, the cash box settles
        /// the sale directly: enough cash records the total as paid and the rest as change, while
        /// too little records the cash received plus a debt remainder. Otherwise PaymentWindow
        /// collects the split, prefilled with the cash box text.
        /// </summary>
        private void StartRegularPayment(string mode, bool directCashFromMain)
        {
            try { PermissionService.Demand(_currentUser, "sales.create", "проведення продажу"); }
            catch (Exception ex) { MessageBox.Show(ex.Message); return; }

            if (!EnsureCart())
                return;

            // Recalculate runs before totalling, so promotions and rounding match the current
            // customer and quantities.
            Recalculate();
            var total = CurrentCart.Sum(x => x.LineTotal);

            if (string.Equals(mode, "Cash", StringComparison.OrdinalIgnoreCase) && directCashFromMain)
            {
                decimal cashReceived;
                if (!TryGetCashReceived(total, out cashReceived))
                {
                    StatusText.Text = "Введіть коректну суму, яку дав клієнт.";
                    CashReceivedBox.Focus();
                    CashReceivedBox.SelectAll();
                    return;
                }

                // For example, total 100.00 and received 60.00 give one Cash payment of 60.00 and
                // an outstanding 40.00 offered as debt. With 0.00 received, no Cash payment is
                // added and the whole 100.00 goes to debt.
                if (cashReceived + 0.004m < total)
                {
                    var received = decimal.Round(Math.Max(0m, cashReceived), 2);
                    var payments = new List<Payment>();
                    if (received > 0.004m)
                        payments.Add(new Payment { PaymentType = "Cash", Amount = received });

                    var outstandingAmount = decimal.Round(total - received, 2);
                    if (!TryCompleteUnderpayment(payments, outstandingAmount))
                    {
                        BarcodeBox.Focus();
                        return;
                    }

                    PostSale(payments, null, 0);
                    return;
                }

                // For example, total 153.40 and received 200.00 record Cash 153.40 and change
                // 46.60, so the recorded cash payment never exceeds the total.
                var changeAmount = decimal.Round(cashReceived - total, 2);
                var cashPayments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = total } };
                PostSale(cashPayments, null, changeAmount);
                return;
            }

            var window = new PaymentWindow(total, mode, CashReceivedBox.Text)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() != true)
                return;

            var selectedPayments = window.Payments.ToList();
            // An unpaid remainder reported by PaymentWindow goes through the same debt
            // confirmation before posting; refusing it cancels the sale and keeps the cart.
            if (window.OutstandingAmount > 0.004m && !TryCompleteUnderpayment(selectedPayments, window.OutstandingAmount))
            {
                BarcodeBox.Focus();
                return;
            }

            PostSale(selectedPayments, null, window.ChangeAmount);
        }

        /// <summary>
        /// Turns an unpaid remainder into a Debt payment only after permission, a prompt, a
        /// credit-customer choice, a fresh customer read, the credit and limit checks, and a final
        /// Yes. Any refusal returns false and leaves payments unchanged. On success it appends the
        /// Debt payment to the caller's list and makes that debtor the tab's customer.
        /// </summary>
        private bool TryCompleteUnderpayment(List<Payment> payments, decimal outstandingAmount)
        {
            outstandingAmount = decimal.Round(outstandingAmount, 2);
            // After rounding to two places, a remainder of 0.004 or less counts as fully paid and
            // asks nothing.
            if (outstandingAmount <= 0.004m)
                return true;

            try { PermissionService.Demand(_currentUser, "sales.debt", "запис неоплаченої частини продажу в борг"); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var prompt = new UnderpaymentDebtPromptWindow(outstandingAmount) { Owner = Window.GetWindow(this) };
            if (prompt.ShowDialog() != true)
                return false;

            var customerPicker = new CustomerPickerWindow(_currentUser, creditOnly: true) { Owner = Window.GetWindow(this) };
            if (customerPicker.ShowDialog() != true || customerPicker.SelectedCustomer == null)
                return false;

            // Re-read from the repository so the active flag, credit flags, limit and debt are
            // current; the picker's copy is used only when the read returns null.
            var selectedCustomer = _customerRepository.GetById(customerPicker.SelectedCustomer.Id) ?? customerPicker.SelectedCustomer;
            if (!selectedCustomer.IsActive || !selectedCustomer.CreditAllowed)
            {
                MessageBox.Show("Для цього клієнта продаж у борг заборонено.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // For example, debt 900.00, outstanding 150.00 and limit 1000.00 give 1050.00, which
            // exceeds 1000.004, so the debt is refused. A customer without a limit has no ceiling.
            if (selectedCustomer.CreditLimit.HasValue && selectedCustomer.CurrentDebt + outstandingAmount > selectedCustomer.CreditLimit.Value + 0.004m)
            {
                MessageBox.Show(
                    "Ліміт боргу клієнта буде перевищено.\n" +
                    "Поточний борг: " + selectedCustomer.CurrentDebt.ToString("N2") + " грн.\n" +
                    "Новий борг: " + outstandingAmount.ToString("N2") + " грн.\n" +
                    "Ліміт: " + selectedCustomer.CreditLimit.Value.ToString("N2") + " грн.",
                    "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (MessageBox.Show(
                    "Записати борг на " + selectedCustomer.Name + "?\n\n" +
                    "Сума боргу: " + outstandingAmount.ToString("N2") + " грн.",
                    "Підтвердження боргу",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return false;
            }

            payments.Add(new Payment { PaymentType = "Debt", Amount = outstandingAmount });
            // The payments are already computed: the cart is not recalculated for the debtor's group promotions.
            SetCustomer(selectedCustomer, recalculate: false);
            return true;
        }

        /// <summary>
        /// An empty box means exact payment, so received equals total. Otherwise spaces are removed
        /// and a comma becomes the decimal point before an invariant parse, so "1 250,50" becomes
        /// 1250.50. Negative amounts and unparseable text return false.
        /// </summary>
        private bool TryGetCashReceived(decimal total, out decimal received)
        {
            var text = (CashReceivedBox.Text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                received = total;
                return true;
            }

            text = text.Replace(" ", string.Empty).Replace(',', '.');
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out received) && received >= 0;
        }

        /// <summary>
        /// Shows change, or a shortfall with a leading minus, and a dash for unparseable text. For
        /// example, a total of 80.00 with 50 typed shows −30.00, and an empty box shows 0.00.
        /// </summary>
        private void UpdateCashChange()
        {
            // XAML CashChangeText / TotalText можуть бути ще не ініціалізовані під час початкового Recalculate().
            if (CashChangeText == null || TotalText == null)
                return;

            var total = CurrentCart == null ? 0m : CurrentCart.Sum(x => x.LineTotal);
            decimal cashReceived;
            if (!TryGetCashReceived(total, out cashReceived))
            {
                CashChangeText.Text = "—";
                return;
            }

            var change = cashReceived - total;
            CashChangeText.Text = change >= 0 ? (change.ToString("N2") + " грн") : ("−" + Math.Abs(change).ToString("N2") + " грн");
        }

        private void DebtButton_OnClick(object sender, RoutedEventArgs e)
        {
            StartDebtSale();
        }

        /// <summary>
        /// Sells the cart on credit. If the tab has no customer, a credit-only picker supplies one;
        /// the customer is then re-read, and the sale is refused if credit is not allowed.
        /// DebtSalePaymentWindow then supplies the payments and a due date, which PostSale records
        /// on the sale.
        /// </summary>
        private void StartDebtSale()
        {
            try { PermissionService.Demand(_currentUser, "sales.debt", "продаж у борг"); }
            catch (Exception ex) { MessageBox.Show(ex.Message); return; }

            if (!EnsureCart())
                return;

            if (_selectedCustomer == null)
            {
                var customerPicker = new CustomerPickerWindow(_currentUser, creditOnly: true) { Owner = Window.GetWindow(this) };
                if (customerPicker.ShowDialog() != true)
                    return;
                SetCustomer(customerPicker.SelectedCustomer);
            }

            // Перед перевіркою кредитного статусу беремо актуального клієнта з БД.
            _selectedCustomer = _customerRepository.GetById(_selectedCustomer.Id) ?? _selectedCustomer;
            // SetCustomer here shows the freshly read debt and refreshes the promotion group
            // before totals are recomputed.
            SetCustomer(_selectedCustomer);

            if (!_selectedCustomer.CreditAllowed)
            {
                MessageBox.Show("Для цього клієнта продаж у борг заборонено.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Recalculate();

            var window = new DebtSalePaymentWindow(CurrentCart.Sum(x => x.LineTotal), _selectedCustomer)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() != true)
                return;

            PostSale(window.Payments, window.DueDate, 0);
        }

        /// <summary>
        /// Commits open grid edits so the quantity check sees typed values. Returns false on an
        /// empty or unbound cart, or when any line has a quantity that UnitRules rejects.
        /// </summary>
        private bool EnsureCart()
        {
            if (CurrentCart == null || CurrentCart.Count == 0)
            {
                StatusText.Text = "Спочатку додайте товар у чек.";
                return false;
            }

            CommitCartEdit();
            var invalid = CurrentCart.FirstOrDefault(x => !UnitRules.IsValidQuantity(x.UnitName, x.Quantity));
            if (invalid != null)
            {
                MessageBox.Show("Перевірте кількість товару «" + invalid.ProductName + "». Вона повинна бути більшою за нуль.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Declared async void because UI handlers start it; its work runs on the UI thread, and
        /// ConfigureAwait(true) returns there after each await. Only one call runs at a time: the
        /// flag is claimed by CompareExchange and released in finally, and the whole view is
        /// disabled in between. Every check that can refuse the sale comes before
        /// _saleRepository.PostSale, and after that call failures are only reported while the sale
        /// stands.
        /// </summary>
        private async void PostSale(List<Payment> payments, DateTime? dueDate, decimal changeAmount = 0)
        {
            // A call made while another is posting, for example during its fiscal or printer
            // await, only gets a status message and posts nothing.
            if (Interlocked.CompareExchange(ref _postingSale, 1, 0) != 0)
            {
                StatusText.Text = "Продаж уже проводиться. Дочекайтеся завершення поточної операції.";
                return;
            }

            // Set once the local commit succeeds; the outer catch uses it to decide whether to
            // clear the cart and warn against posting the same receipt again.
            var localSaleCommitted = false;
            IsEnabled = false;
            try
            {
                // A sale with any Debt payment needs sales.debt instead of sales.create.
                var operation = payments.Any(x => x.PaymentType == "Debt") ? "sales.debt" : "sales.create";
                try
                {
                    PermissionService.Demand(_currentUser, operation, "проведення продажу");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BarcodeBox.Focus();
                    return;
                }

                // Жодного коміту SQLite ще немає: лише читаємо настройки й перевіряємо зміну.
                CheckBoxSettings fiscalSettings = null;
                var enqueueFiscal = false;
                try
                {
                    fiscalSettings = _checkBoxSettingsService.Load();
                    // When the fiscal channel is enabled, either automatic fiscalisation or linked
                    // shifts is enough to queue the sale for it.
                    enqueueFiscal = fiscalSettings.Enabled && (fiscalSettings.AutoFiscalizeSales || fiscalSettings.LinkCashAndFiscalShifts);
                }
                catch
                {
                    // Без налаштувань чеки не ставимо в чергу, але продаж не блокуємо.
                }

                MiniT400Settings miniT400Settings = null;
                var offerMiniT400Receipt = false;
                try
                {
                    miniT400Settings = _miniT400SettingsService.Load();
                    offerMiniT400Receipt = miniT400Settings.Enabled && miniT400Settings.FiscalizeSales;
                }
                catch
                {
                    // Принтер не є обов’язковим компонентом: програма продовжить працювати без него.
                }

                // Один продаж не повинен одночасно впхнути в чергу CheckBox і відкрити друк на
                // фіскальному принтері — це виглядає як подвійна фіскалізація.
                if (enqueueFiscal && offerMiniT400Receipt)
                {
                    // Both channels on at once stops the sale before anything is saved, so one
                    // sale never produces two fiscal receipts.
                    MessageBox.Show(
                        "Одночасно увімкнена фіскалізація CheckBox і MINI-T400ME. Продаж зупинено, щоб не створити два фіскальні чеки.\n\n" +
                        "Вимкніть один із каналів у Налаштуваннях.",
                        "Фіскалізація",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    BarcodeBox.Focus();
                    return;
                }

                // Register id 1 matches the CashRegisterId the sale below is written with. Only a
                // positive cash amount needs an open shift, so card-only sales pass unless linked
                // shifts are on.
                var openShift = _cashRepository.GetOpenShift(1);
                var hasCashPayment = payments.Sum(x => string.Equals(x.PaymentType, "Cash", StringComparison.OrdinalIgnoreCase) ? x.Amount : 0) > 0;
                if (hasCashPayment && openShift == null)
                {
                    MessageBox.Show("Для готівкової оплати спочатку відкрийте касову зміну у розділі «Фінанси».", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BarcodeBox.Focus();
                    return;
                }

                // Коли зв’язування увімкнене, фіскальний продаж можливий тільки
                // після відкриття каси. Продажем «по картці» це правило теж не обходимо.
                if (enqueueFiscal && fiscalSettings.LinkCashAndFiscalShifts && openShift == null)
                {
                    MessageBox.Show(
                        "Увімкнено зв'язування касової та фіскальної зміни. Перед будь-яким фіскальним продажем — навіть оплатою карткою — відкрийте зміну у розділі «Фінанси».\n\nNorvaFen відкриє локальну й фіскальну зміни разом.",
                        "ПРРО / зміна",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    BarcodeBox.Focus();
                    return;
                }

                // The lines are copied into new SaleItem objects, so the saved sale shares no line
                // instances with the cart that is cleared afterwards.
                var sale = new Sale
                {
                    WarehouseId = 1,
                    CashRegisterId = 1,
                    CustomerId = _selectedCustomer == null ? (long?)null : _selectedCustomer.Id,
                    CustomerName = _selectedCustomer == null ? null : _selectedCustomer.Name,
                    DebtDueDate = dueDate,
                    Items = CurrentCart.Select(x => new SaleItem
                    {
                        ProductId = x.ProductId,
                        InternalCode = x.InternalCode,
                        Barcode = x.Barcode,
                        ProductName = x.ProductName,
                        Sku = x.Sku,
                        UnitName = x.UnitName,
                        CategoryId = x.CategoryId,
                        PromotionId = x.PromotionId,
                        PromotionName = x.PromotionName,
                        PromotionDiscountAmount = x.PromotionDiscountAmount,
                        Quantity = x.Quantity,
                        UnitPrice = x.UnitPrice,
                        DiscountAmount = x.DiscountAmount,
                        DiscountPercent = x.DiscountPercent,
                        MinimumPrice = x.MinimumPrice,
                        LineTotal = x.LineTotal,
                        AvailableStock = x.AvailableStock
                    }).ToList(),
                    Payments = payments
                };

                NegativeStockAuthorization stockAuthorization;
                // Runs after every other check and just before the commit, so stock is read as
                // late as possible.
                if (!TryAuthorizeNegativeStock(sale, out stockAuthorization))
                {
                    BarcodeBox.Focus();
                    return;
                }

                try
                {
                    // The printer is never queued by the repository; it is driven below, after the
                    // commit, and only if the cashier agrees.
                    _saleRepository.PostSale(
                        sale,
                        _currentUser.Id,
                        enqueueFiscal,
                        enqueueMiniT400Receipt: false,
                        negativeStockAuthorization: stockAuthorization);
                    localSaleCommitted = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Не вдалося провести продаж. Жодних змін не повинно бути збережено.\n\n" + ex.Message,
                        "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
                    BarcodeBox.Focus();
                    return;
                }

                FiscalizationResult fiscalResult = null;
                // From here the sale is committed. An exception from the fiscal processor becomes
                // a pending Retry result, so the summary is still shown and the cart is still
                // cleared.
                if (enqueueFiscal)
                {
                    StatusText.Text = "Продаж " + sale.Number + " збережено. Фіскалізую чек…";
                    try
                    {
                        // Локальний продаж уже commit-нутий — фіскальний збій не може його «відкотити».
                        fiscalResult = await _fiscalReceiptProcessor.TryFiscalizeSaleAsync(sale.Id, false).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        fiscalResult = new FiscalizationResult
                        {
                            SaleId = sale.Id,
                            RequestId = sale.FiscalRequestId,
                            Status = "Retry",
                            IsPending = true,
                            Message = "Локальний продаж збережено; ПРРО буде повторено з черги. " + ex.Message
                        };
                    }
                }

                var miniT400PrintDeclined = false;
                var miniT400PrintUnavailableForDebt = false;
                var hasDebt = payments.Any(x => string.Equals(x.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase));
                MiniT400FiscalizationResult miniT400Result = null;
                // A sale containing a Debt payment is never offered to the printer, and the
                // summary states why.
                if (offerMiniT400Receipt && hasDebt)
                    miniT400PrintUnavailableForDebt = true;
                else if (offerMiniT400Receipt)
                {
                    var printPrompt = new MiniT400ReceiptPromptWindow(sale.Number) { Owner = Window.GetWindow(this) };
                    if (printPrompt.ShowDialog() == true)
                    {
                        // Принтер може відповідати повільніше за POS: робимо спробу у фоні, щоб інтерфейс
                        // не заморожувався після вже завершеного локального збереження продажу.
                        StatusText.Text = "Продаж " + sale.Number + " збережено. Передаю чек у MINI-T400ME…";
                        try
                        {
                            // A printer exception becomes a NeedsReview result, so it appears in
                            // the summary instead of reaching the outer catch.
                            miniT400Result = await Task.Run(() => _miniT400Service.FiscalizeSale(sale.Id, force: true)).ConfigureAwait(true);
                        }
                        catch (Exception ex)
                        {
                            miniT400Result = new MiniT400FiscalizationResult
                            {
                                SaleId = sale.Id,
                                NeedsReview = true,
                                Message = "Локальний продаж збережено. Результат MINI-T400ME потребує ручної перевірки: " + ex.Message
                            };
                        }
                    }
                    else
                    {
                        miniT400PrintDeclined = true;
                    }
                }

                var debtAmount = payments.Where(x => x.PaymentType == "Debt").Sum(x => x.Amount);

                // The summary lists the total, any debt, change above 0.004, negative stock
                // warnings and the state of each fiscal channel; the status line below repeats the
                // channel states in short form.
                var message = "Продаж " + sale.Number + " проведено.\n" +
                              "Сума: " + sale.TotalAmount.ToString("N1") + " грн.";
                if (debtAmount > 0)
                    message += "\nУ борг: " + debtAmount.ToString("N2") + " грн.";
                if (changeAmount > 0.004m)
                    message += "\nЗдача: " + changeAmount.ToString("N2") + " грн.";

                if (sale.NegativeStockWarnings != null && sale.NegativeStockWarnings.Count > 0)
                    message += "\n\nУвага: обліковий залишок пішов у мінус:\n• " + string.Join("\n• ", sale.NegativeStockWarnings);

                if (enqueueFiscal && fiscalResult != null)
                {
                    if (fiscalResult.IsFiscalized)
                        message += "\n\nПРРО: ✓ " + fiscalResult.Message;
                    else if (fiscalResult.IsPending)
                        message += "\n\nПРРО: ⏳ " + fiscalResult.Message + "\nПродаж збережений локально; NorvaFen повторить спробу автоматично.";
                    else
                        message += "\n\nПРРО: ⚠ " + fiscalResult.Message;
                }
                else if (fiscalSettings != null && fiscalSettings.Enabled && !fiscalSettings.AutoFiscalizeSales && !fiscalSettings.LinkCashAndFiscalShifts)
                {
                    message += "\n\nПРРО підключено, але автоматичну фіскалізацію продажів вимкнено.";
                }

                if (offerMiniT400Receipt && miniT400Result != null)
                {
                    message += miniT400Result.Success
                        ? "\n\nMINI-T400ME: ✓ " + miniT400Result.Message
                        : "\n\nMINI-T400ME: ⚠ " + miniT400Result.Message;
                }
                else if (miniT400PrintDeclined)
                    message += "\n\nMINI-T400ME: друк чека пропущено.";
                else if (miniT400PrintUnavailableForDebt)
                    message += "\n\nMINI-T400ME: чек не друкувався, оскільки продаж містить оплату «В борг».";
                else if (miniT400Settings != null && miniT400Settings.Enabled && !miniT400Settings.FiscalizeSales)
                    message += "\n\nMINI-T400ME підключено, але запит друку чека після продажу вимкнено.";

                // The summary icon becomes a warning when either channel's result needs review.
                MessageBox.Show(
                    message, "NorvaFen", MessageBoxButton.OK, (fiscalResult != null && fiscalResult.NeedsReview) || (miniT400Result != null && miniT400Result.NeedsReview) ? MessageBoxImage.Warning : MessageBoxImage.Information);

                // The cart is cleared only after the summary is closed, and the tab stays open for
                // the next customer.
                CurrentCart.Clear();
                if (_currentTab != null)
                    _currentTab.CashReceivedText = string.Empty;
                CashReceivedBox.Clear();
                CashChangeText.Text = "0,00 грн";
                BarcodeBox.Clear();
                // Credit mode keeps its customer, re-read so the new debt is shown; in normal mode
                // the tab's customer is cleared.
                if (_creditMode && _selectedCustomer != null)
                    SetCustomer(_customerRepository.GetById(_selectedCustomer.Id) ?? _selectedCustomer);
                else
                    SetCustomer(null);
                Recalculate();

                var fiscalSuffix = fiscalResult == null
                    ? string.Empty
                    : (fiscalResult.IsFiscalized
                        ? " · ПРРО: фіскалізовано"
                        : (fiscalResult.IsPending
                            ? " · ПРРО: у черзі"
                            : " · ПРРО: потрібна увага"));
                var miniT400Suffix = miniT400Result == null
                    ? (miniT400PrintDeclined ? " · MINI-T400: без друку" : (miniT400PrintUnavailableForDebt ? " · MINI-T400: друк недоступний для боргу" : string.Empty))
                    : (miniT400Result.Success ? " · MINI-T400: фіскалізовано" : " · MINI-T400: потрібна увага");
                StatusText.Text = "Продаж " + sale.Number + " успішно проведено" + fiscalSuffix + miniT400Suffix + ". Вкладка готова до наступного клієнта.";
                if (SalePosted != null)
                    SalePosted(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Catches exceptions outside the guarded calls, such as those raised while
                // building the summary or clearing the screen. If the sale was committed, the cart
                // is cleared and the host notified anyway, because the same receipt must not be
                // posted twice; otherwise the cart stays for another try.
                DiagnosticsService.WriteOperationalLog("sale-post-unexpected", ex);
                if (localSaleCommitted)
                {
                    try
                    {
                        CurrentCart?.Clear();
                        if (_currentTab != null)
                            _currentTab.CashReceivedText = string.Empty;
                        CashReceivedBox.Clear();
                        CashChangeText.Text = "0,00 грн";
                        BarcodeBox.Clear();
                        Recalculate();
                        if (SalePosted != null)
                            SalePosted(this, EventArgs.Empty);
                    }
                    catch
                    {
                        // UI вже не впливає на локальний продаж; не маскуємо вихідну помилку.
                    }

                    MessageBox.Show(
                        "Локальний продаж уже збережено, але під час завершення операції сталася непередбачена помилка.\n\n" +
                        "НЕ проводьте цей самий чек повторно. Перевірте «Історію продажів» і стан фіскалізації.\n\n" +
                        ex.Message,
                        "Продаж збережено — потрібна перевірка",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show("Не вдалося завершити проведення продажу. Чек залишено на екрані для перевірки/повторної спроби.\n\n" + ex.Message,
                    "Помилка продажу", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The finally block also runs after each early return above, so every refused
                // check re-enables the view and releases the flag.
                IsEnabled = true;
                Interlocked.Exchange(ref _postingSale, 0);
                Dispatcher.BeginInvoke(new Action(() => BarcodeBox.Focus()), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void HistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new SalesHistoryWindow(_currentUser) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            BarcodeBox.Focus();
        }

        /// <summary>
        /// Sets the status text to the given message or to a stock warning for the line. For
        /// example, stock 2 and quantity 3 give −1 and a warning. Whether such a sale may go ahead
        /// is decided later by TryAuthorizeNegativeStock.
        /// </summary>
        private void SetStockStatus(SaleItem item, string normalText)
        {
            if (item == null)
                return;

            var projected = item.AvailableStock - item.Quantity;
            StatusText.Text = projected < 0
                ? "Увага: " + item.ProductName + " — прогноз після чека: " + projected.ToString("0.###") + " " + item.UnitName + ". Рішення залежить від режиму контролю."
                : normalText;
        }


        /// <summary>
        /// Re-evaluates stock for the sale and applies the configured policy; it returns false to
        /// stop the sale. The authorization it returns records how a negative result was accepted:
        /// a warning confirmed by the seller, or an approving user. It stays null when nothing is
        /// restricted.
        /// </summary>
        private bool TryAuthorizeNegativeStock(Sale sale, out NegativeStockAuthorization authorization)
        {
            authorization = null;
            NegativeStockEvaluation evaluation;
            try
            {
                // Перед фіналізацією ще раз читаємо актуальні залишки:
                // вони могли змінитися після додавання позиції в чек.
                evaluation = _negativeStockControlRepository.Evaluate(sale.Items, sale.WarehouseId);
                // Fresh stock is written back to the cart lines by product id, so the forecast
                // column and SetStockStatus use it after this call.
                foreach (var row in evaluation.Rows)
                {
                    var cartLine = CurrentCart.FirstOrDefault(x => x.ProductId == row.ProductId);
                    if (cartLine != null)
                        cartLine.AvailableStock = row.CurrentStock;
                }
                ProjectedStockColumn.Visibility = evaluation.Settings.ShowCartForecast ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // If stock cannot be checked, the sale is refused rather than posted without the
                // check.
                MessageBox.Show("Не вдалося перевірити актуальні залишки. Продаж не проведено.\n\n" + ex.Message, "Контроль залишків", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (evaluation.RestrictedRows.Count == 0)
                return true;

            // Each restricted line reads current − sold = projected with its unit, for example 2 −
            // 5 = -3.
            var details = string.Join(Environment.NewLine, evaluation.RestrictedRows.Select(x =>
                "• " + x.ProductName + ": " + x.CurrentStock.ToString("0.###") + " − " + x.SaleQuantity.ToString("0.###") + " = " + x.ProjectedStock.ToString("0.###") + " " + x.UnitName));

            switch (evaluation.Settings.Policy)
            {
                case NegativeStockPolicy.Warn:
                    // Warn lets the seller continue after a Yes, which defaults to No, and records
                    // that confirmation in the authorization.
                    if (MessageBox.Show(Window.GetWindow(this), "Після цього чека обліковий залишок стане від’ємним:\n\n" + details + "\n\nПродовжити й записати рішення до журналу?", "Продаж понад залишок", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                        return false;
                    authorization = new NegativeStockAuthorization { SellerConfirmedWarning = true };
                    return true;
                case NegativeStockPolicy.Block:
                    // Block refuses the sale outright; the cashier has to change quantities or
                    // stock first.
                    MessageBox.Show(Window.GetWindow(this), "Продаж заблоковано:\n\n" + details + "\n\nЗменште кількість, оприбуткуйте товар або зверніться до адміністратора для оформлення контрольованого винятку.", "Недостатній залишок", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                case NegativeStockPolicy.AdminOverride:
                    // AdminOverride needs an approving user from NegativeStockApprovalWindow,
                    // whose id goes into the authorization.
                    var approval = new NegativeStockApprovalWindow(evaluation) { Owner = Window.GetWindow(this) };
                    if (approval.ShowDialog() != true || approval.ApprovedUser == null)
                        return false;
                    authorization = new NegativeStockAuthorization { ApprovedByUserId = approval.ApprovedUser.Id };
                    return true;
                default:
                    // Any other policy value proceeds without an authorization.
                    return true;
            }
        }

        /// <summary>
        /// Worked example: quantity 3 at 10.15 gives gross 30.45. A 10% manual discount is 3.045,
        /// rounded away from zero to 3.05. With a promotion amount of 2.00 the line takes max(3.05,
        /// min(30.45, 2.00)) = 3.05, and 27.40 goes to PricingRules.ToSaleTotalTenthUp. Capping the
        /// promotion at gross keeps the discount from exceeding the line.
        /// </summary>
        private static void RecalculateLine(SaleItem item)
        {
            var gross = decimal.Round(item.Quantity * item.UnitPrice, 2, MidpointRounding.AwayFromZero);
            // Маркетингова акція не сумується з ручною знижкою: для позиції діє більший вигідний розмір.
            var manual = decimal.Round(gross * item.DiscountPercent / 100m, 2, MidpointRounding.AwayFromZero);
            item.DiscountAmount = Math.Max(manual, Math.Min(gross, item.PromotionDiscountAmount));
            item.LineTotal = PricingRules.ToSaleTotalTenthUp(gross - item.DiscountAmount);
        }

        /// <summary>
        /// Picks the single promotion that saves the most on this line and stores its id, name and
        /// amount; with promotions off it clears those fields. A promotion must meet the minimum
        /// quantity, match the customer group if it has one, and match the product or category
        /// scope.
        /// </summary>
        private void ApplyPromotion(SaleItem item)
        {
            if (!_promotionsEnabled || item == null)
            {
                if (item != null) { item.PromotionId = null; item.PromotionName = string.Empty; item.PromotionDiscountAmount = 0; }
                return;
            }
            Promotion best = null; decimal amount = 0;
            foreach (var p in _activePromotions)
            {
                if (item.Quantity + .0001m < p.MinimumQuantity) continue;
                if (p.CustomerGroupId != null && p.CustomerGroupId != _selectedCustomerGroupId) continue;
                if (p.ScopeType == "Product" && p.ScopeId != item.ProductId) continue;
                if (p.ScopeType == "Category" && p.ScopeId != item.CategoryId) continue;
                // Percent takes a share of the price, Amount takes a fixed sum per unit, and any
                // other type treats the value as the new unit price. For example, at price 40 with
                // value 35 the three types give 14, 35 and 5.
                decimal discount = p.DiscountType == "Percent" ? item.UnitPrice * p.DiscountValue / 100m : p.DiscountType == "Amount" ? p.DiscountValue : item.UnitPrice - p.DiscountValue;
                discount = Math.Max(0m, Math.Min(item.UnitPrice, discount));
                // The per-unit discount is capped so the price never drops below the line minimum.
                // For example, price 40, minimum 38 and a 5 discount become 2, and quantity 3 then
                // gives 6.00.
                if (item.MinimumPrice > 0) discount = Math.Min(discount, Math.Max(0m, item.UnitPrice - item.MinimumPrice));
                var candidate = decimal.Round(discount * item.Quantity, 2, MidpointRounding.AwayFromZero);
                // Only a strictly larger saving replaces the current best, so between equal
                // savings the earlier promotion in the list wins.
                if (candidate > amount) { best = p; amount = candidate; }
            }
            item.PromotionId = best == null ? (long?)null : best.Id;
            item.PromotionName = best == null ? string.Empty : best.Name;
            item.PromotionDiscountAmount = amount;
        }

        /// <summary>
        /// Re-applies promotions and line rounding to every line, then shows the total with one
        /// decimal and the line count. With no cart bound, it shows zero placeholders and still
        /// refreshes the change display.
        /// </summary>
        private void Recalculate()
        {
            // Под час створення DataGrid WPF може викликати обчислення тотала до того,
            // як CurrentCart іще присвоєний. Не блокуємо старт діалогу нульовим кошиком.
            if (CurrentCart == null)
            {
                TotalText.Text = "0,0 грн";
                ItemsCountText.Text = "0 поз.";
                UpdateCashChange();
                return;
            }

            // Promotions are chosen before line totals, because RecalculateLine reads the
            // PromotionDiscountAmount that ApplyPromotion sets.
            foreach (var item in CurrentCart) { ApplyPromotion(item); RecalculateLine(item); }

            var total = CurrentCart.Sum(x => x.LineTotal);
            TotalText.Text = total.ToString("N1") + " грн";
            ItemsCountText.Text = CurrentCart.Count.ToString() + " поз.";
            UpdateCashChange();
        }

        /// <summary>
        /// Per-tab receipt: number, customer, cart and typed cash text. Cart is set only in the
        /// constructor, so CartGrid stays bound to the same collection for the tab's whole life.
        /// </summary>
        private sealed class CustomerTabState
        {
            public int Number { get; set; }
            public Customer Customer { get; set; }
            public ObservableCollection<SaleItem> Cart { get; private set; }
            public string CashReceivedText { get; set; }

            public CustomerTabState()
            {
                Cart = new ObservableCollection<SaleItem>();
                CashReceivedText = string.Empty;
            }
        }
    }
}
