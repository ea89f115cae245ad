/*
 * Defines the data that flows through a family health check. Rules read a context holding the
 * family, its types and parameters, its library, its fingerprint and the active standards profile,
 * and each rule produces issues. The scorer groups those issues by category, turns them into
 * per-category scores using the configured weights, and wraps everything in a result. The
 * standards profile and the scoring config hold the thresholds and weights, and each comes with
 * working defaults when none is supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Duplicates.Models;
using App.FamilyAnalysis;

namespace RalroLix.FamilyManager.Health.Models
{
    /// <summary>
    /// Every rule receives this object. Types and Parameters start as empty lists, and Standards
    /// starts as a default profile, so rules can read thresholds even when the caller sets nothing.
    /// </summary>
    public class FamilyHealthContext
    {
        public FamilyItem Family { get; set; }
        public List<FamilyTypeItem> Types { get; set; } = new List<FamilyTypeItem>();
        public List<FamilyParameterItem> Parameters { get; set; } = new List<FamilyParameterItem>();
        public LibraryItem Library { get; set; }
        public FamilyFingerprint Fingerprint { get; set; }
        public HealthStandardsProfile Standards { get; set; } = new HealthStandardsProfile();
    }

    public class FamilyHealthIssue
    {
        /// <summary>
        /// Each instance gets a fresh GUID in the "N" format (32 hex digits, no hyphens), so two
        /// issues from the same rule still have different IDs.
        /// </summary>
        public string IssueId { get; set; } = Guid.NewGuid().ToString("N");
        public string RuleId { get; set; }
        public IssueCategory Category { get; set; }
        /// <summary>
        /// An issue is a Warning unless the rule that creates it sets another severity.
        /// </summary>
        public IssueSeverity Severity { get; set; } = IssueSeverity.Warning;
        public string Title { get; set; }
        public string Description { get; set; }
        public string Recommendation { get; set; }
        public string AffectedObject { get; set; }
        public string AffectedName { get; set; }
        public string Evidence { get; set; }
        public bool CanAutoFix { get; set; } = false;
        public string FixActionId { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;

        public string SeverityIcon => Severity switch
        {
            IssueSeverity.Critical => "🔴",
            IssueSeverity.Error => "❌",
            IssueSeverity.Warning => "⚠\uFE0F",
            _ => "ℹ\uFE0F"
        };

        public string SeverityBadgeColor => Severity switch
        {
            IssueSeverity.Critical => "#F38BA8",
            IssueSeverity.Error => "#E78284",
            IssueSeverity.Warning => "#FAB387",
            _ => "#89B4FA"
        };
    }

    public class FamilyHealthResult
    {
        public string FamilyId { get; set; }
        public int OverallScore { get; set; } = 100;
        /// <summary>
        /// This has no initializer, so it holds the enum's default value until the scorer or
        /// analyzer assigns a status.
        /// </summary>
        public HealthStatus Status { get; set; }
        public HealthCategoryScores CategoryScores { get; set; } = new HealthCategoryScores();
        public List<FamilyHealthIssue> Issues { get; set; } = new List<FamilyHealthIssue>();
        public List<string> PositiveFactors { get; set; } = new List<string>();
        public List<string> DeductionReasons { get; set; } = new List<string>();
        public int RulesExecuted { get; set; }
        public int RulesSkipped { get; set; }
        public TimeSpan AnalysisDuration { get; set; }
        public int AnalysisVersion { get; set; } = 2;
        public DateTime AnalyzedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// These counts scan Issues on every read; an issue whose severity is not one of the four
        /// named values counts toward IssuesCount only.
        /// </summary>
        public int IssuesCount => Issues.Count;
        public int CriticalCount => Issues.Count(i => i.Severity == IssueSeverity.Critical);
        public int ErrorCount => Issues.Count(i => i.Severity == IssueSeverity.Error);
        public int WarningCount => Issues.Count(i => i.Severity == IssueSeverity.Warning);
        public int InfoCount => Issues.Count(i => i.Severity == IssueSeverity.Info);

        /// <summary>
        /// Critical and any unnamed status share the last colour.
        /// </summary>
        public string StatusBadgeColor => Status switch
        {
            HealthStatus.Excellent => "#A6E3A1",
            HealthStatus.Good => "#94E2D5",
            HealthStatus.NeedsWork => "#FAB387",
            HealthStatus.Poor => "#F38BA8",
            _ => "#E78284"
        };
    }

    /// <summary>
    /// Each score ranges from 0 to 100. All start at 100, which means no issues in that category.
    /// </summary>
    public class HealthCategoryScores
    {
        public int Structure { get; set; } = 100;
        public int Parameters { get; set; } = 100;
        public int Types { get; set; } = 100;
        public int Geometry { get; set; } = 100;
        public int Performance { get; set; } = 100;
        public int Standards { get; set; } = 100;
    }

    public class HealthStandardsProfile
    {
        public string ProfileId { get; set; } = "default";
        public string ProfileName { get; set; } = "Office Standard";
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Both thresholds are in megabytes, and the critical limit defaults to well above the
        /// normal maximum.
        /// </summary>
        public double MaxFileSizeMb { get; set; } = 15;
        public double CriticalFileSizeMb { get; set; } = 35;
        public int MaxTypesWithoutCatalog { get; set; } = 50;
        public int MaxNestedFamilies { get; set; } = 6;
        /// <summary>
        /// Keys are compared case-insensitively, so a category named "doors" still finds the
        /// "Doors" list.
        /// </summary>
        public Dictionary<string, List<string>> RequiredParametersByCategory { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Doors", new List<string> { "Width", "Height" } },
            { "Windows", new List<string> { "Width", "Height" } },
            { "Furniture", new List<string> { "Width", "Depth", "Height" } },
            { "Lighting Fixtures", new List<string> { "Voltage", "Initial Intensity" } },
            { "Mechanical Equipment", new List<string> { "Flow", "Power" } }
        };
        /// <summary>
        /// Each pattern accepts an optional "M_" prefix, then Door or Window, then "_" or "-", then
        /// at least one more character. For example, "M_Door-Single" matches, but "Door" and
        /// "DoorSingle" do not.
        /// </summary>
        public Dictionary<string, string> NamingPatternsByCategory { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Doors", @"^(?:M_)?Door[_\-].+" },
            { "Windows", @"^(?:M_)?Window[_\-].+" }
        };
        public List<string> ApprovedLibraries { get; set; } = new List<string> { "Office Library", "Approved", "Standard" };
        /// <summary>
        /// OutdatedRevitVersionRule compares this year with the family's parsed version using a
        /// strict less-than.
        /// </summary>
        public int MinSupportedRevitYear { get; set; } = 2020;
    }

    /// <summary>
    /// The default weights sum to 1.0 (0.2+0.2+0.15+0.15+0.1+0.2), so six scores of 100 give an
    /// overall score of 100. If you change one weight without adjusting the others, the scale
    /// shifts; the scorer clamps the result to 0–100.
    /// </summary>
    public class HealthScoringConfig
    {
        public double StructureWeight { get; set; } = 0.2;
        public double ParametersWeight { get; set; } = 0.2;
        public double TypesWeight { get; set; } = 0.15;
        public double GeometryWeight { get; set; } = 0.15;
        public double PerformanceWeight { get; set; } = 0.1;
        public double StandardsWeight { get; set; } = 0.2;
    }
}
