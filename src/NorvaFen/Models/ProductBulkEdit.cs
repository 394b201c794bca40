/*
 * Models for bulk product editing. They cover a selectable grid row wrapping a Product, a request
 * describing which fields to change and how, a before/after preview row, and the counts from an
 * applied edit. The selection and preview rows read through to their wrapped products. When a
 * product is missing, they substitute null, zero, false or a dash, so the row still displays. The
 * request pairs each optional change with a flag or an operation enum, and a stock change names a
 * target warehouse.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NorvaFen.Models
{
    public sealed class ProductBulkSelectionRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Only IsSelected raises PropertyChanged. Replacing Product or editing its fields sends no
        /// notification, so bound read-through columns update only when the view rereads them.
        /// </summary>
        public Product Product { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                // CallerMemberName supplies "IsSelected" as the name, so no string literal has to
                // be kept in step with the property.
                OnPropertyChanged();
            }
        }

        public long Id { get { return Product?.Id ?? 0; } }
        public string InternalCode { get { return Product?.InternalCode; } }
        public string Sku { get { return Product?.Sku; } }
        public string Name { get { return Product?.Name; } }
        public string CategoryName { get { return Product?.CategoryName; } }
        public string BarcodeDisplay { get { return Product?.BarcodeDisplay; } }
        public string UnitName { get { return Product?.UnitName; } }
        /// <summary>
        /// Numeric pass-throughs return 0 when Product is null, which a view cannot tell apart from
        /// a real zero.
        /// </summary>
        public decimal StockQuantity { get { return Product?.StockQuantity ?? 0m; } }
        public decimal PurchasePrice { get { return Product?.PurchasePrice ?? 0m; } }
        public decimal RetailPrice { get { return Product?.RetailPrice ?? 0m; } }
        public decimal MinimumPrice { get { return Product?.MinimumPrice ?? 0m; } }
        public decimal MinimumStock { get { return Product?.MinimumStock ?? 0m; } }
        public bool IsActive { get { return Product?.IsActive ?? false; } }
        /// <summary>
        /// Derived from IsActive, so a missing product shows as inactive. The label is returned
        /// without going through LocalizationService.T.
        /// </summary>
        public string StatusDisplay { get { return IsActive ? "Активний" : "Неактивний"; } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    public sealed class ProductBulkEditRequest
    {
        /// <summary>
        /// Starts empty; holds the ids of the products the request targets.
        /// </summary>
        public List<long> ProductIds { get; set; } = new List<long>();

        /// <summary>
        /// Category, unit and active state each come as a Change flag plus a new value. The model
        /// does not tie the two together, so the consumer decides what an unset flag means for the
        /// value.
        /// </summary>
        public bool ChangeCategory { get; set; }
        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }

        public bool ChangeUnit { get; set; }
        public string UnitName { get; set; }

        public bool ChangeActive { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Name and numeric fields use operation enums instead of flags, each paired with its own
        /// operand value.
        /// </summary>
        public BulkNameOperation NameOperation { get; set; }
        public string NameFind { get; set; }
        public string NameValue { get; set; }

        public BulkNumericOperation PurchasePriceOperation { get; set; }
        public decimal PurchasePriceValue { get; set; }

        public BulkNumericOperation RetailPriceOperation { get; set; }
        public decimal RetailPriceValue { get; set; }

        public BulkNumericOperation MinimumPriceOperation { get; set; }
        public decimal MinimumPriceValue { get; set; }

        public BulkNumericOperation MinimumStockOperation { get; set; }
        public decimal MinimumStockValue { get; set; }

        public BulkRoundingMode RetailRounding { get; set; }
        /// <summary>
        /// Defaults to 1, so a stock change built without an explicit warehouse targets warehouse
        /// id 1.
        /// </summary>
        public long WarehouseId { get; set; } = 1;
        public BulkStockOperation StockOperation { get; set; }
        public decimal StockValue { get; set; }
        public string Comment { get; set; }
    }

    public sealed class ProductBulkPreviewRow
    {
        public Product Original { get; set; }
        public Product Updated { get; set; }
        public decimal OldStock { get; set; }
        public decimal NewStock { get; set; }
        public bool CatalogChanged { get; set; }
        public bool StockChanged { get; set; }
        public string InternalCode { get { return Original?.InternalCode; } }
        public string Name { get { return Original?.Name; } }
        /// <summary>
        /// A blank or whitespace category name, or a missing product, shows as a dash.
        /// </summary>
        public string CategoryBefore { get { return string.IsNullOrWhiteSpace(Original?.CategoryName) ? "—" : Original.CategoryName; } }
        public string CategoryAfter { get { return string.IsNullOrWhiteSpace(Updated?.CategoryName) ? "—" : Updated.CategoryName; } }
        public decimal PurchaseBefore { get { return Original?.PurchasePrice ?? 0m; } }
        public decimal PurchaseAfter { get { return Updated?.PurchasePrice ?? 0m; } }
        public decimal RetailBefore { get { return Original?.RetailPrice ?? 0m; } }
        public decimal RetailAfter { get { return Updated?.RetailPrice ?? 0m; } }
        public decimal MinimumBefore { get { return Original?.MinimumPrice ?? 0m; } }
        public decimal MinimumAfter { get { return Updated?.MinimumPrice ?? 0m; } }
        /// <summary>
        /// Comparing with true turns a null product, where IsActive lifts to null, into the
        /// inactive label instead of an error.
        /// </summary>
        public string StatusBefore { get { return Original?.IsActive == true ? "Активний" : "Неактивний"; } }
        public string StatusAfter { get { return Updated?.IsActive == true ? "Активний" : "Неактивний"; } }
        public string Changes { get; set; }
    }

    public sealed class ProductBulkEditResult
    {
        public int SelectedCount { get; set; }
        public int CatalogChangedCount { get; set; }
        public int StockChangedCount { get; set; }
        /// <summary>
        /// Nullable, so a result can report no inventory document; the string fields may likewise
        /// stay null.
        /// </summary>
        public long? InventoryId { get; set; }
        public string InventoryNumber { get; set; }
        public string BackupFilePath { get; set; }
        public string BatchId { get; set; }
    }
}
