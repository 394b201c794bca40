using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Computer ID, до якого прив'язано ключ ліцензії: SHA-256 від апаратного/системного ідентифікатора машини.
    /// Windows: UUID плати (WMI Win32_ComputerSystemProduct), інакше MachineGuid з реєстру;
    /// інакше ім'я комп'ютера. Ніколи не кидає виняток.
    /// </summary>
    public sealed class ComputerIdentityService
    {
        /// <summary>
        /// Built once per process on first use. Lazy&lt;T&gt; in its default mode also keeps
        /// concurrent first callers from reading WMI or the registry twice.
        /// </summary>
        private static readonly Lazy<string> CachedId = new Lazy<string>(BuildComputerId);

        public string GetComputerId()
        {
            return CachedId.Value;
        }

        private static string BuildComputerId()
        {
            string source = null;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // The prefix keeps the sources apart. When a read returns null the text is just
                // "uuid:" or "guid:", which Try treats as no value, so the next source is tried.
                source = Try(() => "uuid:" + ReadWmiUuid());
                if (source == null) source = Try(() => "guid:" + ReadMachineGuid());
            }
            if (source == null) source = "name:" + Environment.MachineName;

            using (var sha = new SHA256CryptoServiceProvider())
            {
                // Upper-casing makes the ID independent of the letter case a source reports. Only
                // the first 10 of 32 hash bytes are used: 20 hex digits in five groups, e.g.
                // NF-1A2B-3C4D-5E6F-7081-92A3.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source.ToUpperInvariant()));
                string hex = string.Concat(hash.Take(10).Select(b => b.ToString("X2")));
                return "NF-" + string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
            }
        }

        private static string ReadWmiUuid()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
            using (var items = searcher.Get())
            {
                foreach (ManagementObject item in items)
                {
                    string uuid = Convert.ToString(item["UUID"])?.Trim();
                    // Skips placeholder UUIDs made only of zeros, F's and dashes;
                    // FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF trims to empty.
                    if (!string.IsNullOrEmpty(uuid) && uuid.Trim('0', 'F', 'f', '-').Length > 0)
                        return uuid;
                }
            }
            return null;
        }

        private static string ReadMachineGuid()
        {
            // The 64-bit view is opened explicitly so a 32-bit process does not read the
            // redirected 32-bit view of SOFTWARE.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                return key?.GetValue("MachineGuid") as string;
        }

        /// <summary>
        /// Turns every failure, empty value or bare prefix into null so the caller can fall back;
        /// this is what keeps GetComputerId from throwing.
        /// </summary>
        private static string Try(Func<string> read)
        {
            try
            {
                string value = read()?.Trim();
                return string.IsNullOrEmpty(value) || value.EndsWith(":", StringComparison.Ordinal) ? null : value;
            }
            catch
            {
                return null;
            }
        }
    }
}
