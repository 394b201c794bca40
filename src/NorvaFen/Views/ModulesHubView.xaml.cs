/*
 * Code-behind for a tabbed hub of optional business modules: supplier orders, replenishment rules,
 * warehouse transfers, promotions and loyalty, label printing, inventory batches, analytics and a
 * director summary. The constructor removes tabs whose runtime module setting is off, then
 * LoadSelectedTab fills only the selected tab and remembers its Tag key in _loaded, so each tab
 * queries its repositories once unless a refresh button or a later action reloads it. Button
 * handlers run inside Try, check a permission with Demand, read form controls through Num,
 * SelectedTag and SelectTag, call a repository, then reload the affected grid. Any exception,
 * including the validation messages thrown as InvalidOperationException, stops the action and is
 * shown in a warning box.
 */
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NorvaFen.Views
{
    public partial class ModulesHubView : UserControl
    {
        /// <summary>
        /// The signed-in user; every permission check and every repository write passes this user
        /// or its Id.
        /// </summary>
        private readonly User _user;
        /// <summary>
        /// Rule, promotion and batch currently shown in their edit forms; null means the next save
        /// creates a new promotion or batch, or, for the rule, that no product has been picked yet.
        /// </summary>
        private ReplenishmentRule _currentRule;
        private Promotion _currentPromotion;
        private InventoryBatch _currentBatch;
        /// <summary>
        /// Product list filled on first use by CachedProducts and then shared by the promotion
        /// target combo and the batch product combo for the life of this view.
        /// </summary>
        private List<Product> _cachedProducts;
        private readonly ReplenishmentRepository _replenishment = new ReplenishmentRepository();
        private readonly StockTransferRepository _transfers = new StockTransferRepository();
        private readonly OptionalModulesRepository _optional = new OptionalModulesRepository();
        private readonly ProductRepository _products = new ProductRepository();
        /// <summary>
        /// Tag keys of tabs whose data has loaded successfully; LoadSelectedTab skips keys found
        /// here.
        /// </summary>
        private readonly HashSet<string> _loaded = new HashSet<string>();
        /// <summary>
        /// Products picked for the next transfer; bound to TransferDraftItemsGrid and cleared only
        /// after a draft transfer has been created.
        /// </summary>
        private readonly ObservableCollection<StockTransferItem> _draftTransferItems = new ObservableCollection<StockTransferItem>();

        public ModulesHubView(User user)
        {
            // A null user is rejected before any control is created.
            _user = user ?? throw new ArgumentNullException(nameof(user));
            InitializeComponent();
            // The draft grid is bound once to the collection, so adding and removing items updates
            // it without rebinding.
            TransferDraftItemsGrid.ItemsSource = _draftTransferItems;
            // Hidden tabs are removed before the first load, so the initial load runs for a tab
            // that is still present.
            ApplyRuntimeVisibility();
            LoadSelectedTab();
        }

        private void ApplyRuntimeVisibility()
        {
            var settings = ModuleRuntime.Current;
            RemoveIfDisabled(SupplierOrdersTab, settings.PurchaseOrders);
            RemoveIfDisabled(ReplenishmentTab, settings.AutoReplenishment);
            // The transfers tab also needs more than one warehouse, because a transfer moves stock
            // between two of them.
            var transfersEnabled = settings.MultiLocationTransfers && _transfers.GetWarehouses().Count > 1;
            RemoveIfDisabled(TransfersTab, transfersEnabled);
            RemoveIfDisabled(PromotionsTab, settings.PromotionsLoyalty);
            RemoveIfDisabled(LabelsTab, settings.LabelsPrinting);
            RemoveIfDisabled(BatchesTab, settings.BatchExpiry);
            RemoveIfDisabled(AnalyticsTab, settings.AdvancedAnalytics);
            RemoveIfDisabled(DirectorTab, settings.DirectorNetwork);
        }

        private void RemoveIfDisabled(TabItem tab, bool enabled)
        {
            // Removes the tab only if it is still in the control, so calling this twice for the
            // same tab does nothing the second time.
            if (!enabled && ModulesTabs.Items.Contains(tab))
                ModulesTabs.Items.Remove(tab);
        }

        private void ModulesTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so combo boxes and grids inside the
            // tabs also raise it here; only changes of the tab control itself trigger a load.
            if (e.Source == ModulesTabs)
                LoadSelectedTab();
        }

        private void LoadSelectedTab()
        {
            // The tab's Tag string picks the loader; a tab with no Tag, or one already loaded, is
            // skipped.
            var key = (ModulesTabs.SelectedItem as TabItem)?.Tag as string;
            if (string.IsNullOrEmpty(key) || _loaded.Contains(key))
                return;

            try
            {
                if (key == "purchase-orders")
                    LoadOrders();
                else if (key == "auto-replenishment")
                    LoadReplenishmentBase();
                else if (key == "multi-location-transfers")
                    LoadTransferBase();
                else if (key == "promotions-loyalty")
                    LoadPromotionsBase();
                else if (key == "labels-printing")
                    LabelSearch();
                else if (key == "batch-expiry")
                    LoadBatchesBase();
                else if (key == "advanced-analytics")
                    LoadAnalytics();
                else if (key == "director-network")
                    LoadDirector();
                // The key is recorded only after its loader returns without throwing, so a failed
                // load is retried the next time the tab is selected; a Tag matching no branch is
                // still recorded.
                _loaded.Add(key);
            }
            catch (Exception ex)
            {
                // The error is shown here directly because the loaders are not wrapped in Try.
                ShowError(ex);
            }
        }

        private void LoadOrders()
        {
            // Shows up to 300 supplier orders as returned by the repository.
            OrdersGrid.ItemsSource = _replenishment.GetOrders(300);
        }

        private void RefreshOrders_OnClick(object sender, RoutedEventArgs e)
        {
            // Try shows any repository error instead of letting it escape the click handler.
            Try(LoadOrders);
        }

        private SupplierOrder SelectedOrder()
        {
            // Returns null when nothing, or a row of another type, is selected; callers turn null
            // into a message.
            return OrdersGrid.SelectedItem as SupplierOrder;
        }

        private void MarkOrder_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                // Demand runs before the selection is checked, so a user without the permission is
                // refused even with no order selected.
                Demand("purchases.edit", "надсилати замовлення постачальнику");
                var order = SelectedOrder() ?? throw new InvalidOperationException("Оберіть замовлення.");
                // Passes a date three days from today together with the order and user ids.
                _replenishment.MarkOrdered(order.Id, DateTime.Today.AddDays(3), _user.Id);
                LoadOrders();
            });
        }

        private void ReceiveOrder_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("purchases.post", "приймати замовлення постачальнику");
                var order = SelectedOrder() ?? throw new InvalidOperationException("Оберіть замовлення.");
                // The prompt defaults to No; answering No leaves the order untouched.
                if (!Confirm("Прийняти весь залишок замовлення " + order.Number + "?\n\nБуде створено й проведено закупівлю, а неоплачена сума стане боргом постачальнику."))
                    return;
                // ReceiveRemaining returns the id of the purchase session it created, which the
                // message below shows.
                var purchaseId = _replenishment.ReceiveRemaining(order.Id, _user.Id);
                LoadOrders();
                MessageBox.Show("Замовлення прийнято. Створено закупівельну сесію #" + purchaseId + ".", "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        private void CancelOrder_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("purchases.edit", "скасовувати замовлення постачальнику");
                var order = SelectedOrder() ?? throw new InvalidOperationException("Оберіть замовлення.");
                // Cancelling needs confirmation; the orders grid is reloaded only after the
                // repository call succeeds.
                if (!Confirm("Скасувати " + order.Number + "? Історія залишиться в базі."))
                    return;
                _replenishment.CancelOrder(order.Id, _user.Id);
                LoadOrders();
            });
        }

        private void LoadReplenishmentBase()
        {
            // Picks the first warehouse by default; recommendations are not fetched until the
            // refresh button is pressed.
            ReplenishmentWarehouseCombo.ItemsSource = new PurchaseRepository().GetWarehouses();
            ReplenishmentWarehouseCombo.SelectedIndex = 0;
            RuleSupplierCombo.ItemsSource = new SupplierRepository().GetAll(true);
            RuleMethodCombo.SelectedIndex = 0;
        }

        private void RefreshRecommendations_OnClick(object sender, RoutedEventArgs e)
        {
            Try(RefreshRecommendations);
        }

        private void RefreshRecommendations()
        {
            var warehouse = ReplenishmentWarehouseCombo.SelectedItem as Warehouse;
            if (warehouse == null)
                throw new InvalidOperationException("Оберіть склад.");
            // Recommendations are requested for the selected warehouse with the value 30 as the
            // second argument.
            RecommendationsGrid.ItemsSource = _replenishment.GetRecommendations(warehouse.Id, 30);
        }

        private void SelectRecommended_OnClick(object sender, RoutedEventArgs e)
        {
            // Nothing is done if recommendations have not been loaded yet.
            var rows = RecommendationsGrid.ItemsSource as IEnumerable<ReplenishmentRow>;
            if (rows == null)
                return;
            foreach (var row in rows)
                row.IsSelected = row.SuggestedQuantity > 0 && row.SupplierId.HasValue;
            // Items.Refresh redraws the rows so the changed IsSelected values show in the grid.
            RecommendationsGrid.Items.Refresh();
        }

        private void CreateOrders_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("purchases.edit", "створювати замовлення постачальникам");
                var warehouse = ReplenishmentWarehouseCombo.SelectedItem as Warehouse ?? throw new InvalidOperationException("Оберіть склад.");
                // Every row is passed to CreateOrders, not just the ticked ones; a grid with no
                // rows passes an empty sequence.
                var rows = RecommendationsGrid.ItemsSource as IEnumerable<ReplenishmentRow> ?? Enumerable.Empty<ReplenishmentRow>();
                var created = _replenishment.CreateOrders(rows, warehouse.Id, _user.Id);
                MessageBox.Show("Створено замовлень: " + created.Count + ". Перейдіть на вкладку «Замовлення постачальникам», перевірте їх і позначте як замовлені.", "Замовлення створено", MessageBoxButton.OK, MessageBoxImage.Information);
                // Recommendations are reloaded after the orders exist so the grid reflects them.
                RefreshRecommendations();
                // Forgets that the orders tab was loaded, so selecting it next time fetches the
                // orders just created.
                _loaded.Remove("purchase-orders");
            });
        }

        private void RecommendationsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Try(() =>
            {
                // A deselection or refresh leaving no row selected keeps the form as it was.
                var row = RecommendationsGrid.SelectedItem as ReplenishmentRow;
                if (row == null)
                    return;
                // The rule object fetched here is the one SaveRule later edits and sends back.
                _currentRule = _replenishment.GetRule(row.ProductId);
                RuleProductText.Text = row.InternalCode + " · " + row.ProductName;
                RuleSupplierCombo.SelectedValue = _currentRule.SupplierId;
                // SelectTag matches the method against each item's Tag without regard to case; an
                // unknown method leaves the previous selection.
                SelectTag(RuleMethodCombo, _currentRule.Method);
                RulePackText.Text = Fmt(_currentRule.PackSize);
                RuleMinText.Text = Fmt(_currentRule.MinimumQuantity);
                RuleMaxText.Text = Fmt(_currentRule.MaximumQuantity);
                RulePointText.Text = Fmt(_currentRule.ReorderPoint);
                RuleQuantityText.Text = Fmt(_currentRule.ReorderQuantity);
                // Target days is an integer, so it is formatted directly rather than through Fmt.
                RuleDaysText.Text = _currentRule.TargetDays.ToString();
                RuleEnabledCheck.IsChecked = _currentRule.IsEnabled;
            });
        }

        private void SaveRule_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("purchases.edit", "редагувати правила поповнення");
                // A rule exists only after a recommendation row was selected.
                if (_currentRule == null)
                    throw new InvalidOperationException("Оберіть товар.");
                // An empty supplier selection gives null.
                _currentRule.SupplierId = RuleSupplierCombo.SelectedValue as long?;
                _currentRule.Method = SelectedTag(RuleMethodCombo);
                // Each Num call throws with the field name on bad input, so a bad field aborts the
                // save before SaveRule and leaves earlier fields changed only on the in-memory
                // rule.
                _currentRule.PackSize = Num(RulePackText.Text, "Упаковка");
                _currentRule.MinimumQuantity = Num(RuleMinText.Text, "Мінімум");
                _currentRule.MaximumQuantity = Num(RuleMaxText.Text, "Максимум");
                _currentRule.ReorderPoint = Num(RulePointText.Text, "Точка замовлення");
                _currentRule.ReorderQuantity = Num(RuleQuantityText.Text, "Кількість замовлення");
                // The cast drops any fraction, so an entry of 14.9 is saved as 14 days.
                _currentRule.TargetDays = (int)Num(RuleDaysText.Text, "Кількість днів");
                _currentRule.IsEnabled = RuleEnabledCheck.IsChecked.GetValueOrDefault();
                _replenishment.SaveRule(_currentRule, _user.Id);
                // Recommendations are recalculated so the saved rule's effect shows at once.
                RefreshRecommendations();
            });
        }

        private void LoadTransferBase()
        {
            var warehouses = _transfers.GetWarehouses();
            TransferSourceCombo.ItemsSource = warehouses;
            // ToList gives the destination combo its own list object instead of the same one the
            // source combo is bound to.
            TransferDestinationCombo.ItemsSource = warehouses.ToList();
            TransferSourceCombo.SelectedIndex = 0;
            // Source defaults to the first warehouse and destination to the second; with a single
            // warehouse both point to the same one.
            TransferDestinationCombo.SelectedIndex = warehouses.Count > 1 ? 1 : 0;
            LoadTransfers();
            // Loads the product list for the default source warehouse.
            TransferSearch();
        }

        private void TransferWarehouse_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded is false while the view is still being built, so selections made during
            // setup do not search; LoadTransferBase runs the first search itself.
            if (IsLoaded)
                Try(TransferSearch);
        }

        private void TransferSearch_OnClick(object sender, RoutedEventArgs e)
        {
            Try(TransferSearch);
        }

        private void TransferSearch()
        {
            var source = TransferSourceCombo.SelectedItem as Warehouse;
            if (source == null)
                return;
            // Lists up to 500 products of the source warehouse matching the search text; no source
            // selected means the grid is left as it was.
            TransferProductsGrid.ItemsSource = _transfers.SearchSourceProducts(source.Id, TransferSearchText.Text, 500);
        }

        private void AddTransferItem_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                var product = TransferProductsGrid.SelectedItem as Product ?? throw new InvalidOperationException("Оберіть товар.");
                var quantity = Num(TransferQuantityText.Text, "Кількість");
                // The quantity must be above zero and within the stock shown for the selected
                // product; with stock 10, entering 0 or 11 is rejected.
                if (quantity <= 0 || quantity > product.StockQuantity)
                    throw new InvalidOperationException("Кількість має бути більшою за нуль і не перевищувати залишок.");
                // A product already in the draft gets its quantity increased instead of a second
                // line.
                var existing = _draftTransferItems.FirstOrDefault(x => x.ProductId == product.Id);
                if (existing != null)
                {
                    // The combined amount is checked against the same stock: with 6 already
                    // drafted and stock 10, adding 5 gives 11 and is refused.
                    if (existing.SentQuantity + quantity > product.StockQuantity)
                        throw new InvalidOperationException("Кількість має бути більшою за нуль і не перевищувати залишок.");
                    existing.SentQuantity += quantity;
                    // Only a property of an existing item changed, so the grid is refreshed to
                    // display the new quantity.
                    TransferDraftItemsGrid.Items.Refresh();
                    return;
                }
                // The product's purchase price becomes the unit cost of the transfer line.
                _draftTransferItems.Add(new StockTransferItem
                {
                    ProductId = product.Id,
                    InternalCode = product.InternalCode,
                    ProductName = product.Name,
                    UnitName = product.UnitName,
                    SentQuantity = quantity,
                    UnitCost = product.PurchasePrice
                });
            });
        }

        private void RemoveTransferItem_OnClick(object sender, RoutedEventArgs e)
        {
            var item = TransferDraftItemsGrid.SelectedItem as StockTransferItem;
            // Removing with nothing selected does nothing.
            if (item != null)
                _draftTransferItems.Remove(item);
        }

        private void CreateTransfer_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("inventory.count", "створювати складські переміщення");
                var source = TransferSourceCombo.SelectedItem as Warehouse ?? throw new InvalidOperationException("Оберіть склад-відправник.");
                var destination = TransferDestinationCombo.SelectedItem as Warehouse ?? throw new InvalidOperationException("Оберіть склад-одержувач.");
                // The draft is created with an empty string as its fourth argument.
                _transfers.CreateDraft(source.Id, destination.Id, _draftTransferItems, string.Empty, _user.Id);
                // The pending items are cleared only after CreateDraft succeeds; if it throws they
                // remain for another attempt.
                _draftTransferItems.Clear();
                LoadTransfers();
            });
        }

        private void LoadTransfers()
        {
            // Shows up to 300 transfers as returned by the repository.
            TransfersGrid.ItemsSource = _transfers.GetTransfers(300);
        }

        private StockTransfer SelectedTransfer()
        {
            return TransfersGrid.SelectedItem as StockTransfer;
        }

        private void RefreshTransfers_OnClick(object sender, RoutedEventArgs e)
        {
            Try(LoadTransfers);
        }

        private void DispatchTransfer_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("inventory.count", "відправляти складські переміщення");
                var transfer = SelectedTransfer() ?? throw new InvalidOperationException("Оберіть переміщення.");
                // The confirmation names the source warehouse because dispatching writes the goods
                // off there.
                if (!Confirm("Відправити " + transfer.Number + "? Товар буде списаний зі складу " + transfer.SourceWarehouseName + "."))
                    return;
                _transfers.Dispatch(transfer.Id, _user.Id);
                LoadTransfers();
                // Re-runs the product search because dispatching changed the source warehouse's
                // stock.
                TransferSearch();
            });
        }

        private void ReceiveTransfer_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("inventory.count", "приймати складські переміщення");
                var transfer = SelectedTransfer() ?? throw new InvalidOperationException("Оберіть переміщення.");
                if (!Confirm("Прийняти " + transfer.Number + " на склад " + transfer.DestinationWarehouseName + "?"))
                    return;
                // Receives the remaining quantities of the transfer at its destination after
                // confirmation.
                _transfers.ReceiveRemaining(transfer.Id, _user.Id);
                LoadTransfers();
            });
        }

        private void CancelTransfer_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("inventory.count", "скасовувати складські переміщення");
                var transfer = SelectedTransfer() ?? throw new InvalidOperationException("Оберіть переміщення.");
                // Unlike dispatch and receive, cancelling asks for no confirmation.
                _transfers.CancelDraft(transfer.Id, _user.Id);
                LoadTransfers();
            });
        }

        private void LoadPromotionsBase()
        {
            // Sets form defaults: first scope and discount type, start today and active.
            PromotionScopeCombo.SelectedIndex = 0;
            PromotionDiscountTypeCombo.SelectedIndex = 0;
            PromotionStartDate.SelectedDate = DateTime.Today;
            PromotionActiveCheck.IsChecked = true;
            // Loads up to 1000 customers into the loyalty picker once, when the tab is first
            // opened.
            LoyaltyCustomerCombo.ItemsSource = new CustomerRepository().SearchForPicker(null, false, false, 1000);
            LoadCustomerGroups();
            LoadPromotions();
        }

        private void LoadPromotions()
        {
            PromotionsGrid.ItemsSource = _optional.GetPromotions();
        }

        private void LoadCustomerGroups()
        {
            // Only active groups are offered for assignment.
            var groups = _optional.GetCustomerGroups().Where(x => x.IsActive).ToList();
            CustomerGroupCombo.ItemsSource = groups;
        }

        private List<Product> CachedProducts()
        {
            // The first call searches with empty text for up to 1000 products and keeps the list;
            // later calls return the same list without querying.
            return _cachedProducts ?? (_cachedProducts = _products.Search(string.Empty, 1000));
        }

        private void PromotionScope_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the handler running before PromotionScopeTargetCombo has been set up.
            if (PromotionScopeTargetCombo == null)
                return;
            var scope = SelectedTag(PromotionScopeCombo);
            // A scope of All applies to everything, so the target picker is disabled for it.
            PromotionScopeTargetCombo.IsEnabled = scope != "All";
            if (scope == "Category")
            {
                PromotionScopeTargetCombo.ItemsSource = _products.GetCategories();
                return;
            }
            if (scope == "Product")
            {
                PromotionScopeTargetCombo.ItemsSource = CachedProducts();
                return;
            }
            // Any scope other than Category or Product, including All, leaves the target list
            // empty.
            PromotionScopeTargetCombo.ItemsSource = null;
        }

        private void NewPromotion_OnClick(object sender, RoutedEventArgs e)
        {
            // Clearing _currentPromotion makes the next save create a new promotion instead of
            // updating the selected one.
            _currentPromotion = null;
            PromotionNameText.Clear();
            PromotionScopeCombo.SelectedIndex = 0;
            PromotionDiscountTypeCombo.SelectedIndex = 0;
            PromotionValueText.Clear();
            // Minimum quantity defaults to 1 and the end date to none.
            PromotionMinQtyText.Text = "1";
            PromotionStartDate.SelectedDate = DateTime.Today;
            PromotionEndDate.SelectedDate = null;
            PromotionActiveCheck.IsChecked = true;
            PromotionsGrid.SelectedItem = null;
        }

        private void SavePromotion_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("products.edit", "керувати акціями");
                // With no promotion selected a new one is built; otherwise the selected grid item
                // itself is updated.
                var promotion = _currentPromotion ?? new Promotion();
                promotion.Name = PromotionNameText.Text;
                promotion.ScopeType = SelectedTag(PromotionScopeCombo);
                // For the All scope the target id is forced to null even if the target combo still
                // holds a value.
                promotion.ScopeId = promotion.ScopeType == "All" ? null : PromotionScopeTargetCombo.SelectedValue as long?;
                promotion.DiscountType = SelectedTag(PromotionDiscountTypeCombo);
                promotion.DiscountValue = Num(PromotionValueText.Text, "Знижка");
                promotion.MinimumQuantity = Num(PromotionMinQtyText.Text, "Мінімальна кількість");
                // An empty start date falls back to today; an empty end date stays null.
                promotion.StartsAt = PromotionStartDate.SelectedDate ?? DateTime.Today;
                promotion.EndsAt = PromotionEndDate.SelectedDate;
                promotion.IsActive = PromotionActiveCheck.IsChecked.GetValueOrDefault();
                _optional.SavePromotion(promotion, _user.Id);
                // Resets the form and drops the current promotion after a successful save, so the
                // next save starts a new one.
                NewPromotion_OnClick(null, null);
                LoadPromotions();
            });
        }

        private void PromotionsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var promotion = PromotionsGrid.SelectedItem as Promotion;
            // Clearing the selection keeps the form contents and the current promotion.
            if (promotion == null)
                return;
            _currentPromotion = promotion;
            PromotionNameText.Text = promotion.Name;
            SelectTag(PromotionScopeCombo, promotion.ScopeType);
            PromotionScopeTargetCombo.SelectedValue = promotion.ScopeId;
            SelectTag(PromotionDiscountTypeCombo, promotion.DiscountType);
            PromotionValueText.Text = Fmt(promotion.DiscountValue);
            PromotionMinQtyText.Text = Fmt(promotion.MinimumQuantity);
            PromotionStartDate.SelectedDate = promotion.StartsAt;
            PromotionEndDate.SelectedDate = promotion.EndsAt;
            PromotionActiveCheck.IsChecked = promotion.IsActive;
        }

        private void CreateCustomerGroup_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("customers.edit", "створювати групи клієнтів");
                // The name is passed as typed; the repository decides what it accepts.
                _optional.SaveCustomerGroup(new CustomerGroup { Name = CustomerGroupNameText.Text }, _user.Id);
                CustomerGroupNameText.Clear();
                // Reloads the active groups so the new group can be assigned straight away.
                LoadCustomerGroups();
            });
        }

        private void LoyaltyCustomer_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            Try(() =>
            {
                var customer = LoyaltyCustomerCombo.SelectedItem as Customer;
                // Runs on every picker change; nothing is queried when no customer is selected.
                if (customer == null)
                    return;
                LoyaltyBalanceText.Text = "Бонуси: " + _optional.GetLoyaltyBalance(customer.Id).ToString("N2");
                // Shows the customer's current group in the group combo.
                CustomerGroupCombo.SelectedValue = _optional.GetCustomerGroupId(customer.Id);
            });
        }

        private void AssignCustomerGroup_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("customers.edit", "призначати групи клієнтів");
                var customer = LoyaltyCustomerCombo.SelectedItem as Customer ?? throw new InvalidOperationException("Оберіть клієнта.");
                // An empty group selection passes null.
                _optional.AssignCustomerGroup(customer.Id, CustomerGroupCombo.SelectedValue as long?, _user.Id);
            });
        }

        private void AdjustLoyalty_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("customers.edit", "змінювати бонуси");
                var customer = LoyaltyCustomerCombo.SelectedItem as Customer ?? throw new InvalidOperationException("Оберіть клієнта.");
                // Num accepts a leading sign, so an entry of -20 is passed as -20 and 20 as 20,
                // with a fixed reason text.
                _optional.AdjustLoyalty(customer.Id, Num(LoyaltyAdjustText.Text, "Бонуси"), "Ручне коригування", _user.Id);
                // Calls the picker handler directly to re-read and show the updated balance.
                LoyaltyCustomer_OnChanged(null, null);
                LoyaltyAdjustText.Clear();
            });
        }

        private void LabelSearch_OnClick(object sender, RoutedEventArgs e)
        {
            Try(LabelSearch);
        }

        private void LabelSearch()
        {
            // Up to 500 products matching the search text.
            LabelsGrid.ItemsSource = _products.Search(LabelSearchText.Text, 500);
        }

        private void SelectAllLabels_OnClick(object sender, RoutedEventArgs e)
        {
            LabelsGrid.SelectAll();
        }

        private void PrintLabels_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("products.view", "друкувати етикетки");
                // All selected rows are printed together; nothing selected is refused.
                var selected = LabelsGrid.SelectedItems.Cast<Product>().ToList();
                if (selected.Count == 0)
                    throw new InvalidOperationException("Оберіть товари у списку.");
                // The cast drops fractions before the range check, so 2.7 prints 2 copies and 0.5
                // becomes 0 and is refused.
                var copies = (int)Num(LabelCopiesText.Text, "Кількість копій");
                if (copies < 1 || copies > 100)
                    throw new InvalidOperationException("Кількість копій має бути від 1 до 100.");
                // The print is recorded only when the print service returns true.
                if (new LabelPrintService().Print(selected, copies, Window.GetWindow(this)))
                {
                    foreach (var product in selected)
                        _optional.LogLabelPrint(product.Id, copies, product.RetailPrice, "48x25-Code39", _user.Id);
                }
            });
        }

        private void LoadBatchesBase()
        {
            // Shares the cached product list with the promotions tab.
            BatchProductCombo.ItemsSource = CachedProducts();
            BatchWarehouseCombo.ItemsSource = new PurchaseRepository().GetWarehouses();
            BatchWarehouseCombo.SelectedIndex = 0;
            // The expiry date defaults to six months from today.
            BatchExpiryDate.SelectedDate = DateTime.Today.AddMonths(6);
            LoadBatches();
        }

        private void LoadBatches()
        {
            BatchesGrid.ItemsSource = _optional.GetBatches(3650, true);
        }

        private void NewBatch_OnClick(object sender, RoutedEventArgs e)
        {
            // Clearing _currentBatch makes the next save create a new batch.
            _currentBatch = null;
            BatchProductCombo.SelectedItem = null;
            BatchNumberText.Clear();
            BatchExpiryDate.SelectedDate = DateTime.Today.AddMonths(6);
            BatchQuantityText.Text = "0";
            BatchCostText.Text = "0";
            BatchesGrid.SelectedItem = null;
        }

        private void SaveBatch_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("inventory.count", "вести партії товару");
                // Product and warehouse are required before any field of the batch is changed.
                var product = BatchProductCombo.SelectedItem as Product ?? throw new InvalidOperationException("Оберіть товар.");
                var warehouse = BatchWarehouseCombo.SelectedItem as Warehouse ?? throw new InvalidOperationException("Оберіть склад.");
                var batch = _currentBatch ?? new InventoryBatch();
                batch.ProductId = product.Id;
                batch.WarehouseId = warehouse.Id;
                batch.BatchNumber = BatchNumberText.Text;
                var expiry = BatchExpiryDate.SelectedDate;
                // A batch cannot be saved without an expiry date.
                if (!expiry.HasValue)
                    throw new InvalidOperationException("Вкажіть термін придатності.");
                batch.ExpiryDate = expiry.Value;
                batch.Quantity = Num(BatchQuantityText.Text, "Кількість");
                batch.UnitCost = Num(BatchCostText.Text, "Собівартість");
                // When a batch was selected in the grid, that same object is updated and saved.
                _optional.SaveBatch(batch, _user.Id);
                NewBatch_OnClick(null, null);
                LoadBatches();
            });
        }

        private void RefreshBatches_OnClick(object sender, RoutedEventArgs e)
        {
            Try(LoadBatches);
        }

        private void BatchesGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var batch = BatchesGrid.SelectedItem as InventoryBatch;
            if (batch == null)
                return;
            _currentBatch = batch;
            // Product and warehouse are restored by id through the combos' SelectedValue.
            BatchProductCombo.SelectedValue = batch.ProductId;
            BatchWarehouseCombo.SelectedValue = batch.WarehouseId;
            BatchNumberText.Text = batch.BatchNumber;
            BatchExpiryDate.SelectedDate = batch.ExpiryDate;
            BatchQuantityText.Text = Fmt(batch.Quantity);
            BatchCostText.Text = Fmt(batch.UnitCost);
        }

        private void RefreshAnalytics_OnClick(object sender, RoutedEventArgs e)
        {
            Try(LoadAnalytics);
        }

        private void LoadAnalytics()
        {
            // One summary feeds the text block; the product insights grid below is loaded by a
            // separate call for up to 1000 rows.
            var summary = _optional.GetAnalyticsSummary();
            AnalyticsSummaryText.Text = "Товарний запас: " + summary.InventoryCost.ToString("N2") + " грн собівартості / " + summary.InventoryRetail.ToString("N2") +
                " грн у роздрібних цінах   ·   Продажі 30 днів: " + summary.Sales30Days.ToString("N2") +
                " грн   ·   Валовий прибуток: " + summary.GrossProfit30Days.ToString("N2") +
                " грн\nАктивних товарів: " + summary.ActiveProducts +
                "   ·   Немає в наявності: " + summary.OutOfStockProducts +
                "   ·   Низький залишок: " + summary.LowStockProducts +
                "   ·   Без продажів 60 днів: " + summary.NoSales60Days;
            InsightsGrid.ItemsSource = _optional.GetProductInsights(1000);
        }

        private void RefreshDirector_OnClick(object sender, RoutedEventArgs e)
        {
            Try(LoadDirector);
        }

        private void LoadDirector()
        {
            // Uses the same summary as the analytics tab, adding customer and supplier debts.
            var summary = _optional.GetAnalyticsSummary();
            DirectorSummaryText.Text = "Продажі за 30 днів: " + summary.Sales30Days.ToString("N2") +
                " грн\nВаловий прибуток: " + summary.GrossProfit30Days.ToString("N2") +
                " грн\nЗапаси за собівартістю: " + summary.InventoryCost.ToString("N2") +
                " грн\nБорги покупців: " + summary.CustomerDebt.ToString("N2") +
                " грн · Борги постачальникам: " + summary.SupplierDebt.ToString("N2") +
                " грн\nРизики: немає в наявності — " + summary.OutOfStockProducts +
                ", низький запас — " + summary.LowStockProducts +
                ", без продажів 60 днів — " + summary.NoSales60Days;
            // Lists, by display name, each defined module that ModuleRuntime reports as enabled.
            var modules = ModuleSettingsService.Definitions
                .Where(x => ModuleRuntime.IsEnabled(x.Key))
                .Select(x => "• " + x.Name);
            DirectorModulesText.Text = "Активні модулі цієї установки:\n" + string.Join("\n", modules);
        }

        private void OpenNetworkSettings_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the settings view for the same user in a modal window centred on the window
            // holding this view.
            new Window
            {
                Title = "Налаштування NorvaFen",
                Width = 1080,
                Height = 720,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                Content = new SettingsView(_user)
            }.ShowDialog();
        }

        private void OpenDirectorCabinet_OnClick(object sender, RoutedEventArgs e)
        {
            // Try shows any error from opening the cabinet as a message instead of letting it
            // escape.
            Try(CloudSyncService.OpenDirectorCabinet);
        }

        private void Demand(string permission, string action)
        {
            // Checks that the current user has the permission; the action text is passed for the
            // service's message.
            PermissionService.Demand(_user, permission, action);
        }

        private static string SelectedTag(ComboBox combo)
        {
            // Returns the Tag string of the selected ComboBoxItem, or null if nothing is selected
            // or the item carries no string Tag.
            return (combo.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        private static void SelectTag(ComboBox combo, string tag)
        {
            foreach (var entry in combo.Items)
            {
                var item = entry as ComboBoxItem;
                // Matches Tags without regard to case, so a stored tag of product still selects an
                // item tagged Product.
                if (string.Equals(item?.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Parses user input as a decimal or throws a message naming the field; surrounding spaces
        /// are ignored and a leading sign is allowed.
        /// </summary>
        private static decimal Num(string text, string fieldName)
        {
            decimal value;
            // The first attempt uses the current culture with thousands separators disabled; if it
            // fails, commas become dots and invariant culture is tried. Under a culture with a dot
            // decimal separator, 1,5 fails first because thousands are not allowed, then reads as
            // 1.5 instead of 15.
            if (!decimal.TryParse((text ?? string.Empty).Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
                && !decimal.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException("Поле «" + fieldName + "» містить некоректне число.");
            return value;
        }

        private static string Fmt(decimal value)
        {
            // Shows at most three decimals and no trailing zeros in the current culture, so 2.500
            // shows as 2.5 and 4 as 4.
            return value.ToString("0.###", CultureInfo.CurrentCulture);
        }

        private bool Confirm(string text)
        {
            // No is the default button, so pressing Enter declines.
            return MessageBox.Show(Window.GetWindow(this), text, "Підтвердження", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private void Try(Action action)
        {
            try
            {
                // An exception stops the action at that point, so later steps such as reloading a
                // grid do not run.
                action();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void ShowError(Exception ex)
        {
            // Only the exception's message is shown, with this view's window as owner.
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Помилка", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
