/*
 * A flat row for listing write-off documents in a report.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class WriteOffReportRow
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public string Number { get; set; }
        public string Reason { get; set; }
        public string Comment { get; set; }
        public decimal TotalCost { get; set; }
        public string UserName { get; set; }
    }
}
