/*
 * Plain data classes for the family manager: scored duplicate pairs, type and parameter comparison
 * rows, a simpler project audit row, scan progress, settings, health rule outcomes, breadcrumbs
 * and collections. Only a few members compute anything: percentage conversions, a status-to-colour
 * mapping and the same-category, same-version and same-type-count checks. All of these are
 * evaluated on each read and keep no shared state.
 */
using System;
using System.Collections.Generic;

namespace RalroLix.FamilyManager.Models
{
    /// <summary>
    /// Represents matching candidates pair comparison scoring details.
    /// </summary>
    public class DuplicateMatchItem
    {
        public FamilyItem FamilyA { get; set; }
        public FamilyItem FamilyB { get; set; }
        public double SimilarityScore { get; set; }
        /// <summary>
        /// The int cast truncates rather than rounds, so a score of 0.876 shows as 87.
        /// </summary>
        public int SimilarityPercentage => (int)(SimilarityScore * 100);
        public DuplicateMatchTier Tier { get; set; }
        public List<string> MatchReasons { get; set; } = new List<string>();
    }

    /// <summary>
    /// Detailed structural comparison difference items.
    /// </summary>
    public class ParameterDiffItem
    {
        public string ParameterName { get; set; }
        public string ValueA { get; set; }
        public string ValueB { get; set; }
        public string Status { get; set; }
    }

    public class TypeDiffItem
    {
        public string TypeName { get; set; }
        public string Status { get; set; }
        public List<ParameterDiffItem> ParameterDiffs { get; set; } = new List<ParameterDiffItem>();
    }

    public class FamilyCompareResult
    {
        public FamilyItem FamilyA { get; set; }
        public FamilyItem FamilyB { get; set; }
        public List<TypeDiffItem> TypeDiffs { get; set; } = new List<TypeDiffItem>();
        public List<ParameterDiffItem> ParameterDiffs { get; set; } = new List<ParameterDiffItem>();

        /// <summary>
        /// string.Equals treats two nulls as equal, so a result with neither family set reports the
        /// same category and version. The nullable int comparison in SameTypeCount is likewise true
        /// when both are null and false when only one is.
        /// </summary>
        public bool SameCategory => string.Equals(FamilyA?.Category, FamilyB?.Category, StringComparison.OrdinalIgnoreCase);
        public bool SameRevitVersion => string.Equals(FamilyA?.RevitVersion, FamilyB?.RevitVersion, StringComparison.OrdinalIgnoreCase);
        public bool SameTypeCount => FamilyA?.TypeCount == FamilyB?.TypeCount;
    }

    public class ProjectAuditItem
    {
        public string FamilyName { get; set; }
        public string Category { get; set; }
        public int LoadedTypeCount { get; set; }
        public int PlacedInstances { get; set; }
        public bool ExistsInLibrary { get; set; }
        public string MatchedLibraryPath { get; set; }
        public string LibraryVersion { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Only the exact, case-sensitive strings "Approved" and "Not in Library" get their own
        /// values; every other Status, including null, falls to the last branch.
        /// </summary>
        public string StatusColor
        {
            get
            {
                return Status switch
                {
                    "Approved" => "#26CEAF",
                    "Not in Library" => "#FAB387",
                    _ => "#F38BA8"
                };
            }
        }
    }

    public class ScanProgressReport
    {
        public string CurrentFilePath { get; set; }
        public string CurrentFileName { get; set; }
        public int ProcessedFiles { get; set; }
        public int TotalFiles { get; set; }
        /// <summary>
        /// For example, 3 of 12 files gives 25.0. With TotalFiles 0 it returns 0 instead of the NaN
        /// or infinity the double division would give.
        /// </summary>
        public double Percentage => TotalFiles > 0 ? (ProcessedFiles * 100.0 / TotalFiles) : 0;
        public int AddedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int UnchangedCount { get; set; }
        public int ErrorCount { get; set; }
        public string StatusMessage { get; set; }
    }

    public class FamilyManagerSettings
    {
        public bool AutoRescanOnStartup { get; set; } = false;
        public int ScanIntervalMinutes { get; set; } = 60;
        public bool GenerateThumbnails { get; set; } = true;
        public bool EnableDuplicateDetection { get; set; } = true;
        public double DuplicateSimilarityThreshold { get; set; } = 0.80;
        public string DefaultLibraryDirectory { get; set; }
        public string DatabasePath { get; set; }
        public bool SearchTypeNames { get; set; } = true;
        public bool SearchTags { get; set; } = true;
    }

    // Family Health Models
    public class HealthRuleResult
    {
        public string RuleName { get; set; }
        public string Description { get; set; }
        public bool Passed { get; set; }
        public HealthSeverity Severity { get; set; }
        public string Message { get; set; }
        public int Deduction { get; set; }
    }

    public class FamilyHealthReport
    {
        public string FamilyId { get; set; }
        public string FamilyName { get; set; }
        /// <summary>
        /// Starts at 100 and is not computed from RuleResults or their Deduction values here;
        /// whoever fills the report sets it and the three counts.
        /// </summary>
        public int OverallScore { get; set; } = 100;
        public List<HealthRuleResult> RuleResults { get; set; } = new List<HealthRuleResult>();
        public int ErrorsCount { get; set; }
        public int WarningsCount { get; set; }
        public int PassedCount { get; set; }
    }

    // Breadcrumb & Collection Models
    public class BreadcrumbItem
    {
        public string Title { get; set; }
        public string FullPath { get; set; }
        public string Icon { get; set; } = "📁";
        public FolderNode FolderNode { get; set; }
        /// <summary>
        /// Not computed from the list position; the code that builds the breadcrumb trail has to
        /// set it.
        /// </summary>
        public bool IsLast { get; set; }
    }

    public class CollectionItem
    {
        /// <summary>
        /// Each new instance gets a fresh dashless GUID and the current local time, so loading a
        /// stored collection must overwrite both.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; } = "📁";
        public int FamilyCount { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
