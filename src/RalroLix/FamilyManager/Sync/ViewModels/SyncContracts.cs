/*
 * The sync centre's contracts: its list filter, the sync service it calls (ISyncService) and the
 * review step of one candidate (SyncReviewViewModel, shown in SyncReviewDialog).
 */
using System;
using System.Collections.Generic;
using RalroLix.FamilyManager.ProjectAudit.Models;
using RalroLix.FamilyManager.Sync.Models;
using RalroLix.FamilyManager.ViewModels;

namespace RalroLix.FamilyManager.Sync.ViewModels
{
    public enum SyncFilterMode { All, AvailableUpdates, OnlySafe, LocalModified, Orphaned, Replaced, Ignored }

    /// <summary>Finds the library versions of the project's families and keeps the sync history.</summary>
    public interface ISyncService
    {
        List<FamilySyncCandidate> BuildSyncCandidates(ProjectDocumentIdentity identity, List<ProjectFamilyInfo> projectFamilies);
        SyncSummary SummarizeSyncCandidates(List<FamilySyncCandidate> candidates);
        void AppendSyncHistoryEntry(string familyName, string note);
        IEnumerable<SyncHistoryRecord> GetSyncHistory(string projectFilter);
    }

    /// <summary>The review of one sync candidate before it is applied.</summary>
    public class SyncReviewViewModel : ViewModelBase
    {
        public SyncReviewViewModel(FamilySyncCandidate candidate)
        {
            Candidate = candidate;
        }

        public FamilySyncCandidate Candidate { get; }

        public Action OnCancelRequested { get; set; }
        public Action<SyncRequest> OnApplySyncRequested { get; set; }
    }
}
