/*
 * Holds one QA run's start and finish times, database and report paths, and case results, whose
 * pass and fail counts are recounted on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Infrastructure
{
    public sealed class TotalQaReport
    {
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        public string DatabasePath { get; set; }
        public string ReportPath { get; set; }

        public List<SelfTestCaseResult> Cases { get; } = new List<SelfTestCaseResult>();

        public int PassedCount => Cases.Count(x => x.Passed);
        public int FailedCount => Cases.Count(x => !x.Passed);
        /// <summary>
        /// An empty Cases list still counts as passed, because FailedCount is then zero.
        /// </summary>
        public bool Passed => FailedCount == 0;
    }
}
