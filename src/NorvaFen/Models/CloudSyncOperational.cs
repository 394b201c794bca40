/*
 * Holds the data used for cloud sync: an on/off switch with a service address, a device token kept
 * apart from the settings, one day's metrics, stock alerts, and a snapshot that bundles an
 * identity, the day's metrics and the alerts under a batch id and a UTC capture time. An
 * enrollment result reports whether a device was registered and gives a message.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class CloudSyncSettings
    {
        public bool Enabled { get; set; }
        public string ServiceUrl { get; set; } = "https://norvafen-sync-api.example";
    }

    public sealed class CloudSyncSecrets
    {
        public string DeviceToken { get; set; }
    }

    public sealed class CloudDailyMetric
    {
        /// <summary>
        /// The day is kept as a string, not a DateTime, so its format is whatever the code that
        /// fills it writes.
        /// </summary>
        public string Date { get; set; }
        public decimal SalesTotal { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal CashTotal { get; set; }
        public decimal CardTotal { get; set; }
        public decimal DebtTotal { get; set; }
        public decimal ReturnTotal { get; set; }
        public int ReceiptCount { get; set; }
        public decimal PurchaseTotal { get; set; }
        public decimal InventoryCost { get; set; }
        public decimal CustomerDebt { get; set; }
        public decimal SupplierDebt { get; set; }
        public int NegativeStockCount { get; set; }
        public int LowStockCount { get; set; }
        public int OutOfStockCount { get; set; }
    }

    public sealed class CloudStockAlert
    {
        public string ProductId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal MinQuantity { get; set; }
        public string Unit { get; set; }
        public string Risk { get; set; }
    }

    public sealed class CloudSnapshot
    {
        public string BatchId { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public NetworkIdentitySnapshot Identity { get; set; }
        public CloudDailyMetric Daily { get; set; }
        /// <summary>
        /// Starts as an empty list, so a snapshot without alerts carries an empty collection. The
        /// setter can still replace it with null.
        /// </summary>
        public List<CloudStockAlert> Alerts { get; set; } = new List<CloudStockAlert>();
    }

    public sealed class CloudEnrollmentResult
    {
        public bool Enrolled { get; set; }
        public string Message { get; set; }
    }
}
