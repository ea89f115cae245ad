/*
 * The enumerations of the Family Manager's services: folder-tree order, health, project audit and
 * sync states. Several are stored by name in the database, so their member names are part of the
 * stored data.
 */
namespace App.FamilyAnalysis
{
    /// <summary>Order of the library folder tree (the "FolderSortOption" setting).</summary>
    public enum FolderSortOption { NameAsc, NameDesc, CountDesc, CountAsc }

    public enum IssueCategory { Structure, Parameters, Types, Geometry, Performance, Standards, Metadata, General = Structure, SizeAndPerformance = Performance, Naming = Standards, Type = Types }

    public enum IssueSeverity { Info, Warning, Error, Critical }

    public enum HealthStatus { Excellent, Good, NeedsWork, Poor, Critical, Healthy, Suspicious, NeedReview, HighRisk, Invalid, Pass, Failed, Error }

    public enum AuditSeverity { Critical, Warning, Review }

    public enum FamilyUsageStatus { Used, Unused, NotPlaced = Unused }

    public enum LibraryMatchKind { NameExact, Strong, Possible, NotInLibrary, ExactNameMatch = NameExact, ExactPathMatch = NameExact, ExactMatchById = NameExact, PossibleMatches = Possible }

    public enum FamilyVersionStatus { UpToDate, Outdated, ProjectNewerThanLibrary, CannotCompare, OutdatedNewerVersionAvailable = Outdated, LibraryNewer = Outdated }

    public enum DuplicateStatus { NoDuplicate, PossibleDuplicate, LikelyDuplicate = PossibleDuplicate, Duplicate = PossibleDuplicate }

    public enum CompatibilityLevel { Safe, Warning, Review, Incompatible, Unknown, SameFamily = Safe }

    public enum ParameterImpactType { Preserved, Changed, Mapped, Lost, New, ValuePreserved = Preserved, DataTypeMismatch = Changed, WillBeOverwritten = Lost, NewParameter = New }

    public enum SyncResult { Success, PartialSuccess, Failed }

    public enum SyncStatus { Compatible, UpdateAvailable, NeedsReview, Incompatible, Synced, Applied, Failed, Ignored, LocalModified, Orphaned, ReplacedByNewVersion, RenamedInLibrary, SafeToSync = Compatible }
}
