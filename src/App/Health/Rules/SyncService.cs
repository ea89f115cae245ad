/*
 * The sync centre's engine (ISyncService). A scan matches each project family with the library
 * (FamilyMatcher, with the audit's aliases), loads the library family's types and parameters,
 * grades the swap (CompatibilityChecker) and gives the candidate a status from that grade, from
 * the ignore list and from the sync history. ApplySync does the Revit side of one sync: it loads
 * the library family's file into the project, moves every instance of the project family onto the
 * library type its own type maps to, deletes the project family once nothing uses it, and records
 * the outcome in the sync history.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.FamilyAnalysis;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ProjectAudit.Models;
using RalroLix.FamilyManager.Sync.Models;
using RalroLix.FamilyManager.Sync.ViewModels;

namespace App.Health.Rules
{
    public class SyncService : ISyncService
    {
        private readonly FamilyRepository _repository;
        private readonly SyncHistoryStore _historyStore;
        private readonly CompatibilityChecker _compatibilityChecker;
        private readonly AuditRepository _auditRepository;
        private readonly FamilyService _familyService = new FamilyService();

        public SyncService(FamilyRepository repository, SyncHistoryStore historyStore, CompatibilityChecker compatibilityChecker, AuditRepository auditRepository = null)
        {
            _repository = repository ?? new FamilyRepository();
            _historyStore = historyStore ?? new SyncHistoryStore();
            _compatibilityChecker = compatibilityChecker ?? new CompatibilityChecker();
            _auditRepository = auditRepository ?? new AuditRepository();
        }

        /// <summary>
        /// One candidate per project family. Without a library match it is Orphaned; with one, its
        /// status follows the compatibility grade (Safe: SafeToSync, Warning: UpdateAvailable,
        /// Review: NeedsReview, Incompatible), unless the history holds a successful sync onto the
        /// same library family since its file last changed (Synced) or the family is on the ignore
        /// list (Ignored).
        /// </summary>
        public List<FamilySyncCandidate> BuildSyncCandidates(ProjectDocumentIdentity identity, List<ProjectFamilyInfo> projectFamilies)
        {
            var candidates = new List<FamilySyncCandidate>();
            if (projectFamilies == null || projectFamilies.Count == 0) return candidates;

            var library = _repository.GetAllFamilies() ?? new List<FamilyItem>();
            var ignored = _historyStore.LoadIgnoredNames();
            var history = _historyStore.LoadHistoryRecords();
            var aliases = _auditRepository.LoadKeyValues();

            foreach (var projectFamily in projectFamilies)
            {
                var (kind, match, confidence) = FamilyMatcher.FindBestMatch(projectFamily, library, aliases);
                var candidate = new FamilySyncCandidate
                {
                    ProjectFamilyId = projectFamily.FamilyId,
                    ProjectFamilyName = projectFamily.Name,
                    ProjectCategory = projectFamily.Category,
                    ProjectTypeNames = projectFamily.TypeNames ?? new List<string>(),
                    PlacedInstances = projectFamily.PlacedInstances,
                    MatchConfidence = confidence,
                    MatchClassification = kind.ToString()
                };
                if (!string.IsNullOrEmpty(identity?.RevitVersion)) candidate.ProjectVersion = identity.RevitVersion;

                if (match == null)
                {
                    candidate.Status = SyncStatus.Orphaned;
                }
                else
                {
                    match.Types = _repository.GetFamilyTypes(match.FamilyId);
                    match.Parameters = _repository.GetFamilyParameters(match.FamilyId);
                    candidate.TargetLibraryFamily = match;
                    candidate.Compatibility = CompatibilityChecker.CheckCompatibility(projectFamily, match);
                    candidate.Status = candidate.Compatibility.Level switch
                    {
                        CompatibilityLevel.Safe => SyncStatus.SafeToSync,
                        CompatibilityLevel.Warning => SyncStatus.UpdateAvailable,
                        CompatibilityLevel.Review => SyncStatus.NeedsReview,
                        _ => SyncStatus.Incompatible
                    };
                    candidate.CompareSummary =
                        $"{candidate.Compatibility.TypeMappings.Count(m => m.IsResolved)}/{candidate.Compatibility.TypeMappings.Count} types mapped · " +
                        $"{candidate.Compatibility.PreservedParametersCount} parameters kept, {candidate.Compatibility.LostParametersCount} lost, " +
                        $"{candidate.Compatibility.NewParametersCount} new";

                    bool synced = history.Any(h => h.Result == SyncResult.Success
                        && string.Equals(h.TargetFamilyName, match.FamilyName, StringComparison.OrdinalIgnoreCase)
                        && (string.Equals(h.SourceFamilyName, projectFamily.Name, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(h.TargetFamilyName, projectFamily.Name, StringComparison.OrdinalIgnoreCase))
                        && h.Timestamp >= match.LastModified);
                    if (synced) candidate.Status = SyncStatus.Synced;
                }

                if (ignored.Contains(projectFamily.Name ?? ""))
                {
                    candidate.IsIgnored = true;
                    candidate.Status = SyncStatus.Ignored;
                }

                candidates.Add(candidate);
            }
            return candidates;
        }

        /// <summary>Available counts the candidates that can be synced or reviewed (SafeToSync, UpdateAvailable, NeedsReview).</summary>
        public SyncSummary SummarizeSyncCandidates(List<FamilySyncCandidate> candidates)
        {
            var list = candidates ?? new List<FamilySyncCandidate>();
            return new SyncSummary
            {
                TotalAvailable = list.Count(c => c.Status == SyncStatus.SafeToSync || c.Status == SyncStatus.UpdateAvailable || c.Status == SyncStatus.NeedsReview),
                TotalSafe = list.Count(c => c.Status == SyncStatus.SafeToSync),
                TotalNeedsReview = list.Count(c => c.Status == SyncStatus.NeedsReview),
                TotalIncompatible = list.Count(c => c.Status == SyncStatus.Incompatible),
                TotalSynced = list.Count(c => c.Status == SyncStatus.Synced || c.Status == SyncStatus.Applied),
                TotalFailed = list.Count(c => c.Status == SyncStatus.Failed),
                TotalIgnored = list.Count(c => c.Status == SyncStatus.Ignored || c.IsIgnored)
            };
        }

        /// <summary>
        /// The sync centre writes this entry when the user ignores a family: the note goes into the
        /// history, and the family onto the ignore list that the next scan reads.
        /// </summary>
        public void AppendSyncHistoryEntry(string familyName, string note)
        {
            if (string.IsNullOrEmpty(familyName)) return;
            _historyStore.SaveHistoryRecord(new SyncHistoryRecord
            {
                SourceFamilyName = familyName,
                DetailsJson = JsonConvert.SerializeObject(new { Note = note })
            });
            _historyStore.SaveIgnoredName(familyName, note);
        }

        public IEnumerable<SyncHistoryRecord> GetSyncHistory(string projectFilter)
            => _historyStore.LoadHistoryRecords(projectFilter);

        /// <summary>
        /// Replaces the project family with its library version (runs in Revit's API context, no
        /// transaction open). Each instance's type is looked up in the request's type mappings (or
        /// the candidate's), then by its own name; an instance whose type has no counterpart in the
        /// library family keeps its type, with a warning, and the project family then stays.
        /// </summary>
        public SyncReport ApplySync(Document doc, SyncRequest request)
        {
            var stopwatch = Stopwatch.StartNew();
            var candidate = request?.Candidate;
            var report = new SyncReport { SourceFamilyName = candidate?.ProjectFamilyName, TargetFamilyName = candidate?.TargetFamilyName };
            var mappings = request?.ResolvedTypeMappings?.Count > 0
                ? request.ResolvedTypeMappings
                : candidate?.Compatibility?.TypeMappings ?? new List<TypeMappingItem>();

            try
            {
                Family source = doc == null || candidate == null ? null : new FilteredElementCollector(doc)
                    .OfClass(typeof(Family)).Cast<Family>()
                    .FirstOrDefault(f => string.Equals(f.Name, candidate.ProjectFamilyName, StringComparison.OrdinalIgnoreCase));

                if (source == null || candidate.TargetLibraryFamily == null)
                {
                    report.Errors.Add(doc == null ? "No project is open." : $"'{candidate?.ProjectFamilyName}' has no library family to sync with, or is no longer in the project.");
                }
                else if (!_familyService.LoadFamilyFromFile(doc, candidate.TargetFilePath, out Family target, out string error) || target == null)
                {
                    report.Errors.Add(error ?? $"'{candidate.TargetFilePath}' could not be loaded.");
                }
                else
                {
                    var instances = InstancesOf(doc, source);
                    var targetSymbols = target.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>().ToList();
                    var mappedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    using (var trans = new Transaction(doc, "Sync family with library"))
                    {
                        trans.Start();
                        foreach (var instance in instances)
                        {
                            string oldType = instance.Symbol.Name;
                            string newType = mappings.FirstOrDefault(m => m.IsResolved && string.Equals(m.ProjectTypeName, oldType, StringComparison.OrdinalIgnoreCase))?.TargetTypeName ?? oldType;
                            var symbol = targetSymbols.FirstOrDefault(s => string.Equals(s.Name, newType, StringComparison.OrdinalIgnoreCase));
                            if (symbol == null)
                            {
                                report.Warnings.Add($"Type '{oldType}' has no type '{newType}' in the library family: instance {instance.Id.Value} keeps it.");
                                continue;
                            }
                            if (!symbol.IsActive) symbol.Activate();
                            if (instance.Symbol.Id != symbol.Id) instance.ChangeTypeId(symbol.Id);
                            mappedTypes.Add(oldType);
                            report.InstancesProcessed++;
                        }

                        if (source.Id != target.Id && InstancesOf(doc, source).Count == 0)
                            doc.Delete(source.Id);
                        trans.Commit();
                    }

                    report.InstancesVerified = instances.Count(i => i.Symbol?.Family?.Id == target.Id);
                    report.TypesMappedCount = mappedTypes.Count;
                    report.ParametersPreservedCount = candidate.Compatibility?.PreservedParametersCount ?? 0;
                }
            }
            catch (Exception ex)
            {
                report.Errors.Add("Sync failed: " + ex.Message);
            }

            report.Result = report.Errors.Count > 0 ? SyncResult.Failed : report.Warnings.Count > 0 ? SyncResult.PartialSuccess : SyncResult.Success;
            report.Duration = stopwatch.Elapsed;
            if (candidate != null) candidate.Status = report.Result == SyncResult.Failed ? SyncStatus.Failed : SyncStatus.Applied;

            _historyStore.SaveHistoryRecord(new SyncHistoryRecord
            {
                ProjectName = doc?.Title ?? "",
                ProjectPath = doc?.PathName ?? "",
                SourceFamilyName = report.SourceFamilyName ?? "",
                TargetFamilyName = candidate?.TargetLibraryFamily?.FamilyName ?? "",
                TargetLibraryPath = candidate?.TargetFilePath ?? "",
                InstancesAffected = report.InstancesProcessed,
                TypesMappedCount = report.TypesMappedCount,
                ParametersPreservedCount = report.ParametersPreservedCount,
                Result = report.Result,
                WarningsCount = report.Warnings.Count,
                DetailsJson = JsonConvert.SerializeObject(new
                {
                    report.Warnings,
                    report.Errors,
                    TypeMappings = mappings.Select(m => new { m.ProjectTypeName, m.TargetTypeName })
                })
            });
            return report;
        }

        private static List<FamilyInstance> InstancesOf(Document doc, Family family)
            => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(i => i.Symbol?.Family?.Id == family.Id).ToList();
    }
}
