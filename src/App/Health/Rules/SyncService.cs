/*
 * The sync centre's service (ISyncService). Its work (candidates, summary, history) is the sync
 * engine's; here it stands only as far as the sync centre's construction needs.
 */
using System;
using System.Collections.Generic;
using App.FamilyAnalysis;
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

        public SyncService(FamilyRepository repository, SyncHistoryStore historyStore, CompatibilityChecker compatibilityChecker)
        {
            _repository = repository ?? new FamilyRepository();
            _historyStore = historyStore ?? new SyncHistoryStore();
            _compatibilityChecker = compatibilityChecker ?? new CompatibilityChecker();
        }

        public List<FamilySyncCandidate> BuildSyncCandidates(ProjectDocumentIdentity identity, List<ProjectFamilyInfo> projectFamilies)
            => throw new NotImplementedException("The sync engine is not written yet (issue 8).");

        public SyncSummary SummarizeSyncCandidates(List<FamilySyncCandidate> candidates)
            => throw new NotImplementedException("The sync engine is not written yet (issue 8).");

        public void AppendSyncHistoryEntry(string familyName, string note)
            => throw new NotImplementedException("The sync engine is not written yet (issue 8).");

        public IEnumerable<SyncHistoryRecord> GetSyncHistory(string projectFilter)
            => throw new NotImplementedException("The sync engine is not written yet (issue 8).");
    }
}
