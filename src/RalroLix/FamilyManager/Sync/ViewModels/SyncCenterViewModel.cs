/*
 * Drives the sync center. It holds every candidate from the last scan, shows a filtered and sorted
 * view of them, and offers commands to review, compare, ignore and batch-sync candidates.
 * ScanSyncCommand only sets the busy state and calls OnScanRequested; the host then passes project
 * families to ProcessScanResults. That method gets candidates and a summary from the sync service,
 * rebuilds the categories and reruns ApplyFilters. Any change to the filter mode, search text or
 * category also reruns ApplyFilters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using App.FamilyAnalysis;
using App.Health.Rules;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ProjectAudit.Models;
using RalroLix.FamilyManager.Sync.Models;
using RalroLix.FamilyManager.ViewModels;

namespace RalroLix.FamilyManager.Sync.ViewModels
{
    public class SyncCenterViewModel : ViewModelBase
    {
        private readonly ISyncService _syncService;
        
        private bool _isAnalyzing;
        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set => SetField(ref _isAnalyzing, value);
        }

        private string _statusMessage = "Ready to discover synchronization opportunities.";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        private SyncSummary _summary = new SyncSummary();
        public SyncSummary Summary
        {
            get => _summary;
            set => SetField(ref _summary, value);
        }

        // Filtered Candidates
        public ObservableCollection<FamilySyncCandidate> FilteredCandidates { get; } = new ObservableCollection<FamilySyncCandidate>();

        /// <summary>
        /// Holds the full result of the last scan. FilteredCandidates is always rebuilt from this
        /// list by ApplyFilters.
        /// </summary>
        private List<FamilySyncCandidate> _allCandidates = new List<FamilySyncCandidate>();

        private FamilySyncCandidate _selectedCandidate;
        public FamilySyncCandidate SelectedCandidate
        {
            get => _selectedCandidate;
            set => SetField(ref _selectedCandidate, value);
        }

        private SyncFilterMode _filterMode = SyncFilterMode.All;
        public SyncFilterMode FilterMode
        {
            get => _filterMode;
            set
            {
                // SetField's result stops ApplyFilters from rerunning when the same mode is set
                // again.
                if (SetField(ref _filterMode, value))
                    ApplyFilters();
            }
        }

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetField(ref _searchText, value))
                    ApplyFilters();
            }
        }

        /// <summary>
        /// "All Categories" is a sentinel entry. ApplyFilters compares against this exact text to
        /// skip the category filter, so both places must match.
        /// </summary>
        public ObservableCollection<string> Categories { get; } = new ObservableCollection<string> { "All Categories" };

        private string _selectedCategory = "All Categories";
        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (SetField(ref _selectedCategory, value))
                    ApplyFilters();
            }
        }

        private bool _showHistory;
        public bool ShowHistory
        {
            get => _showHistory;
            set => SetField(ref _showHistory, value);
        }

        public ObservableCollection<SyncHistoryRecord> HistoryRecords { get; } = new ObservableCollection<SyncHistoryRecord>();

        /// <summary>
        /// These are computed from FilteredCandidates and raise no change events on their own, so
        /// ApplyFilters, Clear and the select-all command raise them by hand.
        /// </summary>
        public bool HasCandidates => FilteredCandidates.Count > 0;
        public bool HasSelectedSafe => FilteredCandidates.Any(c => c.IsSelected && c.Compatibility.Level == CompatibilityLevel.SameFamily);

        // Commands
        public ICommand ScanSyncCommand { get; }
        public ICommand SetFilterModeCommand { get; }
        public ICommand ReviewCandidateCommand { get; }
        public ICommand CompareCandidateCommand { get; }
        public ICommand BatchSafeSyncCommand { get; }
        public ICommand ToggleSelectAllSafeCommand { get; }
        public ICommand IgnoreCandidateCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand ToggleHistoryCommand { get; }

        // Callbacks
        public Action OnScanRequested { get; set; }
        public Action<FamilySyncCandidate> OnReviewRequested { get; set; }
        public Action<List<FamilySyncCandidate>> OnBatchSafeSyncRequested { get; set; }
        public Action<FamilyItem, FamilyItem> OnCompareRequested { get; set; }

        public SyncCenterViewModel(ISyncService syncService)
        {
            // With no service passed in, a SyncService built with three null arguments is used.
            _syncService = syncService ?? new SyncService(null, null, null);

            ScanSyncCommand = new RelayCommand(_ =>
            {
                // Only ProcessScanResults sets IsAnalyzing back to false, so it stays true until
                // the host delivers results.
                IsAnalyzing = true;
                StatusMessage = "Analyzing project families for library sync opportunities...";
                OnScanRequested?.Invoke();
            });

            SetFilterModeCommand = new RelayCommand(param =>
            {
                // Accepts the enum value or its name as a string; a string that does not parse
                // leaves the mode unchanged.
                if (param is SyncFilterMode mode)
                    FilterMode = mode;
                else if (param is string str && Enum.TryParse(str, out SyncFilterMode sMode))
                    FilterMode = sMode;
            });

            ReviewCandidateCommand = new RelayCommand(param =>
            {
                // Uses the selected candidate when the parameter is not a candidate, and does
                // nothing when there is no library family to review against.
                var candidate = param as FamilySyncCandidate ?? SelectedCandidate;
                if (candidate?.TargetLibraryFamily != null)
                {
                    OnReviewRequested?.Invoke(candidate);
                }
            });

            CompareCandidateCommand = new RelayCommand(param =>
            {
                var candidate = param as FamilySyncCandidate ?? SelectedCandidate;
                if (candidate?.TargetLibraryFamily != null)
                {
                    // Build dummy baseline item representing the project version
                    var projectFamily = new FamilyItem
                    {
                        FamilyId = candidate.ProjectFamilyId,
                        FamilyName = candidate.ProjectFamilyName,
                        Category = candidate.ProjectCategory,
                        RevitVersion = candidate.ProjectVersion,
                        TypeCount = candidate.ProjectTypeNames?.Count ?? 1
                    };
                    // The project side is a FamilyItem built from the candidate's own fields.
                    // TypeCount falls back to 1 only when the type name list is null, so three
                    // names give 3 but an empty list gives 0.
                    OnCompareRequested?.Invoke(projectFamily, candidate.TargetLibraryFamily);
                }
            });

            BatchSafeSyncCommand = new RelayCommand(_ =>
            {
                // Only candidates visible under the current filters count. Every visible, selected,
                // not ignored SameFamily candidate with a library family is sent, and nothing is
                // sent when none qualify.
                var safeCandidates = FilteredCandidates
                    .Where(c => c.IsSelected && !c.IsIgnored && c.Compatibility.Level == CompatibilityLevel.SameFamily && c.TargetLibraryFamily != null)
                    .ToList();

                if (safeCandidates.Count > 0)
                {
                    OnBatchSafeSyncRequested?.Invoke(safeCandidates);
                }
            });

            ToggleSelectAllSafeCommand = new RelayCommand(_ =>
            {
                // If every visible SameFamily candidate is already selected, all of them are
                // deselected; otherwise all are selected. With none visible, All returns true and
                // the loop changes nothing.
                bool allSelected = FilteredCandidates
                    .Where(c => c.Compatibility.Level == CompatibilityLevel.SameFamily)
                    .All(c => c.IsSelected);

                foreach (var cand in FilteredCandidates.Where(c => c.Compatibility.Level == CompatibilityLevel.SameFamily))
                {
                    cand.IsSelected = !allSelected;
                }
                // Changing IsSelected on a candidate does not notify this view model, so the
                // computed flag is raised here.
                OnPropertyChanged(nameof(HasSelectedSafe));
            });

            IgnoreCandidateCommand = new RelayCommand(param =>
            {
                var candidate = param as FamilySyncCandidate ?? SelectedCandidate;
                if (candidate != null)
                {
                    // The history entry is written before the candidate changes. After
                    // refiltering, the candidate drops out of the status-based modes, but All,
                    // Ignored and OnlySafe (through SameFamily compatibility) can still show it.
                    _syncService.AppendSyncHistoryEntry(candidate.ProjectFamilyName, "Ignored by user");
                    candidate.Status = SyncStatus.Ignored;
                    candidate.IsIgnored = true;
                    ApplyFilters();
                }
            });

            ClearSearchCommand = new RelayCommand(_ =>
            {
                // Goes through the setter, so filters rerun only if the text was not already
                // empty.
                SearchText = "";
            });

            ToggleHistoryCommand = new RelayCommand(_ =>
            {
                ShowHistory = !ShowHistory;
                // History is reloaded from the service each time the panel opens and is left as is
                // when it closes.
                if (ShowHistory)
                {
                    LoadHistory();
                }
            });
        }

        public void ProcessScanResults(ProjectDocumentIdentity identity, List<ProjectFamilyInfo> projectFamilies)
        {
            // A null result from the service becomes an empty list.
            _allCandidates = _syncService.BuildSyncCandidates(identity, projectFamilies) ?? new List<FamilySyncCandidate>();
            // The summary covers all candidates, not only those passing the current filters.
            Summary = _syncService.SummarizeSyncCandidates(_allCandidates);

            // Populate categories dropdown
            Categories.Clear();
            Categories.Add("All Categories");
            // After the sentinel come the distinct, non-empty categories in sorted order.
            // SelectedCategory is not reset, so an earlier choice keeps filtering the new results.
            foreach (var cat in _allCandidates.Select(c => c.ProjectCategory).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c))
            {
                Categories.Add(cat);
            }

            ApplyFilters();
            IsAnalyzing = false;
            StatusMessage = $"Discovery completed: {Summary.TotalAvailable} updates available ({Summary.TotalSafe} safe to sync).";
        }

        public void Clear()
        {
            // Resets results, history and selection, but FilterMode, SearchText and
            // SelectedCategory keep their values.
            _allCandidates.Clear();
            FilteredCandidates.Clear();
            HistoryRecords.Clear();
            Categories.Clear();
            Categories.Add("All Categories");
            Summary = new SyncSummary();
            SelectedCandidate = null;
            StatusMessage = "Ready to discover synchronization opportunities.";
            OnPropertyChanged(nameof(HasCandidates));
            OnPropertyChanged(nameof(HasSelectedSafe));
        }

        public void ApplyFilters()
        {
            FilteredCandidates.Clear();
            if (_allCandidates == null) return;

            // The search text is trimmed and lowercased with the invariant culture; for example "
            // Door " becomes "door" and matches "Single Door" as a substring.
            string query = SearchText?.Trim().ToLowerInvariant() ?? "";

            // Filters narrow one lazy query in this order: mode, then category, then text. The
            // query runs only when the loop below enumerates it, and a mode not listed in the
            // switch, such as All, keeps every candidate.
            var filtered = _allCandidates.AsEnumerable();

            // Filter by mode
            filtered = FilterMode switch
            {
                SyncFilterMode.AvailableUpdates => filtered.Where(c => c.Status == SyncStatus.UpdateAvailable || c.Status == SyncStatus.SafeToSync),
                SyncFilterMode.OnlySafe => filtered.Where(c => c.Status == SyncStatus.SafeToSync || c.Compatibility.Level == CompatibilityLevel.SameFamily),
                SyncFilterMode.LocalModified => filtered.Where(c => c.Status == SyncStatus.LocalModified),
                SyncFilterMode.Orphaned => filtered.Where(c => c.Status == SyncStatus.Orphaned),
                SyncFilterMode.Replaced => filtered.Where(c => c.Status == SyncStatus.ReplacedByNewVersion || c.Status == SyncStatus.RenamedInLibrary),
                SyncFilterMode.Ignored => filtered.Where(c => c.Status == SyncStatus.Ignored || c.IsIgnored),
                _ => filtered
            };

            // Category filter
            if (!string.IsNullOrEmpty(SelectedCategory) && SelectedCategory != "All Categories")
            {
                // The category match ignores case.
                filtered = filtered.Where(c => string.Equals(c.ProjectCategory, SelectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            // Text search
            if (!string.IsNullOrEmpty(query))
            {
                // A candidate matches when the query appears in its project family name, library
                // family name or category; null fields are skipped.
                filtered = filtered.Where(c =>
                    (c.ProjectFamilyName != null && c.ProjectFamilyName.ToLowerInvariant().Contains(query)) ||
                    (c.TargetFamilyName != null && c.TargetFamilyName.ToLowerInvariant().Contains(query)) ||
                    (c.ProjectCategory != null && c.ProjectCategory.ToLowerInvariant().Contains(query)));
            }

            // Sorted by the numeric order of the compatibility level, then by project family name.
            foreach (var item in filtered.OrderBy(c => c.Compatibility.Level).ThenBy(c => c.ProjectFamilyName))
            {
                FilteredCandidates.Add(item);
            }

            // The first row becomes the selection, or null when nothing passes the filters.
            SelectedCandidate = FilteredCandidates.FirstOrDefault();

            OnPropertyChanged(nameof(HasCandidates));
            OnPropertyChanged(nameof(HasSelectedSafe));
        }

        public void LoadHistory()
        {
            HistoryRecords.Clear();
            // A null result leaves the history list empty.
            var records = _syncService.GetSyncHistory(null);
            if (records != null)
            {
                foreach (var rec in records)
                {
                    HistoryRecords.Add(rec);
                }
            }
        }
    }
}
