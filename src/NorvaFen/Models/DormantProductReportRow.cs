/*
 * Report row for a product that has not sold recently, with its stock, price and the days since
 * its last sale.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class DormantProductReportRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public decimal StockQuantity { get; set; }
        public decimal RetailPrice { get; set; }
        public DateTime? LastSaleAt { get; set; }
        public int DaysWithoutSales { get; set; }
        /// <summary>
        /// A product that has never sold shows "Ніколи", and its day count is ignored.
        /// </summary>
        public string DaysWithoutSalesDisplay => LastSaleAt.HasValue ? DaysWithoutSales.ToString() : "Ніколи";
    }
}
