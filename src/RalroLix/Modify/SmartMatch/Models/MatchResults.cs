/*
 * Outcome of matching: one MatchTargetResult per target, and the MatchSummary of a run that the
 * palette shows.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalroLix.Modify.SmartMatch.Models
{
    public class MatchTargetResult
    {
        public ElementId ElementId { get; set; }
        public string ElementName { get; set; }
        public string CategoryName { get; set; }
        public bool Success { get; set; }
        public bool Skipped { get; set; }
        public string Reason { get; set; }
    }

    public class MatchSummary
    {
        public int TotalTargets { get; set; }
        public int SuccessCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }
        public List<MatchTargetResult> TargetResults { get; set; } = new List<MatchTargetResult>();

        /// <summary>
        /// Example: "Matched 3 of 5 targets (2 skipped, 0 failed)".
        /// </summary>
        public string GetSummaryText()
            => $"Matched {SuccessCount} of {TotalTargets} targets ({SkippedCount} skipped, {FailedCount} failed)";
    }
}
