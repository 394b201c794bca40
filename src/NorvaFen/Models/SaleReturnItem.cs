/*
 * Bindable return line. It holds what was sold and what has already been returned for one sale
 * line, which gives the quantity still returnable. Only Quantity, the amount being returned now,
 * raises change notifications; the amounts and totals are plain properties that are set from
 * outside.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorvaFen.Models
{
    public sealed class SaleReturnItem : INotifyPropertyChanged
    {
        private decimal _quantity;

        public long Id { get; set; }
        public long SaleItemId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string Sku { get; set; }
        public string UnitName { get; set; }
        public decimal SoldQuantity { get; set; }
        public decimal AlreadyReturnedQuantity { get; set; }
        /// <summary>
        /// Computed each time it is read and not announced. For example, sold 5 with 2 already
        /// returned gives 3; nothing here stops it from going negative.
        /// </summary>
        public decimal AvailableToReturn => SoldQuantity - AlreadyReturnedQuantity;
        public decimal Quantity { get => _quantity; set { _quantity = value; OnPropertyChanged(); } }
        public decimal UnitPrice { get; set; }
        public decimal UnitCost { get; set; }
        public decimal OriginalDiscountAmount { get; set; }
        public decimal OriginalLineTotal { get; set; }
        public decimal AlreadyReturnedAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
