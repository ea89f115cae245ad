/*
 * Holds the data one project audit produces for each family: the identity of the audited document,
 * the per-family result row, and the raw family info read from the model that
 * FamilyMatcher.FindBestMatch takes as input. The matcher's tuple fills LibraryMatchStatus,
 * MatchedLibraryFamily and MatchConfidence, and AuditRepository.SaveAuditResult writes each result
 * row with enum values stored as their names. Every badge text and badge colour property is
 * recomputed from its status enum on each read, so changing a status changes what is shown without
 * any other state to update. HasIssues combines several of these fields into one flag.
 */
using System;
using System.Collections.Generic;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Health.Models;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.ProjectAudit.Models
{
    public class ProjectDocumentIdentity
    {
        /// <summary>
        /// Falls back to "Active Project" only when Title is null or empty; since Title defaults to
        /// "Untitled Project", a fresh instance displays that instead.
        /// </summary>
        public string DisplayName => !string.IsNullOrEmpty(Title) ? Title : "Active Project";
        public string Title { get; set; } = "Untitled Project";
        public string Path { get; set; } = "";
        public bool IsWorkshared { get; set; }
        public string ModelGuid { get; set; } = "";
        public string RevitVersion { get; set; } = "";
        /// <summary>
        /// Set once at construction from local time, not UTC.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }

    public class ProjectFamilyAuditResult
    {
        /// <summary>
        /// Every new instance gets its own 32-character GUID without dashes, which SaveAuditResult
        /// writes as the ResultId column.
        /// </summary>
        public string ResultId { get; set; } = Guid.NewGuid().ToString("N");
        public string SessionId { get; set; }
        public string FamilyId { get; set; }
        public string FamilyName { get; set; }
        public string Category { get; set; } = "Generic Models";

        // Usage Truth
        public FamilyUsageStatus UsageStatus { get; set; }
        public int PlacedInstances { get; set; }
        /// <summary>
        /// Only Used shows the count, so PlacedInstances 4 gives "Used (4)"; Unused always shows
        /// "(0)" whatever PlacedInstances holds, and any other enum value gives "Unknown".
        /// </summary>
        public string UsageBadgeText
        {
            get
            {
                return UsageStatus switch
                {
                    FamilyUsageStatus.Used => $"Used ({PlacedInstances})",
                    FamilyUsageStatus.Unused => "Unused (0)",
                    _ => "Unknown"
                };
            }
        }

        /// <summary>
        /// Follows the same three branches as UsageBadgeText, so text and colour always change
        /// together.
        /// </summary>
        public string UsageBadgeColor
        {
            get
            {
                return UsageStatus switch
                {
                    FamilyUsageStatus.Used => "#A6E3A1",
                    FamilyUsageStatus.Unused => "#FAB387",
                    _ => "#A6ADC8"
                };
            }
        }

        // Library Match confidence evaluation
        public LibraryMatchKind LibraryMatchStatus { get; set; } = LibraryMatchKind.NotInLibrary;
        /// <summary>
        /// The library item picked by the matcher; when it is null, MatchedLibraryFamilyId is null
        /// and is stored as NULL, and LibraryVersion reads "N/A".
        /// </summary>
        public FamilyItem MatchedLibraryFamily { get; set; }
        public string MatchedLibraryFamilyId => MatchedLibraryFamily?.FamilyId;
        /// <summary>
        /// On a 0 to 1 scale from FindBestMatch: 1.0 for an id or exact name hit, 0.98 for a
        /// file-name hit, 0.9 or 0.85 for the looser name rules, the raw similarity for fuzzy hits,
        /// and 0 when nothing matched.
        /// </summary>
        public double MatchConfidence { get; set; }
        public string LibraryBadgeText
        {
            get
            {
                // NameExact covers the id lookup, the exact name and the file-name rules, so the
                // "Exact" label does not tell them apart; only MatchConfidence does.
                return LibraryMatchStatus switch
                {
                    LibraryMatchKind.NameExact => "✓ In Library (Exact)",
                    LibraryMatchKind.Strong => "✓ In Library (Strong)",
                    LibraryMatchKind.Possible => "⚡ Possible Match",
                    LibraryMatchKind.NotInLibrary => "✕ Not in Library",
                    _ => "Unknown"
                };
            }
        }

        public string LibraryBadgeColor
        {
            get
            {
                return LibraryMatchStatus switch
                {
                    LibraryMatchKind.NameExact => "#A6E3A1",
                    LibraryMatchKind.Strong => "#94E2D5",
                    LibraryMatchKind.Possible => "#FAB387",
                    LibraryMatchKind.NotInLibrary => "#F38BA8",
                    _ => "#A6ADC8"
                };
            }
        }

        // Version Comparison
        public string ProjectVersion { get; set; } = "Current";
        /// <summary>
        /// Comes from the matched library item's RevitVersion, not from ProjectVersion, so the two
        /// can be compared side by side.
        /// </summary>
        public string LibraryVersion { get => MatchedLibraryFamily?.RevitVersion ?? "N/A"; }
        public FamilyVersionStatus VersionStatus { get; set; }
        public string VersionBadgeText
        {
            get
            {
                return VersionStatus switch
                {
                    FamilyVersionStatus.UpToDate => "✓ Up to Date",
                    FamilyVersionStatus.Outdated => "⚠ Outdated (Newer in Lib)",
                    FamilyVersionStatus.ProjectNewerThanLibrary => "⚡ Project Version Newer",
                    _ => "Version Unknown"
                };
            }
        }

        public string VersionBadgeColor
        {
            get
            {
                return VersionStatus switch
                {
                    FamilyVersionStatus.UpToDate => "#89B4FA",
                    FamilyVersionStatus.Outdated => "#FAB387",
                    FamilyVersionStatus.ProjectNewerThanLibrary => "#CBA6F7",
                    _ => "#A6ADC8"
                };
            }
        }

        // Family Health
        public int HealthScore { get; set; } = 100;
        /// <summary>
        /// Starts as Pass with HealthScore 100, so a family whose health was never checked reads as
        /// healthy and does not trip HasIssues.
        /// </summary>
        public HealthStatus HealthStatus { get; set; } = HealthStatus.Pass;
        public FamilyHealthResult HealthResult { get; set; }

        // Standards Compliance
        public string StandardsStatus { get; set; } = "Passed";

        // Duplicate Matching
        public DuplicateStatus DuplicateStatus { get; set; }
        public string DuplicateGroupId { get; set; }
        public int DuplicateCandidatesCount { get; set; }

        // Findings & Diagnostics
        public List<ProjectAuditFinding> Findings { get; set; } = new List<ProjectAuditFinding>();
        /// <summary>
        /// Defaults to 1 on its own and is not derived from TypeNames; whoever fills the result
        /// must keep the two consistent.
        /// </summary>
        public int LoadedTypeCount { get; set; } = 1;
        public List<string> TypeNames { get; set; } = new List<string>();
        public bool IsIgnored { get; set; }

        /// <summary>
        /// True if any one condition holds. For example, HealthScore 69 alone makes it true. A
        /// Possible match, ProjectNewerThanLibrary or IsIgnored do not change it.
        /// </summary>
        public bool HasIssues => Findings.Count > 0 || HealthScore < 70 || VersionStatus == FamilyVersionStatus.Outdated || LibraryMatchStatus == LibraryMatchKind.NotInLibrary;
    }

    /// <summary>
    /// Input to FindBestMatch, where Name and Category are trimmed and compared case-insensitively;
    /// the "Generic Models" default means a family with no category set is matched only against
    /// library items in that category for the category-locked rules.
    /// </summary>
    public class ProjectFamilyInfo
    {
        public string FamilyId { get; set; }
        public string UniqueId { get; set; }
        public string Name { get; set; }
        public string Category { get; set; } = "Generic Models";
        public int PlacedInstances { get; set; }
        public bool IsInPlace { get; set; }
        public List<string> TypeNames { get; set; } = new List<string>();
        public bool IsEditable { get; set; } = true;
        /// <summary>The type parameters read from the family's types (the sync's compatibility check compares them with the library's).</summary>
        public List<FamilyParameterItem> Parameters { get; set; } = new List<FamilyParameterItem>();
    }
}
