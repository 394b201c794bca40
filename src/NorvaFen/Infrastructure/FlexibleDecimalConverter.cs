/*
 * Converts decimal values to text for display and back. Display drops trailing zeros; parsing
 * accepts several cultures and falls back to UnsetValue when input can't be read.
 */
using System;
using System.Windows.Data;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Shows quantities without a meaningless trailing ",00" while accepting Ukrainian,
    /// invariant and system-culture input. Prevents crashes on malformed/empty fields.
    /// </summary>
    public sealed class FlexibleDecimalConverter : IValueConverter
    {
        private static readonly System.Globalization.CultureInfo UkrainianCulture = System.Globalization.CultureInfo.GetCultureInfo("uk-UA");

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return string.Empty;
            decimal number;
            // The value is round-tripped through invariant text so any numeric type parses.
            // "0.###" in uk-UA shows 2.500 as "2,5". Values that don't parse are passed through
            // unchanged.
            return decimal.TryParse(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out number) ? number.ToString("0.###", UkrainianCulture) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string text = (value ?? string.Empty).ToString().Trim();
            // Empty input gives null only for a nullable target. For a non-nullable target it
            // returns UnsetValue, which WPF treats as "no value", so the source is left as it was.
            if (text.Length == 0) return Nullable.GetUnderlyingType(targetType) != null ? (object)null : System.Windows.DependencyProperty.UnsetValue;
            decimal number;
            // uk-UA is tried first, so "1,5" reads as 1.5. It is followed by the current culture
            // and then by an invariant parse with commas turned into dots.
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, UkrainianCulture, out number)) return number;
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out number)) return number;
            if (decimal.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out number)) return number;
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
