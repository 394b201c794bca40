/*
 * A return document tied to a source sale by SaleId and SaleNumber. It carries its own lines and
 * refund payments and the same two fiscal channels as a sale: the Checkbox-style status fields and
 * the MINI-T400 fields. Both lists start empty, never null, so callers can add to them directly.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class SaleReturn
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long SaleId { get; set; }
        public string SaleNumber { get; set; }
        public long WarehouseId { get; set; }
        public long CashRegisterId { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Status { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedByName { get; set; }
        public string PaymentSummary { get; set; }
        public string FiscalStatus { get; set; }
        public string FiscalCode { get; set; }
        public string FiscalRequestId { get; set; }
        public int FiscalAttemptCount { get; set; }
        public string FiscalLastError { get; set; }
        public string MiniT400Status { get; set; }
        public long? MiniT400ReceiptNumber { get; set; }
        public string MiniT400LastError { get; set; }
        public List<SaleReturnItem> Items { get; set; } = new List<SaleReturnItem>();
        public List<ReturnPayment> Payments { get; set; } = new List<ReturnPayment>();
    }
}
