/*
 * Lists the exceptions that allow selling below zero stock, for either one product or a whole
 * product group, and lets the user add them or switch them on and off. Each change goes to the
 * repository with the current user's Id and is followed by Reload. Reload re-reads the list,
 * updates the status line and selects the first row, and that selection sets the label and enabled
 * state of the toggle button. Adding an exception takes two modal steps, choosing the target and
 * then entering a reason, and cancelling either step saves nothing.
 */
using System;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>Винятки, для яких дозволено продаж понад залишок: окремий товар або ціла група.</summary>
    public partial class NegativeStockExceptionsWindow : Window
    {
        private readonly NegativeStockControlRepository _repository = new NegativeStockControlRepository();
        private readonly ProductRepository _products = new ProductRepository();
        private readonly User _currentUser;

        public NegativeStockExceptionsWindow(User currentUser)
        {
            // Saves and toggles record this user's Id, so a null user is rejected here rather than
            // failing at the first write.
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            InitializeComponent();
            Loaded += (_, _) => Reload();
        }

        private void Reload()
        {
            try
            {
                // The check box decides whether inactive exceptions are requested as well.
                var data = _repository.GetExceptions(ShowInactiveBox.IsChecked == true);
                ExceptionsGrid.ItemsSource = data;
                // The status line counts all returned rows and, separately, the active ones; for
                // example, 5 rows with 3 active give "Винятків: 5. Активних: 3.".
                StatusText.Text = "Винятків: " + data.Count + ". Активних: " + System.Linq.Enumerable.Count(data, x => x.IsActive) + ".";
                // Selecting the first row raises SelectionChanged, which enables the toggle button
                // for that row.
                if (data.Count > 0) ExceptionsGrid.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // A load error is shown in the status line and the window stays open.
                StatusText.Text = "Не вдалося завантажити винятки: " + ex.Message;
            }
        }

        private void ShowInactiveBox_OnChanged(object sender, RoutedEventArgs e)
        {
            // Changes raised before the window has loaded are ignored, because the Loaded handler
            // performs the first read.
            if (IsLoaded) Reload();
        }

        private void AddProductButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ProductPickerWindow(null, null, false) { Owner = this };
            // Cancelling the picker, or closing it without a product, ends the flow with nothing
            // saved.
            if (dialog.ShowDialog() != true || dialog.SelectedProduct == null) return;
            var reason = AskReason("Виняток для товару", dialog.SelectedProduct.Name);
            // AskReason returns null only on cancel, so an empty reason still creates the
            // exception.
            if (reason != null) Save("Product", dialog.SelectedProduct.Id, reason);
        }

        private void AddCategoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            var categories = _products.GetCategories();
            // With no categories the group picker would have nothing to offer, so the user is told
            // to create one first.
            if (categories.Count == 0)
            {
                MessageBox.Show(this, "Спочатку створіть хоча б одну групу товарів.", "Винятки", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The group picker is built in code with the first category preselected.
            var combo = new System.Windows.Controls.ComboBox { ItemsSource = categories, DisplayMemberPath = "Name", SelectedIndex = 0, MinWidth = 340, Margin = new Thickness(14, 8, 14, 8) };
            var ok = new System.Windows.Controls.Button { Content = "Обрати", IsDefault = true, MinWidth = 90, Margin = new Thickness(5) };
            var cancel = new System.Windows.Controls.Button { Content = "Скасувати", IsCancel = true, MinWidth = 90, Margin = new Thickness(5) };
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Група, для якої дозволено продаж понад залишок", FontWeight = FontWeights.SemiBold, Margin = new Thickness(14, 14, 14, 0) });
            panel.Children.Add(combo);
            var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            var dialog = new Window { Title = "Виняток для групи", Content = panel, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
            // IsDefault only makes Enter press OK, so this handler must set DialogResult to true.
            // The IsCancel button and the window's close box make ShowDialog return false.
            ok.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };
            if (dialog.ShowDialog() != true || combo.SelectedItem is not ProductCategory category) return;
            var reason = AskReason("Виняток для групи", category.Name);
            if (reason != null) Save("Category", category.Id, reason);
        }

        /// <summary>
        /// Shows a modal reason prompt for the named target. It returns null when cancelled and
        /// otherwise the trimmed text, which may be empty; for example, "  seasonal goods  " comes
        /// back as "seasonal goods".
        /// </summary>
        private string AskReason(string title, string target)
        {
            var box = new System.Windows.Controls.TextBox { MinWidth = 380, Margin = new Thickness(14, 8, 14, 8), TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Height = 70 };
            var ok = new System.Windows.Controls.Button { Content = "Зберегти виняток", IsDefault = true, MinWidth = 130, Margin = new Thickness(5) };
            var cancel = new System.Windows.Controls.Button { Content = "Скасувати", IsCancel = true, MinWidth = 90, Margin = new Thickness(5) };
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = target, FontWeight = FontWeights.SemiBold, Margin = new Thickness(14, 14, 14, 0), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Причина (рекомендовано вказати, чому мінусовий продаж допустимий)", Margin = new Thickness(14, 8, 14, 0), Foreground = System.Windows.Media.Brushes.Gray, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(box);
            var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            var dialog = new Window { Title = title, Content = panel, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
            ok.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };
            if (dialog.ShowDialog() != true) return null;
            return (box.Text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Writes an exception for the given scope and Id, stamped with the current user, then
        /// reloads so the new row appears. A failure is shown in a message box, and the list is
        /// left as it was.
        /// </summary>
        private void Save(string scope, long id, string reason)
        {
            try
            {
                _repository.SaveException(scope, id, reason, _currentUser.Id);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Винятки", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Disables the toggle button when no row is selected, and otherwise labels it with the
        /// action it will perform on the selected row.
        /// </summary>
        private void ExceptionsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var row = ExceptionsGrid.SelectedItem as NegativeStockException;
            ToggleButton.IsEnabled = row != null;
            ToggleButton.Content = row != null && row.IsActive ? "Вимкнути вибраний" : "Увімкнути вибраний";
        }

        private void ToggleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(ExceptionsGrid.SelectedItem is NegativeStockException row)) return;
            try
            {
                // The new state is the opposite of the IsActive value read at the last Reload, so
                // the grid is reloaded after each toggle to keep the next click correct.
                _repository.SetExceptionActive(row.Id, !row.IsActive, _currentUser.Id);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Винятки", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
    }
}
