/*
 * Drives a MINI-T400ME cash register through MiniT400ProtocolClient: connection tests, serial-port
 * probing, comparing and syncing the product catalogue, fiscalizing sales and returns, reconciling
 * failed attempts, and printing X/Z reports. Each method that opens a protocol client does so
 * while holding the lease from EnterDeviceOperation, which runs on a process-wide one-slot
 * semaphore, so device conversations never overlap across service instances. A static shutdown
 * flag lets BeginShutdownQuiesceAsync refuse new device work and wait for the running operation to
 * end. Fiscalization records each document in MiniT400Repository as pending, begun, done or
 * needing review around the device commands. It compares the register's last closed receipt number
 * before and after an attempt to decide whether a failure may be retried. ProcessPendingDocuments
 * feeds queued sales and then returns through FiscalizeSale and FiscalizeReturn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class MiniT400Service
    {
        /// <summary>
        /// Static, so every MiniT400ServiceInstance shares one slot: at most one device operation
        /// runs in the process at a time, even though each instance builds its own repositories.
        /// </summary>
        private static readonly SemaphoreSlim DeviceGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Used as a boolean through Interlocked calls: 1 means shutdown is quiescing and
        /// EnterDeviceOperation refuses new work, 0 means normal operation.
        /// </summary>
        private static int _shutdownQuiescing;
        /// <summary>
        /// Raises the flag first so no new operation can start, then waits up to timeout for the
        /// gate. Getting the gate proves the running operation, if any, has released it. On timeout
        /// the flag is cleared again and false is returned, so work resumes as if nothing happened.
        /// On success the flag stays raised until CancelShutdownQuiesce clears it.
        /// </summary>
        public static async Task<bool> BeginShutdownQuiesceAsync(TimeSpan timeout)
        {
            Interlocked.Exchange(ref _shutdownQuiescing, 1);
            if (!await DeviceGate.WaitAsync(timeout).ConfigureAwait(false))
            {
                Interlocked.Exchange(ref _shutdownQuiescing, 0);
                return false;
            }
            // The gate is only used as proof that the device is idle and is handed straight back;
            // the still-raised flag, not the semaphore, keeps later operations out.
            DeviceGate.Release();
            return true;
        }
        /// <summary>
        /// Clears the flag so device operations are accepted again, for use when a shutdown started
        /// with BeginShutdownQuiesceAsync does not go ahead.
        /// </summary>
        public static void CancelShutdownQuiesce() => Interlocked.Exchange(ref _shutdownQuiescing, 0);
        /// <summary>
        /// CompareExchange with 0 for both the new and the compared value never changes the field;
        /// it serves as an atomic read of the current flag.
        /// </summary>
        private static bool IsShutdownQuiescing => Interlocked.CompareExchange(ref _shutdownQuiescing, 0, 0) != 0;
        /// <summary>
        /// Returns a lease that the caller must dispose to free the gate; every caller here does so
        /// with a using statement. The synchronous Wait has no timeout, so a caller blocks for as
        /// long as another device operation runs.
        /// </summary>
        private static IDisposable EnterDeviceOperation()
        {
            // Fast path: refuses at once when quiescing has already begun, without queuing on the
            // semaphore.
            if (IsShutdownQuiescing)
                throw new MiniT400QuiescingException();
            DeviceGate.Wait();
            // Second check covers a caller that was already blocked in Wait when quiescing
            // started. It gives the slot back so the shutdown waiter can acquire it, then refuses.
            if (IsShutdownQuiescing)
            {
                DeviceGate.Release();
                throw new MiniT400QuiescingException();
            }
            return new DeviceLease();
        }
        /// <summary>
        /// Dispose frees the gate at most once. The Interlocked.Exchange guard stops a second
        /// Dispose from calling Release again, which on a SemaphoreSlim with a maximum count of 1
        /// would throw SemaphoreFullException.
        /// </summary>
        private sealed class DeviceLease : IDisposable
        {
            private int _disposed;
            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    DeviceGate.Release();
            }
        }
        /// <summary>
        /// Private type, so FiscalizeSale and FiscalizeReturn can catch the shutdown refusal on its
        /// own. Other callers see it as an ordinary InvalidOperationException carrying the shutdown
        /// message.
        /// </summary>
        private sealed class MiniT400QuiescingException : InvalidOperationException
        {
            public MiniT400QuiescingException() : base("NorvaFen завершує роботу; нові операції MINI-T400ME тимчасово не запускаються.") { }
        }
        /// <summary>
        /// Each instance creates its own settings service and repositories. No instance field holds
        /// device state; the only shared state is the static gate and the quiescing flag.
        /// </summary>
        private readonly MiniT400SettingsService _settingsService = new MiniT400SettingsService();
        private readonly ProductRepository _products = new ProductRepository();
        private readonly SaleRepository _sales = new SaleRepository();
        private readonly ReturnRepository _returns = new ReturnRepository();
        private readonly MiniT400Repository _repository = new MiniT400Repository();

        /// <summary>
        /// Throws when the integration is disabled. Otherwise it reads status, signature and
        /// monitor error mask under the device lease, and returns the status filled with all three
        /// plus a readable description of the mask.
        /// </summary>
        public MiniT400Status TestConnection()
        {
            var settings = _settingsService.Load();
            if (!settings.Enabled) throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено в налаштуваннях.");
            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
            {
                // The stopwatch spans all three device queries, so ResponseTimeMs is the total of
                // three round trips, not the time of a single command.
                var watch = Stopwatch.StartNew();
                var status = client.GetStatus();
                status.Signature = client.GetSignature();
                status.MonitorErrorMask = client.GetMonitorErrorMask();
                watch.Stop();
                status.ResponseTimeMs = watch.ElapsedMilliseconds;
                status.Message = DescribeMonitor(status.MonitorErrorMask);
                return status;
            }
        }

        /// <summary>
        /// Scans serial ports one by one and adds one result per port. A port succeeds with the
        /// first serial candidate that answers both the signature and status requests; otherwise it
        /// fails with the last candidate tried. When no system port passes the filter, the returned
        /// list is empty and the device gate is never taken.
        /// </summary>
        public List<MiniT400PortProbeResult> ProbePorts(bool exhaustive = false, IEnumerable<string> requestedPorts = null)
        {
            var baseSettings = _settingsService.Load();
            var systemPorts = MiniT400ProtocolClient.GetPortNames();
            // Normalizes the requested names: blanks are dropped, the rest trimmed and
            // case-insensitive duplicates removed. An empty result means every system port is
            // probed.
            var requested = (requestedPorts ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The configured port is probed first, then the others in case-insensitive
            // alphabetical order. Example: with COM3 configured and system ports COM10, COM1 and
            // COM3, the order is COM3, COM1, COM10.
            var ports = systemPorts
                .Where(x => requested.Length == 0 || requested.Contains(x, StringComparer.OrdinalIgnoreCase))
                .OrderBy(x => string.Equals(x, baseSettings.PortName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var results = new List<MiniT400PortProbeResult>();
            if (ports.Length == 0) return results;

            // The configured baud rate is always part of the list, even if the settings service
            // does not return it as a supported rate.
            var baudRates = new[] { baseSettings.BaudRate }.Concat(MiniT400SettingsService.GetSupportedBaudRates()).Distinct().ToArray();
            // The first profile is the configured one: parity normalized, and stop bits 2 only
            // when exactly 2 are configured, otherwise 1. Three common one-stop-bit profiles
            // follow.
            var serialProfiles = new List<ProbeSerialProfile>
            {
                new ProbeSerialProfile(MiniT400SettingsService.NormalizeParity(baseSettings.Parity), baseSettings.StopBits == 2 ? 2 : 1),
                new ProbeSerialProfile("None", 1),
                new ProbeSerialProfile("Even", 1),
                new ProbeSerialProfile("Odd", 1)
            };
            // Exhaustive mode adds every combination of five parities and one or two stop bits,
            // ten profiles, on top of the defaults.
            if (exhaustive)
            {
                foreach (var parity in new[] { "None", "Even", "Odd", "Mark", "Space" })
                    foreach (var stopBits in new[] { 1, 2 })
                        serialProfiles.Add(new ProbeSerialProfile(parity, stopBits));
            }
            // Collapses profiles that differ only in parity letter case, keeping the first of each
            // group. GroupBy yields groups in order of first appearance, so the configured profile
            // stays in front.
            serialProfiles = serialProfiles
                .GroupBy(x => x.Parity + "/" + x.StopBits, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            var candidates = BuildProbeCandidates(baseSettings, baudRates, serialProfiles);

            // The lease is held across the whole scan of all ports and candidates, so other device
            // operations wait until probing ends.
            using (EnterDeviceOperation())
            {
                foreach (var port in ports)
                {
                    bool connected = false;
                    Exception lastError = null;
                    string failureKind = "Timeout";
                    int attempts = 0;
                    // These starting values are overwritten by the finally block after each
                    // attempt. Because BuildProbeCandidates always returns at least one candidate,
                    // the indexing here cannot run on an empty list.
                    int lastBaud = candidates[candidates.Count - 1].BaudRate;
                    string lastParity = candidates[candidates.Count - 1].Parity;
                    int lastStopBits = candidates[candidates.Count - 1].StopBits;
                    long elapsedMs = 0;
                    foreach (var candidate in candidates)
                    {
                        attempts++;
                        // Each attempt gets its own copy with the port, serial framing and probe
                        // timeouts replaced. Enabled is forced on whatever the saved flag says.
                        var candidateSettings = CloneSettings(baseSettings);
                        candidateSettings.Enabled = true;
                        candidateSettings.PortName = port;
                        candidateSettings.BaudRate = candidate.BaudRate;
                        candidateSettings.Parity = candidate.Parity;
                        candidateSettings.StopBits = candidate.StopBits;
                        // Timeouts shrink as the baud rate rises; see ProbeTimeoutMs for worked
                        // values. Write uses the same value as read.
                        candidateSettings.ReadTimeoutMs = ProbeTimeoutMs(candidate.BaudRate);
                        candidateSettings.WriteTimeoutMs = candidateSettings.ReadTimeoutMs;
                        var watch = Stopwatch.StartNew();
                        bool opened = false;
                        try
                        {
                            using (var client = new MiniT400ProtocolClient(candidateSettings))
                            {
                                client.Open();
                                // Marks that Open succeeded. The IOException filter below then
                                // counts only failures during Open as a busy port; an IOException
                                // after opening falls to the general catch as Error.
                                opened = true;
                                string signature = client.GetSignature();
                                var status = client.GetStatus();
                                watch.Stop();
                                results.Add(new MiniT400PortProbeResult
                                {
                                    PortName = port,
                                    BaudRate = candidate.BaudRate,
                                    Parity = candidate.Parity,
                                    StopBits = candidate.StopBits,
                                    Success = true,
                                    Signature = signature,
                                    LastReceiptNumber = status.LastClosedReceiptNumber,
                                    ElapsedMs = watch.ElapsedMilliseconds,
                                    AttemptCount = attempts
                                });
                                connected = true;
                            }
                            // Leaves the candidate loop on the first success. The break comes
                            // after the using block, so the client is disposed before the next
                            // port.
                            break;
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            lastError = ex;
                            failureKind = "Busy";
                            break; // busy is the same on every serial profile
                        }
                        catch (IOException ex) when (!opened)
                        {
                            lastError = ex;
                            failureKind = "Busy";
                            break; // ports with an open handle are busy too
                        }
                        catch (TimeoutException ex)
                        {
                            lastError = ex;
                            // Timeouts leave the loop running, so the next candidate is still
                            // tried and the last timeout is what a failed port reports.
                            failureKind = "Timeout";
                            // a missing device returns the same answer for all
                            // bauds — but a baud mismatch would too, so keep going
                        }
                        catch (MiniT400ProtocolException ex)
                        {
                            lastError = ex;
                            // Protocol-level failures also keep the loop going; failureKind always
                            // reflects the most recent exception.
                            failureKind = "Protocol";
                        }
                        catch (InvalidDataException ex)
                        {
                            lastError = ex;
                            failureKind = "Protocol";
                        }
                        catch (Exception ex)
                        {
                            lastError = ex;
                            failureKind = "Error";
                        }
                        finally
                        {
                            // Runs for success, break and fall-through alike. elapsedMs is
                            // overwritten on each attempt, so a failed port reports only its last
                            // attempt's duration, not the total spent on that port.
                            watch.Stop();
                            lastBaud = candidate.BaudRate;
                            lastParity = candidate.Parity;
                            lastStopBits = candidate.StopBits;
                            elapsedMs = watch.ElapsedMilliseconds;
                        }
                    }
                    // A failed port still yields a row carrying the final candidate's framing and
                    // the attempt count. If no exception was captured, a fixed "device did not
                    // answer" text stands in for the error.
                    if (!connected)
                    {
                        results.Add(new MiniT400PortProbeResult
                        {
                            PortName = port,
                            BaudRate = lastBaud,
                            Parity = lastParity,
                            StopBits = lastStopBits,
                            Success = false,
                            ElapsedMs = elapsedMs,
                            AttemptCount = attempts,
                            FailureKind = failureKind,
                            Error = lastError?.Message ?? "Пристрій не відповів."
                        });
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Immutable parity and stop-bit pair used to build probe candidates.
        /// </summary>
        private sealed class ProbeSerialProfile
        {
            public ProbeSerialProfile(string parity, int stopBits)
            {
                Parity = parity;
                StopBits = stopBits;
            }
            public string Parity { get; }
            public int StopBits { get; }
        }

        /// <summary>
        /// Immutable baud, parity and stop-bit combination tried on each port by ProbePorts.
        /// </summary>
        private sealed class ProbeCandidate
        {
            public ProbeCandidate(int baudRate, string parity, int stopBits)
            {
                BaudRate = baudRate;
                Parity = parity;
                StopBits = stopBits;
            }
            public int BaudRate { get; }
            public string Parity { get; }
            public int StopBits { get; }
        }

        /// <summary>
        /// Orders candidates so the likeliest framings are tried first: the configured profile at
        /// the configured baud, then that profile at every baud, then every profile at the
        /// configured baud, then all remaining combinations. Example: configured 9600 None/1, bauds
        /// [9600, 19200] and profiles [None/1, Even/1] give 9600 None/1, 19200 None/1, 9600 Even/1,
        /// 19200 Even/1. The first add always succeeds, so the list is never empty.
        /// </summary>
        private static List<ProbeCandidate> BuildProbeCandidates(MiniT400Settings baseSettings, IEnumerable<int> baudRates, IEnumerable<ProbeSerialProfile> serialProfiles)
        {
            var result = new List<ProbeCandidate>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<int, ProbeSerialProfile> add = (baud, serial) =>
            {
                // The key joins baud, parity and stop bits, and the set compares it
                // case-insensitively, so parity spelled in a different case is not probed twice.
                string key = baud + "/" + serial.Parity + "/" + serial.StopBits;
                if (seen.Add(key)) result.Add(new ProbeCandidate(baud, serial.Parity, serial.StopBits));
            };

            var currentSerial = new ProbeSerialProfile(MiniT400SettingsService.NormalizeParity(baseSettings.Parity), baseSettings.StopBits == 2 ? 2 : 1);
            add(baseSettings.BaudRate, currentSerial);
            foreach (var baud in baudRates) add(baud, currentSerial);
            foreach (var serial in serialProfiles) add(baseSettings.BaudRate, serial);
            foreach (var serial in serialProfiles)
                foreach (var baud in baudRates)
                    add(baud, serial);
            return result;
        }

        /// <summary>
        /// Scales the probe timeout inversely with baud and clamps it between 400 and 1800 ms.
        /// Examples: 1200 baud gives ceil(541.67)+250 = 792 ms, and 2400 gives 271+250 = 521 ms. At
        /// 9600 the result is 68+250 = 318 ms, which is raised to 400. Rates below 600 are treated
        /// as 600, giving 1334 ms.
        /// </summary>
        private static int ProbeTimeoutMs(int baudRate) => Math.Max(400, Math.Min(1800, (int)Math.Ceiling(650000d / Math.Max(600, baudRate)) + 250));

        /// <summary>
        /// Reads every register product in codes 1 to 999999 under the lease, then frees the device
        /// and matches each active local product against them off-line. The rows carry a status and
        /// default selection, followed by rows for register products no local product matched.
        /// Throws when the integration is disabled.
        /// </summary>
        public List<MiniT400SyncRow> BuildProductComparison()
        {
            var settings = _settingsService.Load();
            if (!settings.Enabled) throw new InvalidOperationException("Спочатку увімкніть MINI-T400ME в налаштуваннях.");
            List<MiniT400Product> remote;
            // Only this read touches the device; all matching below runs without holding the gate.
            using (EnterDeviceOperation()) using (var client = new MiniT400ProtocolClient(settings)) remote = client.ReadProducts(1, 999999);
            // If the register reports a code twice, the first record wins.
            var remoteByCode = remote.GroupBy(x => x.Code).ToDictionary(g => g.Key, g => g.First());
            // A barcode of 0 means none and is left out. Full lists are kept so a barcode shared
            // by several register products can be recognized and skipped.
            var titleCandidatesByBarcode = remote.Where(x => x.Barcode != 0UL)
                .GroupBy(x => x.Barcode)
                .ToDictionary(g => g.Key, g => g.ToList());
            // map is keyed by local product id with the register code as value.
            // oldestRroCodeByProduct inverts it: register code to the first product id found for
            // that code. It is used to avoid claiming a code that is mapped to someone else.
            var map = _repository.GetProductMap();
            var oldestRroCodeByProduct = map.GroupBy(x => x.Value).ToDictionary(g => g.Key, g => g.First().Key);
            var matchedRroCodes = new HashSet<uint>();
            // Only active products are compared; the comparison covers at most the 20000 rows
            // SearchAdvanced returns for empty criteria.
            var products = _products.SearchAdvanced(new ProductSearchCriteria(), 20000, false).Where(x => x.IsActive).ToList();
            // Maps each parseable barcode to the distinct active products carrying it, so a
            // barcode shared by two local products is never used for matching.
            var barcodeOwners = products
                .SelectMany(product => (product.Barcodes ?? new List<string>()).Select(raw => new { Product = product, Barcode = ParseBarcode(raw) }).Where(x => x.Barcode.HasValue))
                .GroupBy(x => x.Barcode.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Product.Id).Distinct().ToList());
            var rows = new List<MiniT400SyncRow>();
            foreach (var p in products)
            {
                MiniT400Product match = null;
                uint matchedCode = 0;
                string matchReason = string.Empty;
                // An explicit mapping decides the match outright. When the mapped code is absent
                // on the register there is no fallback to code or barcode matching, and the
                // product becomes MissingInRro with the mapped code attached.
                bool explicitMappingForCode = map.TryGetValue(p.Id, out matchedCode);
                if (explicitMappingForCode)
                {
                    if (remoteByCode.TryGetValue(matchedCode, out match)) matchReason = "Map";
                    else matchReason = "MapMissing";
                }
                else
                {
                    uint numericInternalCode;
                    // Second rule: a numeric internal code matches the register card with the same
                    // code, unless the mapping table gives that code to a different product.
                    if (uint.TryParse(p.InternalCode, out numericInternalCode)
                        && (!oldestRroCodeByProduct.TryGetValue(numericInternalCode, out long owner) || owner == p.Id)
                        && remoteByCode.TryGetValue(numericInternalCode, out match))
                    {
                        matchedCode = numericInternalCode;
                        matchReason = "Code";
                    }
                    else
                    {
                        var titleCandidates = new List<MiniT400Product>();
                        foreach (var raw in p.Barcodes ?? new List<string>())
                        {
                            var value = ParseBarcode(raw);
                            // A barcode counts only when it belongs to this product alone locally
                            // and to exactly one register product.
                            if (!value.HasValue || !barcodeOwners.TryGetValue(value.Value, out var owningProducts) || owningProducts.Count != 1 || owningProducts[0] != p.Id
                                || !titleCandidatesByBarcode.TryGetValue(value.Value, out var candidatesForBarcode) || candidatesForBarcode.Count != 1)
                                continue;
                            var candidate = candidatesForBarcode[0];
                            // Skips a register card whose code is already mapped to another local
                            // product.
                            if (oldestRroCodeByProduct.TryGetValue(candidate.Code, out long codeOwner) && codeOwner != p.Id) continue;
                            if (!titleCandidates.Any(x => x.Code == candidate.Code)) titleCandidates.Add(candidate);
                        }
                        // Barcodes that lead to two or more different register codes are
                        // ambiguous, and the product stays unmatched.
                        if (titleCandidates.Count == 1)
                        {
                            match = titleCandidates[0];
                            matchedCode = match.Code;
                            matchReason = "Barcode";
                        }
                    }
                }
                if (match == null)
                {
                    // RroCode is filled only for an explicit mapping, so a later push writes to
                    // the mapped code. Otherwise it stays null and PushProducts falls back to the
                    // numeric internal code.
                    var missing = new MiniT400SyncRow
                    {
                        ProductId = p.Id,
                        InternalCode = p.InternalCode,
                        RroCode = explicitMappingForCode ? (uint?)matchedCode : null,
                        ProductName = p.Name,
                        NorvafenPrice = p.RetailPrice,
                        Barcode = p.PrimaryBarcode,
                        Status = "MissingInRro",
                        IsSelected = true
                    };
                    rows.Add(missing);
                    continue;
                }
                // Collected so the loop further down can list register products that no local
                // product claimed.
                matchedRroCodes.Add(match.Code);
                // Prices count as equal when they differ by less than 0.005.
                bool priceEqual = Math.Abs(p.RetailPrice - match.PriceUah) < 0.005m;
                bool nameEqual = NormalizeName(p.Name) == NormalizeName(match.Name);
                bool codeEqual = uint.TryParse(p.InternalCode, out var expectedCode) && expectedCode == match.Code;
                string status;
                // Status precedence, for example: a barcode match with a different code is
                // CodeDiff whatever the price. A mapped match with a different code but equal
                // price and name is Mapped. Otherwise an equal price gives Match or DataDiff
                // depending on the name, and an unequal price gives PriceDiff.
                if (!codeEqual && matchReason == "Barcode") status = "CodeDiff";
                else if (!codeEqual && matchReason == "Map" && priceEqual && nameEqual) status = "Mapped";
                else if (priceEqual) status = nameEqual ? "Match" : "DataDiff";
                else status = "PriceDiff";
                // Only rows that need a write to the register start selected. Match, Mapped and
                // DataDiff rows start unselected.
                bool selected = status == "MissingInRro" || status == "PriceDiff" || status == "CodeDiff";
                rows.Add(new MiniT400SyncRow
                {
                    ProductId = p.Id,
                    InternalCode = p.InternalCode,
                    RroCode = match.Code,
                    ProductName = p.Name,
                    NorvafenPrice = p.RetailPrice,
                    RroPrice = match.PriceUah,
                    RroName = match.Name,
                    Barcode = p.PrimaryBarcode,
                    RroAdditionalFlags = match.AdditionalFlags,
                    RroDepartment = match.Department,
                    RroBarcode = match.Barcode,
                    RroQuantity1000 = match.Quantity1000,
                    Status = status,
                    IsSelected = selected
                });
            }
            // Register-only rows have no ProductId, so PushProducts, SaveMappings and PullPrices
            // all skip them even if selected.
            foreach (var box in remote.Where(x => !matchedRroCodes.Contains(x.Code)).OrderBy(x => x.Code))
            {
                rows.Add(new MiniT400SyncRow
                {
                    RroCode = box.Code,
                    InternalCode = string.Empty,
                    RroPrice = box.PriceUah,
                    RroName = box.Name,
                    ProductName = "—",
                    Status = "OnlyRro",
                    IsSelected = false
                });
            }
            // Sorts by register code, or by numeric internal code when there is none. A
            // non-numeric code becomes int.MaxValue, cast to 2147483647, which places it after
            // every register code up to 999999. Ties are broken by product name.
            return rows.OrderBy(x => x.RroCode ?? (uint)ParseCode(x.InternalCode)).ThenBy(x => x.ProductName).ToList();
        }

        /// <summary>
        /// Writes each selected row's product to the register and returns how many were written.
        /// The first failure is logged and rethrown, stopping the run. Products written before it
        /// stay written and mapped.
        /// </summary>
        public int PushProducts(IEnumerable<MiniT400SyncRow> rows, long userId)
        {
            var settings = _settingsService.Load();
            var selected = (rows ?? Enumerable.Empty<MiniT400SyncRow>()).Where(x => x.IsSelected && x.ProductId.HasValue).ToList();
            if (selected.Count == 0) return 0;
            int written = 0;
            // Register code to product id. It is updated after each write, so if two selected rows
            // resolve to the same code in one run, the second throws before touching the register.
            var activeMappings = _repository.GetProductMap().GroupBy(x => x.Value).ToDictionary(g => g.Key, g => g.First().Key);
            using (EnterDeviceOperation()) using (var client = new MiniT400ProtocolClient(settings))
            {
                foreach (var selectedRow in selected)
                {
                    var product = _products.GetById(selectedRow.ProductId.Value);
                    // Missing or inactive products are skipped silently and not counted.
                    if (product == null || !product.IsActive) continue;
                    uint code;
                    // A register code on the row is used as is. Only codes taken from the internal
                    // code are checked against the 1 to 999999 range.
                    if (selectedRow.RroCode.HasValue)
                    {
                        code = selectedRow.RroCode.Value;
                    }
                    else if (!uint.TryParse(product.InternalCode, out code) || code < 1 || code > 999999)
                    {
                        throw new InvalidOperationException("Код товару «" + product.Name + "» не підтримується MINI-T400ME: " + product.InternalCode + ".");
                    }
                    // Checked before any device command for this row, so this product's card on
                    // the register is untouched. Earlier rows of the run are already written.
                    if (activeMappings.TryGetValue(code, out var owner) && owner != product.Id)
                        throw new InvalidOperationException("Код MINI-T400ME " + code + " уже збережено за іншим товаром NorvaFen. Спочатку виправте зіставлення кодів; запис у РРО не виконувався.");
                    // Uses the parsed primary barcode, or the code itself when there is none.
                    // Example: no valid barcode and code 42 give barcode 42.
                    ulong barcode = ToRroBarcode(product.PrimaryBarcode, code);
                    try
                    {
                        // The price-only update needs the flags, department and quantity that were
                        // read from an existing register card. Only rows built from a matched
                        // register product carry them; all other rows take the full upsert path
                        // below.
                        if (selectedRow.RroCode.HasValue
                            && selectedRow.RroAdditionalFlags.HasValue
                            && selectedRow.RroDepartment.HasValue
                            && selectedRow.RroQuantity1000.HasValue)
                        {
                            client.UpdateExistingProductPrice(new MiniT400Product
                            {
                                Code = code,
                                AdditionalFlags = selectedRow.RroAdditionalFlags.Value,
                                Department = selectedRow.RroDepartment.Value,
                                Barcode = selectedRow.RroBarcode ?? 0UL,
                                Name = selectedRow.RroName,
                                Quantity1000 = selectedRow.RroQuantity1000.Value
                            }, product.RetailPrice);
                            // The optional read-back throws InvalidDataException on a mismatch.
                            // The catch below logs it as an error and rethrows, and no mapping is
                            // stored for this row.
                            if (settings.VerifyProductWrites) VerifyProductPrice(client, code, product.RetailPrice);
                            _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "NorvaFenToRro", selectedRow.RroPrice, product.RetailPrice, "Done", "Оновлено ціну; фіскальні атрибути/відділ/назву/штрихкод/кількість РРО збережено; " + (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено; " : string.Empty) + "зіставлення коду збережено", userId);
                        }
                        else
                        {
                            client.UpsertProduct(code, product.Name, product.RetailPrice, barcode, product.IsWeighted, settings.TaxGroup, settings.Department, settings.DisableRroQuantityAccounting);
                            if (settings.VerifyProductWrites) VerifyProductPrice(client, code, product.RetailPrice);
                            _repository.LogSync(product.Id, code.ToString(CultureInfo.InvariantCulture), "NorvaFenToRro", selectedRow.RroPrice, product.RetailPrice, "Done", "Новий товар записано в MINI-T400ME з податковою групою/відділом із налаштувань; " + (settings.VerifyProductWrites ? "запис повторно зчитано й перевірено; " : string.Empty) + "зіставлення коду збережено", userId);
                        }
                        // The mapping is tagged RroCodePreserved when a row-supplied register code
                        // differs from the numeric internal code. A non-numeric internal code
                        // parses to 0, so it always counts as different. Every other case is
                        // tagged NorvaFenCode.
                        _repository.UpsertProductMap(product.Id, code, selectedRow.RroCode.HasValue && code != ParseCodeUInt(product.InternalCode) ? "RroCodePreserved" : "NorvaFenCode");
                        activeMappings[code] = product.Id;
                        written++;
                    }
                    catch (Exception ex)
                    {
                        // Error entries record the local internal code, not the resolved register
                        // code, before the exception propagates.
                        _repository.LogSync(product.Id, product.InternalCode, "NorvaFenToRro", selectedRow.RroPrice, product.RetailPrice, "Error", ex.Message, userId);
                        throw;
                    }
                }
            }
            return written;
        }


        /// <summary>
        /// Stores a code chosen by hand without any device access. The code must be 1 to 999999 and
        /// the product must exist and be active. The log entry records the current retail price as
        /// the first price and null as the second.
        /// </summary>
        public void SaveManualMapping(long productId, uint rroCode, long userId)
        {
            if (rroCode < 1 || rroCode > 999999) throw new ArgumentOutOfRangeException(nameof(rroCode));
            var product = _products.GetById(productId);
            if (product == null || !product.IsActive) throw new InvalidOperationException("Вибраний товар NorvaFen не знайдено або він неактивний.");
            _repository.UpsertProductMap(productId, rroCode, "ManualPicker");
            _repository.LogSync(productId, rroCode.ToString(CultureInfo.InvariantCulture), "CodeMap", product.RetailPrice, null, "Done", "Ручне зіставлення коду MINI-T400ME з товаром NorvaFen; внутрішній код NorvaFen не змінювався", userId);
        }
        /// <summary>
        /// Stores each selected row's product and register code pair as given, with no device
        /// access and no product lookup, and returns the count.
        /// </summary>
        public int SaveMappings(IEnumerable<MiniT400SyncRow> rows, long userId)
        {
            var selected = (rows ?? Enumerable.Empty<MiniT400SyncRow>()).Where(x => x.IsSelected && x.ProductId.HasValue && x.RroCode.HasValue).ToList();
            int saved = 0;
            foreach (var item in selected)
            {
                _repository.UpsertProductMap(item.ProductId.Value, item.RroCode.Value, "ManualSync");
                _repository.LogSync(item.ProductId.Value, item.RroCode.Value.ToString(CultureInfo.InvariantCulture), "CodeMap", item.NorvafenPrice, item.RroPrice, "Done", "Збережено зіставлення внутрішнього коду NorvaFen з існуючим кодом MINI-T400ME; сам код товару NorvaFen не змінювався", userId);
                saved++;
            }
            return saved;
        }

        /// <summary>
        /// Copies register prices into local retail prices. The price comes from the row, as read
        /// when the comparison was built; the register is not re-read here, so no device lease is
        /// taken.
        /// </summary>
        public int PullPrices(IEnumerable<MiniT400SyncRow> rows, long userId)
        {
            var selected = (rows ?? Enumerable.Empty<MiniT400SyncRow>()).Where(x => x.IsSelected && x.ProductId.HasValue && x.RroPrice.HasValue).ToList();
            int updated = 0;
            foreach (var row in selected)
            {
                var product = _products.GetById(row.ProductId.Value);
                // Products that no longer exist are skipped and not counted.
                if (product == null) continue;
                var before = product.RetailPrice;
                _products.UpdateRetailPriceFromMiniT400(product.Id, row.RroPrice.Value, userId);
                if (row.RroCode.HasValue) _repository.UpsertProductMap(product.Id, row.RroCode.Value, "RroToNorvaFen");
                // The logged code is the row's register code, else the numeric internal code, else
                // 0 when that is not numeric.
                _repository.LogSync(product.Id, (row.RroCode ?? ParseCodeUInt(product.InternalCode)).ToString(CultureInfo.InvariantCulture), "RroToNorvaFen", before, row.RroPrice.Value, "Done", "Оновлено лише роздрібну ціну; зіставлення коду РРО збережено; товар не створювався і не видалявся", userId);
                updated++;
            }
            return updated;
        }

        /// <summary>
        /// Idempotent by stored state: Done returns success and NeedsReview returns a blocked-retry
        /// result, both without touching the device. A disabled integration, or automatic
        /// fiscalization turned off without force, returns a plain result and records nothing.
        /// Otherwise a pending record is ensured before any device command, and the outcome is
        /// written back as done, safe-pending or needs-review.
        /// </summary>
        public MiniT400FiscalizationResult FiscalizeSale(long saleId, bool force = false)
        {
            var existing = _repository.GetForSale(saleId);
            if (existing != null && string.Equals(existing.Status, "Done", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { Success = true, SaleId = saleId, ReceiptNumberAfter = existing.ReceiptAfter.HasValue ? (uint?)existing.ReceiptAfter.Value : null, Message = "Чек MINI-T400ME вже був успішно закритий." };
            if (existing != null && string.Equals(existing.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { NeedsReview = true, SaleId = saleId, Message = "Попередня спроба MINI-T400ME має невизначений результат. Автоматичний повтор заблоковано, щоб не створити дубль." };
            var settings = _settingsService.Load();
            var secrets = _settingsService.LoadSecrets();
            if (!settings.Enabled || (!settings.FiscalizeSales && !force)) return new MiniT400FiscalizationResult { SaleId = saleId, Message = "Автофіскалізацію MINI-T400ME вимкнено." };
            var sale = _sales.GetById(saleId) ?? throw new InvalidOperationException("Локальний продаж не знайдено.");
            // Creating the pending record before the device is touched leaves a durable row that
            // ProcessPendingDocuments can pick up if this attempt never finishes.
            if (existing == null)
            {
                _repository.EnsureSalePending(saleId);
                existing = _repository.GetForSale(saleId);
            }
            // Sales with a Debt payment are marked NeedsReview and never sent, since
            // ToMiniPaymentType has no code for them.
            if (sale.Payments.Any(x => string.Equals(x.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)))
            {
                _repository.MarkNeedsReview(saleId, "MINI-T400ME не фіскалізує локальний тип оплати «В борг» автоматично.", null);
                return new MiniT400FiscalizationResult { SaleId = saleId, NeedsReview = true, Message = "Продаж у борг збережено локально, але його не можна автоматично передати в MINI-T400ME." };
            }
            // Declared outside the inner try so the catch can tell whether the counter was read
            // and whether a receipt had been opened.
            uint? beforeNumber = null;
            bool receiptStarted = false;
            try
            {
                using (EnterDeviceOperation())
                using (var client = new MiniT400ProtocolClient(settings))
                {
                    try
                    {
                        var status = client.GetStatus();
                        beforeNumber = status.LastClosedReceiptNumber;
                        status.MonitorErrorMask = client.GetMonitorErrorMask();
                        // The three pre-checks return Blocked before BeginSale, so the stored
                        // record stays pending and the document can be retried later.
                        if (status.MonitorErrorMask != 0)
                        {
                            return new MiniT400FiscalizationResult { SaleId = saleId, Blocked = true, ReceiptNumberBefore = beforeNumber, Message = "MINI-T400ME тимчасово не готовий до чека: " + DescribeMonitor(status.MonitorErrorMask) + " Документ лишився у стані «Очікує»." };
                        }
                        if (status.ShiftOver24Hours)
                        {
                            return new MiniT400FiscalizationResult { SaleId = saleId, Blocked = true, ReceiptNumberBefore = beforeNumber, Message = "Зміна MINI-T400ME перевищила 24 години. Спочатку виконайте Z-звіт. Документ лишився у стані «Очікує»." };
                        }
                        if (status.ReceiptOpen)
                        {
                            return new MiniT400FiscalizationResult { SaleId = saleId, Blocked = true, ReceiptNumberBefore = beforeNumber, Message = "На РРО вже відкритий чек. NorvaFen не втручається в нього; поточний документ лишився у стані «Очікує»." };
                        }
                        // The before-counter is stored before any command that could print.
                        // InspectNeedsReview later relies on this stored value to tell whether a
                        // receipt was closed.
                        _repository.BeginSale(saleId, beforeNumber);
                        client.RegisterCashier(settings.CashierNumber, secrets.CashierPassword);
                        client.OpenSaleReceipt(false);
                        receiptStarted = true;
                        foreach (var item in sale.Items)
                        {
                            uint code = _repository.ResolveRroCode(item.ProductId, item.InternalCode);
                            client.AddSaleItem(code, item.Quantity, item.UnitPrice);
                            // Corrects the gap between the register's computed line amount and the
                            // local line total; see ApplyLineDelta.
                            ApplyLineDelta(client, item.Quantity, item.UnitPrice, item.LineTotal);
                        }
                        // Payments of 0.004 or less are not sent. An unsupported payment type
                        // throws here, after the receipt was opened, so the catch attempts a
                        // cancel.
                        foreach (var payment in sale.Payments.Where(x => x.Amount > 0.004m)) client.Pay(ToMiniPaymentType(payment.PaymentType), payment.Amount);
                        var after = client.GetStatus();
                        // Success means the register reports no open receipt after payment. The
                        // receipt number recorded as done is the counter read at that moment.
                        if (after.ReceiptOpen) throw new InvalidOperationException("MINI-T400ME не закрив чек після оплати.");
                        uint afterNumber = after.LastClosedReceiptNumber;
                        _repository.MarkDone(saleId, afterNumber);
                        Log("sale-done", sale.Number + "; before=" + beforeNumber + "; after=" + afterNumber);
                        return new MiniT400FiscalizationResult { Success = true, SaleId = saleId, ReceiptNumberBefore = beforeNumber, ReceiptNumberAfter = afterNumber, Message = "MINI-T400ME: чек №" + afterNumber + " надруковано." };
                    }
                    catch (Exception ex)
                    {
                        // Cancel is tried only once a receipt was opened. Its failure is ignored
                        // because the counter check below decides the outcome.
                        if (receiptStarted)
                        {
                            try { client.CancelReceipt(); } catch { }
                        }
                        // Recovery depends on counter monotonicity: the counter only grows
                        // when a receipt is really closed. Never infer "not printed" from
                        // a port exception.
                        MiniT400Status afterStatus = null;
                        try { afterStatus = client.GetStatus(); } catch { }
                        uint? afterNumber = afterStatus?.LastClosedReceiptNumber;
                        // The only route back to pending: the before-counter is known, a fresh
                        // status was read, no receipt is open, and the counter is unchanged.
                        // Example: before 120 and now 120 return to pending. Now 121, or an
                        // unreadable status, marks NeedsReview.
                        if (beforeNumber.HasValue && afterStatus != null && !afterStatus.ReceiptOpen && afterStatus.LastClosedReceiptNumber == beforeNumber.Value)
                        {
                            string safeMessage = "Апаратний чек не був закритий; лічильник чеків не змінився. Операцію безпечно повернуто в «Очікує». Причина: " + ex.Message;
                            _repository.ReturnSaleToPendingAfterSafeFailure(saleId, safeMessage);
                            Log("sale-safe-pending", "saleId=" + saleId + "; before=" + beforeNumber + "; " + ex);
                            return new MiniT400FiscalizationResult { SaleId = saleId, Blocked = true, ReceiptNumberBefore = beforeNumber, ReceiptNumberAfter = afterNumber, Message = "Локальний продаж збережено. MINI-T400ME не підтвердив закриття чека, але лічильник чеків не змінився — документ безпечно лишився у стані «Очікує».\n\n" + ex.Message };
                        }
                        _repository.MarkNeedsReview(saleId, ex.Message, afterNumber);
                        Log("sale-needs-review", "saleId=" + saleId + "; before=" + beforeNumber + "; after=" + afterNumber + "; " + ex);
                        return new MiniT400FiscalizationResult { SaleId = saleId, NeedsReview = true, ReceiptNumberBefore = beforeNumber, ReceiptNumberAfter = afterNumber, Message = "Локальний продаж збережено, але результат MINI-T400ME треба перевірити вручну: " + ex.Message };
                    }
                }
            }
            catch (MiniT400QuiescingException)
            {
                return new MiniT400FiscalizationResult { SaleId = saleId, Message = "Локальний продаж збережено. NorvaFen уже завершує роботу, тому чек MINI-T400ME не запускався і залишився у безпечному стані «Очікує»." };
            }
        }

        /// <summary>
        /// Mirrors FiscalizeSale with these differences: the return's record must already exist and
        /// is never created here, and the FiscalizeSales flag is not consulted. The original sale
        /// must be Done. Each returned line uses the original sale line's internal code to resolve
        /// the register code, and the receipt is opened with the return flag set.
        /// </summary>
        public MiniT400FiscalizationResult FiscalizeReturn(long returnId)
        {
            var existing = _repository.GetForReturn(returnId);
            if (existing == null) throw new InvalidOperationException("Для цього повернення немає durable-запису MINI-T400ME. NorvaFen не запускає апаратне повернення заднім числом без підтвердженого локального enqueue.");
            if (string.Equals(existing.Status, "Done", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { Success = true, ReturnId = returnId, SaleId = existing.SaleId, ReceiptNumberAfter = existing.ReceiptAfter.HasValue ? (uint?)existing.ReceiptAfter.Value : null, Message = "Чек повернення MINI-T400ME вже був успішно закритий." };
            if (string.Equals(existing.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
                return new MiniT400FiscalizationResult { NeedsReview = true, ReturnId = returnId, SaleId = existing.SaleId, Message = "Попередня спроба повернення MINI-T400ME має невизначений результат. Автоматичний повтор заблоковано, щоб не створити подвійне повернення." };
            var settings = _settingsService.Load();
            var secrets = _settingsService.LoadSecrets();
            // Returns without changing the stored record, which stays pending.
            if (!settings.Enabled) return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = existing.SaleId, Message = "Інтеграцію MINI-T400ME вимкнено. Локальне повернення збережено, апаратний чек залишився в стані «Очікує»." };
            var ret = _returns.GetById(returnId) ?? throw new InvalidOperationException("Локальне повернення не знайдено.");
            var sale = _sales.GetById(ret.SaleId) ?? throw new InvalidOperationException("Початковий локальний продаж не знайдено.");
            var saleReceipt = _repository.GetForSale(ret.SaleId);
            // A return is sent only against a sale whose own receipt is recorded as Done; any
            // other state marks the return NeedsReview.
            if (saleReceipt == null || !string.Equals(saleReceipt.Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                _repository.MarkReturnNeedsReview(returnId, "Початковий продаж MINI-T400ME не має підтвердженого стану Done.", null);
                return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = ret.SaleId, NeedsReview = true, Message = "Початковий чек MINI-T400ME не підтверджений. Повернення потребує ручної перевірки." };
            }
            if (ret.Payments.Any(x => string.Equals(x.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)))
            {
                _repository.MarkReturnNeedsReview(returnId, "Тип повернення «Зменшення боргу» не може бути автоматично переданий у MINI-T400ME як готівка або картка.", null);
                return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = ret.SaleId, NeedsReview = true, Message = "Повернення проведено локально, але «Зменшення боргу» не має безпечного автоматичного еквівалента в MINI-T400ME." };
            }
            uint? beforeNumber = null;
            bool receiptStarted = false;
            try
            {
                using (EnterDeviceOperation())
                using (var client = new MiniT400ProtocolClient(settings))
                {
                    try
                    {
                        var status = client.GetStatus();
                        beforeNumber = status.LastClosedReceiptNumber;
                        status.MonitorErrorMask = client.GetMonitorErrorMask();
                        if (status.MonitorErrorMask != 0)
                        {
                            return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = ret.SaleId, Blocked = true, ReceiptNumberBefore = beforeNumber, Message = "MINI-T400ME тимчасово не готовий до повернення: " + DescribeMonitor(status.MonitorErrorMask) + " Документ лишився у стані «Очікує»." };
                        }
                        if (status.ShiftOver24Hours)
                        {
                            return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = ret.SaleId, Blocked = true, ReceiptNumberBefore = beforeNumber, Message = "Зміна MINI-T400ME перевищила 24 години. Спочатку виконайте Z-звіт. Повернення лишилося у стані «Очікує»." };
                        }
                        if (status.ReceiptOpen)
                        {
                            return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = ret.SaleId, Blocked = true, ReceiptNumberBefore = beforeNumber, Message = "На РРО вже відкритий чек. NorvaFen не втручається в нього; повернення лишилося у стані «Очікує»." };
                        }
                        _repository.BeginReturn(returnId, beforeNumber);
                        client.RegisterCashier(settings.CashierNumber, secrets.CashierPassword);
                        client.OpenSaleReceipt(true);
                        receiptStarted = true;
                        foreach (var item in ret.Items)
                        {
                            // The original line must match on both product and sale-item id; a
                            // missing one throws after the receipt was opened and goes through the
                            // recovery in the catch.
                            var originalItem = sale.Items.FirstOrDefault(x => x.ProductId == item.ProductId && x.Id == item.SaleItemId);
                            if (originalItem == null) throw new InvalidOperationException("Не знайдено початковий рядок продажу для товару «" + item.ProductName + "». Апаратне повернення зупинено до ручної перевірки.");
                            uint rroCode = _repository.ResolveRroCode(item.ProductId, originalItem.InternalCode);
                            client.AddSaleItem(rroCode, item.Quantity, item.UnitPrice);
                            ApplyLineDelta(client, item.Quantity, item.UnitPrice, item.LineTotal);
                        }
                        foreach (var payment in ret.Payments.Where(x => x.Amount > 0.004m)) client.Pay(ToMiniPaymentType(payment.PaymentType), payment.Amount);
                        var after = client.GetStatus();
                        if (after.ReceiptOpen) throw new InvalidOperationException("MINI-T400ME не закрив чек повернення після виплати.");
                        uint afterNumber = after.LastClosedReceiptNumber;
                        _repository.MarkReturnDone(returnId, afterNumber);
                        Log("return-done", ret.Number + "; returnId=" + returnId + "; before=" + beforeNumber + "; after=" + afterNumber);
                        return new MiniT400FiscalizationResult { Success = true, ReturnId = returnId, SaleId = ret.SaleId, ReceiptNumberBefore = beforeNumber, ReceiptNumberAfter = afterNumber, Message = "MINI-T400ME: чек повернення №" + afterNumber + " надруковано." };
                    }
                    catch (Exception ex)
                    {
                        if (receiptStarted)
                        {
                            try { client.CancelReceipt(); } catch { }
                        }
                        MiniT400Status afterStatus = null;
                        // Same counter rule as for sales: only an unchanged counter with no open
                        // receipt returns the document to pending.
                        try { afterStatus = client.GetStatus(); } catch { }
                        uint? afterNumber = afterStatus?.LastClosedReceiptNumber;
                        if (beforeNumber.HasValue && afterStatus != null && !afterStatus.ReceiptOpen && afterStatus.LastClosedReceiptNumber == beforeNumber.Value)
                        {
                            string safeMessage = "Апаратний чек повернення не був закритий; лічильник чеків не змінився. Операцію безпечно повернуто в «Очікує». Причина: " + ex.Message;
                            _repository.ReturnReturnToPendingAfterSafeFailure(returnId, safeMessage);
                            Log("return-safe-pending", "returnId=" + returnId + "; saleId=" + ret.SaleId + "; before=" + beforeNumber + "; " + ex);
                            return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = ret.SaleId, Blocked = true, ReceiptNumberBefore = beforeNumber, ReceiptNumberAfter = afterNumber, Message = "Повернення збережено локально. MINI-T400ME не підтвердив закриття чека, але лічильник чеків не змінився — документ безпечно лишився у стані «Очікує».\n\n" + ex.Message };
                        }
                        _repository.MarkReturnNeedsReview(returnId, ex.Message, afterNumber);
                        Log("return-needs-review", "returnId=" + returnId + "; saleId=" + ret.SaleId + "; before=" + beforeNumber + "; after=" + afterNumber + "; " + ex);
                        return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = ret.SaleId, NeedsReview = true, ReceiptNumberBefore = beforeNumber, ReceiptNumberAfter = afterNumber, Message = "Повернення збережено локально, але результат MINI-T400ME треба перевірити вручну: " + ex.Message };
                    }
                }
            }
            catch (MiniT400QuiescingException)
            {
                return new MiniT400FiscalizationResult { ReturnId = returnId, SaleId = ret.SaleId, Message = "Повернення збережено локально. NorvaFen уже завершує роботу, тому апаратний чек не запускався і залишився у безпечному стані «Очікує»." };
            }
        }

        /// <summary>
        /// Read-only reconciliation for a NeedsReview document: it compares the register's current
        /// counter with the stored before-number and changes no stored state. SafeToRetry is set
        /// only when no receipt is open and the counter has not moved; resetting is left to
        /// ResetNeedsReviewToPending.
        /// </summary>
        public MiniT400ReconcileResult InspectNeedsReview(string documentType, long localId)
        {
            // Any document type other than RETURN, in any case, is treated as a sale.
            bool isReturn = string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase);
            long? beforeNumber;
            long? afterNumber;
            string status;
            if (isReturn)
            {
                var item = _repository.GetForReturn(localId) ?? throw new InvalidOperationException("Локальний запис MINI-T400ME для повернення не знайдено.");
                beforeNumber = item.ReceiptBefore; afterNumber = item.ReceiptAfter; status = item.Status;
            }
            else
            {
                var item = _repository.GetForSale(localId) ?? throw new InvalidOperationException("Локальний запис MINI-T400ME для продажу не знайдено.");
                beforeNumber = item.ReceiptBefore; afterNumber = item.ReceiptAfter; status = item.Status;
            }
            if (!string.Equals(status, "NeedsReview", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Документ не перебуває у стані NeedsReview.");
            var settings = _settingsService.Load();
            if (!settings.Enabled) throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено. Для звірки спочатку увімкніть підключення до РРО.");
            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
            {
                var rroStatus = client.GetStatus();
                var result = new MiniT400ReconcileResult { DocumentType = isReturn ? "RETURN" : "SALE", LocalId = localId, ReceiptBefore = beforeNumber, ReceiptAfter = afterNumber, CurrentReceiptNumber = rroStatus.LastClosedReceiptNumber, ReceiptOpen = rroStatus.ReceiptOpen };
                if (rroStatus.ReceiptOpen)
                {
                    result.Message = "На MINI-T400ME зараз відкритий чек. Спочатку завершіть або скасуйте його на апараті, після чого повторіть звірку.";
                    return result;
                }
                // Without a stored before-number there is nothing to compare, so the result never
                // allows a retry.
                if (!beforeNumber.HasValue)
                {
                    result.Message = "NorvaFen не встиг зафіксувати номер останнього чека до проблемної операції. Автоматично визначити результат небезпечно — потрібна ручна звірка паперового/КСЕФ чека.";
                    return result;
                }
                if (rroStatus.LastClosedReceiptNumber == beforeNumber.Value)
                {
                    result.SafeToRetry = true;
                    result.Message = "Лічильник закритих чеків MINI-T400ME не змінився (" + beforeNumber.Value + "). Закритого фіскального чека для цієї спроби не видно; документ можна безпечно повернути в «Очікує» і надрукувати повторно.";
                    return result;
                }
                // A moved counter means some receipt closed after the attempt began. The stored
                // after-number is shown when present, and SafeToRetry stays false.
                result.Message = "До спроби NorvaFen бачив чек №" + beforeNumber.Value + ", зараз РРО показує №" + rroStatus.LastClosedReceiptNumber + (afterNumber.HasValue ? ", а локально після збою було зафіксовано №" + afterNumber.Value : string.Empty) + ". Лічильник змінився, тому автоматичний повтор заблокований. Звірте фактичний чек на РРО/КСЕФ вручну.";
                return result;
            }
        }

        /// <summary>
        /// Moves the document back to pending through the repository and writes a log line. It
        /// performs no device check itself, so callers are expected to act on a SafeToRetry result
        /// from InspectNeedsReview first.
        /// </summary>
        public void ResetNeedsReviewToPending(string documentType, long localId)
        {
            if (string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase))
                _repository.ResetReturnToPending(localId, "Ручна звірка v0.15.2: лічильник MINI-T400ME не змінився; документ повернуто в Pending для безпечного повтору.");
            else
                _repository.ResetSaleToPending(localId, "Ручна звірка v0.15.2: лічильник MINI-T400ME не змінився; документ повернуто в Pending для безпечного повтору.");
            Log("manual-reconcile-safe-retry", documentType + "; localId=" + localId);
        }

        public MiniT400RecoverySummary GetRecoverySummary() => _repository.GetRecoverySummary();

        /// <summary>
        /// The document budget is clamped to 1 to 50. Sales go first, with force set so the
        /// auto-fiscalize setting is ignored. A NeedsReview or Blocked sale ends the whole run,
        /// returns included. Example: a budget of 10 with three sales done asks for at most 7
        /// pending returns.
        /// </summary>
        public List<MiniT400FiscalizationResult> ProcessPendingDocuments(int maxDocuments = 10)
        {
            var results = new List<MiniT400FiscalizationResult>();
            int limit = Math.Max(1, Math.Min(50, maxDocuments));
            foreach (var saleId in _repository.GetPendingSaleIds(limit))
            {
                var result = FiscalizeSale(saleId, true);
                results.Add(result);
                limit--;
                // Returning here also skips the return queue, so returns never run after a blocked
                // or doubtful sale.
                if (limit <= 0 || result.NeedsReview || result.Blocked) return results;
            }
            foreach (var returnId in _repository.GetPendingReturnIds(limit))
            {
                var result = FiscalizeReturn(returnId);
                results.Add(result);
                limit--;
                // A NeedsReview or Blocked return stops the remaining returns; the results
                // gathered so far are still returned.
                if (limit <= 0 || result.NeedsReview) break;
                if (result.Blocked) break;
            }
            return results;
        }

        /// <summary>
        /// Only Cash and Card have device codes; any other type throws, including Debt, which the
        /// callers screen out beforehand.
        /// </summary>
        private static int ToMiniPaymentType(string paymentType)
        {
            if (string.Equals(paymentType, "Cash", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(paymentType, "Card", StringComparison.OrdinalIgnoreCase)) return 2;
            throw new InvalidOperationException("Непідтримуваний тип оплати MINI-T400ME: " + paymentType + ".");
        }

        /// <summary>
        /// Computes the register's line amount as quantity times unit price rounded to 2 places
        /// away from zero, then sends the absolute gap to the local line total, with the flag true
        /// when the computed amount is larger. Example: 3 × 0.333 rounds to 1.00; a line total of
        /// 0.90 sends 0.10 with true, and a line total of 1.05 sends 0.05 with false. Gaps within
        /// 0.004 send nothing.
        /// </summary>
        private static void ApplyLineDelta(MiniT400ProtocolClient client, decimal quantity, decimal unitPrice, decimal lineTotal)
        {
            decimal diff = decimal.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero) - lineTotal;
            if (diff > 0.004m) client.ApplyPositionAdjustment(diff, true);
            else if (diff < -0.004m) client.ApplyPositionAdjustment(-diff, false);
        }

        /// <summary>
        /// Prints an X or Z report. A Z report is refused while any document is pending or needs
        /// review. Both kinds are refused with an open receipt or a non-zero monitor mask. After a
        /// Z report the shift must read as closed, otherwise this throws.
        /// </summary>
        public void PrintReport(bool zReport)
        {
            var settings = _settingsService.Load();
            var secrets = _settingsService.LoadSecrets();
            if (!settings.Enabled) throw new InvalidOperationException("Інтеграцію MINI-T400ME вимкнено.");
            if (zReport)
            {
                // A Z-report must not run while pending or NeedsReview documents
                // still need attention.
                var recovery = _repository.GetRecoverySummary();
                if (recovery.PendingTotal > 0 || recovery.NeedsReviewTotal > 0)
                {
                    throw new InvalidOperationException("Z-звіт заблоковано: є незавершені документи MINI-T400ME (очікує " + recovery.PendingTotal + ", потрібна увага " + recovery.NeedsReviewTotal + "). Спочатку завершіть або звірте їх.");
                }
            }
            using (EnterDeviceOperation())
            using (var client = new MiniT400ProtocolClient(settings))
            {
                if (client.GetStatus().ReceiptOpen)
                    throw new InvalidOperationException("На MINI-T400ME відкритий чек. X/Z-звіт не запускається до його завершення або скасування.");
                uint monitorMask = client.GetMonitorErrorMask();
                if (monitorMask != 0)
                    throw new InvalidOperationException("MINI-T400ME має системну помилку: " + DescribeMonitor(monitorMask));
                client.PrintDailyReport(zReport, secrets.ReportPassword);
                if (zReport && client.GetStatus().ShiftOpen)
                    throw new InvalidOperationException("MINI-T400ME прийняв команду Z-звіту, але зміна все ще позначена відкритою. Перевірте надрукований звіт і стан РРО вручну.");
            }
        }

        /// <summary>
        /// Turns the mask into a readable list, checking bits from 512 down to 1 and adding one
        /// label per set bit. Example: mask 9 lists the paper label, then the voltage label. Bits
        /// above 512 are not checked, so a mask holding only such bits gives the prefix with an
        /// empty list.
        /// </summary>
        public static string DescribeMonitor(uint mask)
        {
            if (mask == 0) return "Системних помилок РРО не виявлено.";
            var problems = new List<string>();
            if ((mask & 512) != 0) problems.Add("SAM");
            if ((mask & 256) != 0) problems.Add("SD-карта");
            if ((mask & 128) != 0) problems.Add("фіскальна частина");
            if ((mask & 64) != 0) problems.Add("годинник");
            if ((mask & 32) != 0) problems.Add("немає індикатора клієнта");
            if ((mask & 16) != 0) problems.Add("немає живлення 3,3 В");
            if ((mask & 8) != 0) problems.Add("немає паперу");
            if ((mask & 4) != 0) problems.Add("вал термоголовки");
            if ((mask & 2) != 0) problems.Add("температура термоголовки");
            if ((mask & 1) != 0) problems.Add("напруга");
            return "Помилки РРО: " + string.Join(", ", problems) + ".";
        }

        /// <summary>
        /// Re-reads the single code range from the register. It throws InvalidDataException unless
        /// exactly one card with that code comes back and its price lies within 0.005 of the
        /// expected value.
        /// </summary>
        private static void VerifyProductPrice(MiniT400ProtocolClient client, uint code, decimal expectedPrice)
        {
            var records = client.ReadProducts(code, code);
            if (records.Count != 1 || records[0].Code != code)
                throw new InvalidDataException("MINI-T400ME не повернув щойно записану картку товару з кодом " + code + ". Запис не вважається підтвердженим.");
            if (Math.Abs(records[0].PriceUah - expectedPrice) >= 0.005m)
                throw new InvalidDataException("MINI-T400ME після запису повернув іншу ціну для коду " + code + ": очікувалось " + expectedPrice.ToString("0.00") + ", у РРО " + records[0].PriceUah.ToString("0.00") + ".");
        }
        /// <summary>
        /// Any MiniT400Settings property not listed in the initializer takes its default value in
        /// the copy.
        /// </summary>
        private static MiniT400Settings CloneSettings(MiniT400Settings source)
        {
            // Fresh copy so probing never mutates the operator's shared settings object.
            return new MiniT400Settings
            {
                Enabled = source.Enabled,
                FiscalizeSales = source.FiscalizeSales,
                PortName = source.PortName,
                BaudRate = source.BaudRate,
                Parity = source.Parity,
                StopBits = source.StopBits,
                ReadTimeoutMs = source.ReadTimeoutMs,
                WriteTimeoutMs = source.WriteTimeoutMs,
                CashierNumber = source.CashierNumber,
                TaxGroup = source.TaxGroup,
                Department = source.Department,
                DisableRroQuantityAccounting = source.DisableRroQuantityAccounting,
                VerifyProductWrites = source.VerifyProductWrites
            };
        }

        /// <summary>
        /// Returns null for blank, non-numeric, zero or over-limit input. Input is trimmed first,
        /// so " 4820000000001 " parses. The upper bound of 19 nines keeps results to at most 19
        /// digits, below ulong's 20-digit maximum.
        /// </summary>
        private static ulong? ParseBarcode(string value)
        {
            ulong result;
            if (string.IsNullOrWhiteSpace(value) || !ulong.TryParse(value.Trim(), out result) || result <= 0 || result > 9999999999999999999UL)
                return null;
            return result;
        }

        /// <summary>
        /// Falls back to the product code when the barcode text does not parse, so a card written
        /// by UpsertProduct always gets a non-zero barcode for any code from 1 up.
        /// </summary>
        private static ulong ToRroBarcode(string value, uint fallback)
        {
            var parsed = ParseBarcode(value);
            return parsed ?? fallback;
        }

        /// <summary>
        /// Non-numeric or empty input maps to int.MaxValue so that such rows sort last in
        /// BuildProductComparison.
        /// </summary>
        private static int ParseCode(string value)
        {
            int n;
            return int.TryParse(value, out n) ? n : int.MaxValue;
        }

        /// <summary>
        /// Returns 0 when the text is not a valid unsigned number. Callers rely on 0 never
        /// equalling a valid register code.
        /// </summary>
        private static uint ParseCodeUInt(string value)
        {
            uint n;
            return uint.TryParse(value, out n) ? n : 0u;
        }

        /// <summary>
        /// Makes name comparison ignore case, surrounding whitespace and trailing NUL padding.
        /// Example: "abc\0\0" becomes "ABC".
        /// </summary>
        private static string NormalizeName(string value)
        {
            return (value ?? string.Empty).Trim().TrimEnd('\0').ToUpperInvariant();
        }

        /// <summary>
        /// Appends one line per event with a local timestamp in round-trip format. Any failure is
        /// swallowed, so logging can never change the outcome of a fiscal operation.
        /// </summary>
        private static void Log(string eventName, string message)
        {
            try { File.AppendAllText(AppPaths.MiniT400LogPath, DateTime.Now.ToString("O") + " [" + eventName + "] " + message + Environment.NewLine); }
            catch { }
        }
    }
}
