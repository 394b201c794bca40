/*
 * Carries the results of a cost-repair pass: per-product preview rows, totals before and after the
 * repair, and the outcome after it is applied. The analysis decides whether there is anything to
 * repair and formats a one-line summary.
 */
using System.Collections.Generic;

namespace NorvaFen.Models
{
    /// <summary>
    /// One product whose stored cost would change, with the number of sale, return and
    /// price-history rows that the change affects.
    /// </summary>
    public sealed class CostRepairPreviewRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public decimal CurrentCost { get; set; }
        public decimal SuggestedCost { get; set; }
        public int SaleItems { get; set; }
        public int ReturnItems { get; set; }
        public int PriceHistoryRows { get; set; }
    }

    /// <summary>
    /// Counts of rows to repair, plus inventory value and 30-day gross profit computed with both
    /// the current and the suggested costs, so the effect can be shown before anything is written.
    /// </summary>
    public sealed class CostRepairAnalysis
    {
        public int ProductsToRepair { get; set; }
        public int SaleItemsToRepair { get; set; }
        public int ReturnItemsToRepair { get; set; }
        public int PriceHistoryRowsToRepair { get; set; }
        public int UnresolvedValues { get; set; }
        public decimal InventoryCostBefore { get; set; }
        public decimal InventoryCostAfter { get; set; }
        public decimal GrossProfit30DaysBefore { get; set; }
        public decimal GrossProfit30DaysAfter { get; set; }
        public List<CostRepairPreviewRow> PreviewRows { get; set; } = new List<CostRepairPreviewRow>();

        /// <summary>
        /// UnresolvedValues is left out on purpose: rows with no source value cannot be repaired,
        /// so they alone do not make this true.
        /// </summary>
        public bool HasRepairableValues => ProductsToRepair + SaleItemsToRepair + ReturnItemsToRepair + PriceHistoryRowsToRepair > 0;

        /// <summary>
        /// Returns a fixed "nothing found" message only when there is nothing repairable and
        /// nothing unresolved. Otherwise it lists all five counts, using N0 formatting with the
        /// current culture's digit grouping and no decimals.
        /// </summary>
        public string ToShortText()
        {
            if (!HasRepairableValues && UnresolvedValues == 0)
                return "Аномальної собівартості не знайдено.";

            return
                "Товарів: " + ProductsToRepair.ToString("N0") +
                " · рядків продажів: " + SaleItemsToRepair.ToString("N0") +
                " · рядків повернень: " + ReturnItemsToRepair.ToString("N0") +
                " · записів історії цін: " + PriceHistoryRowsToRepair.ToString("N0") +
                " · без джерела: " + UnresolvedValues.ToString("N0");
        }
    }

    /// <summary>
    /// Outcome of an applied repair: the analysis taken before the change, the backup made, whether
    /// sales history was checked and where the report was written.
    /// </summary>
    public sealed class CostRepairResult
    {
        public CostRepairAnalysis Before { get; set; }
        public BackupInfo Backup { get; set; }
        public bool SalesHistoryVerified { get; set; }
        public string ReportPath { get; set; }
    }
}
