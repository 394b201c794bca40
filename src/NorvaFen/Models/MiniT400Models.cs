/*
 * Plain data holders for a MINI-T400 register link. They cover device status, stored products,
 * serial-port probe results, rows comparing local products with register products, fiscalization
 * and reconciliation outcomes, document history, Windows driver inspection and driver repair
 * results. Most are property bags with no logic. The few computed members convert kopecks to
 * hryvnias, build display text for a port probe and decide whether a Windows device counts as
 * ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models
{
    /// <summary>
    /// Snapshot of the register's state; ShiftOver23Hours and ShiftOver24Hours are independent
    /// flags filled in by whoever builds this object.
    /// </summary>
    public sealed class MiniT400Status
    {
        public bool Connected { get; set; }
        public string Signature { get; set; }
        public uint MonitorErrorMask { get; set; }
        public long ResponseTimeMs { get; set; }
        public string Message { get; set; }
        public bool ShiftOpen { get; set; }
        public bool ReceiptOpen { get; set; }
        public bool ReturnReceipt { get; set; }
        public bool ShiftOver24Hours { get; set; }
        public bool ShiftOver23Hours { get; set; }
        public uint ThroughShiftNumber { get; set; }
        public ushort FiscalShiftNumber { get; set; }
        public uint LastClosedReceiptNumber { get; set; }
        public ushort GoodsUsed { get; set; }
        public ushort GoodsMax { get; set; }
        public byte CashierNumber { get; set; }
    }

    public sealed class MiniT400Product
    {
        public uint Code { get; set; }
        public byte AdditionalFlags { get; set; }
        public byte Department { get; set; }
        public uint PriceKopecks { get; set; }
        /// <summary>
        /// Converts the integer kopeck price with decimal division, e.g. 12345 kopecks gives
        /// 123.45.
        /// </summary>
        public decimal PriceUah => PriceKopecks / 100m;
        public ulong Barcode { get; set; }
        public string Name { get; set; }
        public uint Quantity1000 { get; set; }
    }

    public sealed class MiniT400PortProbeResult
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public string Parity { get; set; }
        public int StopBits { get; set; }
        public bool Success { get; set; }
        public string Signature { get; set; }
        public uint LastReceiptNumber { get; set; }
        public long ElapsedMs { get; set; }
        public int AttemptCount { get; set; }
        public string FailureKind { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// A success line lists port, baud rate, parity/stop bits, the signature (a fixed model
        /// name when blank), the last receipt number and elapsed time. A failure line lists port,
        /// failure text, the error when present and the attempt count.
        /// </summary>
        public string Display => Success
            ? PortName + " · " + BaudRate + " бод · " + Parity + "/" + StopBits + " · " + (string.IsNullOrWhiteSpace(Signature) ? "MINI-T400ME" : Signature) +
                " · останній чек №" + LastReceiptNumber + " · " + ElapsedMs + " мс"
            : PortName + " · " + FailureText + (string.IsNullOrWhiteSpace(Error) ? string.Empty : ": " + Error) + " (спроб: " + AttemptCount + ")";

        /// <summary>
        /// Recognizes exactly three FailureKind values by case-sensitive comparison; any other
        /// value, null included, gives the generic text.
        /// </summary>
        private string FailureText =>
            FailureKind == "Busy" ? "порт зайнятий" :
            FailureKind == "Timeout" ? "немає відповіді" :
            FailureKind == "Protocol" ? "помилка протоколу" : "помилка";
    }

    /// <summary>
    /// One row pairing a local product with register data; the Rro-prefixed fields are nullable so
    /// a row can exist without any register values.
    /// </summary>
    public sealed class MiniT400SyncRow
    {
        public long? ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public decimal NorvafenPrice { get; set; }
        public string Barcode { get; set; }
        public uint? RroCode { get; set; }
        public string RroName { get; set; }
        public decimal? RroPrice { get; set; }
        public byte? RroAdditionalFlags { get; set; }
        public byte? RroDepartment { get; set; }
        public ulong? RroBarcode { get; set; }
        public uint? RroQuantity1000 { get; set; }
        public string Status { get; set; }
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// Outcome of sending a sale or return to the register; the receipt numbers before and after
    /// are nullable so either can be absent.
    /// </summary>
    public sealed class MiniT400FiscalizationResult
    {
        public long SaleId { get; set; }
        public long ReturnId { get; set; }
        public bool Success { get; set; }
        public bool NeedsReview { get; set; }
        public bool Blocked { get; set; }
        public uint? ReceiptNumberBefore { get; set; }
        public uint? ReceiptNumberAfter { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Result of checking one local document, identified by DocumentType and LocalId, against the
    /// register's current receipt number and open-receipt flag.
    /// </summary>
    public sealed class MiniT400ReconcileResult
    {
        public string DocumentType { get; set; }
        public long LocalId { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public uint CurrentReceiptNumber { get; set; }
        public bool ReceiptOpen { get; set; }
        public bool SafeToRetry { get; set; }
        public string Message { get; set; }
    }

    public sealed class MiniT400DocumentHistoryRow
    {
        public string DocumentType { get; set; }
        public long LocalId { get; set; }
        public string LocalNumber { get; set; }
        public string Status { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class MiniT400WindowsDeviceInfo
    {
        public string DeviceId { get; set; }
        public string FriendlyName { get; set; }
        public string PnpStatus { get; set; }
        public string ServiceName { get; set; }
        public string Manufacturer { get; set; }
        public uint ConfigManagerErrorCode { get; set; }
        public bool Present { get; set; }
        public string ComPort { get; set; }
        public bool DriverMetadataAvailable { get; set; }
        public bool IsDriverSigned { get; set; }
        public string DriverProvider { get; set; }
        public string DriverInfName { get; set; }
        public string DriverVersion { get; set; }

        /// <summary>
        /// True only when the device is present, its ConfigManagerErrorCode is 0, and it has a
        /// non-blank COM port. MiniT400WindowsDeviceService.IsTrustedInboxDriver must also accept
        /// its service name, INF name and signing data.
        /// </summary>
        public bool DriverReady =>
            Present
            && ConfigManagerErrorCode == 0
            && !string.IsNullOrWhiteSpace(ComPort)
            && MiniT400WindowsDeviceService.IsTrustedInboxDriver(ServiceName, DriverInfName, DriverMetadataAvailable, IsDriverSigned);
    }

    public sealed class MiniT400WindowsInspection
    {
        public DateTime InspectedAt { get; set; }
        public string WindowsName { get; set; }
        public string WindowsVersion { get; set; }
        public bool IsSupportedWindows { get; set; }
        public string InboxUsbserInfPath { get; set; }
        public bool InboxUsbserInfExists { get; set; }
        /// <summary>
        /// Starts as an empty list, so PreferredDevice returns null instead of throwing when no
        /// device was added.
        /// </summary>
        public List<MiniT400WindowsDeviceInfo> Devices { get; set; } = new List<MiniT400WindowsDeviceInfo>();
        public string Error { get; set; }

        // Devices are ordered driver-ready first, then present.
        public MiniT400WindowsDeviceInfo PreferredDevice => Devices.FirstOrDefault();
    }

    /// <summary>
    /// Outcome of a driver repair run: the process exit code plus flags for start, completion and
    /// cancellation by the user.
    /// </summary>
    public sealed class MiniT400DriverRepairResult
    {
        public bool Started { get; set; }
        public bool Completed { get; set; }
        public bool CanceledByUser { get; set; }
        public int ExitCode { get; set; }
        public string Message { get; set; }
    }
}
