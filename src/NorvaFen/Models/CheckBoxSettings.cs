/*
 * Holds the setup for the CheckBox fiscal service in three parts: the settings with their
 * defaults, the cashier credentials and keys in a separate class, and a connection status read
 * back from the service. HasOpenShift reads that status to tell whether a fiscal shift is in
 * progress.
 */
namespace NorvaFen.Models
{
    public sealed class CheckBoxSettings
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// The defaults start in the test environment with PIN-code sign-in, a 30 second timeout,
        /// automatic fiscalization off and retry of pending sales on.
        /// </summary>
        public string Environment { get; set; } = "Test";
        public string AuthMode { get; set; } = "PinCode";
        public string CashierLogin { get; set; } = string.Empty;
        public bool AutoFiscalizeSales { get; set; } = false;
        public int TimeoutSeconds { get; set; } = 30;
        public bool RetryPendingSales { get; set; } = true;
        public bool LinkCashAndFiscalShifts { get; set; }
    }

    public sealed class CheckBoxSecrets
    {
        public string CashierPassword { get; set; } = string.Empty;
        public string CashierPinCode { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public string AccessKey { get; set; } = string.Empty;
    }

    public sealed class CheckBoxConnectionStatus
    {
        public bool Connected { get; set; }
        public string Environment { get; set; }
        public string CashierId { get; set; }
        public string CashierName { get; set; }
        public string ShiftId { get; set; }
        public string ShiftStatus { get; set; }
        public string CashRegisterFiscalNumber { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// True for OPENED, CREATED or OPENING in any letter case. Null or any other value gives
        /// false.
        /// </summary>
        public bool HasOpenShift =>
            string.Equals(ShiftStatus, "OPENED", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ShiftStatus, "CREATED", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ShiftStatus, "OPENING", System.StringComparison.OrdinalIgnoreCase);
    }
}
