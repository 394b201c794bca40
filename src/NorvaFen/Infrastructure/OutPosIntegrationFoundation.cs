/*
 * Handles the UI language, two small settings stores, and a client for a fiscal device's serial
 * protocol. LocalizationService loads a tab-separated pack embedded in the assembly for English or
 * Russian. It translates strings by exact lookup or by substring replacement and leaves Ukrainian
 * text untouched. LoginSettingsService and MainMenuSettingsService keep plain-text files under
 * AppPaths, and the menu store raises a static event after each save. MiniT400ProtocolClient
 * frames two-letter commands with a length and a CRC, opens the COM port on first use, and gathers
 * single or multipart replies in Execute, which every command method calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Holds process-wide language state. Until Initialize runs, the Ukrainian defaults below apply
    /// and T and Format return their input untranslated.
    /// </summary>
    public static class LocalizationService
    {
        /// <summary>
        /// Serializes Initialize calls so the language code, culture and pack are replaced
        /// together.
        /// </summary>
        private static readonly object Gate = new object();
        private static LanguagePack _pack = new LanguagePack();
        private static string _languageCode = "uk";
        private static CultureInfo _culture = CultureInfo.GetCultureInfo("uk-UA");

        /// <summary>
        /// Exact maps a whole trimmed string to its translation. Replacements holds substring
        /// pairs, which are applied one after another only when no exact entry matches.
        /// </summary>
        private sealed class LanguagePack
        {
            public readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly List<KeyValuePair<string, string>> Replacements = new List<KeyValuePair<string, string>>();
        }

        public static string CurrentLanguageCode => _languageCode;
        public static CultureInfo CurrentCulture => _culture;
        public static bool IsUkrainian => _languageCode == "uk";

        public static void Initialize(string languageCode)
        {
            lock (Gate)
            {
                // Normalize yields the code used everywhere below. The culture choice falls back
                // to uk-UA for anything other than en or ru.
                _languageCode = AppLanguageCodes.Normalize(languageCode);
                _culture = CultureInfo.GetCultureInfo(_languageCode == "en" ? "en-GB" : _languageCode == "ru" ? "ru-RU" : "uk-UA");
                // Ukrainian needs no pack because T and TryTranslate return the source unchanged
                // for it. Other languages load their embedded file, and a missing or malformed
                // file throws from here.
                _pack = IsUkrainian ? new LanguagePack() : LoadPack(_languageCode);
                // The defaults cover threads started afterwards, and the next lines set the
                // calling thread directly.
                CultureInfo.DefaultThreadCurrentCulture = _culture;
                CultureInfo.DefaultThreadCurrentUICulture = _culture;
                Thread.CurrentThread.CurrentCulture = _culture;
                // The UI culture of the calling thread changes only when a WPF Application object
                // exists.
                if (Application.Current != null)
                {
                    Thread.CurrentThread.CurrentUICulture = _culture;
                }
            }
        }

        /// <summary>
        /// Unrecognised codes fall back to the Ukrainian name, matching the culture fallback in
        /// Initialize.
        /// </summary>
        public static string LanguageNativeName(string code)
        {
            switch (AppLanguageCodes.Normalize(code))
            {
                case "en":
                    return "English";
                case "ru":
                    return "Русский";
                default:
                    return "Українська";
            }
        }

        /// <summary>
        /// Returns the source when it is null or empty, when Ukrainian is active, or when no pack
        /// entry changes it, so any literal can be wrapped safely.
        /// </summary>
        public static string T(string source)
        {
            if (string.IsNullOrEmpty(source) || IsUkrainian)
            {
                return source;
            }

            return TryTranslate(source, out var translated) ? translated : source;
        }

        /// <summary>
        /// Splits off leading and trailing whitespace, translates only the core, then puts the
        /// whitespace back. The result is true only when the final text differs from the source.
        /// For "  Abc\n", leading is 2, trailing is 1, core is 3, and only "Abc" is looked up.
        /// </summary>
        public static bool TryTranslate(string source, out string translated)
        {
            translated = source;
            if (string.IsNullOrEmpty(source) || IsUkrainian)
            {
                return false;
            }

            int leading = source.Length - source.TrimStart().Length;
            int trailing = source.Length - source.TrimEnd().Length;
            string prefix = leading > 0 ? source.Substring(0, leading) : string.Empty;
            string suffix = trailing > 0 ? source.Substring(source.Length - trailing) : string.Empty;
            int core = source.Length - leading - trailing;
            string value = core > 0 ? source.Substring(leading, core) : string.Empty;
            // An exact hit wins outright, and the replacement list is not consulted for it.
            if (_pack.Exact.TryGetValue(value, out string exact))
            {
                translated = prefix + exact + suffix;
                return !string.Equals(source, translated, StringComparison.Ordinal);
            }

            // Each replacement runs on the output of the previous one, so a later, shorter key can
            // still match text produced by an earlier pair. The keys are sorted longest first in
            // LoadPack.
            string result = value;
            bool changed = false;
            foreach (KeyValuePair<string, string> replacement in _pack.Replacements)
            {
                if (result.IndexOf(replacement.Key, StringComparison.Ordinal) >= 0)
                {
                    result = result.Replace(replacement.Key, replacement.Value);
                    changed = true;
                }
            }

            // No key occurred anywhere, so translated keeps the source value set at the top.
            if (!changed)
            {
                return false;
            }

            translated = prefix + result + suffix;
            return !string.Equals(source, translated, StringComparison.Ordinal);
        }

        /// <summary>
        /// Translates the format string before formatting with the current culture, so placeholders
        /// such as {0} must survive translation. A null args array is treated as no arguments.
        /// </summary>
        public static string Format(string source, params object[] args)
        {
            return string.Format(CurrentCulture, T(source), args ?? Array.Empty<object>());
        }

        /// <summary>
        /// Reads the ru resource for "ru" and the en resource for any other code. Each non-blank
        /// line not starting with # must be type, tab, source, tab, translation: type E adds an
        /// exact entry and type R adds a replacement. Any malformed line aborts the whole load with
        /// the resource name and a 1-based line number.
        /// </summary>
        private static LanguagePack LoadPack(string code)
        {
            var pack = new LanguagePack();
            string resourceName = code == "ru" ? "NorvaFen.Localization.ru.tsv" : "NorvaFen.Localization.en.tsv";
            using (Stream stream = typeof(LocalizationService).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Embedded localization pack is missing: " + resourceName);
                }

                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    string line;
                    int number = 0;
                    while ((line = reader.ReadLine()) != null)
                    {
                        number++;
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // The split limit of 3 lets the translation field contain further tabs.
                        // Fewer than three fields is an error.
                        var parts = line.Split(new[] { '\t' }, 3);
                        if (parts.Length != 3)
                        {
                            throw new InvalidDataException(resourceName + ": invalid line " + number + ".");
                        }

                        string type = parts[0];
                        string source = Unescape(parts[1]);
                        string translated = Unescape(parts[2]);
                        // Fields that are empty after unescaping are rejected, which also keeps
                        // empty replacement keys out of the list.
                        if (source.Length == 0 || translated.Length == 0)
                        {
                            throw new InvalidDataException(resourceName + ": empty entry at line " + number + ".");
                        }

                        if (type == "E")
                        {
                            // A repeated exact source is an error rather than being overwritten by
                            // the later line.
                            if (pack.Exact.ContainsKey(source))
                            {
                                throw new InvalidDataException(resourceName + ": duplicate exact source at line " + number + ".");
                            }
                            pack.Exact.Add(source, translated);
                        }
                        else if (type == "R")
                        {
                            pack.Replacements.Add(new KeyValuePair<string, string>(source, translated));
                        }
                        else
                        {
                            throw new InvalidDataException(resourceName + ": unknown entry type at line " + number + ".");
                        }
                    }
                }
            }

            // Longest keys first, so a phrase is replaced before any shorter key contained in it:
            // a 12-character key runs before a 5-character key that appears inside it.
            pack.Replacements.Sort((left, right) => right.Key.Length.CompareTo(left.Key.Length));
            return pack;
        }

        /// <summary>
        /// Turns the two-character sequences backslash-t, backslash-r, backslash-n and double
        /// backslash into a tab, CR, LF and a single backslash. A null value becomes an empty
        /// string.
        /// </summary>
        private static string Unescape(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\t", "\t")
                .Replace("\\r", "\r")
                .Replace("\\n", "\n")
                .Replace("\\\\", "\\");
        }
    }

    /// <summary>
    /// Remembers the last login name in a single text file.
    /// </summary>
    public sealed class LoginSettingsService
    {
        /// <summary>
        /// A missing file or any read failure gives an empty string, so the caller only ever sees a
        /// trimmed name or nothing.
        /// </summary>
        public string LoadLastLogin()
        {
            try
            {
                return File.Exists(AppPaths.LoginSettingsPath)
                    ? (File.ReadAllText(AppPaths.LoginSettingsPath, Encoding.UTF8) ?? string.Empty).Trim()
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public void SaveLastLogin(string login)
        {
            // A blank or whitespace-only name is never written, so an earlier stored login is
            // kept.
            string normalized = (login ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                // Written as UTF-8 without a byte-order mark. LoadLastLogin trims whatever it
                // reads.
                File.WriteAllText(AppPaths.LoginSettingsPath, normalized, new UTF8Encoding(false));
            }
            catch
            {
                // The last login is a convenience value and must not break successful sign-in.
            }
        }
    }

    /// <summary>
    /// Stores which main-menu entries each user sees, as key=value lines in a per-user file.
    /// </summary>
    public sealed class MainMenuSettingsService
    {
        /// <summary>
        /// Static, so subscribers hear about saves made through any instance. The argument is the
        /// user whose file was written.
        /// </summary>
        public static event Action<long> SettingsChanged;

        /// <summary>
        /// Starts from a new MainMenuSettings and overrides only keys that appear in the file and
        /// are listed in MainMenuKeys.All. Comments, unknown keys, and lines with no '=' or with
        /// '=' as the first character are skipped.
        /// </summary>
        public MainMenuSettings Load(long userId)
        {
            var settings = new MainMenuSettings();
            string path = AppPaths.MainMenuSettingsPath(userId);
            if (!File.Exists(path))
            {
                return settings;
            }

            // A read error is logged and the settings gathered so far are returned instead of
            // throwing.
            try
            {
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string trimmed = (line ?? string.Empty).Trim();
                    if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    int separator = trimmed.IndexOf('=');
                    if (separator <= 0)
                    {
                        continue;
                    }

                    string key = trimmed.Substring(0, separator).Trim();
                    string value = trimmed.Substring(separator + 1).Trim();
                    if (!MainMenuKeys.All.Contains(key, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Only "0" and "false" in any case hide an entry, while "1", "yes" or an empty
                    // value all show it. The key is passed as written in the file, whose case may
                    // differ from the entry in MainMenuKeys.All.
                    settings.SetVisible(key, value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("main-menu-settings-load", ex);
            }

            return settings;
        }

        /// <summary>
        /// Writes every known key, so the file fully describes the menu after each save. Errors
        /// propagate to the caller, and SettingsChanged fires only once the file is in place.
        /// </summary>
        public void Save(long userId, MainMenuSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            string path = AppPaths.MainMenuSettingsPath(userId);
            string tempPath = path + ".tmp";
            string[] lines = new[] { "# NorvaFen per-user main menu settings" }
                .Concat(MainMenuKeys.All.Select(key => key + "=" + (settings.IsVisible(key) ? "1" : "0")))
                .ToArray();
            // Writing a .tmp file first and then swapping it in means a failed write leaves the
            // previous settings file intact.
            File.WriteAllLines(tempPath, lines, new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead.
            if (File.Exists(path))
            {
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path);
            }

            SettingsChanged?.Invoke(userId);
        }
    }

    /// <summary>
    /// Native MINI-T400ME MF0102 serial protocol over a COM port.
    /// COM parameters are validated when the client is created.
    /// </summary>
    public sealed class MiniT400ProtocolClient : IDisposable
    {
        /// <summary>
        /// Packet identifiers used in Execute. Req carries a command and Next asks for the
        /// following part of a multipart reply, while Ack0, Ack1, Ack2, Nac0 and Nac1 are the reply
        /// types it reacts to.
        /// </summary>
        private const byte Req = 0x1B;
        private const byte Next = 0x0C;
        private const byte Ack0 = 0x06;
        private const byte Ack1 = 0x16;
        private const byte Ack2 = 0x1D;
        private const byte Nac0 = 0x15;
        private const byte Nac1 = 0x04;

        /// <summary>
        /// Validated once in the constructor and read again whenever Open builds a port.
        /// </summary>
        private readonly MiniT400Settings _settings;
        private System.IO.Ports.SerialPort _port;
        /// <summary>
        /// The device's text fields, product names and the signature, are encoded and decoded with
        /// code page 1251.
        /// </summary>
        private readonly Encoding _cp1251 = Encoding.GetEncoding(1251);

        public MiniT400ProtocolClient(MiniT400Settings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            MiniT400SettingsService.Validate(settings);
        }

        public static string[] GetPortNames()
        {
            return System.IO.Ports.SerialPort.GetPortNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Does nothing while the port is open. Otherwise it builds a new port with 8 data bits, no
        /// handshake and DTR and RTS low. Parity text other than Even, Odd, Mark or Space means
        /// None, and any StopBits value other than 2 means one stop bit.
        /// </summary>
        public void Open()
        {
            if (_port != null && _port.IsOpen)
            {
                return;
            }

            System.IO.Ports.Parity parity = System.IO.Ports.Parity.None;
            if (string.Equals(_settings.Parity, "Even", StringComparison.OrdinalIgnoreCase)) parity = System.IO.Ports.Parity.Even;
            else if (string.Equals(_settings.Parity, "Odd", StringComparison.OrdinalIgnoreCase)) parity = System.IO.Ports.Parity.Odd;
            else if (string.Equals(_settings.Parity, "Mark", StringComparison.OrdinalIgnoreCase)) parity = System.IO.Ports.Parity.Mark;
            else if (string.Equals(_settings.Parity, "Space", StringComparison.OrdinalIgnoreCase)) parity = System.IO.Ports.Parity.Space;

            System.IO.Ports.StopBits stopBits = _settings.StopBits == 2
                ? System.IO.Ports.StopBits.Two
                : System.IO.Ports.StopBits.One;

            _port = new System.IO.Ports.SerialPort(_settings.PortName, _settings.BaudRate, parity, 8, stopBits)
            {
                Handshake = System.IO.Ports.Handshake.None,
                ReadTimeout = _settings.ReadTimeoutMs,
                WriteTimeout = _settings.WriteTimeoutMs,
                DtrEnable = false,
                RtsEnable = false
            };
            // Clears bytes left over from earlier traffic so the first packet read belongs to the
            // next request.
            _port.Open();
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        /// <summary>
        /// Sends V0 with no data and returns the reply as text, with trailing NUL, space and
        /// line-break characters removed.
        /// </summary>
        public string GetSignature()
        {
            byte[] response = Execute("V0", Array.Empty<byte>());
            return _cp1251.GetString(response)
                .TrimEnd('\0', ' ', '\r', '\n');
        }

        /// <summary>
        /// Sends GS with one zero byte and maps fields at fixed offsets of the reply,
        /// little-endian. Replies under 27 bytes are rejected.
        /// </summary>
        public MiniT400Status GetStatus()
        {
            byte[] data = Execute("GS", new byte[] { 0x00 });
            if (data.Length < 27)
            {
                throw new InvalidDataException("MINI-T400ME повернув закороткий пакет GS: " + data.Length + " байт.");
            }

            // ReceiptOpen is true when either bit 5 or bit 6 of the first byte is set. For
            // example, flags 0xA0 gives (0xA0 >> 5) & 3 = 1, so ShiftOpen and ReceiptOpen are both
            // true and ReturnReceipt is false.
            byte flags = data[0];
            byte flags2 = data[1];
            var status = new MiniT400Status
            {
                Connected = true,
                ShiftOpen = (flags & 0x80) != 0,
                ReceiptOpen = ((flags >> 5) & 0x03) != 0,
                ReturnReceipt = (flags & 0x10) != 0,
                ShiftOver24Hours = (flags2 & 0x80) != 0,
                ShiftOver23Hours = (flags2 & 0x40) != 0,
                ThroughShiftNumber = ReadUInt32(data, 6),
                FiscalShiftNumber = ReadUInt16(data, 10),
                LastClosedReceiptNumber = ReadUInt32(data, 12),
                GoodsUsed = ReadUInt16(data, 20),
                GoodsMax = ReadUInt16(data, 22)
            };
            // The cashier number is read only from replies longer than 29 bytes; otherwise it
            // keeps its default.
            if (data.Length > 29)
            {
                status.CashierNumber = data[29];
            }
            return status;
        }

        /// <summary>
        /// GM returns a 32-bit little-endian mask. Any bytes beyond the first four are ignored.
        /// </summary>
        public uint GetMonitorErrorMask()
        {
            byte[] data = Execute("GM", Array.Empty<byte>());
            if (data.Length < 4)
            {
                throw new InvalidDataException("MINI-T400ME повернув закороткий пакет GM.");
            }

            return ReadUInt32(data, 0);
        }

        /// <summary>
        /// Requests every product in the inclusive code range and cuts the reply into 70-byte
        /// records. Each record holds the code at 0, flags at 4, department at 5, price in kopecks
        /// at 6, barcode at 10, a 48-byte name at 18 and quantity in thousandths at 66. A length
        /// that is not a multiple of 70 is rejected, and an empty reply gives an empty list.
        /// </summary>
        public List<MiniT400Product> ReadProducts(uint codeFrom = 1, uint codeTo = 999999)
        {
            if (codeFrom < 1 || codeTo > 999999 || codeFrom > codeTo)
            {
                throw new ArgumentOutOfRangeException(nameof(codeFrom));
            }

            // The request is 8 bytes: the first and the last code, each as a little-endian uint32.
            var request = new List<byte>();
            AddUInt32(request, codeFrom);
            AddUInt32(request, codeTo);
            byte[] data = Execute("57", request.ToArray());
            var result = new List<MiniT400Product>();
            const int itemSize = 70;
            if (data.Length % itemSize != 0)
            {
                throw new InvalidDataException("Відповідь бази товарів MINI-T400ME має неочікувану довжину: " + data.Length + " байт.");
            }

            for (int offset = 0; offset + itemSize <= data.Length; offset += itemSize)
            {
                string name = _cp1251.GetString(data, offset + 18, 48).TrimEnd('\0', ' ');
                result.Add(new MiniT400Product
                {
                    Code = ReadUInt32(data, offset + 0),
                    AdditionalFlags = data[offset + 4],
                    Department = data[offset + 5],
                    PriceKopecks = ReadUInt32(data, offset + 6),
                    Barcode = ReadUInt64(data, offset + 10),
                    Name = name,
                    Quantity1000 = ReadUInt32(data, offset + 66)
                });
            }
            return result;
        }

        /// <summary>
        /// Adds a product or overwrites the existing product with the same internal code.
        /// </summary>
        public void UpsertProduct(uint code, string name, decimal priceUah, ulong barcode, bool weighted, int taxGroup, int department, bool disableQuantityAccounting)
        {
            if (code < 1 || code > 999999) throw new ArgumentOutOfRangeException(nameof(code));
            if (taxGroup < 0 || taxGroup > 5) throw new ArgumentOutOfRangeException(nameof(taxGroup));
            if (department < 0 || department > 63) throw new ArgumentOutOfRangeException(nameof(department));

            // A price of 12.345 UAH becomes 1234.5 and then 1235 kopecks, rounding half away from
            // zero. Prices above 42,949,672.95 UAH throw.
            uint priceKopecks = ToKopecks32(priceUah);
            var payload = new List<byte>(70);
            AddUInt32(payload, code);
            // Flags byte: the tax group in the low three bits, 0x08 for weighted goods, 0x20 to
            // switch off quantity accounting. Tax group 2 with weighted set gives 0x0A.
            byte additionalFlags = (byte)(taxGroup & 0x07);
            if (weighted) additionalFlags |= 0x08;
            if (disableQuantityAccounting) additionalFlags |= 0x20;
            payload.Add(additionalFlags);
            payload.Add((byte)department);
            AddUInt32(payload, priceKopecks);
            // A zero barcode is replaced by the product code, so the field is never sent as zero.
            AddUInt64(payload, barcode == 0 ? code : barcode);
            // The name is cut to 48 bytes or zero-padded up to 48. Code page 1251 uses one byte
            // per character, so a cut never splits a character.
            byte[] nameRaw = _cp1251.GetBytes((name ?? string.Empty).Trim());
            byte[] nameBuffer = new byte[48];
            Buffer.BlockCopy(nameRaw, 0, nameBuffer, 0, Math.Min(48, nameRaw.Length));
            payload.AddRange(nameBuffer);
            // The trailing quantity field is always sent as 1000. That brings the payload to
            // 4+1+1+4+8+48+4 = 70 bytes, the same layout ReadProducts parses.
            AddUInt32(payload, 1000);
            Execute("30", payload.ToArray());
        }

        /// <summary>
        /// Updates the price of an existing product, keeping its other stored fields.
        /// </summary>
        public void UpdateExistingProductPrice(MiniT400Product existing, decimal priceUah)
        {
            if (existing == null) throw new ArgumentNullException(nameof(existing));
            if (existing.Code < 1 || existing.Code > 999999) throw new ArgumentOutOfRangeException(nameof(existing.Code));

            // Rebuilds the whole 70-byte record from the values read earlier, so command 30 keeps
            // the flags, department, barcode and name and changes only the price. A stored
            // quantity of zero is sent as 1.
            uint priceKopecks = ToKopecks32(priceUah);
            var payload = new List<byte>(70);
            AddUInt32(payload, existing.Code);
            payload.Add(existing.AdditionalFlags);
            payload.Add(existing.Department);
            AddUInt32(payload, priceKopecks);
            AddUInt64(payload, existing.Barcode == 0 ? existing.Code : existing.Barcode);
            byte[] nameRaw = _cp1251.GetBytes((existing.Name ?? string.Empty).Trim());
            byte[] nameBuffer = new byte[48];
            Buffer.BlockCopy(nameRaw, 0, nameBuffer, 0, Math.Min(48, nameRaw.Length));
            payload.AddRange(nameBuffer);
            AddUInt32(payload, existing.Quantity1000 == 0 ? 1u : existing.Quantity1000);
            Execute("30", payload.ToArray());
        }

        /// <summary>
        /// Cashier 1–8 and a password of up to nine digits are sent as one byte followed by a
        /// little-endian uint32.
        /// </summary>
        public void RegisterCashier(int cashierNumber, uint password)
        {
            if (cashierNumber < 1 || cashierNumber > 8) throw new ArgumentOutOfRangeException(nameof(cashierNumber));
            if (password > 999999999) throw new ArgumentOutOfRangeException(nameof(password), "Пароль касира MINI-T400ME повинен бути 0–999999999.");
            var data = new List<byte> { (byte)cashierNumber };
            AddUInt32(data, password);
            Execute("OB", data.ToArray());
        }

        /// <summary>
        /// The single data byte is 1 for a return receipt and 0 for a sale.
        /// </summary>
        public void OpenSaleReceipt(bool isReturn)
        {
            Execute("O8", new[] { (byte)(isReturn ? 1 : 0) });
        }

        public void AddSaleItem(uint code, decimal quantity, decimal priceUah)
        {
            if (code < 1 || code > 999999) throw new ArgumentOutOfRangeException(nameof(code));
            // Quantity is sent in thousandths, so 1.2345 becomes 1235. Anything that rounds to
            // zero, such as 0.0004, is refused. A negative quantity makes the decimal-to-uint
            // conversion throw OverflowException.
            uint quantity1000 = (uint)Math.Round(quantity * 1000m, 0, MidpointRounding.AwayFromZero);
            if (quantity1000 == 0) throw new InvalidOperationException("Кількість для MINI-T400ME не може бути нульовою.");
            var data = new List<byte>();
            // The data is the fixed byte 4 followed by quantity, code and price as little-endian
            // uint32 values, 13 bytes in all.
            data.Add(4);
            AddUInt32(data, quantity1000);
            AddUInt32(data, code);
            AddUInt32(data, ToKopecks32(priceUah));
            Execute("O1", data.ToArray());
        }

        /// <summary>
        /// Applies a fiscal position surcharge or discount; bit 7 of the type byte marks a discount.
        /// </summary>
        public void ApplyPositionAdjustment(decimal amountUah, bool discount)
        {
            // Zero and negative amounts send nothing to the device.
            if (amountUah <= 0m) return;
            var data = new List<byte>();
            data.Add(discount ? (byte)0x80 : (byte)0x00);
            // The amount goes out as a 5-byte little-endian kopeck value after the type byte, 6
            // bytes in all.
            AddUInt40(data, ToKopecks64(amountUah));
            Execute("O3", data.ToArray());
        }

        public void ApplyPositionDiscount(decimal amountUah)
        {
            ApplyPositionAdjustment(amountUah, true);
        }

        /// <summary>
        /// One type byte in the range 0–7, then the amount in kopecks as 5 little-endian bytes.
        /// </summary>
        public void Pay(int paymentType, decimal amountUah)
        {
            if (paymentType < 0 || paymentType > 7) throw new ArgumentOutOfRangeException(nameof(paymentType));
            var data = new List<byte> { (byte)paymentType };
            AddUInt40(data, ToKopecks64(amountUah));
            Execute("O2", data.ToArray());
        }

        public void CancelReceipt()
        {
            Execute("O4", Array.Empty<byte>());
        }

        /// <summary>
        /// The first data byte is 1 when zReport is set and 0 otherwise, followed by the password
        /// as a little-endian uint32.
        /// </summary>
        public void PrintDailyReport(bool zReport, uint reportPassword)
        {
            if (reportPassword > 999999999) throw new ArgumentOutOfRangeException(nameof(reportPassword), "Пароль X/Z-звіту MINI-T400ME повинен бути 0–999999999.");
            var data = new List<byte> { (byte)(zReport ? 1 : 0) };
            AddUInt32(data, reportPassword);
            Execute("OC", data.ToArray());
        }

        /// <summary>
        /// Opens the port if needed and sends a Req packet whose body is the two ASCII command
        /// letters followed by the data. It then reads replies until Ack0, appending each part's
        /// bytes after the echoed letters to the payload. Device refusals surface as
        /// MiniT400ProtocolException, and framing or CRC problems as InvalidDataException.
        /// </summary>
        public byte[] Execute(string command, byte[] data)
        {
            if (string.IsNullOrEmpty(command) || command.Length != 2)
            {
                throw new ArgumentException("Команда MINI-T400 має містити 2 ASCII-символи.", nameof(command));
            }

            Open();
            byte[] ascii = Encoding.ASCII.GetBytes(command);
            byte[] body = new byte[ascii.Length + (data != null ? data.Length : 0)];
            Buffer.BlockCopy(ascii, 0, body, 0, 2);
            if (data != null && data.Length > 0)
            {
                Buffer.BlockCopy(data, 0, body, 2, data.Length);
            }

            WritePacket(Req, body);
            // activeId and activeBody hold whatever was sent last, so a Nac0 during a multipart
            // reply resends the Next request rather than the original command.
            byte activeId = Req;
            byte[] activeBody = body;
            int retries = 0;
            var payload = new List<byte>();

            while (true)
            {
                Packet packet = ReadPacket();
                // Ack1 is skipped, and the loop keeps reading without sending anything.
                if (packet.Id == Ack1)
                {
                    continue;
                }

                if (packet.Id == Nac0)
                {
                    // Two resends are allowed: the first and second Nac0 trigger a resend, and the
                    // third throws with Retryable set to true.
                    if (++retries <= 2)
                    {
                        WritePacket(activeId, activeBody);
                        continue;
                    }
                    throw new MiniT400ProtocolException("MINI-T400ME тричі відхилив пакет (NAC0): " + DecodeError(packet), true);
                }

                // Any packet other than Nac0 resets the count, so each part of a multipart reply
                // gets its own two resends.
                retries = 0;
                if (packet.Id == Nac1)
                {
                    throw new MiniT400ProtocolException("MINI-T400ME відхилив команду (NAC1): " + DecodeError(packet), false);
                }
                if (packet.Id != Ack0 && packet.Id != Ack2)
                {
                    throw new MiniT400ProtocolException("Неочікуваний тип відповіді MINI-T400ME: 0x" + packet.Id.ToString("X2") + ".", false);
                }

                // A reply body shorter than two bytes skips the echo check and adds nothing to the
                // payload.
                if (packet.Body.Length >= 2)
                {
                    if (packet.Body[0] != ascii[0] || packet.Body[1] != ascii[1])
                    {
                        throw new MiniT400ProtocolException("MINI-T400ME відповів на іншу команду.", false);
                    }
                    if (packet.Body.Length > 2)
                    {
                        payload.AddRange(packet.Body.Skip(2));
                    }
                }

                // Ack0 ends the loop, while Ack2 continues below.
                if (packet.Id == Ack0)
                {
                    break;
                }

                // Multipart answer: request the next part.
                activeId = Next;
                activeBody = Array.Empty<byte>();
                WritePacket(activeId, activeBody);
            }

            return payload.ToArray();
        }

        private void WritePacket(byte id, byte[] body)
        {
            byte[] packet = BuildPacket(id, body);
            _port.Write(packet, 0, packet.Length);
        }

        /// <summary>
        /// Frame layout: id, body length as two little-endian bytes, body, then the CRC of all
        /// preceding bytes as two little-endian bytes. V0 with no data becomes 1B 02 00 56 30 plus
        /// two CRC bytes, 7 bytes in total. Bodies over 249 bytes are refused.
        /// </summary>
        internal static byte[] BuildPacket(byte id, byte[] body)
        {
            body = body ?? Array.Empty<byte>();
            if (body.Length > 249)
            {
                throw new InvalidOperationException("Пакет MINI-T400ME перевищує 249 байт даних.");
            }
            var packet = new List<byte>(3 + body.Length + 2);
            packet.Add(id);
            ushort size = (ushort)body.Length;
            packet.Add((byte)(size & 0xFF));
            packet.Add((byte)(size >> 8));
            packet.AddRange(body);
            ushort crc = ComputeCrc16(packet.ToArray(), 0, packet.Count);
            packet.Add((byte)(crc & 0xFF));
            packet.Add((byte)(crc >> 8));
            return packet.ToArray();
        }

        /// <summary>
        /// Reads id and length, then exactly that many body bytes and the two CRC bytes, and
        /// recomputes the CRC over id, both length bytes and body. A length over 249 or a CRC
        /// mismatch throws InvalidDataException rather than being answered with a resend.
        /// </summary>
        private Packet ReadPacket()
        {
            int id = ReadByteRequired();
            int sizeLow = ReadByteRequired();
            int sizeHigh = ReadByteRequired();
            int size = sizeLow | (sizeHigh << 8);
            if (size < 0 || size > 249)
            {
                throw new InvalidDataException("Некоректний SIZE у пакеті MINI-T400ME: " + size + ".");
            }

            byte[] body = ReadExact(size);
            int crcLow = ReadByteRequired();
            int crcHigh = ReadByteRequired();
            byte[] checkedBytes = new byte[3 + size];
            checkedBytes[0] = (byte)id;
            checkedBytes[1] = (byte)sizeLow;
            checkedBytes[2] = (byte)sizeHigh;
            if (size > 0)
            {
                Buffer.BlockCopy(body, 0, checkedBytes, 3, size);
            }
            ushort computed = ComputeCrc16(checkedBytes, 0, checkedBytes.Length);
            ushort received = DecodeWireCrc((byte)crcLow, (byte)crcHigh);
            if (computed != received)
            {
                throw new InvalidDataException("CRC16 відповіді MINI-T400ME не збігається.");
            }
            return new Packet { Id = (byte)id, Body = body };
        }

        internal static ushort DecodeWireCrc(byte low, byte high)
        {
            // The CRC is little-endian on the wire.
            return (ushort)(low | (high << 8));
        }

        /// <summary>
        /// SerialPort reads wait up to ReadTimeoutMs and throw TimeoutException when nothing
        /// arrives. A negative value is treated as the channel closing.
        /// </summary>
        private int ReadByteRequired()
        {
            int value = _port.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException("MINI-T400ME закрив канал під час відповіді.");
            }
            return value;
        }

        /// <summary>
        /// Loops because a single Read can return fewer bytes than requested.
        /// </summary>
        private byte[] ReadExact(int count)
        {
            byte[] result = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = _port.Read(result, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException("Неочікуваний кінець відповіді MINI-T400ME.");
                }
                offset += read;
            }
            return result;
        }

        /// <summary>
        /// Builds the message from the refused command's two letters and its code. Nac0 uses one
        /// byte, Nac1 uses a 16-bit little-endian value when at least four bytes arrived, and
        /// otherwise one byte is used.
        /// </summary>
        private static string DecodeError(Packet packet)
        {
            if (packet.Body == null || packet.Body.Length < 3)
            {
                return "без коду помилки";
            }
            string command = Encoding.ASCII.GetString(packet.Body, 0, 2);
            if (packet.Id == Nac0)
            {
                return command + ", код " + packet.Body[2];
            }
            if (packet.Body.Length >= 4)
            {
                return command + ", код " + ReadUInt16(packet.Body, 2);
            }
            return command + ", код " + packet.Body[2];
        }

        /// <summary>
        /// Bytewise CRC16 computed without a lookup table, starting from 0 with no final XOR.
        /// BuildPacket and ReadPacket both apply it over id, length and body.
        /// </summary>
        public static ushort ComputeCrc16(byte[] bytes, int offset, int count)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            // Comparing offset with Length minus count avoids the int overflow that offset plus
            // count could cause.
            if (offset < 0 || count < 0 || offset > bytes.Length - count) throw new ArgumentOutOfRangeException();
            ushort crc = 0;
            for (int end = offset + count, index = offset; index < end; index++)
            {
                crc ^= bytes[index];
                ushort table = (ushort)((crc ^ (crc << 4)) & 0xFF);
                crc = (ushort)((crc >> 8) ^ (table << 8) ^ (table << 3) ^ (table >> 4));
            }
            return crc;
        }

        private sealed class Packet
        {
            public byte Id;
            public byte[] Body;
        }

        /// <summary>
        /// uint.MaxValue kopecks is 42,949,672.95 UAH. Larger sums throw instead of wrapping.
        /// </summary>
        private static uint ToKopecks32(decimal uah)
        {
            ulong value = ToKopecks64(uah);
            if (value > uint.MaxValue) throw new OverflowException("Сума перевищує діапазон MINI-T400ME.");
            return (uint)value;
        }

        /// <summary>
        /// Negative sums are refused. Half a kopeck rounds away from zero, so 0.005 UAH becomes 1
        /// kopeck.
        /// </summary>
        private static ulong ToKopecks64(decimal uah)
        {
            if (uah < 0m) throw new ArgumentOutOfRangeException(nameof(uah));
            return (ulong)Math.Round(uah * 100m, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// All multi-byte integers on the wire are little-endian, lowest byte first, and the Read
        /// helpers below reverse the same order.
        /// </summary>
        private static void AddUInt32(List<byte> data, uint value)
        {
            data.Add((byte)(value & 0xFF));
            data.Add((byte)((value >> 8) & 0xFF));
            data.Add((byte)((value >> 16) & 0xFF));
            data.Add((byte)((value >> 24) & 0xFF));
        }

        private static void AddUInt64(List<byte> data, ulong value)
        {
            for (int shift = 0; shift < 64; shift += 8) data.Add((byte)((value >> shift) & 0xFF));
        }

        /// <summary>
        /// Five bytes cap the value at 0xFFFFFFFFFF kopecks. Larger values throw before anything is
        /// added.
        /// </summary>
        private static void AddUInt40(List<byte> data, ulong value)
        {
            if (value > 0xFFFFFFFFFF) throw new OverflowException("Сума перевищує 5-байтовий діапазон MINI-T400ME.");
            for (int shift = 0; shift < 40; shift += 8) data.Add((byte)((value >> shift) & 0xFF));
        }

        private static ushort ReadUInt16(byte[] data, int offset)
        {
            return (ushort)(data[offset] | (data[offset + 1] << 8));
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return (uint)data[offset] | ((uint)data[offset + 1] << 8) | ((uint)data[offset + 2] << 16) | ((uint)data[offset + 3] << 24);
        }

        private static ulong ReadUInt64(byte[] data, int offset)
        {
            ulong result = 0;
            for (int shift = 0; shift < 64; shift += 8)
            {
                result |= ((ulong)data[offset + shift / 8]) << shift;
            }
            return result;
        }

        /// <summary>
        /// Errors on closing are ignored so that disposal still releases the port. The field is
        /// cleared, so a later command would open a fresh port.
        /// </summary>
        public void Dispose()
        {
            if (_port == null) return;
            try { if (_port.IsOpen) _port.Close(); } catch { }
            _port.Dispose();
            _port = null;
        }
    }

    /// <summary>
    /// In Execute, Retryable is true only after three Nac0 refusals of the same packet. Nac1
    /// refusals, unexpected reply types and wrong echoes set it false.
    /// </summary>
    public sealed class MiniT400ProtocolException : IOException
    {
        public MiniT400ProtocolException(string message, bool retryable) : base(message)
        {
            Retryable = retryable;
        }

        public bool Retryable { get; }
    }
}
