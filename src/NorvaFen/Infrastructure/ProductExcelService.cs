using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    // Товари ↔ Excel (.xlsx). Імпорт змінює коди, штрихкоди, назви, категорії, одиниці,
    // мінімальний залишок і активність; ціни існуючих товарів імпорт не змінює.
    public sealed class ProductExcelService
    {
        /// <summary>
        /// Import looks for the sheet by this name and falls back to the first worksheet if it is
        /// missing.
        /// </summary>
        private const string SheetName = "Товари";
        private const string CodeHeader = "Код";
        private const string SkuHeader = "Артикул";
        private const string NameHeader = "Назва";
        private const string CategoryHeader = "Категорія";
        private const string UnitHeader = "Одиниця";
        private const string BarcodesHeader = "Штрихкоди";
        private const string PurchasePriceHeader = "Ціна закупівлі";
        private const string RetailPriceHeader = "Роздрібна ціна";
        private const string MinimumPriceHeader = "Мінімальна ціна";
        private const string MinimumStockHeader = "Мінімальний залишок";
        private const string ActiveHeader = "Активний";
        private const string StockHeader = "Залишок";

        /// <summary>
        /// Export writes these in this order as columns 1–12. Import finds columns by header text,
        /// so column order in the file does not matter there.
        /// </summary>
        private static readonly string[] Headers =
        {
            CodeHeader, SkuHeader, NameHeader, CategoryHeader, UnitHeader, BarcodesHeader,
            PurchasePriceHeader, RetailPriceHeader, MinimumPriceHeader, MinimumStockHeader, ActiveHeader, StockHeader
        };

        private readonly ProductRepository _repository = new ProductRepository();
        private readonly BackupService _backupService = new BackupService();

        public ProductExcelExportResult Export(string filePath)
        {
            var products = _repository.GetAllForExcelExport();
            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.Worksheets.Add(SheetName);
                for (var column = 0; column < Headers.Length; column++)
                {
                    sheet.Cell(1, column + 1).Value = Headers[column];
                }
                sheet.Row(1).Style.Font.Bold = true;

                var row = 2;
                foreach (var product in products)
                {
                    sheet.Cell(row, 1).Value = product.InternalCode;
                    sheet.Cell(row, 2).Value = product.Sku;
                    sheet.Cell(row, 3).Value = product.Name;
                    sheet.Cell(row, 4).Value = product.CategoryName;
                    sheet.Cell(row, 5).Value = product.UnitName;
                    // Barcodes are joined with ", ". Import splits on comma or semicolon and trims
                    // each part, so exported barcodes read back unchanged.
                    sheet.Cell(row, 6).Value = string.Join(", ", product.Barcodes);
                    sheet.Cell(row, 7).Value = product.PurchasePrice;
                    sheet.Cell(row, 8).Value = product.RetailPrice;
                    sheet.Cell(row, 9).Value = product.MinimumPrice;
                    sheet.Cell(row, 10).Value = product.MinimumStock;
                    // Import treats "Ні" as inactive once it is lower-cased, and treats any value
                    // outside its negative list as active.
                    sheet.Cell(row, 11).Value = product.IsActive ? "Так" : "Ні";
                    sheet.Cell(row, 12).Value = product.StockQuantity;
                    row++;
                }

                sheet.SheetView.FreezeRows(1);
                workbook.SaveAs(filePath);
            }

            return new ProductExcelExportResult { FilePath = filePath, ProductCount = products.Count };
        }

        /// <summary>
        /// With compareWithCatalog false, rows are only validated. Created, Updated, Unchanged and
        /// NewCategories stay zero.
        /// </summary>
        public ProductExcelImportPreview PreviewImport(string filePath, bool compareWithCatalog = true)
        {
            var preview = new ProductExcelImportPreview();
            ReadPlan(filePath, compareWithCatalog, preview);
            return preview;
        }

        public ProductExcelImportResult Import(string filePath, long userId)
        {
            var preview = new ProductExcelImportPreview();
            // Import always compares with the catalog so that matched rows carry the existing
            // product Id.
            var changes = ReadPlan(filePath, true, preview);
            // Any row error stops the import before the backup and before any write. The message
            // lists at most the first 20 row errors.
            if (preview.ErrorCount > 0)
            {
                throw new InvalidOperationException("Файл містить помилки: " + preview.ErrorCount + ". Імпорт не виконано.\n\n" +
                    string.Join("\n", preview.Errors.Take(20)));
            }

            // The backup is created even when the plan holds no changes.
            var backup = _backupService.CreatePreImportBackup();
            // Category names are trimmed and matched case-insensitively. Names that differ only by
            // case map to the first category's id.
            var categories = _repository.GetCategories()
                .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First().Id, StringComparer.OrdinalIgnoreCase);

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // Рядки з явним кодом зберігаються першими, щоб новий автоматичний код їх не зайняв.
                    foreach (var product in changes.OrderBy(x => string.IsNullOrEmpty(x.InternalCode) ? 1 : 0))
                    {
                        if (string.IsNullOrEmpty(product.CategoryName))
                        {
                            product.CategoryId = null;
                        }
                        else
                        {
                            // A missing category is inserted inside the same transaction and
                            // cached. Later rows with the same name, in any case, reuse its id
                            // instead of inserting it again.
                            if (!categories.TryGetValue(product.CategoryName, out var categoryId))
                            {
                                categoryId = _repository.AddCategoryInTransaction(product.CategoryName, connection, tx);
                                categories[product.CategoryName] = categoryId;
                            }
                            product.CategoryId = categoryId;
                        }

                        _repository.SaveInTransaction(product, userId, connection, tx, "ExcelImport");
                    }

                    tx.Commit();
                }
                catch
                {
                    // A failed rollback is swallowed so that the original exception is the one
                    // rethrown.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }

            // ImportedRows counts every non-empty data row, including unchanged ones. All counts
            // come from the preview, not from the saves.
            return new ProductExcelImportResult
            {
                ImportedRows = preview.DataRowCount,
                Created = preview.Created,
                Updated = preview.Updated,
                Unchanged = preview.Unchanged,
                BackupFilePath = backup.FilePath
            };
        }

        // Читає книгу, заповнює попередній перегляд і повертає товари, які треба створити або оновити.
        private List<Product> ReadPlan(string filePath, bool compareWithCatalog, ProductExcelImportPreview preview)
        {
            var changes = new List<Product>();
            Dictionary<string, Product> existing = null;
            HashSet<string> categories = null;
            if (compareWithCatalog)
            {
                // Only products with a code can be matched to a row, and matching is
                // case-sensitive. If a code occurs twice in the catalog, the first product wins.
                existing = _repository.GetAllForExcelExport()
                    .Where(x => !string.IsNullOrEmpty(x.InternalCode))
                    .GroupBy(x => x.InternalCode, StringComparer.Ordinal)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
                categories = new HashSet<string>(_repository.GetCategories().Select(x => x.Name.Trim()), StringComparer.OrdinalIgnoreCase);
            }

            var newCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenCodes = new HashSet<string>(StringComparer.Ordinal);

            using (var workbook = new XLWorkbook(filePath))
            {
                var sheet = workbook.Worksheets.FirstOrDefault(x => x.Name == SheetName) ?? workbook.Worksheet(1);
                var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var cell in sheet.Row(1).CellsUsed())
                {
                    var header = CellText(cell);
                    // Headers are trimmed and matched ignoring case. When a header repeats, its
                    // first column is used.
                    if (header.Length > 0 && !columns.ContainsKey(header))
                    {
                        columns[header] = cell.Address.ColumnNumber;
                    }
                }

                // Every header except the stock column is required. Stock values in the file are
                // never read.
                foreach (var header in Headers.Where(x => x != StockHeader))
                {
                    if (!columns.ContainsKey(header))
                    {
                        throw new InvalidOperationException("У файлі немає стовпця «" + header + "». Візьміть за основу файл експорту товарів NorvaFen.");
                    }
                }

                // An empty sheet gives lastRow 1, so the loop does not run and the result has no
                // changes.
                var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
                for (var rowNumber = 2; rowNumber <= lastRow; rowNumber++)
                {
                    if (sheet.Row(rowNumber).IsEmpty())
                    {
                        continue;
                    }

                    preview.DataRowCount++;
                    IXLCell Cell(string header) => sheet.Cell(rowNumber, columns[header]);
                    string Text(string header) => CellText(Cell(header));

                    var errors = new List<string>();
                    var code = Text(CodeHeader);
                    var name = Text(NameHeader);
                    if (name.Length == 0)
                    {
                        errors.Add("не заповнено назву");
                    }
                    // NumberStyles.None rejects signs and spaces. "01234" parses to 1234, which is
                    // below 10000, so it is an error. A numeric cell 12345 reads as "12345" and is
                    // accepted.
                    if (code.Length > 0 && (code.Length != 5 || !int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number < 10000))
                    {
                        errors.Add("код «" + code + "» повинен містити рівно 5 цифр (10000–99999)");
                    }
                    else if (code.Length > 0 && !seenCodes.Add(code))
                    {
                        errors.Add("код «" + code + "» повторюється у файлі");
                    }

                    var purchasePrice = ReadAmount(Cell(PurchasePriceHeader), "ціна закупівлі", errors);
                    var retailPrice = ReadAmount(Cell(RetailPriceHeader), "роздрібна ціна", errors);
                    var minimumPrice = ReadAmount(Cell(MinimumPriceHeader), "мінімальна ціна", errors);
                    var minimumStock = ReadAmount(Cell(MinimumStockHeader), "мінімальний залишок", errors);

                    // All problems in a row go into one error line, and the row is left out of the
                    // plan.
                    if (errors.Count > 0)
                    {
                        preview.ErrorCount++;
                        preview.Errors.Add("Рядок " + rowNumber + ": " + string.Join("; ", errors) + ".");
                        continue;
                    }

                    if (!compareWithCatalog)
                    {
                        continue;
                    }

                    var category = Text(CategoryHeader);
                    // Each distinct new category is counted once, ignoring case.
                    if (category.Length > 0 && !categories.Contains(category) && newCategories.Add(category))
                    {
                        preview.NewCategories++;
                    }

                    // A blank cell leaves the product active. A FALSE boolean cell reads as "0"
                    // and makes it inactive.
                    var active = Text(ActiveHeader).ToLowerInvariant();
                    var product = new Product
                    {
                        InternalCode = code,
                        Sku = Text(SkuHeader),
                        Name = name,
                        CategoryName = category,
                        UnitName = UnitRules.Normalize(Text(UnitHeader)),
                        PurchasePrice = purchasePrice,
                        RetailPrice = retailPrice,
                        MinimumPrice = minimumPrice,
                        MinimumStock = minimumStock,
                        IsActive = active != "ні" && active != "0" && active != "false" && active != "нет" && active != "no",
                        Barcodes = Text(BarcodesHeader)
                            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim())
                            .Where(x => x.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList()
                    };

                    // A row whose code is not in the catalog is created with that code.
                    if (code.Length > 0 && existing.TryGetValue(code, out var current))
                    {
                        // Ціни існуючих товарів імпорт не змінює.
                        product.Id = current.Id;
                        // Prices in the file are still validated, but existing products keep their
                        // current prices.
                        product.PurchasePrice = current.PurchasePrice;
                        product.RetailPrice = current.RetailPrice;
                        product.MinimumPrice = current.MinimumPrice;

                        // Prices are not compared. Barcodes are compared in order and
                        // case-sensitively, so reordering them counts as an update. Category is
                        // compared ignoring case, and the unit is compared after normalising the
                        // current one.
                        var same = product.Sku == current.Sku &&
                                   product.Name == current.Name &&
                                   string.Equals(product.CategoryName, current.CategoryName, StringComparison.OrdinalIgnoreCase) &&
                                   product.UnitName == UnitRules.Normalize(current.UnitName) &&
                                   product.MinimumStock == current.MinimumStock &&
                                   product.IsActive == current.IsActive &&
                                   product.Barcodes.SequenceEqual(current.Barcodes);
                        if (same)
                        {
                            preview.Unchanged++;
                            continue;
                        }

                        preview.Updated++;
                    }
                    else
                    {
                        preview.Created++;
                    }

                    changes.Add(product);
                }
            }

            return changes;
        }

        private static string CellText(IXLCell cell)
        {
            var value = cell.Value;
            if (value.IsBlank) return string.Empty;
            if (value.IsText) return value.GetText().Trim();
            // Numbers use invariant formatting, e.g. 1.5 → "1.5", so numeric code cells compare as
            // plain digits.
            if (value.IsNumber) return value.GetNumber().ToString(CultureInfo.InvariantCulture);
            // Booleans become "1"/"0" so they fit the activity rule and the numeric text rules.
            if (value.IsBoolean) return value.GetBoolean() ? "1" : "0";
            return value.ToString().Trim();
        }

        /// <summary>
        /// A blank cell gives 0. Text that is not a number, or a negative value, adds an error and
        /// returns 0.
        /// </summary>
        private static decimal ReadAmount(IXLCell cell, string label, List<string> errors)
        {
            var value = cell.Value;
            decimal result;
            if (value.IsBlank)
            {
                return 0m;
            }
            if (value.IsNumber)
            {
                result = (decimal)value.GetNumber();
            }
            else if (!decimal.TryParse(CellText(cell).Replace(" ", string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out result))
            {
                errors.Add(label + " «" + CellText(cell) + "» не є числом");
                return 0m;
            }

            if (result < 0m)
            {
                errors.Add(label + ": від'ємне значення");
                return 0m;
            }
            return result;
        }
    }
}
