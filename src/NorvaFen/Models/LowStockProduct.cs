/*
 * Product row for a low-stock list: stock, price, last sale, creation time, quantity from the last
 * session and the threshold that decides the alert.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class LowStockProduct
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal RetailPrice { get; set; }
        public DateTime? LastSaleAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal LastSessionQuantity { get; set; }
        public decimal LowStockThreshold { get; set; }
    }
}
