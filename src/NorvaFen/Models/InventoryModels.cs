/*
 * Models for a stock count. A document snapshots the warehouse quantities, items record what was
 * actually counted, and the draft and post results report on starting and finishing the count.
 * Items raise change notifications so a bound grid can update the difference flag while the user
 * types counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace NorvaFen.Models
{
    /// <summary>
    /// TotalItems, CountedCount and DifferenceCount are stored summary numbers that come with the
    /// document; they are not derived from Items here.
    /// </summary>
    public sealed class InventoryDocument
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string Status { get; set; }
        public DateTime SnapshotAt { get; set; }
        public string Comment { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? PostedAt { get; set; }
        public int TotalItems { get; set; }
        public int CountedCount { get; set; }
        public int DifferenceCount { get; set; }
        public List<InventoryItem> Items { get; set; } = new List<InventoryItem>();
    }

    /// <summary>
    /// Count line: SnapshotQuantity is the stock at the snapshot; ExpectedAtCount is the value that
    /// the actual count is compared against.
    /// </summary>
    public sealed class InventoryItem : INotifyPropertyChanged
    {
        private decimal? _actualQuantity;
        private decimal _expectedAtCount;

        public long Id { get; set; }
        public long InventoryId { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string Barcode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal SnapshotQuantity { get; set; }
        public DateTime? CountedAt { get; set; }
        public decimal UnitCost { get; set; }

        public decimal? ActualQuantity
        {
            get { return _actualQuantity; }
            // Setting the same value again raises nothing, which avoids extra grid refreshes.
            set { if (_actualQuantity == value) return; _actualQuantity = value; OnPropertyChanged("ActualQuantity"); }
        }

        public decimal ExpectedAtCount
        {
            get { return _expectedAtCount; }
            set { if (_expectedAtCount == value) return; _expectedAtCount = value; OnPropertyChanged("ExpectedAtCount"); }
        }

        /// <summary>
        /// False while nothing has been counted. The tolerance absorbs rounding noise: actual 5
        /// against expected 4.9999995 differs by 0.0000005, so no difference is flagged.
        /// </summary>
        public bool HasDifference => ActualQuantity.HasValue && Math.Abs(ActualQuantity.Value - ExpectedAtCount) > 0.000001m;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// HasDifference depends on both quantities and has no setter, so every change also
        /// announces it.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasDifference"));
        }
    }

    public sealed class InventoryDraftInfo
    {
        public long InventoryId { get; set; }
        public string InventoryNumber { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public int IncludedProducts { get; set; }
    }

    /// <summary>
    /// NetQuantityCorrection is a signed sum; surpluses and shortages can offset each other.
    /// </summary>
    public sealed class InventoryPostResult
    {
        public int CountedItems { get; set; }
        public int UncountedItems { get; set; }
        public int CorrectedItems { get; set; }
        public decimal NetQuantityCorrection { get; set; }
    }
}
