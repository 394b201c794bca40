/*
 * Persists MINI-T400ME configuration in two stores. Plain key=value settings are read by Load and
 * written by Save. A JSON secrets object is encrypted with Windows DPAPI for the current user,
 * through LoadSecrets and SaveSecrets. Both writers fill a .tmp file first and then swap it in
 * through Replace. Load and Save both force each numeric or enumerated field into the same ranges
 * that Validate enforces, so a hand-edited file still yields in-range numbers and a known parity.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Web.Script.Serialization; using NorvaFen.Models;
namespace NorvaFen.Infrastructure
{
    public sealed class MiniT400SettingsService
    {
        /// <summary>
        /// Serializes secrets to JSON in SaveSecrets and reads them back in LoadSecrets.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Only these rates pass Validate, and Load maps any other parsed rate to 115200; for
        /// example, BaudRate=9601 loads as 115200.
        /// </summary>
        private static readonly int[] BaudRates = new[] {115200, 57600, 38400, 28800, 19200, 14400, 9600, 4800, 2400, 1200, 600};
        /// <summary>
        /// Extra entropy given to both Protect and Unprotect. The bytes must match between
        /// SaveSecrets and LoadSecrets, otherwise unprotecting throws and LoadSecrets falls back to
        /// empty secrets.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.MiniT400.v0.15");
        /// <summary>
        /// Starts from a default MiniT400Settings and overwrites only the keys it can parse. A
        /// missing file gives the defaults unchanged, and an exception while reading returns
        /// whatever was applied before it.
        /// </summary>
        public MiniT400Settings Load()
        {
            var settings = new MiniT400Settings();
            if (!File.Exists(AppPaths.MiniT400SettingsPath)) return settings;
            try
            {
                foreach (var raw in File.ReadAllLines(AppPaths.MiniT400SettingsPath))
                {
                    // Blank lines and lines starting with #, such as the header Save writes, are
                    // skipped.
                    var line = (raw ?? string.Empty).Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
                    // idx <= 0 drops lines with no '=' or with an empty key such as "=5".
                    // Splitting at the first '=' keeps any later '=' inside the value.
                    var idx = line.IndexOf('='); if (idx <= 0) continue;
                    var key = line.Substring(0, idx).Trim(); var value = line.Substring(idx + 1).Trim();
                    bool b; int i;
                    // Keys match case-insensitively, and a later duplicate overwrites an earlier
                    // one. An unparseable value leaves the field as it was, as with StopBits=abc.
                    // Out-of-range numbers are pulled into range: ReadTimeoutMs=20000 becomes
                    // 15000, CashierNumber=0 becomes 1 and StopBits=3 becomes 1.
                    if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out b)) settings.Enabled = b;
                    else if (key.Equals("FiscalizeSales", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out b)) settings.FiscalizeSales = b;
                    else if (key.Equals("PortName", StringComparison.OrdinalIgnoreCase)) settings.PortName = value;
                    else if (key.Equals("BaudRate", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out i)) settings.BaudRate = NormalizeBaudRate(i);
                    else if (key.Equals("Parity", StringComparison.OrdinalIgnoreCase)) settings.Parity = NormalizeParity(value);
                    else if (key.Equals("StopBits", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out i)) settings.StopBits = i == 2 ? 2 : 1;
                    else if (key.Equals("ReadTimeoutMs", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out i)) settings.ReadTimeoutMs = Clamp(i, 500, 15000);
                    else if (key.Equals("WriteTimeoutMs", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out i)) settings.WriteTimeoutMs = Clamp(i, 500, 15000);
                    else if (key.Equals("CashierNumber", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out i)) settings.CashierNumber = Clamp(i, 1, 8);
                    else if (key.Equals("TaxGroup", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out i)) settings.TaxGroup = Clamp(i, 0, 5);
                    else if (key.Equals("Department", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out i)) settings.Department = Clamp(i, 0, 63);
                    else if (key.Equals("DisableRroQuantityAccounting", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out b)) settings.DisableRroQuantityAccounting = b;
                    else if (key.Equals("VerifyProductWrites", StringComparison.OrdinalIgnoreCase) && bool.TryParse(value, out b)) settings.VerifyProductWrites = b;
                }
            }
            catch { }
            return settings;
        }
        /// <summary>
        /// Validate runs before any file is touched, so invalid settings throw and leave the
        /// existing file as it is. Booleans are written in lowercase and parity in its normalized
        /// form, and Load parses both back to the same values.
        /// </summary>
        public void Save(MiniT400Settings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Validate(settings);
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var temp = AppPaths.MiniT400SettingsPath + ".tmp";
            File.WriteAllText(temp,
                "# NorvaFen MINI-T400ME settings. Passwords are NOT stored here." + Environment.NewLine +
                "Enabled=" + settings.Enabled.ToString().ToLowerInvariant() + Environment.NewLine +
                "FiscalizeSales=" + settings.FiscalizeSales.ToString().ToLowerInvariant() + Environment.NewLine +
                "PortName=" + (settings.PortName ?? string.Empty).Trim() + Environment.NewLine +
                "BaudRate=" + settings.BaudRate.ToString() + Environment.NewLine +
                "Parity=" + NormalizeParity(settings.Parity) + Environment.NewLine +
                "StopBits=" + ((settings.StopBits == 2) ? 2 : 1).ToString() + Environment.NewLine +
                "ReadTimeoutMs=" + Clamp(settings.ReadTimeoutMs, 500, 15000).ToString() + Environment.NewLine +
                "WriteTimeoutMs=" + Clamp(settings.WriteTimeoutMs, 500, 15000).ToString() + Environment.NewLine +
                "CashierNumber=" + Clamp(settings.CashierNumber, 1, 8).ToString() + Environment.NewLine +
                "TaxGroup=" + Clamp(settings.TaxGroup, 0, 5).ToString() + Environment.NewLine +
                "Department=" + Clamp(settings.Department, 0, 63).ToString() + Environment.NewLine +
                "DisableRroQuantityAccounting=" + settings.DisableRroQuantityAccounting.ToString().ToLowerInvariant() + Environment.NewLine +
                "VerifyProductWrites=" + settings.VerifyProductWrites.ToString().ToLowerInvariant() + Environment.NewLine, Encoding.UTF8);
            // Swapping in the fully written temp file keeps an interrupted write from leaving a
            // truncated settings file in place.
            Replace(temp, AppPaths.MiniT400SettingsPath);
        }
        /// <summary>
        /// Unprotect is bound to the current Windows user. A file written by another user, a
        /// corrupt file or bad JSON all end in the catch and return empty secrets, and a null
        /// deserialization result also becomes empty secrets.
        /// </summary>
        public MiniT400Secrets LoadSecrets()
        {
            if (!File.Exists(AppPaths.MiniT400SecretsPath)) return new MiniT400Secrets();
            try
            {
                var protectedBytes = File.ReadAllBytes(AppPaths.MiniT400SecretsPath);
                var jsonBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                // The decrypted bytes are zeroed in finally, whether or not deserialization
                // succeeds.
                try { return _json.Deserialize<MiniT400Secrets>(Encoding.UTF8.GetString(jsonBytes)) ?? new MiniT400Secrets(); }
                finally { Array.Clear(jsonBytes, 0, jsonBytes.Length); }
            }
            catch { return new MiniT400Secrets(); }
        }
        /// <summary>
        /// Beyond the null check nothing is validated. The object is serialized to JSON, protected
        /// for the current user with Entropy and written through the same temp-then-Replace step.
        /// </summary>
        public void SaveSecrets(MiniT400Secrets secrets)
        {
            if (secrets == null) throw new ArgumentNullException("secrets");
            Directory.CreateDirectory(AppPaths.SecretsDirectory);
            var bytes = Encoding.UTF8.GetBytes(_json.Serialize(secrets));
            byte[] protectedBytes = null;
            // The finally zeroes both the plaintext and the protected buffers, even when Protect
            // or the write throws.
            try {
                protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
                var temp = AppPaths.MiniT400SecretsPath + ".tmp"; File.WriteAllBytes(temp, protectedBytes); Replace(temp, AppPaths.MiniT400SecretsPath);
            } finally { Array.Clear(bytes, 0, bytes.Length); if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length); }
        }
        /// <summary>
        /// Public and static so callers can check settings before calling Save. It throws
        /// InvalidOperationException with a user-facing message for the first rule that fails.
        /// PortName is required only when Enabled is true.
        /// </summary>
        public static void Validate(MiniT400Settings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (settings.Enabled && string.IsNullOrWhiteSpace(settings.PortName)) throw new InvalidOperationException("Оберіть COM-порт MINI-T400ME.");
            if (!BaudRates.Contains(settings.BaudRate)) throw new InvalidOperationException("Оберіть швидкість MINI-T400ME зі списку підтримуваних значень (600–115200 бод).");
            if (!IsSupportedParity(settings.Parity)) throw new InvalidOperationException("Оберіть підтримуваний режим парності MINI-T400ME.");
            if (settings.StopBits != 1 && settings.StopBits != 2) throw new InvalidOperationException("Кількість стоп-бітів MINI-T400ME повинна бути 1 або 2.");
            if (settings.CashierNumber < 1 || settings.CashierNumber > 8) throw new InvalidOperationException("Номер касира MINI-T400ME повинен бути 1–8.");
            if (settings.TaxGroup < 0 || settings.TaxGroup > 5) throw new InvalidOperationException("Податкова група повинна бути 0–5 (5 — без ПДВ).");
            if (settings.Department < 0 || settings.Department > 63) throw new InvalidOperationException("Відділ MINI-T400ME повинен бути 0–63.");
        }
        /// <summary>
        /// Matches the four named modes case-insensitively and returns their canonical spelling.
        /// Anything else, including null, maps to None.
        /// </summary>
        public static string NormalizeParity(string value)
        {
            if (string.Equals(value, "Even", StringComparison.OrdinalIgnoreCase)) return "Even";
            if (string.Equals(value, "Odd", StringComparison.OrdinalIgnoreCase)) return "Odd";
            if (string.Equals(value, "Mark", StringComparison.OrdinalIgnoreCase)) return "Mark";
            if (string.Equals(value, "Space", StringComparison.OrdinalIgnoreCase)) return "Space";
            return "None";
        }

        public static int[] GetSupportedBaudRates()
        {
            // Returns a copy, so callers cannot alter the shared array that Validate and
            // NormalizeBaudRate read.
            return (int[])BaudRates.Clone();
        }

        private static int NormalizeBaudRate(int value)
        {
            return BaudRates.Contains(value) ? value : 115200;
        }

        private static bool IsSupportedParity(string value)
        {
            // Passes a value that already names a mode in any case, or a null or blank value,
            // which counts as None. For example, "odd" passes, while "Parity" fails because it
            // normalizes to None but differs from it.
            var normalized = NormalizeParity(value);
            return string.Equals(value ?? string.Empty, normalized, StringComparison.OrdinalIgnoreCase)
                || (string.IsNullOrWhiteSpace(value) && normalized == "None");
        }
        /// <summary>
        /// Clamp(20000, 500, 15000) gives 15000, and Clamp(-1, 0, 5) gives 0.
        /// </summary>
        private static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        /// <summary>
        /// File.Replace needs an existing destination, so the first write falls back to File.Move.
        /// </summary>
        private static void Replace(string temp, string destination) { if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination); }
    }
}
