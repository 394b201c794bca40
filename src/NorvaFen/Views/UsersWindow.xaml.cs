/*
 * Lists all users for the super admin and lets them create, edit and switch users on or off. Each
 * change goes through a modal UserEditWindow or a direct SetActive call. Reload then fetches the
 * list again, reselects the affected user by Id and updates the toggle button through
 * RenderSelection. Escape closes the window, and Enter in the grid opens the selected user for
 * editing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class UsersWindow : Window
    {
        private readonly User _currentUser;
        private readonly UserRepository _repository = new UserRepository();

        public UsersWindow(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // The check runs after InitializeComponent, but throwing still stops construction
            // before any handlers are attached.
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
                throw new UnauthorizedAccessException("Користувачами може керувати лише головний Адмін.");

            Loaded += (s, e) => Reload();
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Close();
                }
                else if (e.Key == Key.Return && UsersGrid.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    EditSelected();
                }
            };
            UsersGrid.SelectionChanged += (s, e) => RenderSelection();
        }

        private User Selected => UsersGrid.SelectedItem as User;

        private void Reload(long? selectId = null)
        {
            List<User> users = _repository.GetAll();
            UsersGrid.ItemsSource = users;
            StatusText.Text = "Користувачів: " + users.Count;

            // Matching is by Id because GetAll returns new objects. The match is also scrolled
            // into view, and with no match the first row is selected.
            if (selectId.HasValue)
            {
                foreach (User item in users)
                {
                    if (item.Id == selectId.Value)
                    {
                        UsersGrid.SelectedItem = item;
                        UsersGrid.ScrollIntoView(item);
                        break;
                    }
                }
            }
            if (UsersGrid.SelectedItem == null && users.Count > 0)
                UsersGrid.SelectedIndex = 0;
            RenderSelection();
        }

        private void RenderSelection()
        {
            User selected = Selected;
            // The toggle is disabled for the super admin and when nothing is selected. Its label
            // offers to switch off an active user and to switch on an inactive one.
            ToggleButton.IsEnabled = selected != null && !selected.IsSuperAdmin;
            ToggleButton.Content = selected != null && selected.IsActive ? "Вимкнути" : "Увімкнути";
        }

        private void NewButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new UserEditWindow(_currentUser, null) { Owner = this };
            // SavedUserId is the Id returned by the repository save, so the new user is selected
            // after the reload.
            if (window.ShowDialog() == true)
                Reload(window.SavedUserId);
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            EditSelected();
        }

        private void UsersGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditSelected();
        }

        private void EditSelected()
        {
            User selected = Selected;
            if (selected == null)
                return;
            var window = new UserEditWindow(_currentUser, selected.Id) { Owner = this };
            if (window.ShowDialog() == true)
                Reload(selected.Id);
        }

        private void ToggleButton_OnClick(object sender, RoutedEventArgs e)
        {
            User selected = Selected;
            if (selected == null || selected.IsSuperAdmin)
                return;
            try
            {
                // The new state is the opposite of IsActive as loaded at the last Reload. The
                // super admin is skipped here as well as by the disabled button, and the current
                // user's Id is passed along.
                _repository.SetActive(selected.Id, !selected.IsActive, _currentUser.Id);
                Reload(selected.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Користувачі", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
