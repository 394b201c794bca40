/*
 * Shows one write-off document, read by Id from InventoryRepository, with its header, items and
 * total cost. It reopens the document for editing when a user with the right permission asks.
 */
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class WriteOffDetailsWindow : Window
    {
        private readonly long _documentId;
        private readonly User _currentUser;

        public WriteOffDetailsWindow(long documentId, User currentUser = null)
        {
            _documentId = documentId;
            _currentUser = currentUser;
            InitializeComponent();
            // Without a user, the edit button is hidden. With one, it is shown but enabled only
            // when PermissionService grants writeoff.edit.
            EditButton.Visibility = currentUser == null ? Visibility.Collapsed : Visibility.Visible;
            EditButton.IsEnabled = currentUser != null && NorvaFen.Security.PermissionService.Has(currentUser, "writeoff.edit");
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            var document = new InventoryRepository().GetWriteOff(_documentId);
            // A document that no longer exists closes the window instead of showing empty fields.
            if (document == null)
            {
                Close();
                return;
            }
            TitleText.Text = document.Number;
            MetaText.Text = document.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " · " + document.WarehouseName + " · " + document.CreatedByName;
            ReasonText.Text = "Причина: " + document.Reason;
            CommentText.Text = string.IsNullOrWhiteSpace(document.Comment) ? "Без коментаря" : document.Comment;
            ItemsGrid.ItemsSource = document.Items;
            TotalText.Text = "Собівартість: " + document.TotalCost.ToString("N2") + " грн";
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null)
                return;
            // Details are reloaded only when the edit dialog returns true.
            if (new WriteOffWindow(_currentUser, _documentId) { Owner = this }.ShowDialog() == true)
                Reload();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
