/*
 * Drives a fiscal cash register over USB/COM from one WPF panel. It checks the connection, shows
 * counts of pending and needs-review fiscal documents, runs X and Z reports, probes serial ports,
 * and compares or synchronises product cards and prices between the local catalogue and the
 * register. Every handler except refresh and help re-checks its permission with
 * PermissionService.Demand before acting, on top of the button states set in the constructor.
 * Device and comparison calls go through one MiniT400Service and run inside Task.Run, with results
 * applied after await back on the UI thread. After each read or write, the grid is rebuilt by
 * clearing Rows and refilling it from BuildProductComparison.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using WinMessageBox = System.Windows.MessageBox;

namespace NorvaFen.Views
{
    public partial class MiniT400ControlCenterView : UserControl
    {
        /// <summary>
        /// Supplies both the permission checks and the user id passed to every mapping, push and
        /// price write.
        /// </summary>
        private readonly User _currentUser;
        /// <summary>
        /// One service instance serves all handlers, including the calls made on background threads
        /// through Task.Run.
        /// </summary>
        private readonly MiniT400Service _service = new MiniT400Service();
        private readonly MiniT400SettingsService _settings = new MiniT400SettingsService();
        /// <summary>
        /// This is the grid's item source. It is only cleared and refilled after an await has
        /// returned to the UI thread, because WPF rejects CollectionChanged raised from a worker
        /// thread on a bound ObservableCollection.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<MiniT400SyncRow> Rows { get; } = new System.Collections.ObjectModel.ObservableCollection<MiniT400SyncRow>();
        public MiniT400ControlCenterView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // Makes XAML bindings resolve against this view's own properties, such as Rows.
            DataContext = this;
            SyncGrid.ItemsSource = Rows;
            // Three permission levels are used: view for reading and diagnostics, sync for
            // mappings and product or price writes, and manage for reports and processing pending
            // documents.
            XReportButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            ProbePortsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view");
            ZReportButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            // Starts disabled and is switched on only by RefreshHardwareSummary, once the user has
            // manage permission and at least one document is pending.
            ProcessPendingButton.IsEnabled = false;
            HistoryButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view");
            SaveMappingsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.sync");
            ManualMapButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.sync");
            PushProductsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.sync");
            PullPricesButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.sync");
            ReadRroProductsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view");
            // The policy text is built before the device check, so it shows even while the
            // connection test is still waiting.
            Loaded += async (s, e) => { RefreshSyncPolicyText(); await RefreshDeviceAsync(); };
            // PreviewKeyDown tunnels down from the parent, so F5 reaches this view before the
            // focused child control. Setting Handled stops the children from also reacting to it.
            PreviewKeyDown += async (s, e) => { if (e.Key == Key.F5) { e.Handled = true; await RefreshDeviceAsync(); } };
        }

        private void RefreshSyncPolicyText()
        {
            // Settings are loaded fresh on each call, so edits made in Settings appear the next
            // time this runs. With TaxGroup 2, the text gains a warning to set Tax 1 before
            // creating new cards; with TaxGroup 1, nothing is appended.
            var settings = _settings.Load();
            SyncPolicyText.Text = "Пряме оновлення через USB/COM · нові картки: Tax " + settings.TaxGroup + " · відділ " + settings.Department + " · перевірка запису: " + (settings.VerifyProductWrites ? "увімкнена" : "вимкнена") +
                "." + (settings.TaxGroup == 1 ? string.Empty : " Для цього магазину перед створенням нових карток установіть Tax 1 у Налаштуваннях.");
        }

        private void OpenProductSyncHelpButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The owner is set to the containing window, so the modal help opens tied to it and
            // stays above it.
            new HelpWindow("оновлення цін товарів mini t400") { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e) { await RefreshDeviceAsync(); }
        private async System.Threading.Tasks.Task RefreshDeviceAsync()
        {
            // Local queue state is read first and synchronously, so the queue text and the pending
            // button update even when the device never answers.
            RefreshHardwareSummary();
            StatusText.Text = "Перевіряю MINI-T400ME…";
            try
            {
                // The connection test runs off the UI thread because it waits on serial I/O. Any
                // exception from it lands in the catch and is shown as "no connection", with the
                // exception message as details.
                var status = await System.Threading.Tasks.Task.Run(() => _service.TestConnection());
                StatusText.Text = "✓ MINI-T400ME на зв’язку";
                // The goods counter appears only when GoodsMax is above zero: GoodsUsed 120 and
                // GoodsMax 1000 give "120/1000". An open receipt and a shift longer than 23 hours
                // each add a separate warning line.
                DeviceDetailsText.Text = (status.Signature ?? "MINI-T400ME") + "\nЗміна: " + (status.ShiftOpen ? "відкрита" : "закрита") + " · Касир: " + status.CashierNumber +
                    " · Останній чек: " + status.LastClosedReceiptNumber + (status.GoodsMax > 0 ? " · Товари: " + status.GoodsUsed + "/" + status.GoodsMax : string.Empty) + " · Відповідь: " + status.ResponseTimeMs + " мс" +
                    (status.ReceiptOpen ? "\n⚠ На РРО зараз відкритий чек." : string.Empty) + (status.ShiftOver23Hours ? "\n⚠ Зміна триває понад 23 години." : string.Empty);
                // A null service message clears the monitor text instead of leaving the previous
                // one.
                MonitorText.Text = status.Message ?? string.Empty;
            }
            catch (Exception ex)
            {
                StatusText.Text = "✕ Немає зв’язку з MINI-T400ME";
                DeviceDetailsText.Text = ex.Message;
                MonitorText.Text = "Перевірте USB/COM-порт, драйвер і параметри в Налаштування → РРО MINI-T400.";
            }
        }

        private void RefreshHardwareSummary()
        {
            try
            {
                // Counts are split into sales and returns for both pending and needs-review
                // documents. Only pending documents can be processed from this view; needs-review
                // documents are shown so they get checked by hand against the register.
                var summary = _service.GetRecoverySummary();
                HardwareQueueText.Text = "Фіскальні документи MINI-T400ME: очікує " + summary.PendingTotal +
                    " (продажі " + summary.PendingSales + ", повернення " + summary.PendingReturns + ")" +
                    " · потрібна увага " + summary.NeedsReviewTotal + " (продажі " + summary.NeedsReviewSales + ", повернення " + summary.NeedsReviewReturns + ")." +
                    (summary.NeedsReviewTotal > 0 ? " NeedsReview не повторюється автоматично: спочатку звірте фактичний чек на РРО." : string.Empty);
                // With manage permission and PendingTotal 3, the button is enabled. With
                // PendingTotal 0, or without the permission, it stays disabled.
                ProcessPendingButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage") && summary.PendingTotal > 0;
            }
            catch (Exception ex)
            {
                HardwareQueueText.Text = "Не вдалося прочитати локальний стан MINI-T400ME: " + ex.Message;
                // When the local state cannot be read, processing is blocked because the counts
                // are unknown. History stays reachable under view permission, so the log can still
                // be inspected.
                ProcessPendingButton.IsEnabled = false;
                HistoryButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view");
            }
        }

        private async void ProcessPendingButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Demand throws when the permission is missing, and the catch shows that message.
                // The finally block still re-enables the view and refreshes the status.
                PermissionService.Demand(_currentUser, "rro.minit400.manage", "завершення очікуючих чеків MINI-T400ME");
                // The summary is read again at click time rather than trusting the button state,
                // since the queue may have changed since the last refresh.
                var summary = _service.GetRecoverySummary();
                if (summary.PendingTotal <= 0) { WinMessageBox.Show("Очікуючих документів MINI-T400ME немає."); RefreshHardwareSummary(); return; }
                // The confirmation defaults to No, so pressing Enter does not start fiscal
                // printing.
                if (WinMessageBox.Show("У локальній базі є " + summary.PendingTotal + " документів MINI-T400ME зі станом «Очікує».\n\nЦей стан означає, що NorvaFen зафіксував необхідність фіскалізації, але апаратна команда ще не починалася. Продовжити й надрукувати їх послідовно?\n\nNeedsReview сюди не входить і ніколи не повторюється автоматично.",
                    "MINI-T400ME — очікуючі чеки", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // Disabling the whole view blocks a second click and other device commands while
                // documents print; the finally block restores it.
                IsEnabled = false;
                // At most 20 documents are requested per run. With 35 pending, the call is made
                // with 20; the refresh in finally then re-enables the button if any remain.
                var results = await System.Threading.Tasks.Task.Run(() => _service.ProcessPendingDocuments(Math.Min(20, summary.PendingTotal)));
                // Each result is tallied separately by its Success, NeedsReview and Blocked flags.
                var success = results.Count(x => x.Success);
                var review = results.Count(x => x.NeedsReview);
                var blocked = results.Count(x => x.Blocked);
                // Explanation lines are added only when needs-review or blocked counts are above
                // zero, and either one switches the icon to a warning.
                WinMessageBox.Show("Оброблено документів: " + results.Count + ".\nУспішно: " + success + ".\nТимчасово заблоковано: " + blocked + ".\nПотрібна увага: " + review + "." + (review > 0 ? "\n\nОбробку зупинено після неоднозначного результату, щоб не створювати дублікати." : string.Empty) + (blocked > 0 ? "\n\nОбробку зупинено без зміни документа: усуньте стан РРО (папір/відкритий чек/Z-звіт тощо) і повторіть." : string.Empty),
                    "MINI-T400ME", MessageBoxButton.OK, review > 0 || blocked > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex) { WinMessageBox.Show("Не вдалося обробити очікуючі чеки MINI-T400ME.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; await RefreshDeviceAsync(); }
        }

        private async void ProbePortsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.view", "діагностика COM-портів MINI-T400ME");
                // The button is re-enabled in finally under view permission. This also happens on
                // the early return when no ports are reported, and the device status is refreshed
                // afterwards.
                ProbePortsButton.IsEnabled = false; StatusText.Text = "Сканую COM-порти…";
                // Passing false runs the quick probe; the full probe passes true further down.
                var results = await System.Threading.Tasks.Task.Run(() => _service.ProbePorts(false));
                if (results.Count == 0)
                {
                    WinMessageBox.Show("Windows не повідомляє жодного COM-порту. Перевірте USB-драйвер MINI-T400ME і кабель.", "Діагностика COM", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var successful = results.Where(x => x.Success).ToList();
                // A full scan is offered only when no port succeeded and at least one port failed
                // for a reason other than "Busy". If every port reports Busy, the prompt is
                // skipped. This prompt defaults to Yes.
                if (successful.Count == 0 && results.Any(x => x.FailureKind != "Busy") &&
                    WinMessageBox.Show("Швидкий пошук не знайшов MINI-T400ME. Виконати повний пошук усіх офіційно підтримуваних серійних профілів?\n\nЦе може тривати до кількох хвилин. Пошук надсилає лише безпечні інформаційні команди V0 і GS.",
                        "Діагностика COM", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    StatusText.Text = "Виконую повну діагностику COM…";
                    results = await System.Threading.Tasks.Task.Run(() => _service.ProbePorts(true));
                    // The full-scan results replace the quick ones, so the report lists only the
                    // latest scan.
                    successful = results.Where(x => x.Success).ToList();
                }
                // Each port gets its own line, marked ✓ or ✕ by its Success flag and followed by
                // its display text.
                var lines = string.Join("\n", results.Select(x => (x.Success ? "✓ " : "✕ ") + x.Display));
                // Setup hints for the device menu and driver are appended only when no port
                // succeeded.
                var usbHint = successful.Count == 0 ? "\n\nДля USB-B на MINI-T400ME 4101-9: команда 218 → USB → «ПК» без додаткових параметрів; команда 204 → «OFF-LINE». Переконайтеся, що офіційний драйвер MINI-TXX створив COM-порт у Windows. Закрийте UNI-PROGress/OLE-сервер, якщо цей порт зайнятий." : string.Empty;
                WinMessageBox.Show((successful.Count > 0 ? "Знайдено сумісних портів: " + successful.Count + "." : "MINI-T400ME не знайдено.") + "\n\n" + lines + usbHint,
                    "Діагностика COM", MessageBoxButton.OK, successful.Count > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex) { WinMessageBox.Show("Не вдалося виконати діагностику COM.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { ProbePortsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view"); await RefreshDeviceAsync(); }
        }
        private void HistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.view", "перегляд історії MINI-T400ME");
                // The history window is modal and owned by the containing window, so the next line
                // runs only after it closes.
                var window = new MiniT400HistoryWindow(_currentUser) { Owner = Window.GetWindow(this) };
                window.ShowDialog();
                // Queue counts are read again after the dialog closes, so the text matches the
                // database as it stands then.
                RefreshHardwareSummary();
            }
            catch (Exception ex) { WinMessageBox.Show(ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private async void ReadRroProductsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.view", "читання бази MINI-T400ME");
                SyncStatusText.Text = "Зчитую внутрішню базу товарів MINI-T400ME…";
                IsEnabled = false;
                // Reads the register's product base and builds comparison rows off the UI thread.
                var compare = await System.Threading.Tasks.Task.Run(() => _service.BuildProductComparison());
                // Rows is cleared only after the read succeeds, so a failed read leaves the
                // previous grid in place.
                Rows.Clear();
                foreach (var row in compare) Rows.Add(row);
                // The first count is rows linked to a local product. Discrepancies are rows with
                // any status other than Match, Mapped, OnlyRro or DataDiff. DataDiff is reported
                // separately as an informational name difference and is not counted as a
                // discrepancy.
                SyncStatusText.Text = "Зчитано. NorvaFen: " + compare.Count(x => x.ProductId != null) +
                ", лише в РРО: " + compare.Count(x => x.Status == "OnlyRro") +
                ", розбіжності: " + compare.Count(x => x.Status != "Match" && x.Status != "Mapped" && x.Status != "OnlyRro" && x.Status != "DataDiff") +
                ", назва відрізняється (інфо): " + compare.Count(x => x.Status == "DataDiff") + ".";
            }
            catch (Exception ex) { WinMessageBox.Show("Не вдалося зчитати базу MINI-T400ME.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; }
        }

        private async void ManualMapButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.sync", "ручне зіставлення товару MINI-T400ME");
                var row = SyncGrid.SelectedItem as MiniT400SyncRow;
                // Only rows carrying a register code can be mapped; rows that exist only locally
                // have none.
                if (row == null || row.RroCode == null) { WinMessageBox.Show("Спочатку виділіть рядок, у якому є код РРО."); return; }
                // The picker is given the register-side name of the selected row.
                var picker = new ProductPickerWindow(row.RroName) { Owner = Window.GetWindow(this) };
                // Cancelling the picker, or closing it without a selection, leaves everything
                // unchanged.
                if (picker.ShowDialog() != true || picker.SelectedProduct == null) return;
                var product = picker.SelectedProduct;
                if (WinMessageBox.Show("Прив’язати код MINI-T400ME " + row.RroCode.Value + " («" + row.RroName + "») до товару NorvaFen:\n\n" + product.InternalCode + " · " + product.Name + "?\n\nВнутрішній код товару NorvaFen не зміниться. Буде збережено лише відповідність кодів.",
                    "Ручне зіставлення", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // The mapping is written synchronously on the UI thread. The comparison is then
                // rebuilt so the grid shows the new link.
                _service.SaveManualMapping(product.Id, row.RroCode.Value, _currentUser.Id);
                var compare = await System.Threading.Tasks.Task.Run(() => _service.BuildProductComparison());
                Rows.Clear();
                foreach (var item in compare) Rows.Add(item);
                WinMessageBox.Show("Зіставлення коду збережено.", "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { WinMessageBox.Show("Не вдалося зберегти ручне зіставлення.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void SaveMappingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.sync", "збереження відповідності кодів MINI-T400ME");
                // Commits any pending cell edit, so a checkbox clicked just before the button is
                // reflected in IsSelected before the filter runs.
                SyncGrid.CommitEdit();
                // A pair needs both a local product and a register code. Checked rows missing
                // either one are silently left out.
                var mapped = Rows.Where(x => x.IsSelected && x.ProductId != null && x.RroCode != null).ToList();
                if (mapped.Count == 0) { WinMessageBox.Show("Не вибрано зіставлених товарів із кодом РРО."); return; }
                if (WinMessageBox.Show("Зберегти " + mapped.Count + " відповідностей «товар NorvaFen ↔ код MINI-T400ME»?\n\nВнутрішні коди NorvaFen та дані самого РРО не зміняться. Збережеться лише безпечне зіставлення для майбутніх продажів і синхронізації.",
                    "Зіставлення кодів", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // The count shown is whatever the service returns, which can differ from the
                // number of rows sent.
                var saved = _service.SaveMappings(mapped, _currentUser.Id);
                WinMessageBox.Show("Збережено зіставлень кодів: " + saved + ".", "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                var refreshed = await System.Threading.Tasks.Task.Run(() => _service.BuildProductComparison());
                Rows.Clear();
                foreach (var row in refreshed) Rows.Add(row);
            }
            catch (Exception ex) { WinMessageBox.Show("Не вдалося зберегти зіставлення кодів.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void PushProductsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.sync", "запис товарів у MINI-T400ME");
                SyncGrid.CommitEdit();
                // A register code is not required here, because selected products missing from the
                // register are created as new cards.
                var selected = Rows.Where(x => x.IsSelected && x.ProductId != null).ToList();
                var count = selected.Count;
                if (count == 0) { WinMessageBox.Show("Не вибрано товарів для синхронізації."); return; }
                // A non-null RroAdditionalFlags marks a card that already exists on the register,
                // so only its price is updated. Five selected rows with three flagged give 3
                // updates and 2 creates.
                var updates = selected.Count(x => x.RroAdditionalFlags != null);
                var creates = count - updates;
                // Settings are reloaded so the dialog shows the tax group and department that new
                // cards will actually get.
                var settings = _settings.Load();
                if (WinMessageBox.Show("Синхронізувати " + count + " вибраних товарів NorvaFen → MINI-T400ME?\n\nІснуючих у РРО: " + updates + " — зміниться лише роздрібна ціна; податкова група, відділ, прапорці, назва, штрихкод і внутрішня кількість РРО будуть збережені.\nНових у РРО: " + creates + " — буде створено картки з податковою групою " + settings.TaxGroup + " і відділом " + settings.Department + ".\n\nПеревірте ці значення перед записом нових товарів. Якщо код РРО вже відрізняється від коду NorvaFen, збережений код РРО не буде переписано.",
                    "Синхронізація → РРО", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // The whole grid is copied into a plain list on the UI thread, unselected rows
                // included. The background push then enumerates that copy rather than the bound
                // collection.
                var snapshot = Rows.ToList();
                IsEnabled = false;
                var changed = await System.Threading.Tasks.Task.Run(() => _service.PushProducts(snapshot, _currentUser.Id));
                WinMessageBox.Show("У MINI-T400ME записано товарів: " + changed + ".", "Синхронізація", MessageBoxButton.OK, MessageBoxImage.Information);
                var compare = await System.Threading.Tasks.Task.Run(() => _service.BuildProductComparison());
                Rows.Clear();
                foreach (var row in compare) Rows.Add(row);
            }
            catch (Exception ex) { WinMessageBox.Show("Синхронізацію перервано.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; }
        }

        private async void PullPricesButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.sync", "перенесення цін MINI-T400ME в NorvaFen");
                SyncGrid.CommitEdit();
                // Only selected rows that have both a local product and a register price can
                // supply a price.
                var selected = Rows.Where(x => x.IsSelected && x.ProductId != null && x.RroPrice != null).ToList();
                if (selected.Count == 0) { WinMessageBox.Show("Не вибрано рядків із ціною РРО."); return; }
                if (WinMessageBox.Show("Оновити роздрібну ціну в NorvaFen для " + selected.Count + " товарів за даними MINI-T400ME?\n\nНевідомі коди РРО НЕ створюватимуть нові товари. Назви, закупівельні ціни та залишки NorvaFen не змінюються.",
                    "Ціни РРО → NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                IsEnabled = false;
                // Unlike the push, this call receives only the filtered selected rows.
                var changed = await System.Threading.Tasks.Task.Run(() => _service.PullPrices(selected, _currentUser.Id));
                WinMessageBox.Show("Оновлено роздрібних цін: " + changed + ". Зміни записано в історію цін та аудит.", "Синхронізація", MessageBoxButton.OK, MessageBoxImage.Information);
                var refreshed = await System.Threading.Tasks.Task.Run(() => _service.BuildProductComparison());
                Rows.Clear();
                foreach (var r in refreshed) Rows.Add(r);
            }
            catch (Exception ex) { WinMessageBox.Show("Не вдалося перенести ціни.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; }
        }
        private async void XReportButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.manage", "X-звіт MINI-T400ME");
                // Passing false prints the X report. It runs without confirmation and without
                // disabling the view.
                await System.Threading.Tasks.Task.Run(() => _service.PrintReport(false));
                WinMessageBox.Show("Команду X-звіту передано в MINI-T400ME.");
            }
            catch (Exception ex) { WinMessageBox.Show(ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void ZReportButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.manage", "Z-звіт MINI-T400ME");
                // Passing true prints the Z report and closes the shift, so it is confirmed first
                // with No as the default.
                if (WinMessageBox.Show("Надрукувати Z-звіт і закрити зміну MINI-T400ME?\n\nЦе фіскальна операція. Переконайтеся, що всі чеки завершені.",
                    "Z-звіт MINI-T400ME", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                await System.Threading.Tasks.Task.Run(() => _service.PrintReport(true));
                WinMessageBox.Show("Команду Z-звіту передано в MINI-T400ME.", "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                // The status is refreshed after the Z report so the panel shows the shift state
                // the device now reports.
                await RefreshDeviceAsync();
            }
            catch (Exception ex) { WinMessageBox.Show(ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
