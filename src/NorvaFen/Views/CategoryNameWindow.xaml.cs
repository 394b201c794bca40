/*
 * A modal dialog that edits one category name and exposes it trimmed through CategoryName. Save
 * closes the dialog with a true result only when that trimmed text is non-empty, and Cancel closes
 * it with false.
 */
using System.Windows;

namespace NorvaFen.Views
{
    public partial class CategoryNameWindow : Window
    {
        public string CategoryName { get { return NameBox.Text.Trim(); } }

        public CategoryNameWindow(string title, string value)
        {
            InitializeComponent();
            Title = title;
            NameBox.Text = value ?? string.Empty;
            Loaded += delegate { NameBox.Focus(); NameBox.SelectAll(); };
        }
        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (CategoryName.Length == 0) return;
            DialogResult = true;
        }
        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
