/*
 * An editable write-off line whose total and remaining stock are derived from Quantity and
 * refreshed through change notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace NorvaFen.Models
{
    public sealed class WriteOffItem:INotifyPropertyChanged
    {
        /// <summary>
        /// A new line starts at a quantity of 1.
        /// </summary>
        private decimal _quantity=1;
        public long Id{get;set;}
        public long ProductId{get;set;}
        public string InternalCode{get;set;}
        public string Barcode{get;set;}
        public string ProductName{get;set;}
        public string UnitName{get;set;}
        public decimal UnitCost{get;set;}
        public decimal StockBefore{get;set;}
        /// <summary>
        /// LineTotal and StockAfter are computed, so they are announced along with Quantity.
        /// StockBefore 10, Quantity 2.5 and UnitCost 4 give LineTotal 10 and StockAfter 7.5.
        /// </summary>
        public decimal Quantity{get=>_quantity;set{if(_quantity==value)return;_quantity=value;OnPropertyChanged();OnPropertyChanged(nameof(LineTotal));OnPropertyChanged(nameof(StockAfter));}}
        public decimal LineTotal=>Quantity*UnitCost;
        public decimal StockAfter=>StockBefore-Quantity;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
    }
}
