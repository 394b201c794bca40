namespace NorvaFen.Infrastructure
{
    public sealed class MiniT400Settings
    {
        public bool Enabled { get; set; }
        public bool FiscalizeSales { get; set; } = true;
        /// <summary>
        /// An empty PortName means no port has been chosen yet.
        /// </summary>
        public string PortName { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 115200;
        public string Parity { get; set; } = "None";
        public int StopBits { get; set; } = 1;
        /// <summary>
        /// Both timeouts are in milliseconds: 3000 is 3 seconds.
        /// </summary>
        public int ReadTimeoutMs { get; set; } = 3000;
        public int WriteTimeoutMs { get; set; } = 3000;
        public int CashierNumber { get; set; } = 1;
        public int TaxGroup { get; set; } = 1;
        public int Department { get; set; }
        public bool DisableRroQuantityAccounting { get; set; } = true;
        public bool VerifyProductWrites { get; set; }
    }

    /// <summary>
    /// Both passwords are unsigned and default to 0 when nothing sets them.
    /// </summary>
    public sealed class MiniT400Secrets
    {
        public uint CashierPassword { get; set; }
        public uint ReportPassword { get; set; }
    }
}
