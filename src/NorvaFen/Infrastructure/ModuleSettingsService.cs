/*
 * Defines the fixed list of optional modules and stores each one's on/off state in a key=value
 * text file, while ModuleRuntime caches the loaded state for the process. Load reads the file
 * leniently and Save rewrites it whole through a temporary file. Both apply NormalizeDependencies,
 * so auto-replenishment is never left on without purchase orders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class ModuleSettingsService
    {
        /// <summary>
        /// This order sets the line order of the saved file. Names and summaries go through L once,
        /// when the type initializes.
        /// </summary>
        public static readonly IReadOnlyList<ModuleDefinition> Definitions = new[]
        {
            new ModuleDefinition{Key="purchase-orders",Name=L("Замовлення постачальникам"),Summary=L("Планові замовлення, очікувані поставки, приймання через звичайну закупівлю та контроль виконання.")},
            new ModuleDefinition{Key="auto-replenishment",Name=L("Автоматичне поповнення запасів"),Summary=L("Рекомендації «що і скільки замовити» за продажами, мінімумом/максимумом і запасом у днях."),DependencyKey="purchase-orders",DependencyName=L("Замовлення постачальникам")},
            new ModuleDefinition{Key="multi-location-transfers",Name=L("Кілька складів і переміщення"),Summary=L("Документоване відправлення та приймання товарів між складами або торговими точками.")},
            new ModuleDefinition{Key="promotions-loyalty",Name=L("Акції та лояльність"),Summary=L("Автоматичні акційні правила, групи клієнтів, бонусний баланс і контроль мінімальної ціни.")},
            new ModuleDefinition{Key="labels-printing",Name=L("Цінники та етикетки"),Summary=L("Скановані штрихкоди, пакетний друк етикеток 48×25 мм і журнал друку.")},
            new ModuleDefinition{Key="batch-expiry",Name=L("Партії та строки придатності"),Summary=L("Партії поставок, терміни придатності, FEFO-підказки й список простроченого товару.")},
            new ModuleDefinition{Key="advanced-analytics",Name=L("Розширена аналітика"),Summary=L("ABC-аналіз, залежаний товар, запас у днях, ризик дефіциту та маржинальність.")},
            new ModuleDefinition{Key="director-network",Name=L("Кабінет директора та мережа"),Summary=L("Захищений вебкабінет, ключові показники власника та опціональна local-first синхронізація без блокування каси.")}
        };

        /// <summary>
        /// Forwards to LocalizationService.T.
        /// </summary>
        private static string L(string value)
        {
            return LocalizationService.T(value);
        }
        /// <summary>
        /// A missing file gives default settings. Any read error discards lines already parsed and
        /// returns fresh defaults. Keys not in Definitions are ignored.
        /// </summary>
        public ModuleSettings Load()
        {
            var result = new ModuleSettings();
            if (!File.Exists(AppPaths.ModuleSettingsPath)) return result;
            try
            {
                foreach (var raw in File.ReadAllLines(AppPaths.ModuleSettingsPath))
                {
                    var line = (raw ?? "").Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var pos = line.IndexOf('=');
                    // Lines without "=" or with "=" first are skipped, so "=true" is ignored.
                    if (pos <= 0) continue;
                    var key = line.Substring(0, pos).Trim();
                    // Only "true", in any case and with surrounding spaces, enables a module; any
                    // other value such as "yes" explicitly disables it.
                    var enabled = string.Equals(line.Substring(pos + 1).Trim(), "true", StringComparison.OrdinalIgnoreCase);
                    var definition = Definitions.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                    // The Key from the definition is stored, so "Batch-Expiry=TRUE" sets
                    // "batch-expiry".
                    if (definition != null) result.SetEnabled(definition.Key, enabled);
                }
            }
            catch
            {
                return new ModuleSettings();
            }
            NormalizeDependencies(result);
            return result;
        }
        public void Save(ModuleSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // Normalizes the caller's own object in place before writing, so the caller sees the
            // corrected state too.
            NormalizeDependencies(settings);
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var output = new StringBuilder();
            output.AppendLine("# NorvaFen optional modules. Changes take effect after application restart.");
            foreach (var d in Definitions) output.AppendLine(d.Key + "=" + (settings.IsEnabled(d.Key) ? "true" : "false"));
            // Writes every definition as true or false to a ".tmp" file in UTF-8 without a BOM,
            // then swaps it in with File.Replace, or File.Move when no file exists yet, so the
            // settings file is never left half-written.
            var temp = AppPaths.ModuleSettingsPath + ".tmp";
            File.WriteAllText(temp, output.ToString(), new UTF8Encoding(false));
            if (File.Exists(AppPaths.ModuleSettingsPath)) File.Replace(temp, AppPaths.ModuleSettingsPath, null);
            else File.Move(temp, AppPaths.ModuleSettingsPath);
        }
        /// <summary>
        /// Null is ignored; the only rule is that turning off PurchaseOrders forces
        /// AutoReplenishment off.
        /// </summary>
        public static void NormalizeDependencies(ModuleSettings settings)
        {
            if (settings == null) return;
            if (!settings.PurchaseOrders) settings.AutoReplenishment = false;
        }
    }
    /// <summary>
    /// Loads the settings once per process. Save does not refresh this cache, which matches the
    /// saved header saying changes apply after restart.
    /// </summary>
    public static class ModuleRuntime
    {
        private static readonly object Gate = new object();
        private static ModuleSettings _current;

        public static ModuleSettings Current
        {
            get
            {
                // Fast path without the lock; inside the lock the null check is repeated so only
                // one caller runs Load.
                if (_current != null) return _current;
                lock (Gate)
                    return _current ?? (_current = new ModuleSettingsService().Load());
            }
        }

        public static bool IsEnabled(string key)
        {
            return Current.IsEnabled(key);
        }

        public static bool AnyEnabled
        {
            get
            {
                return ModuleSettingsService.Definitions.Any(x => IsEnabled(x.Key));
            }
        }

        /// <summary>
        /// Clears the cache so the next read of Current loads the file again.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (Gate) _current = null;
        }
    }
}
