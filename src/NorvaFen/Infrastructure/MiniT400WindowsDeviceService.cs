/*
 * Inspects Windows for USB devices whose IDs contain either of two hardware ID fragments, reports
 * each one's COM port, Plug and Play state and driver details, and can reinstall the system
 * usbser.inf driver through PnPUtil. Inspect first reads the OS version, the signed-driver records
 * and the serial ports through WMI. It then walks Win32_PnPEntity, joining each matching device to
 * its signed-driver record by device ID and to a port through FindPort. Next it reads the same IDs
 * from the registry Enum keys and merges them in, filling gaps or adding instances WMI did not
 * return. Each source catches its own exceptions into a shared error list, so one failing source
 * leaves the others' results in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class MiniT400WindowsDeviceService
    {
        /// <summary>
        /// Both IDs are matched as case-insensitive substrings by IsSupportedHardwareId and are
        /// also used directly as registry Enum subkey paths in LoadDevicesFromRegistry.
        /// </summary>
        internal const string HardwareId4101_9 = @"USB\VID_FFFF&PID_0033";
        internal const string HardwareIdLegacy = @"USB\VID_FFFF&PID_0005";

        /// <summary>
        /// Builds one snapshot and reports problems through Error instead of throwing; the order
        /// below matters because the device loop needs the signed-driver map and port list loaded
        /// first.
        /// </summary>
        public MiniT400WindowsInspection Inspect()
        {
            var result = new MiniT400WindowsInspection
            {
                InspectedAt = DateTime.Now,
                InboxUsbserInfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "usbser.inf")
            };
            result.InboxUsbserInfExists = File.Exists(result.InboxUsbserInfPath);

            var errors = new List<string>();
            LoadWindowsVersion(result, errors);
            // Keyed by full device ID, ignoring case; the map is empty when the WMI query fails,
            // so every device then gets DriverMetadataAvailable false.
            var signedByDeviceId = LoadSignedDrivers(errors);
            var ports = LoadSerialPorts(errors);

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID,Name,Status,Service,Manufacturer,ConfigManagerErrorCode,Present FROM Win32_PnPEntity"))
                using (var devices = searcher.Get())
                {
                    foreach (ManagementObject raw in devices)
                    {
                        var deviceId = Text(raw, "DeviceID");
                        // Empty IDs and IDs without either hardware ID fragment are skipped.
                        if (!IsSupportedHardwareId(deviceId)) continue;

                        SignedDriverInfo signed;
                        // When no signed-driver row exists, signed stays null, which below yields
                        // DriverMetadataAvailable false, IsDriverSigned false and null provider,
                        // INF and version.
                        signedByDeviceId.TryGetValue(deviceId, out signed);
                        var name = Text(raw, "Name");
                        var port = FindPort(deviceId, name, ports);
                        // A missing Present value defaults to true and a missing or unreadable
                        // ConfigManagerErrorCode to 0.
                        result.Devices.Add(new MiniT400WindowsDeviceInfo
                        {
                            DeviceId = deviceId,
                            FriendlyName = name,
                            PnpStatus = Text(raw, "Status"),
                            ServiceName = Text(raw, "Service"),
                            Manufacturer = Text(raw, "Manufacturer"),
                            ConfigManagerErrorCode = UInt(raw, "ConfigManagerErrorCode"),
                            Present = Bool(raw, "Present", true),
                            ComPort = port,
                            DriverMetadataAvailable = signed != null,
                            IsDriverSigned = signed != null && signed.IsSigned,
                            DriverProvider = signed?.Provider,
                            DriverInfName = signed?.InfName,
                            DriverVersion = signed?.Version
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add("Не вдалося прочитати список USB-пристроїв: " + OneLine(ex.Message));
            }

            // The registry pass runs even when the WMI device query failed, so it is the only
            // device source in that case.
            var registryDevices = new List<MiniT400WindowsDeviceInfo>();
            LoadDevicesFromRegistry(registryDevices, errors);

            foreach (var registryDevice in registryDevices)
            {
                // Registry IDs are built as hardware ID plus a backslash plus the instance key
                // name, so they merge only with WMI rows that report the same string, ignoring
                // case.
                var existing = result.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, registryDevice.DeviceId, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    result.Devices.Add(registryDevice);
                    continue;
                }

                // Merge rules: presence is ORed, while port and service only fill blanks. Registry
                // driver data overwrites the WMI values whenever a Driver value was found, so the
                // registry's signed flag, which is true only for a Microsoft usbser.inf, replaces
                // the WMI IsSigned result.
                existing.Present = existing.Present || registryDevice.Present;
                if (string.IsNullOrWhiteSpace(existing.ComPort)) existing.ComPort = registryDevice.ComPort;
                if (registryDevice.DriverMetadataAvailable)
                {
                    existing.DriverMetadataAvailable = true;
                    existing.IsDriverSigned = registryDevice.IsDriverSigned;
                    existing.DriverProvider = registryDevice.DriverProvider;
                    existing.DriverInfName = registryDevice.DriverInfName;
                    existing.DriverVersion = registryDevice.DriverVersion;
                }
                if (string.IsNullOrWhiteSpace(existing.ServiceName)) existing.ServiceName = registryDevice.ServiceName;
            }

            // Sorted by DriverReady, then present devices first, then ordinal port name, so
            // "COM10" sorts before "COM3".
            result.Devices = result.Devices.OrderByDescending(x => x.DriverReady).ThenByDescending(x => x.Present).ThenBy(x => x.ComPort, StringComparer.OrdinalIgnoreCase).ToList();
            // One DriverReady device discards every collected error; otherwise duplicates are
            // removed and the rest are joined with spaces, giving an empty string when there were
            // none.
            if (result.Devices.Any(x => x.DriverReady)) errors.Clear();
            result.Error = string.Join(" ", errors.Distinct());
            return result;
        }

        /// <summary>
        /// Re-adds and installs the system usbser.inf with pnputil /add-driver /install under the
        /// runas verb. It returns a result object for every outcome and checks that the INF and the
        /// tool exist before starting anything.
        /// </summary>
        public MiniT400DriverRepairResult RepairWithWindowsInboxDriver()
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var infPath = Path.Combine(windows, "INF", "usbser.inf");
            // Picks the Sysnative path when a 32-bit process runs on 64-bit Windows, otherwise
            // System32.
            var pnputil = ResolveNativeSystemTool(windows, "pnputil.exe");

            if (!File.Exists(infPath)) return Failure("Windows не містить системний usbser.inf. Запустіть Windows Update або відновлення системних файлів.");
            if (!File.Exists(pnputil)) return Failure("У Windows не знайдено системний PnPUtil.");

            try
            {
                // The runas verb needs UseShellExecute true, so output cannot be redirected and
                // only the exit code comes back.
                using (var process = Process.Start(new ProcessStartInfo
                {
                    FileName = pnputil,
                    Arguments = "/add-driver \"" + infPath + "\" /install",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = windows
                }))
                {
                    // Process.Start with shell execution can return null when no new process is
                    // created.
                    if (process == null) return Failure("Windows не запустив відновлення драйвера.");
                    // Waits at most 60000 ms; on timeout it tries to kill the process, ignores any
                    // kill failure, and reports Started true but Completed false.
                    if (!process.WaitForExit(60000))
                    {
                        try { process.Kill(); } catch { }
                        return new MiniT400DriverRepairResult
                        {
                            Started = true,
                            Completed = false,
                            Message = "Windows не завершив перевірку драйвера за 60 секунд. Перезавантажте ПК і повторіть пошук."
                        };
                    }
                    // A fixed 1200 ms pause comes before the result. The exit code is passed on
                    // without being checked, so a nonzero code still gives Completed true.
                    System.Threading.Thread.Sleep(1200);
                    return new MiniT400DriverRepairResult
                    {
                        Started = true,
                        Completed = true,
                        ExitCode = process.ExitCode,
                        Message = "Windows завершив повторне підключення системного usbser.inf. Майстер зараз перевірить USB-пристрій і COM-порт."
                    };
                }
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // The exception filter treats native error 1223 from the elevated launch as the
                // user declining the prompt, reported with CanceledByUser and Started false.
                return new MiniT400DriverRepairResult
                {
                    Started = false,
                    CanceledByUser = true,
                    Completed = false,
                    Message = "Запит прав адміністратора скасовано. Жодних змін не внесено."
                };
            }
            catch (Exception ex)
            {
                // Every other launch failure becomes a plain Failure whose message is flattened to
                // one line.
                return Failure("Не вдалося запустити системне відновлення драйвера: " + OneLine(ex.Message));
            }
        }

        /// <summary>
        /// Substring matching means IDs with extra fields or a trailing instance path still match.
        /// Null or whitespace gives false.
        /// </summary>
        internal static bool IsSupportedHardwareId(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return false;
            return deviceId.IndexOf(HardwareId4101_9, StringComparison.OrdinalIgnoreCase) >= 0
                || deviceId.IndexOf(HardwareIdLegacy, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string ExtractComPort(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // COMn is accepted only at the start of the text or after "(", and only when ")" or
            // the end of the text follows. So "USB Serial Device (COM7)" gives "COM7" and "com3"
            // gives "COM3", but "COM3 port" gives empty.
            var match = Regex.Match(text, @"(?:^|\()(?<port>COM\d+)(?:\)|$)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["port"].Value.ToUpperInvariant() : string.Empty;
        }

        /// <summary>
        /// True when the service is usbser or the INF is usbser.inf, and the driver is either
        /// signed or lacks metadata. For example, usbser with metadata but unsigned gives false,
        /// while usbser.inf without metadata gives true.
        /// </summary>
        internal static bool IsTrustedInboxDriver(string service, string infName, bool metadataAvailable, bool isSigned)
        {
            var inbox = string.Equals(service, "usbser", StringComparison.OrdinalIgnoreCase)
                || string.Equals(infName, "usbser.inf", StringComparison.OrdinalIgnoreCase);
            return inbox && (!metadataAvailable || isSigned);
        }

        /// <summary>
        /// Holds the fields of one Win32_PnPSignedDriver row, stored in LoadSignedDrivers' map by
        /// device ID.
        /// </summary>
        private sealed class SignedDriverInfo
        {
            public bool IsSigned { get; set; }
            public string Provider { get; set; }
            public string InfName { get; set; }
            public string Version { get; set; }
        }

        /// <summary>
        /// Holds one Win32_SerialPort row; Port comes from DeviceID and PnpDeviceId links it back
        /// to a Plug and Play device in FindPort.
        /// </summary>
        [SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "ConnectionPort is instantiated in LoadSerialPorts.")]
        private sealed class ConnectionPort
        {
            public string Port { get; set; }
            public string Name { get; set; }
            public string PnpDeviceId { get; set; }
        }

        /// <summary>
        /// Only matching device IDs are kept. A repeated ID overwrites the earlier entry through
        /// the indexer, and a missing IsSigned reads as false.
        /// </summary>
        private static Dictionary<string, SignedDriverInfo> LoadSignedDrivers(List<string> errors)
        {
            var result = new Dictionary<string, SignedDriverInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID,IsSigned,DriverProviderName,InfName,DriverVersion FROM Win32_PnPSignedDriver"))
                using (var drivers = searcher.Get())
                {
                    foreach (ManagementObject raw in drivers)
                    {
                        var deviceId = Text(raw, "DeviceID");
                        if (!IsSupportedHardwareId(deviceId)) continue;
                        result[deviceId] = new SignedDriverInfo
                        {
                            IsSigned = Bool(raw, "IsSigned", false),
                            Provider = Text(raw, "DriverProviderName"),
                            InfName = Text(raw, "InfName"),
                            Version = Text(raw, "DriverVersion")
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add("Не вдалося перевірити цифровий підпис драйвера: " + OneLine(ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Reads HKLM\SYSTEM\CurrentControlSet\Enum under each hardware ID, which also lists
        /// instances that are not currently attached; all keys are opened read-only and a missing
        /// hardware ID key is skipped.
        /// </summary>
        private static void LoadDevicesFromRegistry(ICollection<MiniT400WindowsDeviceInfo> devices, List<string> errors)
        {
            try
            {
                // Presence is judged against the port names from GetPortNames, compared
                // case-insensitively.
                var activePorts = new HashSet<string>(MiniT400ProtocolClient.GetPortNames(), StringComparer.OrdinalIgnoreCase);
                foreach (var hardwareId in new[] { HardwareId4101_9, HardwareIdLegacy })
                {
                    var keyPath = "SYSTEM\\CurrentControlSet\\Enum\\" + hardwareId;
                    using (var enumKey = Registry.LocalMachine.OpenSubKey(keyPath, false))
                    {
                        if (enumKey == null) continue;
                        foreach (var instanceName in enumKey.GetSubKeyNames())
                        {
                            using (var instance = enumKey.OpenSubKey(instanceName, false))
                            {
                                if (instance == null) continue;
                                string port;
                                using (var parameters = instance.OpenSubKey("Device Parameters", false))
                                    port = Convert.ToString(parameters?.GetValue("PortName"), CultureInfo.InvariantCulture) ?? string.Empty;
                                // The port comes from Device Parameters\PortName first, and only
                                // when that is blank is it parsed from FriendlyName with
                                // ExtractComPort.
                                if (string.IsNullOrWhiteSpace(port)) port = ExtractComPort(Convert.ToString(instance.GetValue("FriendlyName"), CultureInfo.InvariantCulture));
                                // The Driver value names a subkey under Control\Class, which
                                // supplies the provider, INF path and version; without it those
                                // three stay empty.
                                var driverClass = Convert.ToString(instance.GetValue("Driver"), CultureInfo.InvariantCulture) ?? string.Empty;
                                var provider = string.Empty;
                                var infName = string.Empty;
                                var version = string.Empty;
                                if (!string.IsNullOrWhiteSpace(driverClass))
                                {
                                    using (var driver = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\" + driverClass, false))
                                    {
                                        provider = Convert.ToString(driver?.GetValue("ProviderName"), CultureInfo.InvariantCulture) ?? string.Empty;
                                        infName = Convert.ToString(driver?.GetValue("InfPath"), CultureInfo.InvariantCulture) ?? string.Empty;
                                        version = Convert.ToString(driver?.GetValue("DriverVersion"), CultureInfo.InvariantCulture) ?? string.Empty;
                                    }
                                }
                                var problem = RegistryUInt(instance.GetValue("Problem"));
                                var service = Convert.ToString(instance.GetValue("Service"), CultureInfo.InvariantCulture) ?? string.Empty;
                                // Signed here means only that the provider is "Microsoft" and the
                                // INF is usbser.inf; no signature is read.
                                var signed = string.Equals(provider, "Microsoft", StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(infName, "usbser.inf", StringComparison.OrdinalIgnoreCase);
                                // A device counts as present when its port is currently listed or
                                // its Problem value is nonzero. A missing Problem reads as 0, so
                                // an unlisted port with no Problem gives "Disconnected".
                                var present = (!string.IsNullOrWhiteSpace(port) && activePorts.Contains(port)) || problem != 0;
                                // FriendlyName falls back to DeviceDesc and then a fixed name.
                                // DriverMetadataAvailable depends only on a Driver value existing,
                                // even if its Class key is missing.
                                devices.Add(new MiniT400WindowsDeviceInfo
                                {
                                    DeviceId = hardwareId + "\\" + instanceName,
                                    FriendlyName = instance.GetValue("FriendlyName") as string ?? instance.GetValue("DeviceDesc") as string ?? "MINI-T400ME",
                                    PnpStatus = present ? "Present" : "Disconnected",
                                    ServiceName = service,
                                    Manufacturer = instance.GetValue("Mfg") as string ?? provider,
                                    ConfigManagerErrorCode = problem,
                                    Present = present,
                                    ComPort = port,
                                    DriverMetadataAvailable = !string.IsNullOrWhiteSpace(driverClass),
                                    IsDriverSigned = signed,
                                    DriverProvider = provider,
                                    DriverInfName = infName,
                                    DriverVersion = version
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the whole scan, but devices already added stay in the
                // caller's list.
                errors.Add("Не вдалося прочитати резервні дані Plug-and-Play: " + OneLine(ex.Message));
            }
        }

        /// <summary>
        /// Lists all serial ports without filtering; FindPort does the matching. A failed query
        /// yields an empty list plus an error.
        /// </summary>
        private static List<ConnectionPort> LoadSerialPorts(List<string> errors)
        {
            var result = new List<ConnectionPort>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID,Name,PNPDeviceID FROM Win32_SerialPort"))
                using (var ports = searcher.Get())
                {
                    foreach (ManagementObject raw in ports)
                    {
                        result.Add(new ConnectionPort
                        {
                            Port = Text(raw, "DeviceID"),
                            Name = Text(raw, "Name"),
                            PnpDeviceId = Text(raw, "PNPDeviceID")
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add("Не вдалося прочитати властивості COM-портів: " + OneLine(ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Takes Caption and Version from the first Win32_OperatingSystem row and falls back to
        /// Environment.OSVersion when there is no row or the query throws. IsSupportedWindows needs
        /// a parseable version with major 10 or more, so "10.0.19045" passes and "6.3.9600" or an
        /// empty string fails.
        /// </summary>
        private static void LoadWindowsVersion(MiniT400WindowsInspection result, List<string> errors)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption,Version FROM Win32_OperatingSystem"))
                using (var systems = searcher.Get())
                {
                    var first = systems.Cast<ManagementObject>().FirstOrDefault();
                    result.WindowsName = first == null ? "Windows" : Text(first, "Caption");
                    result.WindowsVersion = first == null ? Environment.OSVersion.Version.ToString() : Text(first, "Version");
                }
            }
            catch (Exception ex)
            {
                result.WindowsName = "Windows";
                result.WindowsVersion = Environment.OSVersion.Version.ToString();
                errors.Add("Не вдалося точно визначити версію Windows: " + OneLine(ex.Message));
            }
            Version version;
            result.IsSupportedWindows = Version.TryParse(result.WindowsVersion, out version) && version.Major >= 10;
        }

        /// <summary>
        /// The friendly name is tried first. Otherwise it takes the first serial port whose
        /// PNPDeviceID equals the device ID, or is a matching ID where one ID is a prefix of the
        /// other. A port with an empty DeviceID falls back to parsing its Name, and no match gives
        /// empty.
        /// </summary>
        private static string FindPort(string deviceId, string friendlyName, IEnumerable<ConnectionPort> ports)
        {
            var fromName = ExtractComPort(friendlyName);
            if (!string.IsNullOrWhiteSpace(fromName)) return fromName;

            var serial = ports.FirstOrDefault(x =>
                string.Equals(x.PnpDeviceId, deviceId, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(x.PnpDeviceId) && IsSupportedHardwareId(x.PnpDeviceId) && (x.PnpDeviceId.StartsWith(deviceId, StringComparison.OrdinalIgnoreCase) || deviceId.StartsWith(x.PnpDeviceId, StringComparison.OrdinalIgnoreCase))));
            if (serial == null) return string.Empty;
            if (string.IsNullOrWhiteSpace(serial.Port)) return ExtractComPort(serial.Name);
            return serial.Port;
        }

        private static string ResolveNativeSystemTool(string windows, string fileName)
        {
            // A 32-bit NorvaFen process sees %windir%\System32 with file-system redirection.
            // The real 64-bit runtime is in System32, while Sysnative exposes that same
            // directory from the 32-bit process. Prefer Sysnative on 64-bit Windows.
            var sysnative = Path.Combine(windows, "Sysnative", fileName);
            // The System32 path is returned even when the file is absent;
            // RepairWithWindowsInboxDriver checks it with File.Exists.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess && File.Exists(sysnative)) return sysnative;
            return Path.Combine(windows, "System32", fileName);
        }

        /// <summary>
        /// A null value gives empty, and any exception, such as a property not in the query, also
        /// gives empty.
        /// </summary>
        private static string Text(ManagementBaseObject row, string name)
        {
            try { return Convert.ToString(row.Properties[name]?.Value, CultureInfo.InvariantCulture) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// A null value is treated as 0, and a value that cannot convert also gives 0.
        /// </summary>
        private static uint UInt(ManagementBaseObject row, string name)
        {
            try { return Convert.ToUInt32(row.Properties[name]?.Value ?? 0U, CultureInfo.InvariantCulture); }
            catch { return 0U; }
        }

        private static uint RegistryUInt(object value)
        {
            // A missing registry value gives 0, and a value Convert.ToUInt32 rejects, such as a
            // negative number, also gives 0.
            try { return Convert.ToUInt32(value ?? 0U, CultureInfo.InvariantCulture); }
            catch { return 0U; }
        }

        private static bool Bool(ManagementBaseObject row, string name, bool fallback)
        {
            try
            {
                var value = row.Properties[name]?.Value;
                // A null value or a failed conversion returns the caller's fallback, which is true
                // for Present and false for IsSigned.
                return value == null ? fallback : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Turns CR and LF into spaces so the messages joined into Error stay on one line; null
        /// becomes empty.
        /// </summary>
        private static string OneLine(string text) { return (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim(); }
        /// <summary>
        /// Used for failures where nothing was started, so Started and Completed are both false and
        /// no exit code is set.
        /// </summary>
        private static MiniT400DriverRepairResult Failure(string message) { return new MiniT400DriverRepairResult { Started = false, Completed = false, Message = message }; }
    }
}
