/*
 * Bindable sale line. Quantity, price, discount percent, line total, available stock and promotion
 * name raise PropertyChanged on every assignment, even when the value is the same. Cost, minimum
 * price, discount amount and the promotion and return amounts are plain properties with no
 * notification. LineTotal is not recalculated here; whatever sets the price, quantity or discount
 * must also set it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorvaFen.Models
{
    public sealed class SaleItem : INotifyPropertyChanged
    {
        private decimal _quantity;
        private decimal _unitPrice;
        private decimal _discountPercent;
        private decimal _lineTotal;
        private decimal _availableStock;
        private string _promotionName;

        public long Id { get; set; }
        public long ProductId { get; set; }
        public long? CategoryId { get; set; }
        public string InternalCode { get; set; }
        public string Barcode { get; set; }
        public string ProductName { get; set; }
        public string Sku { get; set; }
        public string UnitName { get; set; }
        /// <summary>
        /// No equality check: assigning the current value still raises a notification.
        /// </summary>
        public decimal Quantity { get => _quantity; set { _quantity = value; OnPropertyChanged(); } }
        public decimal UnitPrice { get => _unitPrice; set { _unitPrice = value; OnPropertyChanged(); } }
        public decimal MinimumPrice { get; set; }
        public decimal UnitCost { get; set; }
        public decimal DiscountPercent { get => _discountPercent; set { _discountPercent = value; OnPropertyChanged(); } }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get => _lineTotal; set { _lineTotal = value; OnPropertyChanged(); } }
        public decimal AvailableStock { get => _availableStock; set { _availableStock = value; OnPropertyChanged(); } }
        public long? PromotionId { get; set; }
        public string PromotionName { get => _promotionName; set { _promotionName = value; OnPropertyChanged(); } }
        public decimal PromotionDiscountAmount { get; set; }
        public decimal AlreadyReturnedQuantity { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter announces itself
        /// without a string literal.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
