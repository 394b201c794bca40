/*
 * Lets a user pick an active account from a list and sign in with a numeric PIN, then opens the
 * main window for that user and closes itself. On load the list is filled and the last saved login
 * is preselected, falling back to the first active user. A flag keeps the selection handler quiet
 * while that fill runs. Each login attempt passes through a per-login attempt guard: an active
 * lockout blocks the attempt, a rejected PIN records a failure, and a success resets the count,
 * writes an audit entry and saves the login for next time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class LoginWindow : Window
    {
        private readonly AuthRepository _auth = new AuthRepository();
        private readonly UserRepository _users = new UserRepository();
        private readonly LoginSettingsService _loginSettings = new LoginSettingsService();
        /// <summary>
        /// True only while LoadUsers sets the list and its selection, so the selection handler
        /// ignores those programmatic changes.
        /// </summary>
        private bool _loadingUsers;

        public LoginWindow()
        {
            InitializeComponent();
            Loaded += LoginWindow_OnLoaded;
        }

        private void LoginWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadUsers();
        }

        private void LoadUsers()
        {
            _loadingUsers = true;
            try
            {
                var users = _users.GetAll()
                    .Where(x => x.IsActive)
                    .ToList();

                UserComboBox.ItemsSource = users;

                var lastLogin = _loginSettings.LoadLastLogin();
                // The login match ignores case, so a saved "ADMIN" selects user "admin"; with no
                // match the first active user is taken, and the result is null only when the list
                // is empty.
                var selectedUser = users.FirstOrDefault(x => string.Equals(x.Login, lastLogin, StringComparison.OrdinalIgnoreCase))
                    ?? users.FirstOrDefault();
                UserComboBox.SelectedItem = selectedUser;

                // With no active users both inputs are disabled and the method returns before
                // focusing the PIN box.
                if (selectedUser == null)
                {
                    ErrorText.Text = "Немає активних користувачів для входу.";
                    UserComboBox.IsEnabled = false;
                    PasswordBox.IsEnabled = false;
                    return;
                }

                // Важливо: пароль не підставляємо і не зберігаємо. Після вибору користувача фокус відразу в PIN.
                PasswordBox.Clear();
                PasswordBox.Focus();
            }
            finally
            {
                // Cleared in finally so an exception from the repositories or settings cannot
                // leave selection handling suppressed.
                _loadingUsers = false;
            }
        }

        private void LoginButton_OnClick(object sender, RoutedEventArgs e)
        {
            TryLogin();
        }

        private void UserComboBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                PasswordBox.Focus();
                PasswordBox.SelectAll();
            }
        }

        private void UserComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // PasswordBox can still be null if the event fires while InitializeComponent is
            // building the window.
            if (_loadingUsers || PasswordBox == null)
                return;

            ErrorText.Text = string.Empty;
            PasswordBox.Clear();
            PasswordBox.Focus();
        }

        private void PasswordBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                TryLogin();
                return;
            }

            if (e.Key == Key.Up && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                e.Handled = true;
                UserComboBox.Focus();
                UserComboBox.IsDropDownOpen = true;
            }
        }

        /// <summary>
        /// Cancels the whole input if any character is not a digit, so typed text that reaches the
        /// PIN box is digits only.
        /// </summary>
        private void PasswordBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var value = e.Text ?? string.Empty;
            for (var i = 0; i < value.Length; i++)
            {
                if (!char.IsDigit(value[i]))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void TryLogin()
        {
            ErrorText.Text = string.Empty;

            var selectedUser = UserComboBox.SelectedItem as User;
            if (selectedUser == null)
            {
                ErrorText.Text = "Оберіть користувача.";
                UserComboBox.Focus();
                return;
            }

            TimeSpan lockout;
            // The guard is keyed by the selected login; the remaining lockout is shown in whole
            // seconds rounded up and at least 1, e.g. 2.1 s shows 3 and 0.2 s shows 1.
            if (!NorvaFen.Security.LoginAttemptGuard.CanAttempt(selectedUser.Login, out lockout))
            {
                var seconds = Math.Max(1, (int)Math.Ceiling(lockout.TotalSeconds));
                ErrorText.Text = $"Забагато невдалих спроб входу. Спробуйте знову через {seconds} с.";
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            var user = _auth.Authenticate(selectedUser.Login, PasswordBox.Password);
            if (user == null)
            {
                // A failure is recorded only after authentication rejects the PIN, and its result
                // tells whether this failure started a lockout.
                var failure = NorvaFen.Security.LoginAttemptGuard.RecordFailure(selectedUser.Login);
                ErrorText.Text = failure.IsLocked
                    ? $"Невірний PIN-код. Через кілька невдалих спроб вхід тимчасово затримано на {Math.Max(1, (int)Math.Ceiling(failure.Lockout.TotalSeconds))} с."
                    : $"Невірний PIN-код для користувача «{selectedUser.DisplayName}».";
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            NorvaFen.Security.LoginAttemptGuard.Reset(selectedUser.Login);

            NorvaFen.Security.SecurityAudit.LoginSuccess(user);
            _loginSettings.SaveLastLogin(user.Login);

            var mainWindow = new MainWindow(user);
            // Making the new window the application's main window before closing this one means
            // closing the login window is not treated as closing the main window.
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Close();
        }
    }
}
