/*
 * Static price helpers that turn cost and markup into one-decimal retail prices, round sale totals
 * up to a tenth, and derive markup back from a price.
 */
using System;

namespace NorvaFen.Models
{
    public static class PricingRules
    {
        public const decimal DefaultMarkupPercent = 30m;

        /// <summary>
        /// Truncates toward zero at one decimal, so 12.37 and 12.39 both give 12.3. Zero or
        /// negative input returns 0.
        /// </summary>
        public static decimal ToRetailTenth(decimal value)
        {
            if (value <= 0) return 0m;
            decimal multiplied = value * 10m;
            decimal truncated = decimal.Truncate(multiplied);
            return truncated / 10m;
        }

        public static decimal FromMarkup(decimal unitCost, decimal markupPercent)
        {
            if (unitCost <= 0) return 0m;
            if (markupPercent < 0) markupPercent = 0m;
            // A negative markup is treated as zero. Cost 9.99 at 30% gives 12.987, which truncates
            // to 12.9.
            return ToRetailTenth(unitCost * (1m + markupPercent / 100m));
        }

        public static decimal ToSaleTotalTenthUp(decimal value)
        {
            if (value <= 0) return 0m;
            // Rounds up to the next tenth: 12.31 gives 12.4, and 12.30 stays 12.3.
            return decimal.Ceiling(value * 10m) / 10m;
        }

        public static decimal MarkupFromPrice(decimal unitCost, decimal retailPrice)
        {
            if (unitCost <= 0) return 0m;
            // Reverses the markup formula, clamping at zero and rounding to two decimals. Cost 10
            // and price 12.9 give (1.29 − 1) × 100 = 29.
            decimal markup = (retailPrice / unitCost - 1m) * 100m;
            return markup < 0m ? 0m : decimal.Round(markup, 2, MidpointRounding.AwayFromZero);
        }
    }
}
