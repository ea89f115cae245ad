/*
 * Holds the result types of a duplicate scan: per-factor similarity fractions, members with their
 * score against the suggested primary, the groups with display helpers, scan progress, an overall
 * summary and the outcome of deleting duplicates. Fractions are stored from 0 to 1 and shown as
 * whole percentages by truncation.
 */
using Autodesk.Revit.DB;
using RalroLix.FamilyManager.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalroLix.FamilyManager.Duplicates.Models
{
    public class DuplicateFactorBreakdown
    {
        public double NameSimilarity { get; set; }
        public double TypeSimilarity { get; set; }
        public double ParameterSimilarity { get; set; }
        public double CategoryMatch { get; set; }
        public double FileSizeSimilarity { get; set; }
        public bool IsExactFileHashMatch { get; set; }

        /// <summary>
        /// The percent views truncate rather than round, so 0.876 becomes 87.
        /// </summary>
        public int NameSimilarityPct => (int)(NameSimilarity * 100);
        public int TypeSimilarityPct => (int)(TypeSimilarity * 100);
        public int ParameterSimilarityPct => (int)(ParameterSimilarity * 100);
        public int CategoryMatchPct => (int)(CategoryMatch * 100);
        public int FileSizeSimilarityPct => (int)(FileSizeSimilarity * 100);
    }

    public class DuplicateGroupMember
    {
        public FamilyItem Family { get; set; }
        public bool IsSuggestedPrimary { get; set; }
        /// <summary>
        /// Defaults to 1.0, the value the analyzer gives the primary member itself.
        /// </summary>
        public double ScoreWithPrimary { get; set; } = 1.0;
        public List<string> ReasonsWithPrimary { get; set; } = new List<string>();
        public List<string> PrimarySelectionJustifications { get; set; } = new List<string>();

        public int ScoreWithPrimaryPct => (int)(ScoreWithPrimary * 100);
    }

    public class DuplicateGroup
    {
        /// <summary>
        /// Each new object gets a random 32-hex-digit id without dashes.
        /// </summary>
        public string GroupId { get; set; } = Guid.NewGuid().ToString("N");
        public string GroupName { get; set; }
        public string Category { get; set; } = "Generic Models";
        public double AverageSimilarity { get; set; }
        public int AverageSimilarityPct => (int)(AverageSimilarity * 100);
        /// <summary>
        /// Stays Strong until a tier is assigned.
        /// </summary>
        public DuplicateClassificationTier Tier { get; set; } = DuplicateClassificationTier.Strong;
        public string SuggestedPrimaryId { get; set; }
        public List<DuplicateGroupMember> Members { get; set; } = new List<DuplicateGroupMember>();
        public DuplicateFactorBreakdown Factors { get; set; } = new DuplicateFactorBreakdown();

        public List<string> SharedReasons { get; set; } = new List<string>();
        public List<string> Differences { get; set; } = new List<string>();
        public List<string> PrimaryRationale { get; set; } = new List<string>();

        public bool IsIgnored { get; set; } = false;
        public DateTime AnalyzedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Falls back to the first member when none is flagged, and is null when Members is empty.
        /// </summary>
        public FamilyItem SuggestedPrimary => Members.FirstOrDefault(m => m.IsSuggestedPrimary)?.Family ?? Members.FirstOrDefault()?.Family;
        /// <summary>
        /// Used with AverageSimilarity to order groups.
        /// </summary>
        public int FamilyCount => Members.Count;

        /// <summary>
        /// For example, Exact gives "Exact Duplicate".
        /// </summary>
        public string TierDisplay => Tier.ToString() + " Duplicate";
        /// <summary>
        /// Exact and Strong each have their own color string. Possible and any other tier share the
        /// default.
        /// </summary>
        public string TierBadgeColor => Tier switch
        {
            DuplicateClassificationTier.Exact => "#F38BA8",
            DuplicateClassificationTier.Strong => "#FAB387",
            _ => "#89B4FA"
        };
    }

    public class DuplicateScanProgress
    {
        public int ProcessedFamilies { get; set; }
        public int TotalFamilies { get; set; }
        public int PairsEvaluated { get; set; }
        public int GroupsFound { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// A zero or negative total shows 0 instead of dividing. 100.0 keeps the math in floating
        /// point, so 25 of 200 gives 12.5.
        /// </summary>
        public double Percentage => TotalFamilies <= 0 ? 0 : (ProcessedFamilies * 100.0) / TotalFamilies;
    }

    /// <summary>
    /// Totals for one analysis run. The counts are set by the caller and are not derived from
    /// Groups here.
    /// </summary>
    public class DuplicateAnalysisSummary
    {
        public int TotalGroups { get; set; }
        public int ExactDuplicatesCount { get; set; }
        public int StrongDuplicatesCount { get; set; }
        public int PossibleDuplicatesCount { get; set; }
        public int FamiliesInvolvedCount { get; set; }
        public int IgnoredGroupsCount { get; set; }
        public List<DuplicateGroup> Groups { get; set; } = new List<DuplicateGroup>();
        public TimeSpan ExecutionDuration { get; set; }
    }

    /// <summary>
    /// Outcome of removing duplicates while keeping a primary. Deleted paths and failed paths are
    /// listed separately.
    /// </summary>
    public class DuplicateDeleteResult
    {
        public bool Success { get; set; }
        public int DeletedCount { get; set; }
        public string PrimaryFamilyName { get; set; }
        public string PrimaryFilePath { get; set; }
        public List<string> DeletedFilePaths { get; set; } = new List<string>();
        public List<string> FailedFilePaths { get; set; } = new List<string>();
        public string ErrorMessage { get; set; }
    }
}
