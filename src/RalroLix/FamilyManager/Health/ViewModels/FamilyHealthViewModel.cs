/*
 * Builds the data behind a library health panel: summary scores, counts per health band, a
 * category list and a filterable list of issues. LoadData reads every family from the repository
 * and takes the average and band counts from each family's stored HealthScore. It then asks the
 * checker for issues on every family scoring below 90 and stores them in a master list.
 * ApplyFilters copies the matching part of that list into the bound Issues collection.
 * RunHealthAnalysisAsync forces a full re-analysis in the background, reports progress, and then
 * calls LoadData so the panel shows the new scores.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using App.FamilyAnalysis;
using App.Health.Rules;
using RalroLix.FamilyManager.Health.Models;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ViewModels;

namespace RalroLix.FamilyManager.Health.ViewModels
{
    public class FamilyHealthViewModel : ViewModelBase
    {
        private readonly FamilyHealthChecker _healthService;
        private readonly FamilyRepository _repository;

        /// <summary>
        /// Starts at 100, so a library with no families reads as fully healthy. LoadData also
        /// resets it to 100 when the repository is empty.
        /// </summary>
        private int _averageScore = 100;
        private int _totalScanned;
        private int _excellentCount;
        private int _healthyCount;
        private int _needsReviewCount;
        private int _warningCount;
        private int _criticalCount;

        private bool _isAnalyzing;
        private double _progressPercentage;
        private string _statusMessage = "Ready";
        /// <summary>
        /// Exists only while RunHealthAnalysisAsync is running and is null otherwise. Outside a
        /// run, CancelAnalysis only changes the status message.
        /// </summary>
        private CancellationTokenSource _cts;

        // Filtering
        private string _searchQuery = "";
        /// <summary>
        /// ApplyFilters compares these strings literally. "All Severities" matches none of its
        /// branches, so it applies no severity filter.
        /// </summary>
        private string _selectedSeverityFilter = "All Severities";
        private string _selectedCategoryFilter = "All Categories";

        public int AverageScore
        {
            get => _averageScore;
            set => SetField(ref _averageScore, value);
        }

        public int TotalScanned
        {
            get => _totalScanned;
            set => SetField(ref _totalScanned, value);
        }

        public int ExcellentCount
        {
            get => _excellentCount;
            set => SetField(ref _excellentCount, value);
        }

        public int HealthyCount
        {
            get => _healthyCount;
            set => SetField(ref _healthyCount, value);
        }

        public int NeedsReviewCount
        {
            get => _needsReviewCount;
            set => SetField(ref _needsReviewCount, value);
        }

        public int WarningCount
        {
            get => _warningCount;
            set => SetField(ref _warningCount, value);
        }

        public int CriticalCount
        {
            get => _criticalCount;
            set => SetField(ref _criticalCount, value);
        }

        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set { if (SetField(ref _isAnalyzing, value)) OnPropertyChanged(nameof(ShowEmptyState)); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        public double ProgressPercentage
        {
            get => _progressPercentage;
            set => SetField(ref _progressPercentage, value);
        }

        /// <summary>
        /// SetField returns true only when the value really changes, so the issue list is filtered
        /// again only on a real change.
        /// </summary>
        public string SearchQuery
        {
            get => _searchQuery;
            set { if (SetField(ref _searchQuery, value)) ApplyFilters(); }
        }

        public string SelectedSeverityFilter
        {
            get => _selectedSeverityFilter;
            set { if (SetField(ref _selectedSeverityFilter, value)) ApplyFilters(); }
        }

        public string SelectedCategoryFilter
        {
            get => _selectedCategoryFilter;
            set { if (SetField(ref _selectedCategoryFilter, value)) ApplyFilters(); }
        }

        /// <summary>
        /// These values are computed, so nothing raises change notice for them on its own. LoadData
        /// and ApplyFilters raise it explicitly after they change Issues.
        /// </summary>
        public bool HasIssues => Issues.Count > 0;
        public bool ShowEmptyState => !IsAnalyzing && Issues.Count == 0;

        public ObservableCollection<HealthIssueItem> Issues { get; } = new ObservableCollection<HealthIssueItem>();
        /// <summary>
        /// The "All Categories" entry must stay first. LoadData adds it back after clearing the
        /// list.
        /// </summary>
        public ObservableCollection<string> Categories { get; } = new ObservableCollection<string> { "All Categories" };

        /// <summary>
        /// Holds every issue from the last LoadData, unfiltered. Issues is always a filtered copy
        /// of it.
        /// </summary>
        private readonly List<HealthIssueItem> _allIssues = new List<HealthIssueItem>();

        public ICommand AnalyzeAllCommand { get; }
        public ICommand CancelAnalysisCommand { get; }
        public ICommand InspectFamilyCommand { get; }
        public ICommand FilterByStatusCardCommand { get; }

        // Actions to navigate / select family in Library tab
        public Action<FamilyItem> OnInspectFamilyRequested { get; set; }

        public FamilyHealthViewModel(FamilyHealthChecker healthService = null, FamilyRepository repository = null)
        {
            _healthService = healthService ?? new HealthAnalysisService();
            _repository = repository ?? new FamilyRepository();

            // Analysis can only start when none is running, and cancel is only enabled during a
            // run. RunHealthAnalysisAsync catches its own exceptions, so the async lambda does not
            // fault.
            AnalyzeAllCommand = new RelayCommand(async _ => await RunHealthAnalysisAsync(), _ => !IsAnalyzing);
            CancelAnalysisCommand = new RelayCommand(_ => CancelAnalysis(), _ => IsAnalyzing);
            // Looks up the family behind an issue and passes it to the navigation handler. It does
            // nothing if the parameter is not a HealthIssueItem, the id is empty, the family is
            // not found, or no handler is set.
            InspectFamilyCommand = new RelayCommand(param =>
            {
                if (param is HealthIssueItem issue && !string.IsNullOrEmpty(issue.FamilyId))
                {
                    var family = _repository.GetFamilyById(issue.FamilyId);
                    if (family != null)
                    {
                        OnInspectFamilyRequested?.Invoke(family);
                    }
                }
            });
            // Setting the severity filter through its property also re-runs ApplyFilters.
            FilterByStatusCardCommand = new RelayCommand(param =>
            {
                if (param is string statusFilter)
                {
                    SelectedSeverityFilter = statusFilter;
                }
            });
        }

        public void LoadData()
        {
            var families = _repository.GetAllFamilies();
            // With an empty library, all counts and lists are reset and the notices are raised, so
            // the empty state shows. Categories is left as it was.
            if (families.Count == 0)
            {
                AverageScore = 100;
                TotalScanned = 0;
                ExcellentCount = HealthyCount = NeedsReviewCount = WarningCount = CriticalCount = 0;
                _allIssues.Clear();
                Issues.Clear();
                OnPropertyChanged(nameof(HasIssues));
                OnPropertyChanged(nameof(ShowEmptyState));
                return;
            }

            TotalScanned = families.Count;
            // Example: scores of 95, 80 and 50 give an average of 75.
            AverageScore = (int)Math.Round(families.Average(f => f.HealthScore));

            // The bands are half-open, so each score lands in exactly one: 90 and up, 75–89,
            // 60–74, 40–59, and below 40. A score of 74 counts as needs-review; a score of 75
            // counts as healthy.
            ExcellentCount = families.Count(f => f.HealthScore >= 90);
            HealthyCount = families.Count(f => f.HealthScore >= 75 && f.HealthScore < 90);
            NeedsReviewCount = families.Count(f => f.HealthScore >= 60 && f.HealthScore < 75);
            WarningCount = families.Count(f => f.HealthScore >= 40 && f.HealthScore < 60);
            CriticalCount = families.Count(f => f.HealthScore < 40);

            // Populate categories
            Categories.Clear();
            Categories.Add("All Categories");
            // Null and empty categories are left out. Distinct uses the default case-sensitive
            // comparer, so "Doors" and "doors" are listed separately.
            foreach (var category in families.Select(f => f.Category).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c))
            {
                Categories.Add(category);
            }

            // Build all issues list
            _allIssues.Clear();
            // Only families scoring below 90 add issues. Issues on excellent families never appear
            // in the list.
            var problematicFamilies = families.Where(f => f.HealthScore < 90).ToList();
            foreach (var fam in problematicFamilies)
            {
                // Because forceReanalyze is false, the checker may return a stored result;
                // HealthAnalysisService does this when a stored result is at version 2 or higher.
                // A null result or a null issue list adds nothing.
                var itemResult = _healthService.AnalyzeFamily(fam, false);
                if (itemResult?.Issues != null)
                {
                    foreach (var iss in itemResult.Issues)
                    {
                        // Each issue carries its family's id, name and category, so filtering and
                        // the inspect command need no further family lookup.
                        _allIssues.Add(new HealthIssueItem
                        {
                            FamilyId = fam.FamilyId,
                            FamilyName = fam.FamilyName,
                            Category = fam.Category,
                            Title = iss.Title,
                            Description = iss.Description,
                            Recommendation = iss.Recommendation,
                            Severity = iss.Severity
                        });
                    }
                }
            }

            // The current search and filters are applied again, so they survive a reload.
            ApplyFilters();
        }

        public void ApplyFilters()
        {
            // The search, severity and category filters are combined: an issue must pass all
            // three.
            IEnumerable<HealthIssueItem> filtered = _allIssues.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // The search text is trimmed and lowercased, then matched as a substring of the
                // family name, title or description; null fields are skipped. Example: " Door "
                // matches a family named "Single Door".
                var query = SearchQuery.Trim().ToLowerInvariant();
                filtered = filtered.Where(i =>
                    (i.FamilyName != null && i.FamilyName.ToLowerInvariant().Contains(query)) ||
                    (i.Title != null && i.Title.ToLowerInvariant().Contains(query)) ||
                    (i.Description != null && i.Description.ToLowerInvariant().Contains(query)));
            }

            // "Warning" and "Needs Review" both select IssueSeverity.Warning. Any other value
            // shows every severity, and that is the only way Error-severity issues appear.
            if (SelectedSeverityFilter == "Critical")
            {
                filtered = filtered.Where(i => i.Severity == IssueSeverity.Critical);
            }
            else if (SelectedSeverityFilter == "Warning" || SelectedSeverityFilter == "Needs Review")
            {
                filtered = filtered.Where(i => i.Severity == IssueSeverity.Warning);
            }
            else if (SelectedSeverityFilter == "Info")
            {
                filtered = filtered.Where(i => i.Severity == IssueSeverity.Info);
            }

            // A null or empty filter counts as all categories. The match ignores case.
            if (SelectedCategoryFilter != "All Categories" && !string.IsNullOrEmpty(SelectedCategoryFilter))
            {
                filtered = filtered.Where(i => string.Equals(i.Category, SelectedCategoryFilter, StringComparison.OrdinalIgnoreCase));
            }

            // Issues is cleared and refilled in place, so bound views keep the same collection
            // instance. The deferred query runs here.
            Issues.Clear();
            foreach (var issue in filtered)
            {
                Issues.Add(issue);
            }

            OnPropertyChanged(nameof(HasIssues));
            OnPropertyChanged(nameof(ShowEmptyState));
        }

        public async Task RunHealthAnalysisAsync()
        {
            var families = _repository.GetAllFamilies();
            // With an empty library the method returns at once and leaves the status and flags
            // untouched.
            if (families.Count == 0) return;

            IsAnalyzing = true;
            ProgressPercentage = 0;
            StatusMessage = "Starting library health analysis...";
            _cts = new CancellationTokenSource();

            // Progress<T> captures the synchronization context it is created on, which is the UI
            // thread when started from the command. Reports raised on the worker thread are
            // therefore handled there.
            var progress = new Progress<ScanProgressReport>(report =>
            {
                ProgressPercentage = report.Percentage;
                StatusMessage = report.StatusMessage;
            });

            try
            {
                // Re-analyzing every family updates the stored results and each family's
                // HealthScore. LoadData then rebuilds the panel from those.
                await _healthService.AnalyzeFamiliesAsync(families, progress, _cts.Token);
                StatusMessage = "Health analysis complete!";
                LoadData();
            }
            catch (OperationCanceledException)
            {
                // After a cancellation, the counts and issues from the previous load stay as they
                // were.
                StatusMessage = "Health analysis cancelled.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Analysis error: " + ex.Message;
            }
            finally
            {
                // Re-enables the analyze command. The token source is disposed and then set to
                // null, so a later CancelAnalysis finds no source and does nothing.
                IsAnalyzing = false;
                _cts?.Dispose();
                _cts = null;
            }
        }

        public void CancelAnalysis()
        {
            // With HealthAnalysisService, the token is checked before each family, so the run
            // stops at the next family. The catch block in RunHealthAnalysisAsync then replaces
            // this status.
            _cts?.Cancel();
            StatusMessage = "Cancelling analysis...";
        }
    }
}
