/*
 * Lists recent write-off and stocktaking documents side by side and opens the windows that create,
 * view, edit or count them. Reload fills both grids, passing 300 to each query, and runs on Loaded
 * and after each dialog this view opens. Create and edit buttons are enabled by permission at
 * construction, and their handlers check the same permission again before opening anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class InventoryWriteOffView : UserControl
    {
        /// <summary>
        /// One repository serves both lists and the creation of new inventories.
        /// </summary>
        private readonly InventoryRepository _repository = new InventoryRepository();
        private readonly User _currentUser;

        public InventoryWriteOffView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // Button states are set from permissions once; the open buttons and double-clicks
            // carry no permission check here.
            NewWriteOffButton.IsEnabled = PermissionService.Has(_currentUser, "writeoff.create");
            EditWriteOffButton.IsEnabled = PermissionService.Has(_currentUser, "writeoff.edit");
            NewInventoryButton.IsEnabled = PermissionService.Has(_currentUser, "inventory.count");
            Loaded += delegate { Reload(); };
        }

        private void Reload()
        {
            try
            {
                // If either query fails, an error is shown and both grids keep their previous
                // contents; the counters show the number of rows returned.
                var writeOffs = _repository.GetRecentWriteOffs(300);
                var inventories = _repository.GetInventories(300);
                WriteOffsGrid.ItemsSource = writeOffs;
                InventoriesGrid.ItemsSource = inventories;
                WriteOffCountText.Text = "Документів: " + writeOffs.Count;
                InventoryCountText.Text = "Інвентаризацій: " + inventories.Count;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося завантажити модуль.\n\n" + ex.Message,
                    "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void NewWriteOffButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Returns with no message when permission is missing, unlike the edit and
            // new-inventory handlers, which show one.
            if (!PermissionService.Has(_currentUser, "writeoff.create"))
                return;
            WriteOffWindow window = new WriteOffWindow(_currentUser)
            {
                Owner = Window.GetWindow(this)
            };
            // The list reloads only when the window reports success.
            if (window.ShowDialog() == true)
                Reload();
        }

        private void OpenWriteOffButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenWriteOff();
        }

        private void WriteOffsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenWriteOff();
        }

        private void OpenWriteOff()
        {
            // A selected write-off is required; the details window's result is ignored and the
            // list reloads after it closes in any case.
            WriteOffDocument document = WriteOffsGrid.SelectedItem as WriteOffDocument;
            if (document == null) return;
            WriteOffDetailsWindow window = new WriteOffDetailsWindow(document.Id, _currentUser)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            Reload();
        }

        private void EditWriteOffButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "writeoff.edit"))
            {
                MessageBox.Show("Недостатньо прав для редагування списання.");
                return;
            }
            WriteOffDocument document = WriteOffsGrid.SelectedItem as WriteOffDocument;
            if (document == null)
            {
                MessageBox.Show("Виберіть списання.");
                return;
            }
            WriteOffWindow window = new WriteOffWindow(_currentUser, document.Id)
            {
                Owner = Window.GetWindow(this)
            };
            if (window.ShowDialog() == true)
                Reload();
        }

        private void NewInventoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "inventory.count"))
            {
                MessageBox.Show("Недостатньо прав для створення інвентаризації.");
                return;
            }
            NewInventoryWindow dialog = new NewInventoryWindow
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                // The inventory is created in storage before the count window opens, so it exists
                // even if that window is closed at once; a creation failure shows an error and
                // opens nothing.
                long inventoryId = _repository.CreateInventory(dialog.WarehouseId, dialog.Comment, _currentUser.Id);
                InventoryCountWindow window = new InventoryCountWindow(_currentUser, inventoryId)
                {
                    Owner = Window.GetWindow(this)
                };
                // Reload runs whatever the count window returns, since saving or posting may have
                // happened inside it.
                window.ShowDialog();
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося створити інвентаризацію.\n\n" + ex.Message,
                    "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenInventoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenInventory();
        }

        private void InventoriesGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenInventory();
        }

        private void OpenInventory()
        {
            // Any selected inventory opens whatever its status; the count window makes posted
            // documents read-only itself.
            InventoryDocument document = InventoriesGrid.SelectedItem as InventoryDocument;
            if (document == null) return;
            InventoryCountWindow window = new InventoryCountWindow(_currentUser, document.Id)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            Reload();
        }
    }
}
