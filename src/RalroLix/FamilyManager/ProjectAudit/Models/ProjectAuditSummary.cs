/*
 * Gathers project-wide counts and a score that starts at 100, with a derived library coverage
 * percent and badge color.
 */
using System.Collections.Generic;

namespace RalroLix.FamilyManager.ProjectAudit.Models
{
    public class ProjectAuditSummary
    {
        public int TotalLoaded { get; set; }
        public int TotalUsed { get; set; }
        public int TotalUnused { get; set; }
        public int MatchedCount { get; set; }
        public int NotInLibraryCount { get; set; }
        public int OutdatedCount { get; set; }
        public int DuplicateCount { get; set; }
        public int HealthIssuesCount { get; set; }
        public int DeprecatedCount { get; set; }
        public int NeedsReviewCount { get; set; }
        public int ProjectScore { get; set; } = 100;
        public List<string> ScoreExplanations { get; set; } = new List<string>();

        /// <summary>
        /// Coverage is matched families over loaded families as a percent, so 45 of 60 gives 75.
        /// When nothing is loaded it returns 0 instead of NaN.
        /// </summary>
        public double LibraryCoveragePct => TotalLoaded > 0 ? (double)MatchedCount / TotalLoaded * 100 : 0;

        public string ProjectScoreBadgeColor
        {
            // Thresholds are checked from the top down, giving four bands: 90 and above, 75 to 89,
            // 60 to 74, and below 60. A score of 74 gets the third color.
            get
            {
                if (ProjectScore >= 90) return "#A6E3A1";
                if (ProjectScore >= 75) return "#94E2D5";
                if (ProjectScore >= 60) return "#FAB387";
                return "#F38BA8";
            }
        }
    }
}
