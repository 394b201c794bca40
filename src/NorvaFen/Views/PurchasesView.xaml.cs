/*
 * Lists recent purchases in an upper grid and the sessions of the selected purchase in a lower
 * grid. It routes buttons, keys, double-clicks and context-menu items to creating, editing,
 * deleting and unposting sessions. Every write path is gated twice: by the license flag read once
 * in the constructor, and by a per-user permission checked through PermissionService when the
 * action runs. After any dialog that may change data, Reload re-queries the repository and
 * reselects the affected purchase by id, which also refreshes the session grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class PurchasesView : UserControl
    {
        /// <summary>
        /// One repository instance serves every query and write made by this view.
        /// </summary>
        private readonly PurchaseRepository _repository = new PurchaseRepository();
        private readonly User _currentUser;
        /// <summary>
        /// Read once at construction, so a license change while the view is open is not seen until
        /// a new view is created; button states and EnsurePurchaseWriting both depend on it.
        /// </summary>
        private readonly bool _canWritePurchases;

        /// <summary>
        /// Button states are computed only here, so handlers re-check license and permission
        /// themselves, since keys, double-clicks and menus reach the same actions without going
        /// through a button.
        /// </summary>
        public PurchasesView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            _canWritePurchases = new LicenseService().GetStatus().CanWritePurchases;
            NewPurchaseButton.IsEnabled = _canWritePurchases && PermissionService.Has(_currentUser, "purchases.edit");
            NewSessionButton.IsEnabled = _canWritePurchases && PermissionService.Has(_currentUser, "purchases.edit");
            SuppliersButton.IsEnabled = PermissionService.Has(_currentUser, "suppliers.manage");
            UnpostSessionMenuItem.IsEnabled = _canWritePurchases && PermissionService.Has(_currentUser, "purchases.unpost");
            // The demo-mode notice is shown exactly when purchase writing is disabled by the
            // license.
            DemoRestrictionBorder.Visibility = _canWritePurchases ? Visibility.Collapsed : Visibility.Visible;
            // Loading waits for Loaded so the first query runs once the control is in the visual
            // tree; the selection handler likewise ignores events before then.
            Loaded += (s, e) => Reload();
        }

        /// <summary>
        /// Fetches up to 300 recent purchases and then chooses a selection: the requested id if it
        /// is still in the new list, otherwise the first row, otherwise nothing. Example:
        /// selectPurchaseId 42 that is absent from the result selects items[0]; an empty list
        /// selects null and the session grid shows the hint instead.
        /// </summary>
        private void Reload(long? selectPurchaseId = null)
        {
            try
            {
                // Clearing status here means callers that report success must set StatusText after
                // calling Reload, not before.
                StatusText.Text = string.Empty;
                // IsChecked is a nullable bool, so an indeterminate checkbox counts as unchecked.
                var items = _repository.GetRecent(300, ShowInactiveSuppliersCheckBox.IsChecked == true);
                PurchasesGrid.ItemsSource = items;
                PurchaseCountText.Text = "Закупівель: " + items.Count;

                Purchase selected = null;
                if (selectPurchaseId.HasValue)
                    selected = items.FirstOrDefault(x => x.Id == selectPurchaseId.Value);
                if (selected == null && items.Count > 0)
                    selected = items[0];

                PurchasesGrid.SelectedItem = selected;
                if (selected != null)
                    PurchasesGrid.ScrollIntoView(selected);

                // Called explicitly so the session grid matches the chosen purchase even when
                // setting SelectedItem raises no selection change.
                ReloadSessions(selected);
            }
            catch (Exception ex)
            {
                // The grid's ItemsSource is assigned only after the query succeeds, so on failure
                // the previous list stays on screen.
                MessageBox.Show("Не вдалося завантажити закупівлі.\n\n" + ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A null purchase clears the session grid and shows a hint; load errors go to the status
        /// line rather than a modal box.
        /// </summary>
        private void ReloadSessions(Purchase purchase)
        {
            if (purchase == null)
            {
                SessionsGrid.ItemsSource = null;
                SessionHintText.Text = "Оберіть закупівлю у верхній таблиці.";
                return;
            }

            try
            {
                var sessions = _repository.GetSessions(purchase.Id);
                SessionsGrid.ItemsSource = sessions;
                // The hint lists the shortcuts handled by the two PreviewKeyDown handlers and the
                // right-click menu.
                SessionHintText.Text = sessions.Count == 0
                    ? "У цій закупівлі ще немає сесій. Натисніть «+ Нова сесія», щоб додати товари."
                    : "Сесій: " + sessions.Count + " · " + purchase.Number + " · Enter — відкрити · Пробіл — нова сесія · Delete — видалити чернетку · ПКМ по проведеній — зробити не проведеною";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося завантажити сесії: " + ex.Message;
            }
        }

        /// <summary>
        /// Preview (tunnelling) lets Space be caught anywhere in the view before child controls see
        /// it. Focused buttons, text boxes and combo boxes are skipped so Space keeps its normal
        /// meaning there.
        /// </summary>
        private void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space)
                return;
            if (!_canWritePurchases)
                return;
            if (Keyboard.FocusedElement is Button || Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox)
                return;
            if (!PermissionService.Has(_currentUser, "purchases.edit"))
                return;

            var purchase = PurchasesGrid.SelectedItem as Purchase;
            if (purchase == null)
                return;

            // Marked handled only when a session is actually started; every earlier return lets
            // Space pass through unchanged.
            e.Handled = true;
            StartNewSession(purchase.Id);
        }

        private void SessionsGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Handled is set before the checks inside DeleteSelectedDraftSession, so the
                // grid's own Delete handling never runs, even when deletion is refused.
                e.Handled = true;
                DeleteSelectedDraftSession();
                return;
            }

            if (e.Key != Key.Return && e.Key != Key.Return)
                return;
            // Enter with no selection falls back to the first row; marking it handled stops the
            // DataGrid moving to the next row.
            if (SessionsGrid.SelectedItem == null && SessionsGrid.Items.Count > 0)
                SessionsGrid.SelectedIndex = 0;
            e.Handled = true;
            OpenSession();
        }

        private void NewPurchaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsurePurchaseWriting())
                return;
            if (!PermissionService.Has(_currentUser, "purchases.edit"))
            {
                MessageBox.Show("Недостатньо прав для створення закупівлі.");
                return;
            }

            var win = new PurchaseEditWindow(_currentUser) { Owner = Window.GetWindow(this) };
            // Both a true dialog result and a created purchase are required; cancelling leaves the
            // list untouched.
            if (win.ShowDialog() != true || win.CreatedPurchase == null)
                return;

            // Reloading with the new id selects it, so the optional first session starts on the
            // visible row.
            Reload(win.CreatedPurchase.Id);

            // Найчастіший сценарій — одразу додати товари. Якщо касир передумав — нічого страшного,
            // закупівля вже збережена як чернетка.
            var answer = MessageBox.Show(
                "Закупівлю " + win.CreatedPurchase.Number + " створено.\n\nСтворити першу сесію зараз?",
                "NorvaFen", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
                StartNewSession(win.CreatedPurchase.Id);
        }

        /// <summary>
        /// Same license-then-permission order as NewPurchaseButton_OnClick; with no selected
        /// purchase only the status line changes.
        /// </summary>
        private void NewSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsurePurchaseWriting())
                return;
            if (!PermissionService.Has(_currentUser, "purchases.edit"))
            {
                MessageBox.Show("Недостатньо прав для створення сесії.");
                return;
            }

            var purchase = PurchasesGrid.SelectedItem as Purchase;
            if (purchase == null)
            {
                StatusText.Text = "Спочатку оберіть або створіть закупівлю.";
                return;
            }
            StartNewSession(purchase.Id);
        }

        /// <summary>
        /// The purchase is re-read by id, and a missing one returns silently. The draft session is
        /// created in the repository before the edit window opens, so closing the window without
        /// saving leaves that draft in place, removable later with Delete.
        /// </summary>
        private void StartNewSession(long purchaseId)
        {
            if (!EnsurePurchaseWriting())
                return;
            var purchase = _repository.GetById(purchaseId);
            if (purchase == null)
                return;
            try
            {
                var sessionId = _repository.CreateDraftSession(purchaseId, _currentUser.Id);
                var session = _repository.GetSessionById(sessionId);
                var win = new PurchaseSessionEditWindow(purchase, session, _currentUser) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
                // Reloads whatever the dialog result, because the draft already exists.
                Reload(purchaseId);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося створити сесію: " + ex.Message;
            }
        }

        private void SuppliersButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "suppliers.manage"))
            {
                MessageBox.Show("Недостатньо прав для керування постачальниками.");
                return;
            }
            var win = new SuppliersWindow(_currentUser) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
            // Keeps the current purchase selected after supplier changes.
            Reload((PurchasesGrid.SelectedItem as Purchase)?.Id);
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            var selected = PurchasesGrid.SelectedItem as Purchase;
            Reload(selected?.Id);
        }

        private void ShowInactiveSuppliersCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // Re-queries with the new filter; the previous selection survives only if that
            // purchase is still in the result.
            Reload((PurchasesGrid.SelectedItem as Purchase)?.Id);
        }

        private void PurchasesGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes raised before the control is loaded.
            if (!IsLoaded)
                return;
            ReloadSessions(PurchasesGrid.SelectedItem as Purchase);
        }

        private void PurchasesGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenPurchase();
        }

        private void OpenPurchaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenPurchase();
        }

        /// <summary>
        /// Re-reads the purchase by id so the details window gets current data, not the grid's
        /// snapshot; if it no longer exists, nothing opens.
        /// </summary>
        private void OpenPurchase()
        {
            var purchase = PurchasesGrid.SelectedItem as Purchase;
            if (purchase == null)
                return;

            var fresh = _repository.GetById(purchase.Id);
            if (fresh == null)
                return;
            var win = new PurchaseDetailsWindow(fresh) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        }

        private void SessionsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSession();
        }

        private void OpenSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSession();
        }

        private void SessionsGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks from the clicked element up to its DataGridRow and selects it before the
            // context menu opens, so menu items act on the clicked row; clicks outside any row
            // leave the selection unchanged.
            var row = ItemsControl.ContainerFromElement(SessionsGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            if (row != null)
                SessionsGrid.SelectedItem = row.Item;
        }

        private void DeleteDraftSessionMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            DeleteSelectedDraftSession();
        }

        /// <summary>
        /// Checks run in order: license, edit permission, a selected session, and Draft status
        /// compared case-insensitively. The confirmation dialog defaults to No.
        /// </summary>
        private void DeleteSelectedDraftSession()
        {
            if (!EnsurePurchaseWriting())
                return;
            if (!PermissionService.Has(_currentUser, "purchases.edit"))
            {
                MessageBox.Show("Недостатньо прав для видалення чернетки сесії.");
                return;
            }

            var session = SessionsGrid.SelectedItem as PurchaseSession;
            if (session == null)
                return;
            if (!string.Equals(session.Status, "Draft", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Видаляти можна тільки чернетки. Проведену сесію спочатку потрібно зробити не проведеною.", "Видалення сесії", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var answer = MessageBox.Show(
                "Видалити чернетку сесії " + session.Number + "?\n\nУсі не проведені товари цієї чернетки буде видалено. Склад, ціни та фінанси не зміняться.",
                "Видалення чернетки", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
                return;

            try
            {
                _repository.DeleteDraftSession(session.Id, _currentUser.Id);
                // Reloading by the session's PurchaseId keeps the parent purchase selected; the
                // status text is set afterwards because Reload clears it.
                Reload(session.PurchaseId);
                StatusText.Text = "Чернетку " + session.Number + " видалено.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося видалити чернетку. Дані не змінено.\n\n" + ex.Message, "Видалення чернетки", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Demand reports a missing permission by throwing UnauthorizedAccessException, shown here
        /// as a warning. Only sessions whose status is Posted, case-insensitive, go on to
        /// confirmation.
        /// </summary>
        private void UnpostSessionMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsurePurchaseWriting())
                return;
            try
            {
                PermissionService.Demand(_currentUser, "purchases.unpost", "розпроведення закупівельної сесії");
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(ex.Message, "Розпроведення сесії", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var session = SessionsGrid.SelectedItem as PurchaseSession;
            if (session == null)
                return;
            if (!string.Equals(session.Status, "Posted", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Ця сесія вже є чернеткою.");
                return;
            }

            var answer = MessageBox.Show(
                "Зробити сесію " + session.Number + " не проведеною?\n\nТовари сесії повернуться в редаговану чернетку, її складські рухи буде прибрано, а автоматичний платіж постачальнику буде скасовано. Після успішного розпроведення можна змінювати товари, кількості та ціни й провести цю саму сесію повторно. Перед операцією NorvaFen створить PRE_UNPOST backup.\n\nЯкщо після цієї сесії ціни її товарів уже змінювались або готівковий платіж потрапив у закриту касову зміну, NorvaFen безпечно відмовиться від розпроведення.",
                "Розпроведення сесії", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
                return;

            try
            {
                // The returned backup is used only to decide whether the success message mentions
                // it; null adds nothing.
                var backup = _repository.UnpostSession(session.Id, _currentUser.Id);
                // The first reload shows the session's new status. The matching row is then found
                // by id because the reloaded list holds new instances.
                Reload(session.PurchaseId);

                // Після успішного розпроведення одразу відкриваємо сесію,
                // щоб можна було виправити її товари.
                var refreshed = _repository.GetSessionById(session.Id);
                if (refreshed != null)
                {
                    SessionsGrid.SelectedItem = SessionsGrid.ItemsSource == null ? null : SessionsGrid.ItemsSource.Cast<PurchaseSession>().FirstOrDefault(x => x.Id == refreshed.Id);
                    var purchase = _repository.GetById(refreshed.PurchaseId);
                    if (purchase != null)
                    {
                        // Users with edit permission get the editor so they can correct the items;
                        // others get the read-only details window.
                        if (PermissionService.Has(_currentUser, "purchases.edit"))
                            new PurchaseSessionEditWindow(purchase, refreshed, _currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
                        else
                            new PurchaseSessionDetailsWindow(refreshed) { Owner = Window.GetWindow(this) }.ShowDialog();
                    }
                    // The second reload picks up any edits made in the dialog.
                    Reload(refreshed.PurchaseId);
                }

                // Set last because each Reload above clears the status line.
                StatusText.Text = "Сесію " + session.Number + " повернуто в чернетку." + (backup == null ? string.Empty : " Створено PRE_UNPOST backup.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося зробити сесію не проведеною. Дані не змінено.\n\n" + ex.Message, "Розпроведення сесії", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Re-reads the session by id and branches on its current status. A draft opens the editor,
        /// followed by a reload, only when license and edit permission allow it. Drafts without
        /// those rights, and any other status, open the read-only details window and cause no
        /// reload.
        /// </summary>
        private void OpenSession()
        {
            var item = SessionsGrid.SelectedItem as PurchaseSession;
            if (item == null)
                return;
            var session = _repository.GetSessionById(item.Id);
            if (session == null)
                return;
            if (string.Equals(session.Status, "Draft", StringComparison.OrdinalIgnoreCase))
            {
                if (!_canWritePurchases || !PermissionService.Has(_currentUser, "purchases.edit"))
                {
                    new PurchaseSessionDetailsWindow(session) { Owner = Window.GetWindow(this) }.ShowDialog();
                    return;
                }
                var purchase = _repository.GetById(session.PurchaseId);
                if (purchase == null)
                    return;
                var win = new PurchaseSessionEditWindow(purchase, session, _currentUser) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
                Reload(session.PurchaseId);
            }
            else
            {
                var win = new PurchaseSessionDetailsWindow(session) { Owner = Window.GetWindow(this) };
                win.ShowDialog();
            }
        }

        /// <summary>
        /// Returns the license flag and explains demo mode when it is false; every write path calls
        /// it first, so a disabled button is not the only guard.
        /// </summary>
        private bool EnsurePurchaseWriting()
        {
            if (_canWritePurchases)
                return true;
            MessageBox.Show(
                "Запис закупівель недоступний у демонстраційному режимі.\n\nПродажі, пошук, товари, звіти та перегляд наявних закупівель працюють. Для активації відкрийте «Налаштування → Ліцензія».",
                "Демонстраційний режим", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }
}
