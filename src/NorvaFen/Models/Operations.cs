/*
 * Models for replenishment planning, supplier orders and transfers between warehouses. A rule
 * holds per-product stocking settings with defaults, and a bindable suggestion row raises change
 * notifications only for its selection. Supplier orders and transfers are documents with item
 * lists and a string Status that maps to a localized label. Item classes derive remaining
 * quantities and totals on each read, clamping remainders at zero so over-receipt never appears as
 * a negative remainder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace NorvaFen.Models
{
    /// <summary>
    /// Initializers give a new rule pack size 1, one lead day, the "MinMax" method, 14 target days
    /// and enabled status; code reading an unconfigured rule sees these values.
    /// </summary>
    public sealed class ReplenishmentRule
    {
        public long ProductId { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierCode { get; set; }
        public decimal MinimumQuantity { get; set; }
        public decimal MaximumQuantity { get; set; }
        public decimal ReorderPoint { get; set; }
        public decimal ReorderQuantity { get; set; }
        public decimal PackSize { get; set; } = 1;
        public int LeadDays { get; set; } = 1;
        public string Method { get; set; } = "MinMax";
        public int TargetDays { get; set; } = 14;
        public bool IsEnabled { get; set; } = true;
    }

    public sealed class ReplenishmentRow : INotifyPropertyChanged
    {
        private bool _selected;
        public bool IsSelected
        {
            get { return _selected; }
            // Returns early when the value is unchanged, so PropertyChanged fires only on a real
            // change. The event name is a literal string and must be kept equal to the property
            // name.
            set { if (_selected == value) return; _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected")); }
        }

        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string SupplierCode { get; set; }
        public decimal CurrentStock { get; set; }
        public decimal IncomingQuantity { get; set; }
        public decimal Sold30Days { get; set; }
        public decimal AverageDailySales { get; set; }
        public decimal DaysCover { get; set; }
        public decimal SuggestedQuantity { get; set; }
        public decimal PackSize { get; set; }
        public decimal UnitCost { get; set; }
        public string MethodDisplay { get; set; }
        public string Warning { get; set; }

        /// <summary>
        /// Computed on every read; SuggestedQuantity 12 at UnitCost 2.5 gives 30. No notification
        /// is raised for it or its inputs, so a bound view does not refresh it when those fields
        /// change after binding.
        /// </summary>
        public decimal SuggestedTotal { get { return SuggestedQuantity * UnitCost; } }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public sealed class SupplierOrder
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long SupplierId { get; set; }
        public string SupplierName { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string Status { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? ExpectedDate { get; set; }
        public string Comment { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal TotalCost { get; set; }
        public decimal OrderedQuantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public int ItemCount { get; set; }

        /// <summary>
        /// Starts as an empty list so items can be added without a null check. ItemCount, TotalCost
        /// and the quantity totals are stored separately and are not recomputed from this list.
        /// </summary>
        public List<SupplierOrderItem> Items { get; set; } = new List<SupplierOrderItem>();

        public string StatusDisplay
        {
            get
            {
                // Status is compared exactly and case-sensitively; any value other than the four
                // listed, including null, maps to the cancelled label.
                return NorvaFen.Infrastructure.LocalizationService.T(
                    Status == "Draft" ? "Чернетка"
                    : Status == "Ordered" ? "Замовлено"
                    : Status == "PartiallyReceived" ? "Частково отримано"
                    : Status == "Closed" ? "Закрито"
                    : "Скасовано");
            }
        }
    }

    public sealed class SupplierOrderItem
    {
        public long Id { get; set; }
        public long SupplierOrderId { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal OrderedQuantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public decimal RejectedQuantity { get; set; }
        public decimal UnitCost { get; set; }
        public string SupplierCode { get; set; }

        public decimal RemainingQuantity
        {
            // Subtracts both received and rejected quantities and clamps the result at zero.
            // Ordered 10, received 7 and rejected 2 give 1, while received 9 and rejected 3 give 0
            // rather than -2.
            get { return Math.Max(0, OrderedQuantity - ReceivedQuantity - RejectedQuantity); }
        }

        /// <summary>
        /// Uses the ordered quantity rather than the received quantity, so the total does not
        /// change as goods arrive.
        /// </summary>
        public decimal LineTotal { get { return OrderedQuantity * UnitCost; } }
    }

    public sealed class StockTransfer
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long SourceWarehouseId { get; set; }
        public string SourceWarehouseName { get; set; }
        public long DestinationWarehouseId { get; set; }
        public string DestinationWarehouseName { get; set; }
        public string Status { get; set; }
        public string Comment { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedByName { get; set; }
        public int ItemCount { get; set; }
        public decimal SentQuantity { get; set; }
        public decimal ReceivedQuantity { get; set; }

        /// <summary>
        /// Starts empty; ItemCount, SentQuantity and ReceivedQuantity are stored fields, not sums
        /// over this list.
        /// </summary>
        public List<StockTransferItem> Items { get; set; } = new List<StockTransferItem>();

        public string StatusDisplay
        {
            get
            {
                // Exact, case-sensitive match on Status; an unknown or null status shows the
                // cancelled label.
                return NorvaFen.Infrastructure.LocalizationService.T(
                    Status == "Draft" ? "Чернетка"
                    : Status == "InTransit" ? "У дорозі"
                    : Status == "PartiallyReceived" ? "Частково прийнято"
                    : Status == "Received" ? "Прийнято"
                    : "Скасовано");
            }
        }
    }

    public sealed class StockTransferItem
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal SentQuantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public decimal UnitCost { get; set; }

        /// <summary>
        /// Clamped at zero: sent 5 and received 3 give 2, while received 6 gives 0.
        /// </summary>
        public decimal RemainingQuantity { get { return Math.Max(0, SentQuantity - ReceivedQuantity); } }
    }
}
