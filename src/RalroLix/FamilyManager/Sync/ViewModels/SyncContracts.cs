/*
 * The sync centre's contracts: its list filter, the sync service it calls (ISyncService) and the
 * review step of one candidate (SyncReviewViewModel, shown in SyncReviewDialog).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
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

    /// <summary>
    /// The review of one sync candidate before it is applied: its compatibility checklist and
    /// parameter impacts, and the type mappings, which the user may change. Apply builds the
    /// SyncRequest (kept in Request, which the host reads once the dialog has closed) and hands it
    /// to OnApplySyncRequested.
    /// </summary>
    public class SyncReviewViewModel : ViewModelBase
    {
        public SyncReviewViewModel(FamilySyncCandidate candidate)
        {
            Candidate = candidate;
            foreach (var m in candidate?.Compatibility?.TypeMappings ?? new List<TypeMappingItem>())
            {
                TypeMappings.Add(new TypeMappingItem { ProjectTypeName = m.ProjectTypeName, TargetTypeName = m.TargetTypeName, Confidence = m.Confidence, IsManual = m.IsManual });
            }
            TargetTypeNames = candidate?.TargetLibraryFamily?.Types?.Select(t => t.TypeName).ToList() ?? new List<string>();

            ApplyCommand = new RelayCommand(_ =>
            {
                Request = new SyncRequest
                {
                    Candidate = Candidate,
                    ResolvedTypeMappings = TypeMappings.Where(m => m.IsResolved).ToList(),
                    OverwriteParameterValues = OverwriteParameterValues
                };
                OnApplySyncRequested?.Invoke(Request);
            });
            CancelCommand = new RelayCommand(_ => OnCancelRequested?.Invoke());
        }

        public FamilySyncCandidate Candidate { get; }
        public CompatibilityResult Compatibility => Candidate?.Compatibility;

        /// <summary>One row per project type; the dialog lets the user pick another target type.</summary>
        public ObservableCollection<TypeMappingItem> TypeMappings { get; } = new ObservableCollection<TypeMappingItem>();
        public List<string> TargetTypeNames { get; }

        private bool _overwriteParameterValues = true;
        public bool OverwriteParameterValues
        {
            get => _overwriteParameterValues;
            set => SetField(ref _overwriteParameterValues, value);
        }

        /// <summary>The request the user applied; null while not applied (or cancelled).</summary>
        public SyncRequest Request { get; private set; }

        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }

        public Action OnCancelRequested { get; set; }
        public Action<SyncRequest> OnApplySyncRequested { get; set; }
    }
}
