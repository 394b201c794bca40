/*
 * Outcome of coordinating a local cash shift with the fiscal side, with a message and an optional
 * warning.
 */
namespace NorvaFen.Models
{
    public sealed class ShiftCoordinationResult
    {
        public bool LinkedMode { get; set; }
        public CashShift LocalShift { get; set; }
        public CheckBoxConnectionStatus FiscalStatus { get; set; }
        public string Message { get; set; }
        public string Warning { get; set; }
    }
}
