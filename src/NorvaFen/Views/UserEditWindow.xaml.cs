/*
 * Creates or edits one user account: login, display name, PIN, role, active flag and, for the
 * Custom role, a checklist of permission keys. Only a super admin may open it. The constructor
 * loads the user by Id, or builds a new active Custom user when no Id is given, and fills the
 * controls from it. Save copies the controls back into that same User object, checks the PIN and
 * passes the allowed permission keys to UserRepository.Save. The Id that Save returns is exposed
 * to the caller through SavedUserId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class UserEditWindow : Window
    {
        private readonly User _actor;
        private readonly User _editing;
        private readonly UserRepository _repository = new UserRepository();
        private List<UserPermissionItem> _permissions;
        public long SavedUserId { get; private set; }

        public UserEditWindow(User actor, long? userId)
        {
            _actor = actor;
            if (_actor == null || !_actor.IsSuperAdmin)
                throw new UnauthorizedAccessException("Користувачами може керувати лише головний Адмін.");

            // A missing Id means a new user, recognised later by Id == 0. An Id that finds no user
            // throws before any controls are built.
            _editing = userId.HasValue
                ? _repository.GetById(userId.Value)
                : new User { IsActive = true, RoleCode = "Custom", RoleName = "Кастом" };
            if (_editing == null)
                throw new InvalidOperationException("Користувача не знайдено.");

            InitializeComponent();
            _permissions = _repository.GetPermissionItems(userId);
            PermissionsGrid.ItemsSource = _permissions;
            LoginBox.Text = _editing.Login ?? string.Empty;
            DisplayNameBox.Text = _editing.DisplayName ?? string.Empty;
            ActiveBox.IsChecked = _editing.IsActive;
            SelectRole(_editing.RoleCode);

            if (_editing.Id == 0)
            {
                TitleText.Text = "Новий користувач";
                SubtitleText.Text = "Логін може бути кирилицею, наприклад «Оля». PIN — тільки 4 цифри.";
            }
            else
            {
                TitleText.Text = "Редагування користувача";
                SubtitleText.Text = _editing.IsSuperAdmin
                    ? "Головний Адмін: роль і активність захищені, але логін та PIN можна змінити."
                    : "Можна змінити логін, PIN, роль, права та активність.";
            }
            // A super admin's role and active flag cannot be edited here, and Save also forces
            // them to Admin and active.
            if (_editing.IsSuperAdmin)
            {
                RoleBox.IsEnabled = false;
                ActiveBox.IsEnabled = false;
                ActiveBox.IsChecked = true;
            }
            Loaded += (s, e) => LoginBox.Focus();
        }

        /// <summary>
        /// Falls back to Custom when nothing is selected or the item's Tag is not a string.
        /// </summary>
        private string SelectedRoleCode =>
            (RoleBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Custom";

        /// <summary>
        /// Matches the item Tag without regard to case. An unknown or null code selects the item at
        /// index 2 instead.
        /// </summary>
        private void SelectRole(string code)
        {
            foreach (ComboBoxItem item in RoleBox.Items)
            {
                if (string.Equals(item.Tag as string, code, StringComparison.OrdinalIgnoreCase))
                {
                    RoleBox.SelectedItem = item;
                    return;
                }
            }
            RoleBox.SelectedIndex = 2;
        }

        private void RoleBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection can change while the XAML is still loading, before CustomPermissionsPanel
            // is assigned, so the handler returns until that panel exists.
            if (CustomPermissionsPanel == null)
                return;
            string role = SelectedRoleCode;
            CustomPermissionsPanel.Visibility = role == "Custom" ? Visibility.Visible : Visibility.Collapsed;
            RoleHelpText.Text = role == "Admin"
                ? "Адмін має всі робочі можливості NorvaFen. Керувати користувачами все одно може лише Головний Адмін."
                : role == "Guest"
                    ? "Гість бачить функціонал і дані, але не може проводити або змінювати операції."
                    : "Позначте тільки ті дії, які дозволені цьому користувачу.";
        }

        private void PinBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks any typed text that is not made only of digits, so typing 12a4 leaves 124.
            // The required length of four is checked at save time through IsValidPin.
            e.Handled = !Regex.IsMatch(e.Text ?? string.Empty, @"^[0-9]+$");
        }

        private void SelectAllButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (UserPermissionItem item in _permissions)
                item.IsAllowed = true;
        }

        private void ClearAllButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (UserPermissionItem item in _permissions)
                item.IsAllowed = false;
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string pin = PinBox.Password ?? string.Empty;
                // A new user needs a valid PIN. An existing user may leave the box empty, which
                // passes both checks, while a non-empty entry such as 123 fails the second check.
                if (_editing.Id == 0 && !UserRepository.IsValidPin(pin))
                    throw new InvalidOperationException("Для нового користувача введіть PIN із 4 цифр.");
                if (pin.Length > 0 && !UserRepository.IsValidPin(pin))
                    throw new InvalidOperationException("PIN має складатися рівно з 4 цифр.");

                _editing.Login = (LoginBox.Text ?? string.Empty).Trim();
                _editing.DisplayName = (DisplayNameBox.Text ?? string.Empty).Trim();
                _editing.RoleCode = _editing.IsSuperAdmin ? "Admin" : SelectedRoleCode;
                _editing.IsActive = _editing.IsSuperAdmin || ActiveBox.IsChecked == true;

                // Only permissions with IsAllowed set are passed, as their keys, together with the
                // acting user's Id. DialogResult is set only after Save returns, so on an
                // exception the dialog stays open and shows the message.
                SavedUserId = _repository.Save(
                    _editing,
                    pin,
                    _permissions.Where(x => x.IsAllowed).Select(x => x.Key),
                    _actor.Id);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Користувач",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
