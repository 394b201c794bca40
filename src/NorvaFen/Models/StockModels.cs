/*
 * Holds plain read models for stock: a product's current balance with its cost, price and minimum
 * level, and one stock movement with its quantity, unit cost, reference and author.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class StockBalance
    {
        public long ProductId { get; set; }
        public string Sku { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal AverageCost { get; set; }
        public decimal RetailPrice { get; set; }
        public decimal MinimumStock { get; set; }
        /// <summary>
        /// Derived on every read rather than stored: 4 units at an average cost of 12.5 give 50.
        /// </summary>
        public decimal InventoryValue => Quantity * AverageCost;
    }

    public sealed class StockMovement
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string WarehouseName { get; set; }
        public string MovementType { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public string ReferenceType { get; set; }
        public long? ReferenceId { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
