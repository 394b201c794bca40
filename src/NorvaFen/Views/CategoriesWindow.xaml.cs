/*
 * A window for listing, adding, renaming and deleting product categories through
 * ProductRepository. It requires a non-null user who passes the "categories.manage" check. Every
 * successful change reloads the list from the repository, so the list reflects what is stored
 * rather than local edits.
 */
using System;
using Microsoft.Data.Sqlite;
using System.Windows;
using NorvaFen.Data;

namespace NorvaFen.Views
{
    public partial class CategoriesWindow : Window
    {
        private readonly ProductRepository _repository = new ProductRepository();
        private readonly Models.User _currentUser;

        public CategoriesWindow(Models.User currentUser)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            // The permission check runs before InitializeComponent, so no controls are built for a
            // user who is refused.
            Security.PermissionService.Demand(_currentUser, "categories.manage", "керування категоріями");
            InitializeComponent();
            Loaded += delegate { Reload(); NewCategoryBox.Focus(); };
        }

        private Models.ProductCategory Selected => CategoriesList.SelectedItem as Models.ProductCategory;

        private void Reload()
        {
            CategoriesList.ItemsSource = _repository.GetCategories();
        }

        private void AddButton_OnClick(object sender, RoutedEventArgs e)
        {
            var name = NewCategoryBox.Text.Trim();
            // Names that are empty or only whitespace are ignored without a message.
            if (name.Length == 0) return;
            try { _repository.AddCategory(name); NewCategoryBox.Clear(); Reload(); }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
            { MessageBox.Show("Категорія з такою назвою вже існує.", "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Information); }
        }

        private void RenameButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;
            var dlg = new CategoryNameWindow("Перейменувати категорію", Selected.Name) { Owner = this };
            // The dialog returns true only with a non-empty trimmed name, so Cancel leaves the
            // category untouched.
            if (dlg.ShowDialog() != true) return;
            try { _repository.RenameCategory(Selected.Id, dlg.CategoryName); Reload(); }
            catch (Exception ex) { MessageBox.Show("Не вдалося перейменувати категорію.\n\n" + ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;
            // Deletion happens only on an explicit Yes. Per the prompt, the category's products
            // become uncategorized.
            if (MessageBox.Show("Видалити категорію «" + Selected.Name + "»? Товари залишаться без категорії.",
                "Підтвердження", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _repository.DeleteCategory(Selected.Id); Reload();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
