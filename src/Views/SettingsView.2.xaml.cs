using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using NorvaFen.Infrastructure;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
        // Імпорт товарів з Excel

        private async void ImportProductsExcelButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("products.excel_import", "імпорт товарів з Excel")) return;

            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Імпорт товарів NorvaFen з Excel",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                InitialDirectory = AppPaths.ExportDirectory
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                ImportProductsExcelButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Перевірка файлу…";
                ProductExcelImportPreview preview = await System.Threading.Tasks.Task.Run(() => _productExcelService.PreviewImport(dialog.FileName));
                Mouse.OverrideCursor = null;
                string summary = "Рядків: " + preview.DataRowCount + "\nНових товарів: " + preview.Created + "\nЗмінених: " + preview.Updated
                    + "\nБез змін: " + preview.Unchanged + "\nНових категорій: " + preview.NewCategories;
                if (preview.ErrorCount > 0)
                {
                    ProductExcelStatusText.Text = "У файлі є помилки: " + preview.ErrorCount + ". Імпорт не виконано.";
                    MessageBox.Show(Window.GetWindow(this), summary + "\nПомилок: " + preview.ErrorCount + "\n\n" + string.Join("\n", preview.Errors.Take(20))
                        + "\n\nВиправте файл і спробуйте ще раз.", "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (preview.Created == 0 && preview.Updated == 0)
                {
                    ProductExcelStatusText.Text = "Файл не містить змін. Без змін: " + preview.Unchanged + ".";
                    MessageBox.Show(Window.GetWindow(this), "Файл не містить змін.\n\n" + summary, "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (MessageBox.Show(Window.GetWindow(this), summary + "\n\nЦіни існуючих товарів не змінюються. Перед імпортом буде створено резервну копію.\n\nІмпортувати?",
                        "Excel → Товари", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    ProductExcelStatusText.Text = "Імпорт скасовано.";
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Імпорт товарів…";
                ProductExcelImportResult result = await System.Threading.Tasks.Task.Run(() => _productExcelService.Import(dialog.FileName, _currentUser.Id));
                ProductExcelStatusText.Text = "Імпортовано рядків: " + result.ImportedRows + ". Нових: " + result.Created + ", змінених: " + result.Updated
                    + ", без змін: " + result.Unchanged + ". Резервна копія: " + result.BackupFilePath;
                MessageBox.Show(Window.GetWindow(this), "Імпорт завершено.\n\nНових товарів: " + result.Created + "\nЗмінених: " + result.Updated
                    + "\nБез змін: " + result.Unchanged + "\n\nРезервна копія:\n" + result.BackupFilePath, "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ProductExcelStatusText.Text = "Помилка імпорту.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося імпортувати товари.\n\n" + ex.Message, "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                ImportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_import");
            }
        }
    }
}
