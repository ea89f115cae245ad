/*
 * Holds every loaded duplicate group in a private list and shows a filtered, sorted copy of it in
 * the bound Groups collection. Groups come either from the service's cache (at construction and
 * when ShowIgnored changes) or from a fresh analysis. Both paths rebuild the category dropdown and
 * then call ApplyFilters, which also recomputes the summary counts. Delete and ignore commands
 * call the service first and remove a group from both lists only afterwards, so the counts stay in
 * step with the service. IsAnalyzing doubles as the busy flag that disables analysis and bulk
 * deletion, and comparison and toast messages go out through two delegate properties the host
 * assigns.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using App.FamilyAnalysis;
using App.Health.Rules;
using RalroLix.FamilyManager.Duplicates.Models;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ViewModels;

namespace RalroLix.FamilyManager.Duplicates.ViewModels
{
    public class DuplicateDetectionV2ViewModel : ViewModelBase
    {
        /// <summary>
        /// Does all cache, scan, delete and ignore work; the constructor falls back to
        /// DuplicateFamilyService when no service is injected.
        /// </summary>
        private readonly IDuplicateService _service;
        /// <summary>
        /// Non-null only while RunAnalysisAsync is running; it is disposed and cleared in that
        /// method's finally block.
        /// </summary>
        private CancellationTokenSource? _cts;

        private bool _isAnalyzing;
        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set
            {
                // The dependent properties are raised only when SetField reports a change, so the
                // bound buttons and the empty-state panel refresh together with the busy flag.
                if (SetField(ref _isAnalyzing, value))
                {
                    OnPropertyChanged(nameof(CanAnalyze));
                    OnPropertyChanged(nameof(ShowEmptyState));
                }
            }
        }

        public bool CanAnalyze => !IsAnalyzing;

        private string _statusMessage = "Ready to analyze libraries for duplicate content.";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        private double _progressPercentage;
        public double ProgressPercentage
        {
            get => _progressPercentage;
            set => SetField(ref _progressPercentage, value);
        }

        private int _totalGroupsCount;
        public int TotalGroupsCount
        {
            get => _totalGroupsCount;
            set => SetField(ref _totalGroupsCount, value);
        }

        private int _exactCount;
        public int ExactCount
        {
            get => _exactCount;
            set => SetField(ref _exactCount, value);
        }

        private int _strongCount;
        public int StrongCount
        {
            get => _strongCount;
            set => SetField(ref _strongCount, value);
        }

        private int _possibleCount;
        public int PossibleCount
        {
            get => _possibleCount;
            set => SetField(ref _possibleCount, value);
        }

        private int _familiesInvolvedCount;
        public int FamiliesInvolvedCount
        {
            get => _familiesInvolvedCount;
            set => SetField(ref _familiesInvolvedCount, value);
        }

        // --- Search & Filter Properties ---
        private string _searchQuery = "";
        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                // Each filter or sort setter re-runs ApplyFilters over the in-memory list, without
                // calling the service again.
                if (SetField(ref _searchQuery, value))
                {
                    ApplyFilters();
                }
            }
        }

        private string _selectedTierFilter = "All Tiers";
        public string SelectedTierFilter
        {
            get => _selectedTierFilter;
            set
            {
                if (SetField(ref _selectedTierFilter, value))
                {
                    ApplyFilters();
                }
            }
        }

        private string _selectedCategory = "All Categories";
        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (SetField(ref _selectedCategory, value))
                {
                    ApplyFilters();
                }
            }
        }

        private string _selectedSort = "Highest Similarity";
        public string SelectedSort
        {
            get => _selectedSort;
            set
            {
                if (SetField(ref _selectedSort, value))
                {
                    ApplyFilters();
                }
            }
        }

        private bool _showIgnored;
        public bool ShowIgnored
        {
            get => _showIgnored;
            set
            {
                if (SetField(ref _showIgnored, value))
                {
                    // Ignored groups are included or left out by the service, so this toggle
                    // reloads from the cache instead of filtering locally.
                    ReloadCached();
                }
            }
        }

        // --- Groups Display ---
        public ObservableCollection<DuplicateGroup> Groups { get; } = new();
        /// <summary>
        /// The unfiltered source for Groups and for every summary count; anything removed here also
        /// has to be removed from Groups.
        /// </summary>
        private readonly System.Collections.Generic.List<DuplicateGroup> _allGroups = new();
        
        /// <summary>
        /// Starts with the sentinel entry that ApplyFilters treats as "no category filter".
        /// </summary>
        public ObservableCollection<string> Categories { get; } = new() { "All Categories" };

        private DuplicateGroup? _selectedGroup;
        public DuplicateGroup? SelectedGroup
        {
            get => _selectedGroup;
            set => SetField(ref _selectedGroup, value);
        }

        public bool HasResults => Groups.Count > 0;
        /// <summary>
        /// True only when no work is running and the filtered view is empty, which can also happen
        /// when filters hide every loaded group.
        /// </summary>
        public bool ShowEmptyState => !IsAnalyzing && Groups.Count == 0;

        public bool HasExactDuplicates => ExactCount > 0;

        // --- Commands ---
        public ICommand AnalyzeLibraryCommand { get; }
        public ICommand CancelAnalysisCommand { get; }
        public ICommand CompareGroupCommand { get; }
        public ICommand ToggleIgnoreGroupCommand { get; }
        public ICommand DeleteDuplicatesCommand { get; }
        public ICommand DeleteAllExactDuplicatesCommand { get; }
        public ICommand ClearAnalysisCommand { get; }

        public DuplicateDetectionV2ViewModel(IDuplicateService? service = null)
        {
            _service = service ?? new DuplicateFamilyService();

            // The can-execute check reads CanAnalyze, so the command is disabled while a scan or a
            // deletion has IsAnalyzing set.
            AnalyzeLibraryCommand = new RelayCommand(async _ => await RunAnalysisAsync(), _ => CanAnalyze);
            CancelAnalysisCommand = new RelayCommand(_ => CancelAnalysis(), _ => IsAnalyzing);
            
            DeleteAllExactDuplicatesCommand = new RelayCommand(async _ =>
            {
                // A group counts as exact when either its tier says so or its average similarity
                // reaches 1.0. The ExactCount metric uses the tier alone.
                var exactGroups = _allGroups
                    .Where(g => g.Tier == DuplicateClassificationTier.Exact || g.AverageSimilarity >= 1.0)
                    .ToList();

                if (exactGroups.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        "No 100% exact duplicate groups found.",
                        "Delete Exact Duplicates — RalroLix",
                        System.Windows.MessageBoxButton.OK, 
                        System.Windows.MessageBoxImage.Information);
                    return;
                }

                // Each group keeps one copy, so it contributes its member count minus one. For
                // example, groups of 3 and 2 members give 2 + 1 = 3 files. Math.Max keeps an empty
                // group at 0.
                int totalFilesToDelete = exactGroups.Sum(g => Math.Max(0, g.Members.Count - 1));

                var confirmResult = System.Windows.MessageBox.Show(
                    $"Are you sure you want to delete ALL {totalFilesToDelete} exact duplicate file(s) across {exactGroups.Count} group(s) and move them to the Windows Recycle Bin?\n\n" +
                    $"• In each group, the primary (best quality / canonical) Family file will be kept safe.\n" +
                    $"• All identical redundant copy files will be safely sent to the Recycle Bin.\n" +
                    $"• You can restore deleted files anytime from the Recycle Bin.\n\n" +
                    $"Proceed with deleting {totalFilesToDelete} file(s)?",
                    "Delete All 100% Exact Duplicates — RalroLix", 
                    System.Windows.MessageBoxButton.YesNo, 
                    System.Windows.MessageBoxImage.Warning);

                if (confirmResult == System.Windows.MessageBoxResult.Yes)
                {
                    // Setting the busy flag disables this command and the analyze command while
                    // the service deletes files.
                    IsAnalyzing = true;
                    StatusMessage = $"Deleting {totalFilesToDelete} exact duplicate file(s) to Recycle Bin...";

                    // The file deletion runs on a thread-pool thread so the window stays
                    // responsive. The await resumes on the UI context, which allows the
                    // collections below to be changed.
                    var deleteTask = Task.Run(() =>
                    {
                        return _service.DeleteGroups(exactGroups);
                    });
                    try
                    {
                        await deleteTask;
                    }
                    catch (Exception ex)
                    {
                        IsAnalyzing = false;
                        StatusMessage = "Ready";
                        System.Windows.MessageBox.Show(
                            "Failed to delete exact duplicates: " + ex.Message,
                            "Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                        return;
                    }
                    var result = deleteTask.Result;

                    IsAnalyzing = false;
                    StatusMessage = "Ready";

                    // Groups leave the lists only when the service reports success; on failure
                    // both lists stay as they were.
                    if (result.Success)
                    {
                        foreach (var group in exactGroups)
                        {
                            _allGroups.Remove(group);
                            Groups.Remove(group);
                        }
                        
                        UpdateSummaryMetrics();
                        OnPropertyChanged(nameof(ShowEmptyState));
                        OnPropertyChanged(nameof(HasExactDuplicates));
                        
                        // The toast uses the count reported by the service, not the total shown in
                        // the confirmation dialog.
                        OnNotificationRequested?.Invoke($"🗑️ Cleaned {result.DeletedCount} exact duplicate file(s) across {exactGroups.Count} group(s) to Recycle Bin.");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(
                            "Failed to delete exact duplicates: " + result.ErrorMessage,
                            "Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                    }
                }
            }, _ => HasExactDuplicates && !IsAnalyzing);

            CompareGroupCommand = new RelayCommand(param =>
            {
                if (param is DuplicateGroup group && group.Members.Count >= 2)
                {
                    var primary = group.SuggestedPrimary;
                    // The other side is the first member not flagged as suggested primary. If
                    // every member is flagged, it falls back to the last member's family.
                    var secondary = group.Members.FirstOrDefault(m => !m.IsSuggestedPrimary)?.Family ?? group.Members.LastOrDefault()?.Family;
                    if (primary != null && secondary != null)
                    {
                        OnCompareRequested?.Invoke(primary, secondary);
                    }
                }
            });

            DeleteDuplicatesCommand = new RelayCommand(async param =>
            {
                if (param is DuplicateGroup group && group.Members.Count >= 2)
                {
                    var primary = group.SuggestedPrimary;
                    if (primary == null) return;

                    // Members are matched against the primary by FamilyId, and members without a
                    // Family are skipped. The list only feeds the confirmation text and the count
                    // check, because the whole group is passed to DeleteGroup.
                    var itemsToDelete = group.Members
                        .Where(m => m.Family != null && m.Family.FamilyId != primary.FamilyId)
                        .ToList();

                    // Returns without a dialog when every member shares the primary's FamilyId.
                    if (itemsToDelete.Count == 0) return;

                    // Confirmation dialog
                    string filesToDeleteStr = string.Join("\n• ", itemsToDelete.Select(m => $"{m.Family!.FamilyName} ({m.Family.FilePath})"));
                    var confirmResult = System.Windows.MessageBox.Show(
                        $"Are you sure you want to delete {itemsToDelete.Count} duplicate file(s) and send them to the Windows Recycle Bin?\n\n" +
                        $"⭐ PRIMARY (KEPT):\n• {primary.FamilyName} ({primary.FilePath})\n\n" +
                        $"🗑️ DUPLICATE COPIES TO DELETE ({itemsToDelete.Count}):\n• {filesToDeleteStr}\n\n" +
                        $"Note: Deleted files can be restored anytime from your Windows Recycle Bin.",
                        "Delete Duplicate Families — RalroLix", 
                        System.Windows.MessageBoxButton.YesNo, 
                        System.Windows.MessageBoxImage.Warning);

                    if (confirmResult == System.Windows.MessageBoxResult.Yes)
                    {
                        IsAnalyzing = true;
                        StatusMessage = $"Deleting {itemsToDelete.Count} duplicate file(s)...";

                        // Runs off the UI thread like the bulk delete, and IsAnalyzing is held
                        // meanwhile so the analyze and bulk-delete commands stay disabled.
                        var deleteTask = Task.Run(() =>
                        {
                            return _service.DeleteGroup(group);
                        });
                        try
                        {
                            await deleteTask;
                        }
                        catch (Exception ex)
                        {
                            IsAnalyzing = false;
                            StatusMessage = "Ready";
                            System.Windows.MessageBox.Show(
                                "Failed to delete duplicate files: " + ex.Message,
                                "Error",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Error);
                            return;
                        }
                        var result = deleteTask.Result;

                        IsAnalyzing = false;
                        StatusMessage = "Ready";

                        if (result.Success)
                        {
                            _allGroups.Remove(group);
                            Groups.Remove(group);
                            
                            UpdateSummaryMetrics();
                            OnPropertyChanged(nameof(ShowEmptyState));
                            
                            OnNotificationRequested?.Invoke($"🗑️ Successfully moved {result.DeletedCount} duplicate file(s) to Recycle Bin. Kept '{primary.FamilyName}'.");
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(
                                "Failed to delete duplicate files: " + result.ErrorMessage,
                                "Error",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Error);
                        }
                    }
                }
            }, _ => !IsAnalyzing);

            ToggleIgnoreGroupCommand = new RelayCommand(param =>
            {
                if (param is DuplicateGroup group)
                {
                    bool newState = !group.IsIgnored;
                    // The new state is stored through the service before the group's own flag is
                    // flipped, so a later ReloadCached returns the same state.
                    _service.SetGroupState(group.GroupId, newState);
                    group.IsIgnored = newState;

                    // A group that has just been ignored is removed from view only while ignored
                    // groups are hidden. With ShowIgnored on, it stays listed with its flag
                    // changed, and un-ignoring never removes it.
                    if (!ShowIgnored && newState)
                    {
                        _allGroups.Remove(group);
                        Groups.Remove(group);
                        UpdateSummaryMetrics();
                        OnPropertyChanged(nameof(HasResults));
                        OnPropertyChanged(nameof(ShowEmptyState));
                    }
                }
            });

            ClearAnalysisCommand = new RelayCommand(_ =>
            {
                // The service's stored groups are cleared first, so a later ReloadCached also
                // comes back empty.
                _service.ClearGroups();
                _allGroups.Clear();
                Groups.Clear();
                UpdateSummaryMetrics();
                OnPropertyChanged(nameof(HasResults));
                OnPropertyChanged(nameof(ShowEmptyState));
            });

            // Auto-load cached
            ReloadCached();
        }

        /// <summary>
        /// Replaces the whole list with the service's cache and rebuilds the dropdown before
        /// filtering. If GetGroups throws, _allGroups keeps its previous contents and only the
        /// status text changes.
        /// </summary>
        public void ReloadCached()
        {
            try
            {
                var cached = _service.GetGroups(ShowIgnored);
                _allGroups.Clear();
                _allGroups.AddRange(cached);

                // Update categories dropdown
                Categories.Clear();
                Categories.Add("All Categories");
                // Categories are distinct and sorted by ordinal-insensitive default order, after
                // the sentinel entry.
                var distinctCats = _allGroups.Select(g => g.Category).Distinct().OrderBy(c => c);
                foreach (var cat in distinctCats)
                {
                    Categories.Add(cat);
                }

                ApplyFilters();
            }
            catch (Exception ex)
            {
                StatusMessage = "Error loading cached duplicates: " + ex.Message;
            }
        }

        public async Task RunAnalysisAsync()
        {
            // Returns at once on a second call because the flag is set before the first await
            // below.
            if (IsAnalyzing) return;

            IsAnalyzing = true;
            ProgressPercentage = 0;
            _cts = new CancellationTokenSource();

            // Progress<T> captures the UI synchronization context when it is built here, so these
            // property updates are posted back to the UI thread.
            var progress = new Progress<DuplicateScanProgress>(p =>
            {
                StatusMessage = p.StatusMessage;
                ProgressPercentage = p.Percentage;
            });

            try
            {
                // On cancellation or error the catches below leave _allGroups and Groups as they
                // were before the scan.
                var summary = await _service.AnalyzeAsync(progress, _cts.Token);
                
                _allGroups.Clear();
                // A group found again keeps its ignore decision, and is listed as ReloadCached lists it.
                _allGroups.AddRange(summary.Groups.Where(g => ShowIgnored || !g.IsIgnored));

                // Update categories dropdown
                Categories.Clear();
                Categories.Add("All Categories");
                var distinctCats = _allGroups.Select(g => g.Category).Distinct().OrderBy(c => c);
                foreach (var cat in distinctCats)
                {
                    Categories.Add(cat);
                }

                ApplyFilters();
                // The group total comes from the service's summary, and the duration is shown with
                // one decimal, so 12.34 seconds appears as 12.3s.
                StatusMessage = $"Analysis complete ({summary.ExecutionDuration.TotalSeconds:F1}s). {summary.TotalGroups} duplicate groups found.";
            }
            catch (OperationCanceledException)
            {
                StatusMessage = "Duplicate analysis was cancelled by user.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Analysis error: " + ex.Message;
            }
            finally
            {
                IsAnalyzing = false;
                // Clearing the field makes a later CancelAnalysis call a harmless no-op through
                // the null-conditional.
                _cts?.Dispose();
                _cts = null;
            }
        }

        public void CancelAnalysis()
        {
            // Only signals the token; the scan ends when the service observes it, and the catch
            // then overwrites this message.
            _cts?.Cancel();
            StatusMessage = "Cancelling analysis...";
        }

        private void ApplyFilters()
        {
            // The query is built lazily in four stages, and nothing is enumerated until Groups is
            // refilled.
            var filtered = _allGroups.AsEnumerable();

            // 1. Search Filter
            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                // Trimming and lowercasing once lets "  Door " match "door" in group names,
                // categories or any member's family name.
                var q = SearchQuery.Trim().ToLowerInvariant();
                filtered = filtered.Where(g => 
                    g.GroupName.ToLowerInvariant().Contains(q) ||
                    g.Category.ToLowerInvariant().Contains(q) ||
                    g.Members.Any(m => m.Family.FamilyName.ToLowerInvariant().Contains(q)));
            }

            // 2. Tier Filter
            if (SelectedTierFilter == "Exact Only (100%)")
            {
                filtered = filtered.Where(g => g.Tier == DuplicateClassificationTier.Exact);
            }
            else if (SelectedTierFilter == "Strong (85-99%)")
            {
                filtered = filtered.Where(g => g.Tier == DuplicateClassificationTier.Strong);
            }
            else if (SelectedTierFilter == "Possible (70-84%)")
            {
                filtered = filtered.Where(g => g.Tier == DuplicateClassificationTier.Possible);
            }

            // 3. Category Filter
            if (SelectedCategory != "All Categories" && !string.IsNullOrEmpty(SelectedCategory))
            {
                // Compared ignoring case; the sentinel or an empty selection applies no category
                // filter.
                filtered = filtered.Where(g => string.Equals(g.Category, SelectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            // 4. Sorting
            if (SelectedSort == "Highest Similarity")
            {
                // Ties in similarity are broken by the larger group. Any unrecognised sort value
                // keeps the service's order.
                filtered = filtered.OrderByDescending(g => g.AverageSimilarity)
                                   .ThenByDescending(g => g.FamilyCount);
            }
            else if (SelectedSort == "Lowest Similarity")
            {
                filtered = filtered.OrderBy(g => g.AverageSimilarity);
            }
            else if (SelectedSort == "Group Size")
            {
                filtered = filtered.OrderByDescending(g => g.FamilyCount)
                                   .ThenByDescending(g => g.AverageSimilarity);
            }
            else if (SelectedSort == "Alphabetical")
            {
                filtered = filtered.OrderBy(g => g.GroupName);
            }

            // Update Observable collection
            Groups.Clear();
            foreach (var item in filtered)
            {
                Groups.Add(item);
            }

            // Counts are recomputed here even though they are taken from _allGroups, so filtering
            // never changes them.
            UpdateSummaryMetrics();
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(ShowEmptyState));
        }

        private void UpdateSummaryMetrics()
        {
            // All counts describe every loaded group, not the filtered view.
            TotalGroupsCount = _allGroups.Count;
            ExactCount = _allGroups.Count(g => g.Tier == DuplicateClassificationTier.Exact);
            StrongCount = _allGroups.Count(g => g.Tier == DuplicateClassificationTier.Strong);
            PossibleCount = _allGroups.Count(g => g.Tier == DuplicateClassificationTier.Possible);
            // Families are counted once by FamilyId across groups. For example, groups {A,B} and
            // {B,C} give 3.
            FamiliesInvolvedCount = _allGroups.SelectMany(g => g.Members).Select(m => m.Family.FamilyId).Distinct().Count();
            OnPropertyChanged(nameof(HasExactDuplicates));
        }

        /// <summary>
        /// Set by the host to open the side-by-side view; when it is null the compare command does
        /// nothing.
        /// </summary>
        public System.Action<FamilyItem, FamilyItem>? OnCompareRequested { get; set; }
        /// <summary>
        /// Set by the host to show a toast after deletions; when it is null the message is dropped.
        /// </summary>
        public System.Action<string>? OnNotificationRequested { get; set; }
    }
}
