/*
 * One row of a negative-stock report for a product in a warehouse, holding balances, movement
 * totals and cause text. Only IsSelected raises PropertyChanged, so a bound view sees selection
 * changes but not edits to other properties.
 */
using System;
using System.ComponentModel;
using FirebirdSql.Data.FirebirdClient;

namespace NorvaFen.Infrastructure
{
    public sealed class NegativeStockAuditRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public long ProductId { get; set; }
        public long WarehouseId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public string WarehouseName { get; set; }
        public bool IsProductActive { get; set; }
        public decimal CurrentBalance { get; set; }
        /// <summary>
        /// Absolute value of the balance: -3.5 gives 3.5, and a positive 2 also gives 2.
        /// </summary>
        public decimal DeficitToZero { get { return Math.Abs(CurrentBalance); } }
        public decimal LowestHistoricalBalance { get; set; }
        public decimal TotalIncoming { get; set; }
        public decimal TotalOutgoing { get; set; }
        public int MovementCount { get; set; }
        public DateTime? FirstNegativeAt { get; set; }
        public DateTime? LastMovementAt { get; set; }
        public string TriggerMovementType { get; set; }
        public string LastMovementType { get; set; }
        public string CauseCode { get; set; }
        public string Cause { get; set; }
        public string RecommendedAction { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Setting the same value returns early, so no event fires.
                if (_isSelected == value) return;
                _isSelected = value;
                // The handler is copied to a local before the null check, so an unsubscribe
                // between the check and the call cannot make it null.
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("IsSelected"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
