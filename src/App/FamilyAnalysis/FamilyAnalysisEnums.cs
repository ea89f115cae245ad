/*
 * The enumerations of the Family Manager's services: folder-tree order, health, project audit and
 * sync states. Several are stored by name in the database, so their member names are part of the
 * stored data.
 */
namespace App.FamilyAnalysis
{
    /// <summary>Order of the library folder tree (the "FolderSortOption" setting).</summary>
    public enum FolderSortOption { NameAsc, NameDesc, CountDesc, CountAsc }

    public enum IssueCategory { Structure, Parameters, Types, Geometry, Performance, Standards, General, SizeAndPerformance, Naming, Metadata, Type }

    public enum IssueSeverity { Info, Warning, Error, Critical }

    public enum HealthStatus { Excellent, Good, NeedsWork, Poor, Critical, Healthy, Suspicious, NeedReview, HighRisk, Invalid, Pass, Failed, Error }

    public enum AuditSeverity { Critical, Warning, Review }

    public enum FamilyUsageStatus { Used, NotPlaced, Unused }

    public enum LibraryMatchKind { NameExact, Strong, Possible, NotInLibrary, PossibleMatches, ExactNameMatch, ExactPathMatch, ExactMatchById }

    public enum FamilyVersionStatus { UpToDate, Outdated, OutdatedNewerVersionAvailable, LibraryNewer, ProjectNewerThanLibrary, CannotCompare }

    public enum DuplicateStatus { NoDuplicate, PossibleDuplicate, LikelyDuplicate, Duplicate }

    public enum CompatibilityLevel { Unknown, Safe, Warning, Review, Incompatible, SameFamily }

    public enum ParameterImpactType { Preserved, Changed, Mapped, Lost, New, ValuePreserved, DataTypeMismatch, WillBeOverwritten, NewParameter }

    public enum SyncResult { Success, PartialSuccess, Failed }

    public enum SyncStatus { Compatible, UpdateAvailable, NeedsReview, Incompatible, Synced, Applied, Failed, Ignored, SafeToSync, LocalModified, Orphaned, ReplacedByNewVersion, RenamedInLibrary }
}
