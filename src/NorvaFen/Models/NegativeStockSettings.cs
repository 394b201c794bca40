/*
 * Settings and evaluation models for sales that would push stock below zero. They hold the policy
 * with its defaults, the evaluated rows with derived negative and restricted subsets, and the
 * authorization data for a sale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class NegativeStockSettings
    {
        public NegativeStockPolicy Policy { get; set; } = NegativeStockPolicy.Monitor;

        public bool ShowCartForecast { get; set; } = true;

        public DateTime? UpdatedAt { get; set; }

        public string UpdatedByName { get; set; }
    }

    public sealed class NegativeStockEvaluation
    {
        public NegativeStockSettings Settings { get; set; } = new NegativeStockSettings();

        public List<NegativeStockEvaluationRow> Rows { get; set; } = new List<NegativeStockEvaluationRow>();

        public List<NegativeStockEvaluationRow> NegativeRows
        {
            // Strictly below zero: a projected stock of exactly 0 is not negative. Each read
            // builds a new list.
            get { return Rows.Where(x => x.ProjectedStock < 0m).ToList(); }
        }

        public List<NegativeStockEvaluationRow> RestrictedRows
        {
            // Negative rows that are not flagged IsException; like NegativeRows, rebuilt on every
            // read.
            get { return NegativeRows.Where(x => !x.IsException).ToList(); }
        }
    }

    public sealed class NegativeStockAuthorization
    {
        public bool SellerConfirmedWarning { get; set; }

        public long? ApprovedByUserId { get; set; }
    }
}
