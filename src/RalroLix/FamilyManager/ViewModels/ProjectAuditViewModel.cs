/*
 * Holds the state behind the project audit screen. It turns raw scan data into an audit result
 * through the audit service, then builds a filtered, searched and sorted view of the per-family
 * rows for binding. The commands here never act on the model or open dialogs themselves; they pick
 * rows or names and pass them to delegates that the host assigns. A scan runs in two steps:
 * ScanProjectCommand marks the audit as running and asks the host to scan, then the host calls
 * ProcessScanResults, which audits, stores the result and ends the running state. FilterMode,
 * SearchText and SortBy all feed ApplyFilters, which rebuilds FilteredFamilies from AuditResult
 * each time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using App.FamilyAnalysis;
using App.Health.Rules;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace RalroLix.FamilyManager.ViewModels
{
    public class ProjectAuditViewModel : ViewModelBase
    {
        /// <summary>
        /// Matches scanned families against the library and records manual links. The constructor
        /// falls back to a ProjectAuditor built with null arguments when none is given, so this is
        /// never null.
        /// </summary>
        private readonly IProjectAuditService _auditService;

        /// <summary>
        /// Set true when a scan is requested and cleared only in ProcessScanResults, so it stays
        /// true until the host delivers scan data.
        /// </summary>
        private bool _isAuditing;
        public bool IsAuditing
        {
            get => _isAuditing;
            set => SetField(ref _isAuditing, value);
        }

        /// <summary>
        /// Moves through fixed steps rather than measured progress: 25 on request, 60 while
        /// auditing, 100 when done.
        /// </summary>
        private double _progressPercentage;
        public double ProgressPercentage
        {
            get => _progressPercentage;
            set => SetField(ref _progressPercentage, value);
        }

        private string _statusMessage = "Ready to audit current project content.";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        private ProjectAuditResult _auditResult;
        public ProjectAuditResult AuditResult
        {
            get => _auditResult;
            set => SetField(ref _auditResult, value);
        }

        private ProjectFamilyAuditResult _selectedFamily;
        public ProjectFamilyAuditResult SelectedFamily
        {
            get => _selectedFamily;
            set => SetField(ref _selectedFamily, value);
        }

        /// <summary>
        /// The getter-only instance is cleared and refilled in place by ApplyFilters, never
        /// replaced, so the collection the UI bound to stays the live one.
        /// </summary>
        public ObservableCollection<ProjectFamilyAuditResult> FilteredFamilies { get; } = new ObservableCollection<ProjectFamilyAuditResult>();

        private AuditFilterMode _filterMode;
        public AuditFilterMode FilterMode
        {
            get => _filterMode;
            set
            {
                // Re-filters only when SetField reports an actual change, so assigning the same
                // mode again does not rebuild the list; SearchText and SortBy follow the same
                // rule.
                if (SetField(ref _filterMode, value))
                {
                    ApplyFilters();
                }
            }
        }

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetField(ref _searchText, value))
                {
                    ApplyFilters();
                }
            }
        }

        private string _sortBy = "Name";
        public string SortBy
        {
            get => _sortBy;
            set
            {
                if (SetField(ref _sortBy, value))
                {
                    ApplyFilters();
                }
            }
        }

        /// <summary>
        /// Both are computed from AuditResult with no backing field, so SetAuditResult raises their
        /// change notifications itself.
        /// </summary>
        public bool HasResults => AuditResult != null && AuditResult.FamilyResults != null && AuditResult.FamilyResults.Count > 0;
        public bool HasProject => AuditResult != null && !string.IsNullOrEmpty(AuditResult.ProjectIdentity?.Title);

        // Commands
        public System.Windows.Input.ICommand ScanProjectCommand { get; }
        public System.Windows.Input.ICommand SetFilterModeCommand { get; }
        public System.Windows.Input.ICommand ClearSearchCommand { get; }
        public System.Windows.Input.ICommand CompareWithLibraryCommand { get; }
        public System.Windows.Input.ICommand ViewHealthCommand { get; }
        public System.Windows.Input.ICommand LocateLibraryFamilyCommand { get; }
        public System.Windows.Input.ICommand LinkToLibraryCommand { get; }
        public System.Windows.Input.ICommand SyncWithLibraryCommand { get; }
        public System.Windows.Input.ICommand PurgeUnusedCommand { get; }
        public System.Windows.Input.ICommand ExportMissingCommand { get; }
        public System.Windows.Input.ICommand GoToSyncCenterCommand { get; }
        public System.Windows.Input.ICommand SelectInRevitCommand { get; }
        public System.Windows.Input.ICommand QuickDeleteFamilyCommand { get; }
        public System.Windows.Input.ICommand QuickExportFamilyCommand { get; }

        // Host Coordination Delegates
        public Action OnAuditRequested { get; set; }
        public Action<FamilyItem, FamilyItem> OnCompareRequested { get; set; }
        public Action<FamilyItem> OnViewHealthRequested { get; set; }
        public Action<FamilyItem> OnLocateLibraryRequested { get; set; }
        public Action<ProjectFamilyAuditResult> OnLinkRequested { get; set; }
        public Action<ProjectFamilyAuditResult> OnSyncRequested { get; set; }
        public Action<List<ProjectFamilyAuditResult>> OnPurgeDialogRequested { get; set; }
        public Action<List<ProjectFamilyAuditResult>> OnExportDialogRequested { get; set; }
        public Action<List<string>> OnPurgeFamiliesRequested { get; set; }
        public Action<string> OnSelectInRevitRequested { get; set; }
        public Action OnGoToSyncCenterRequested { get; set; }

        public ProjectAuditViewModel(IProjectAuditService auditService)
        {
            _auditService = auditService ?? new ProjectAuditor(null, null, null, null, null);

            // Only sets the running state and hands off to the host; no audit happens until the
            // host calls ProcessScanResults with scanned families.
            ScanProjectCommand = new RelayCommand(_ =>
            {
                IsAuditing = true;
                StatusMessage = "Analyzing project families on Revit thread...";
                ProgressPercentage = 25;
                OnAuditRequested?.Invoke();
            });

            PurgeUnusedCommand = new RelayCommand(_ =>
            {
                // Only families marked Unused are offered for purge; with no result or no unused
                // families, the dialog is not requested at all.
                var purgeList = AuditResult?.FamilyResults?.Where(f => f.UsageStatus == FamilyUsageStatus.Unused).ToList();
                if (purgeList != null && purgeList.Count > 0)
                {
                    OnPurgeDialogRequested?.Invoke(purgeList);
                }
            });

            ExportMissingCommand = new RelayCommand(_ =>
            {
                // Same pattern as purge, but selects families the audit found NotInLibrary.
                var exportList = AuditResult?.FamilyResults?.Where(f => f.LibraryMatchStatus == LibraryMatchKind.NotInLibrary).ToList();
                if (exportList != null && exportList.Count > 0)
                {
                    OnExportDialogRequested?.Invoke(exportList);
                }
            });

            GoToSyncCenterCommand = new RelayCommand(_ =>
            {
                OnGoToSyncCenterRequested?.Invoke();
            });

            SelectInRevitCommand = new RelayCommand(param =>
            {
                // A row takes precedence over a plain string; any other parameter type, including
                // null, is ignored.
                var record = param as ProjectFamilyAuditResult;
                if (record != null)
                {
                    OnSelectInRevitRequested?.Invoke(record.FamilyName);
                }
                else if (param is string name)
                {
                    OnSelectInRevitRequested?.Invoke(name);
                }
            });

            QuickDeleteFamilyCommand = new RelayCommand(param =>
            {
                // Takes the name from a row or a string and skips empty names. The one-name list
                // goes straight to OnPurgeFamiliesRequested, bypassing the purge dialog that
                // PurgeUnusedCommand opens.
                string name = (param as ProjectFamilyAuditResult)?.FamilyName ?? param as string;
                if (!string.IsNullOrEmpty(name))
                {
                    OnPurgeFamiliesRequested?.Invoke(new List<string> { name });
                }
            });

            QuickExportFamilyCommand = new RelayCommand(param =>
            {
                if (param is ProjectFamilyAuditResult record)
                {
                    OnExportDialogRequested?.Invoke(new List<ProjectFamilyAuditResult> { record });
                }
            });

            SetFilterModeCommand = new RelayCommand(param =>
            {
                // Accepts the enum itself or its name as text, such as a XAML CommandParameter of
                // "Unused". This Enum.TryParse overload is case-sensitive, so "unused" or an
                // unknown name leaves the mode unchanged.
                if (param is AuditFilterMode mode)
                {
                    FilterMode = mode;
                }
                else if (param is string text && Enum.TryParse<AuditFilterMode>(text, out var parsedMode))
                {
                    FilterMode = parsedMode;
                }
            });

            ClearSearchCommand = new RelayCommand(_ => SearchText = "");

            CompareWithLibraryCommand = new RelayCommand(_ =>
            {
                if (SelectedFamily?.MatchedLibraryFamily != null)
                {
                    // OnCompareRequested takes two FamilyItems, so the audit row is copied into
                    // one. Its RevitVersion is the project's version, or "Current" when the audit
                    // has no identity version.
                    var dummyProjectFamily = new FamilyItem
                    {
                        FamilyId = SelectedFamily.FamilyId,
                        FamilyName = SelectedFamily.FamilyName,
                        Category = SelectedFamily.Category,
                        RevitVersion = AuditResult?.ProjectIdentity?.RevitVersion ?? "Current",
                        TypeCount = SelectedFamily.LoadedTypeCount
                    };
                    OnCompareRequested?.Invoke(dummyProjectFamily, SelectedFamily.MatchedLibraryFamily);
                }
            });

            ViewHealthCommand = new RelayCommand(_ =>
            {
                if (SelectedFamily?.MatchedLibraryFamily != null)
                {
                    OnViewHealthRequested?.Invoke(SelectedFamily.MatchedLibraryFamily);
                }
            });

            LocateLibraryFamilyCommand = new RelayCommand(_ =>
            {
                if (SelectedFamily?.MatchedLibraryFamily != null)
                {
                    OnLocateLibraryRequested?.Invoke(SelectedFamily.MatchedLibraryFamily);
                }
            });

            // Linking needs only a selection, since linking is how an unmatched family gets a
            // library match. Sync, below, requires an existing match.
            LinkToLibraryCommand = new RelayCommand(_ =>
            {
                if (SelectedFamily != null)
                {
                    OnLinkRequested?.Invoke(SelectedFamily);
                }
            });

            SyncWithLibraryCommand = new RelayCommand(_ =>
            {
                if (SelectedFamily?.MatchedLibraryFamily != null)
                {
                    OnSyncRequested?.Invoke(SelectedFamily);
                }
            });
        }

        public void LinkSelectedFamilyToLibrary(FamilyItem libFam)
        {
            // Records the link through the service, then updates the row in place as an exact ID
            // match with full confidence, without rescanning.
            if (SelectedFamily == null || libFam == null) return;

            _auditService.Log(SelectedFamily.FamilyName, libFam.FamilyId);

            // Update UI immediately
            SelectedFamily.MatchedLibraryFamily = libFam;
            SelectedFamily.LibraryMatchStatus = LibraryMatchKind.ExactMatchById;
            SelectedFamily.MatchConfidence = 1.0;

            // Re-filters because the row's status just changed. Under MissingFromLibrary, for
            // example, the newly linked family drops out of the visible list.
            ApplyFilters();
        }

        public void ProcessScanResults(ProjectDocumentIdentity identity, List<ProjectFamilyInfo> scannedFamilies)
        {
            // A null scan list is reported as 0 families here and is still passed to Audit.
            StatusMessage = $"Processing {scannedFamilies?.Count ?? 0} loaded families against library...";
            ProgressPercentage = 60;

            // Compare and audit in the service
            var result = _auditService.Audit(identity, scannedFamilies);

            SetAuditResult(result);
            ProgressPercentage = 100;
            IsAuditing = false;
            // Reads result.Summary and result.Duration directly, so Audit must return a non-null
            // result with a summary.
            StatusMessage = $"Audit completed: {result.Summary.TotalLoaded} families analyzed in {result.Duration.TotalMilliseconds:F0} ms.";
        }

        public void SetAuditResult(ProjectAuditResult result)
        {
            // Replacing the result does not re-run the audit; it only swaps the data that
            // ApplyFilters reads.
            AuditResult = result;
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(HasProject));
            // Filtering runs before the auto-selection below it. The chosen row is therefore the
            // first one visible under the current filter and sort, or null when no row passes.
            ApplyFilters();

            // Auto select first family if available
            SelectedFamily = FilteredFamilies.FirstOrDefault();
        }

        public void ApplyFilters()
        {
            // Clearing comes first so that a missing result leaves an empty list rather than rows
            // from an earlier audit.
            FilteredFamilies.Clear();
            if (AuditResult?.FamilyResults == null) return;

            // The query is trimmed and lowercased once, and each field is lowercased before
            // Contains, which gives a case-insensitive substring match: " Door " matches a family
            // named "Single-Door" or a type named "DOOR 900".
            string query = SearchText?.Trim().ToLowerInvariant() ?? "";

            // Any mode not named in the switch keeps every row. LowHealth is an OR: a family
            // scoring 65 is shown whatever its status, and one scoring 85 is still shown if its
            // HealthStatus is Critical.
            var list = AuditResult.FamilyResults.AsEnumerable();

            // 1. Categorical filters
            list = FilterMode switch
            {
                AuditFilterMode.IssuesOnly => list.Where(f => f.HasIssues),
                AuditFilterMode.MissingFromLibrary => list.Where(f => f.LibraryMatchStatus == LibraryMatchKind.NotInLibrary),
                AuditFilterMode.OutdatedFamilies => list.Where(f => f.VersionStatus == FamilyVersionStatus.LibraryNewer),
                AuditFilterMode.ProjectDuplicates => list.Where(f => f.DuplicateStatus == DuplicateStatus.Duplicate),
                AuditFilterMode.LowHealth => list.Where(f => f.HealthScore < 70 || f.HealthStatus == HealthStatus.Poor || f.HealthStatus == HealthStatus.Critical),
                AuditFilterMode.Unused => list.Where(f => f.UsageStatus == FamilyUsageStatus.Unused),
                AuditFilterMode.Used => list.Where(f => f.UsageStatus == FamilyUsageStatus.Used),
                AuditFilterMode.Deprecated => list.Where(f => string.Equals(f.StandardsStatus, "Deprecated", StringComparison.OrdinalIgnoreCase)),
                _ => list
            };

            // 2. Search query filter
            if (!string.IsNullOrEmpty(query))
            {
                // A row passes if the query appears in its name, its category, its matched library
                // family's name or any of its type names. A single hit is enough.
                list = list.Where(f =>
                    (f.FamilyName != null && f.FamilyName.ToLowerInvariant().Contains(query)) ||
                    (f.Category != null && f.Category.ToLowerInvariant().Contains(query)) ||
                    (f.MatchedLibraryFamily != null && f.MatchedLibraryFamily.FamilyName.ToLowerInvariant().Contains(query)) ||
                    f.TypeNames.Any(t => t.ToLowerInvariant().Contains(query)));
            }

            // 3. Sorting
            var sorted = SortBy switch
            {
                "Usage" => list.OrderByDescending(f => f.PlacedInstances).ThenBy(f => f.FamilyName),
                "Health" => list.OrderBy(f => f.HealthScore).ThenBy(f => f.FamilyName),
                "Category" => list.OrderBy(f => f.Category).ThenBy(f => f.FamilyName),
                "LibraryStatus" => list.OrderBy(f => f.LibraryMatchStatus).ThenBy(f => f.FamilyName),
                _ => list.OrderBy(f => f.FamilyName)
            };

            // The filter and sort chain is deferred, so all of it runs during this loop. Usage
            // puts the most-placed families first, Health puts the lowest score first, and
            // LibraryStatus follows the enum's declared order. Each of these breaks ties by name,
            // and any other SortBy value sorts by name alone.
            foreach (var item in sorted)
            {
                FilteredFamilies.Add(item);
            }
        }
    }

    /// <summary>
    /// Wraps a delegate as an ICommand so that view-model lambdas can be bound from XAML; the
    /// command parameter passes through unchanged to the action.
    /// </summary>
    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // A null action throws at construction rather than at the first Execute.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate the command is always enabled; every command in ProjectAuditViewModel
        /// is built without one.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on its own
        /// after input and focus changes, so nothing here needs to raise the event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => System.Windows.Input.CommandManager.RequerySuggested += value;
            remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
        }
    }
}
