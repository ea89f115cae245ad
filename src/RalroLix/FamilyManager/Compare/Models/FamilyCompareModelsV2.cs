/*
 * Defines the result of one family comparison: counters, weighted similarity factors, a tier with
 * its display text and colour, both health results, and separate difference lists per area plus a
 * combined list. Every list and the counters start empty rather than null, so display code can
 * enumerate them without null checks. The tier text and colour are computed on each read, so
 * changing SimilarityTier updates them at once.
 */
using System;
using System.Collections.Generic;
using DimensionTools;
using RalroLix.FamilyManager.Health.Models;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.Compare.Models;

/// <summary>
/// Container summarizing the total metrics of similarities, additions, removals, and changes.
/// </summary>
public class CompareSummaryCounters
{
    /// <summary>
    /// Unchanged and Major counts are left out; for example 2 added, 1 removed and 3 changed give
    /// 6, whatever UnchangedCount or MajorCount hold.
    /// </summary>
    public int TotalDifferences => AddedCount + RemovedCount + ChangedCount;
    public int AddedCount { get; set; }
    public int RemovedCount { get; set; }
    public int ChangedCount { get; set; }
    public int UnchangedCount { get; set; }
    public int MajorCount { get; set; }
}

/// <summary>
/// Individual component breaking down the Intelligent Family Similarity Score.
/// </summary>
public class SimilarityFactor
{
    public string Name { get; set; }
    public double Weight { get; set; }
    public double Score { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// Complete comparison output between two families.
/// </summary>
public class FamilyCompareResultV2
{
    public FamilyItem FamilyA { get; set; } = null!;
    public FamilyItem FamilyB { get; set; } = null!;

    /// <summary>
    /// Starts at 100 with the tier at IdenticalOrNear, so a result that was never scored reads as
    /// identical.
    /// </summary>
    public int OverallSimilarityScore { get; set; } = 100;
    public CompareSummaryCounters Counters { get; set; } = new();
    public List<SimilarityFactor> SimilarityFactors { get; set; } = [];
    public List<string> ExplainableReasons { get; set; } = []; // "Why similar?"
    public SimilarityTier SimilarityTier { get; set; } = SimilarityTier.IdenticalOrNear;

    public FamilyHealthResult? HealthResultA { get; set; }
    public FamilyHealthResult? HealthResultB { get; set; }

    public List<FamilyDifferenceItem> OverviewDiffs { get; set; } = [];
    public List<TypeComparisonItem> TypeDiffs { get; set; } = [];
    public List<ParameterComparisonItem> ParameterDiffs { get; set; } = [];
    public List<NestedFamilyComparisonItem> NestedDiffs { get; set; } = [];
    public List<MaterialComparisonItem> MaterialDiffs { get; set; } = [];
    public List<FamilyDifferenceItem> FileMetadataDiffs { get; set; } = [];
    public List<FamilyDifferenceItem> HealthDiffs { get; set; } = [];
    public List<FamilyDifferenceItem> AllDifferences { get; set; } = [];

    /// <summary>
    /// Local time taken when the object is created, not when scoring finishes.
    /// </summary>
    public DateTime ComparedAt { get; set; } = DateTime.Now;
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// True only when the added, removed and changed counters sum to zero; the difference lists are
    /// not consulted, so it depends on the counters having been set from them.
    /// </summary>
    public bool AreContentIdentical => Counters.TotalDifferences == 0;

    /// <summary>
    /// Any tier value other than the four named falls to the default text.
    /// </summary>
    public string SimilarityTierText => SimilarityTier switch
    {
        SimilarityTier.IdenticalOrNear => "Identical / Near Identical",
        SimilarityTier.VerySimilar => "Very Similar",
        SimilarityTier.Similar => "Similar",
        SimilarityTier.Different => "Different",
        _ => "Significantly Different"
    };

    /// <summary>
    /// Hex colour strings; the final fallback also covers any tier value not named here.
    /// </summary>
    public string SimilarityBadgeColor => SimilarityTier switch
    {
        SimilarityTier.IdenticalOrNear => "#A6E3A1", // Green
        SimilarityTier.VerySimilar => "#94E2D5",      // Teal
        SimilarityTier.Similar => "#FAB387",          // Orange
        SimilarityTier.Different => "#F38BA8",        // Red
        _ => "#E78284"                                 // Red
    };
}
