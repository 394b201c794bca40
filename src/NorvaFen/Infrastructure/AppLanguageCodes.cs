using System;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Мови інтерфейсу: uk (основна), en, ru. Будь-яке інше або порожнє значення означає українську.
    /// </summary>
    public static class AppLanguageCodes
    {
        /// <summary>
        /// The region suffix is dropped, so "en-US" gives "en" and "RU_ru" gives "ru". A leading
        /// separator such as "-en" is not stripped, so it falls back to "uk".
        /// </summary>
        public static string Normalize(string code)
        {
            string value = (code ?? string.Empty).Trim().ToLowerInvariant();
            int separator = value.IndexOfAny(new[] { '-', '_' });
            if (separator > 0)
            {
                value = value.Substring(0, separator);
            }

            switch (value)
            {
                case "en":
                    return "en";
                case "ru":
                    return "ru";
                default:
                    return "uk";
            }
        }
    }
}
