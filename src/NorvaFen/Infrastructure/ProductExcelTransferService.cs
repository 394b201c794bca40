/*
 * Holds the result shapes for product export and import, and stores the four shared quick-product
 * slots as a small UTF-8 text file of SlotN=id lines. Load tolerates a missing or malformed file
 * by returning whatever slots it could read. Save normalizes its input the same way before
 * writing, so a saved file reads back to the same slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class ProductExcelExportResult
    {
        public string FilePath { get; set; }
        public int ProductCount { get; set; }
    }

    public sealed class ProductExcelImportPreview
    {
        public int DataRowCount { get; set; }
        public int ErrorCount { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        public int NewCategories { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }

    public sealed class ProductExcelImportResult
    {
        public int ImportedRows { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        public string BackupFilePath { get; set; }
    }

    public sealed class QuickProductsSettingsService
    {
        /// <summary>
        /// Fixed length of the arrays returned by Load and written by Save; slot numbers in the
        /// file run from 1 to this value.
        /// </summary>
        public const int SlotCount = 4;

        public long?[] Load()
        {
            // Unfilled slots stay null, so a missing file yields four empty slots.
            var result = new long?[SlotCount];
            var path = AppPaths.QuickProductsSettingsPath;
            if (!File.Exists(path))
            {
                return result;
            }

            try
            {
                // Tracks ids already placed, so a product listed in two slots keeps only its first
                // slot and the later one stays null.
                var seen = new HashSet<long>();
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = (raw ?? string.Empty).Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var separator = line.IndexOf('=');
                    // Skips lines with no '=' and lines whose key is empty.
                    if (separator <= 0)
                    {
                        continue;
                    }

                    var key = line.Substring(0, separator).Trim();
                    // The digits after "Slot" are parsed with NumberStyles.None, so "Slot2" maps
                    // to index 1, while "Slot 2", "Slot+2" or "Slot5" are ignored.
                    if (!key.StartsWith("Slot", StringComparison.OrdinalIgnoreCase) ||
                        !int.TryParse(key.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out var slot) ||
                        slot < 1 || slot > SlotCount)
                    {
                        continue;
                    }

                    var valueText = line.Substring(separator + 1).Trim();
                    if (long.TryParse(valueText, NumberStyles.None, CultureInfo.InvariantCulture, out var productId) &&
                        productId > 0 &&
                        seen.Add(productId))
                    {
                        result[slot - 1] = productId;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is logged rather than thrown, and slots parsed before the failure
                // are still returned.
                DiagnosticsService.WriteOperationalLog("quick-products-settings-load", ex);
            }

            return result;
        }

        public void Save(IReadOnlyList<long?> productIds)
        {
            if (productIds == null)
            {
                throw new ArgumentNullException(nameof(productIds));
            }

            Directory.CreateDirectory(AppPaths.DataDirectory);

            // Input is padded or cut to SlotCount entries, and zero, negative and repeated ids
            // become null, keeping the first occurrence.
            var normalized = new long?[SlotCount];
            var seen = new HashSet<long>();
            for (var i = 0; i < SlotCount; i++)
            {
                var value = i < productIds.Count ? productIds[i] : null;
                if (value.HasValue && value.Value > 0 && seen.Add(value.Value))
                {
                    normalized[i] = value;
                }
            }

            var path = AppPaths.QuickProductsSettingsPath;
            var tempPath = path + ".tmp";
            var lines = new[]
            {
                "# NorvaFen shared quick products",
            }.Concat(Enumerable.Range(0, SlotCount).Select(index =>
                "Slot" + (index + 1).ToString(CultureInfo.InvariantCulture) + "=" +
                normalized[index]?.ToString(CultureInfo.InvariantCulture) ?? string.Empty)).ToArray();
            // The full contents go to a temporary file first, and the settings file is swapped
            // only after that write completes; an empty slot is written as a bare "SlotN=" line,
            // which Load reads back as null.
            File.WriteAllLines(tempPath, lines, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
    }
}
