/*
 * A warehouse and a write-off document holding its header data and a list of item lines.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class Warehouse
    {
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Returning Name lets controls that show items through ToString display the warehouse
        /// name.
        /// </summary>
        public override string ToString() => Name;
    }

    public sealed class WriteOffDocument
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string Reason { get; set; }
        public string Comment { get; set; }
        public string Status { get; set; }
        public decimal TotalCost { get; set; }
        public int ItemCount { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? PostedAt { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new document can take lines straight away.
        /// </summary>
        public List<WriteOffItem> Items { get; set; } = new List<WriteOffItem>();
    }
}
