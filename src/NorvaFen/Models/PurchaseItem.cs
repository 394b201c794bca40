/*
 * Bindable line of a purchase document holding quantity, cost, retail pricing and optional stock
 * counts. It raises PropertyChanged so that the computed totals refresh in bound views.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorvaFen.Models
{
    public sealed class PurchaseItem : INotifyPropertyChanged
    {
        private decimal _quantity;
        private decimal _unitCost;
        private decimal _markupPercent;
        private decimal _retailPrice;

        public long Id { get; set; }

        public long PurchaseId { get; set; }

        public long? SessionId { get; set; }

        public string SessionNumber { get; set; }

        public long ProductId { get; set; }

        public string InternalCode { get; set; }

        public string Sku { get; set; }

        public string ProductName { get; set; }

        public string Barcode { get; set; }

        public List<string> Barcodes { get; set; } = new List<string>();

        public long? CategoryId { get; set; }

        public string CategoryName { get; set; }

        public string UnitName { get; set; }

        /// <summary>
        /// Quantity also notifies both totals, since LineTotal and RetailLineTotal are computed
        /// from it on each read and hold no stored value.
        /// </summary>
        public decimal Quantity { get => _quantity; set { _quantity = value; OnPropertyChanged(); OnPropertyChanged(nameof(LineTotal)); OnPropertyChanged(nameof(RetailLineTotal)); } }

        public decimal UnitCost { get => _unitCost; set { _unitCost = value; OnPropertyChanged(); OnPropertyChanged(nameof(LineTotal)); } }

        /// <summary>
        /// Plain property, so changing it raises no notification.
        /// </summary>
        public decimal CurrentRetailPrice { get; set; }

        /// <summary>
        /// Raises only its own change; it does not recompute RetailPrice or any total.
        /// </summary>
        public decimal MarkupPercent { get => _markupPercent; set { _markupPercent = value; OnPropertyChanged(); } }

        public decimal RetailPrice { get => _retailPrice; set { _retailPrice = value; OnPropertyChanged(); OnPropertyChanged(nameof(RetailLineTotal)); } }

        public decimal? BookStockQuantity { get; set; }

        public decimal? ActualStockQuantity { get; set; }

        public decimal LineTotal { get { return Quantity * UnitCost; } }

        public decimal RetailLineTotal { get { return Quantity * RetailPrice; } }

        public decimal StockReconciliationDifference
        {
            get
            {
                // Actual minus book, e.g. book 10 and actual 7 give -3. When either count is
                // missing the result is 0, the same as an exact match.
                return BookStockQuantity.HasValue && ActualStockQuantity.HasValue
                    ? ActualStockQuantity.Value - BookStockQuantity.Value
                    : 0m;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
