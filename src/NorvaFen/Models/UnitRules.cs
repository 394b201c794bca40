/*
 * Rules for unit names and quantities: normalising the name, the default step size and whether a
 * quantity is accepted.
 */
using System;

namespace NorvaFen.Models
{
    public static class UnitRules
    {
        public static readonly string[] CommonUnits = { "шт", "кг", "г", "м", "см", "мм", "м²", "м³", "л", "мл", "уп", "пач", "рул", "пар", "компл" };

        /// <summary>
        /// An empty or null name becomes "шт"; anything else is trimmed and lower-cased, so " КГ "
        /// becomes "кг".
        /// </summary>
        public static string Normalize(string? unitName)
        {
            string value = (unitName ?? string.Empty).Trim();
            return value.Length == 0 ? "шт" : value.ToLowerInvariant();
        }

        // Every measurement unit may be fractional.
        public static bool AllowsFractional(string? unitName) => true;

        /// <summary>
        /// Only "шт" counts as not measured; null and blank names normalise to "шт" and so return
        /// false.
        /// </summary>
        public static bool IsMeasuredUnit(string? unitName) => !string.Equals(Normalize(unitName), "шт", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// For example, "кг" gives a step of 0.1 and null gives 1.
        /// </summary>
        public static decimal DefaultStep(string? unitName) => IsMeasuredUnit(unitName) ? 0.1m : 1m;

        /// <summary>
        /// The unit is not consulted; any quantity above zero is valid.
        /// </summary>
        public static bool IsValidQuantity(string? unitName, decimal quantity) => quantity > 0m;
    }
}
