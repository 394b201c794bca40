/*
 * Data carriers for negative-stock control. One class is an evaluation row that compares a
 * product's current stock with the stock left after a sale quantity. Another is an exception
 * record that exempts a product or a category, and a third is an incident logged against a sale.
 * None of them holds logic beyond display properties. Each display string is built on read from
 * the current field values, so nothing is cached and a changed field shows up on the next read.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class NegativeStockEvaluationRow
    {
        public long ProductId { get; set; }

        public long? CategoryId { get; set; }

        public string InternalCode { get; set; }

        public string ProductName { get; set; }

        public string UnitName { get; set; }

        public decimal CurrentStock { get; set; }

        public decimal SaleQuantity { get; set; }

        public decimal ProjectedStock { get; set; }

        public bool IsException { get; set; }

        public string ExceptionSource { get; set; }

        /// <summary>
        /// Formats both quantities with up to three decimals and no trailing zeros, then appends
        /// the unit. For example, CurrentStock 5, ProjectedStock -1.5 and UnitName "kg" give "5 →
        /// -1.5 kg". A null unit leaves only a trailing space.
        /// </summary>
        public string StockTransition
        {
            get
            {
                return CurrentStock.ToString("0.###")
                    + " → "
                    + ProjectedStock.ToString("0.###")
                    + " "
                    + (UnitName ?? string.Empty);
            }
        }
    }

    public sealed class NegativeStockException
    {
        public long Id { get; set; }

        public string ScopeType { get; set; }

        public long? ProductId { get; set; }

        public long? CategoryId { get; set; }

        public string TargetName { get; set; }

        public string Reason { get; set; }

        public bool IsActive { get; set; }

        public string CreatedByName { get; set; }

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Only a ScopeType equal to "Category", ignoring case, selects the category label. Any
        /// other value, including null, selects the product label before the text goes through
        /// LocalizationService.T.
        /// </summary>
        public string ScopeDisplay
        {
            get
            {
                return NorvaFen.Infrastructure.LocalizationService.T(
                    string.Equals(ScopeType, "Category", StringComparison.OrdinalIgnoreCase)
                        ? "Група"
                        : "Товар");
            }
        }

        public string ActiveDisplay
        {
            get { return NorvaFen.Infrastructure.LocalizationService.T(IsActive ? "Діє" : "Вимкнено"); }
        }
    }

    public sealed class NegativeStockIncident
    {
        public long Id { get; set; }

        public long? SaleId { get; set; }

        public string SaleNumber { get; set; }

        public string UserName { get; set; }

        public string Details { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
