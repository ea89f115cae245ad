/*
 * The contracts through which the Family Manager's view models reach its services: health rules
 * and the health checker, audit rules and the project auditor, thumbnails, both duplicate
 * detectors and the family compare service. Each is implemented by the class named beside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using RalroLix.FamilyManager.Compare.Models;
using RalroLix.FamilyManager.Duplicates.Models;
using RalroLix.FamilyManager.Health.Models;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// One family health rule (the rules of App.Health.Rules). The rules name their two steps in
    /// two ways, IsApplicable/Evaluate and AppliesTo/CreateIssues; each pair maps onto the other.
    /// </summary>
    public interface HealthRule
    {
        string RuleId { get; }
        string Name { get; }
        string Description { get; }
        IssueCategory Category { get; }
        IssueSeverity DefaultSeverity { get; }
        bool IsEnabled { get; set; }

        bool IsApplicable(FamilyHealthContext context) => AppliesTo(context);
        bool AppliesTo(FamilyHealthContext context) => IsApplicable(context);
        List<FamilyHealthIssue> Evaluate(FamilyHealthContext context) => CreateIssues(context);
        List<FamilyHealthIssue> CreateIssues(FamilyHealthContext context) => Evaluate(context);
    }

    /// <summary>One rule of the project audit (implemented by the *AuditRule classes).</summary>
    public interface IAuditRule
    {
        string RuleId { get; }
        string Category { get; }
        string Name { get; }
        IEnumerable<ProjectAuditFinding> GetAuditFindings(ProjectFamilyAuditResult family);
    }

    /// <summary>The family health check (HealthAnalysisService).</summary>
    public interface FamilyHealthChecker
    {
        FamilyHealthResult AnalyzeFamily(FamilyItem family, bool forceRefresh = false);
        Task<int> AnalyzeFamiliesAsync(List<FamilyItem> families, IProgress<ScanProgressReport> progress, CancellationToken cancellationToken);
    }

    /// <summary>Family thumbnails (FamilyThumbnailCache).</summary>
    public interface IThumbnailService
    {
        string GetThumbnailPath(FamilyItem item);
        BitmapImage LoadThumbnail(string thumbPath);
        void ClearCache();
    }

    /// <summary>The first duplicate detector, pairs in memory (DuplicateFamilyDetector).</summary>
    public interface DuplicateDetectorBase
    {
        List<DuplicateMatchItem> FindDuplicates(List<FamilyItem> allFamilies, double threshold = 0.7);
    }

    /// <summary>The first family comparer (FamilyComparer).</summary>
    public interface FamilyComparerBase
    {
    }

    /// <summary>The second duplicate detection, groups kept in the database (DuplicateFamilyService).</summary>
    public interface IDuplicateService
    {
        Task<DuplicateAnalysisSummary> AnalyzeAsync(IProgress<DuplicateScanProgress> progress = null, CancellationToken cancellationToken = default);
        List<DuplicateGroup> GetGroups(bool bypassThresholdFilter = false);
        void SetGroupState(string groupId, bool ignored);
        void ClearGroups();
        DuplicateDeleteResult DeleteGroup(DuplicateGroup group);
        DuplicateDeleteResult DeleteGroups(List<DuplicateGroup> groups = null);
    }

    /// <summary>The project audit (ProjectAuditor).</summary>
    public interface IProjectAuditService
    {
        ProjectAuditResult Audit(ProjectDocumentIdentity projectIdentity, List<ProjectFamilyInfo> loadedFamilies);
        void Log(string auditId, string filePath);
    }

    /// <summary>The family compare service (Comparison.FamilyComparisonService).</summary>
    public interface AuditReporter
    {
        FamilyCompareResultV2 Compare(FamilyItem familyA, FamilyItem familyB, bool forceRefresh = false);
    }
}
