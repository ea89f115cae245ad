/*
 * Turns the repository's family list into dashboard figures: totals, an average health percentage,
 * counts in five health bands, three short family lists and a set of attention notices.
 * RefreshData does all of this in one call and must run before the view model holds any data,
 * since the constructor only wires commands. Each command either forwards a family to a callback
 * property set by the owner or passes a page name to the navigate action with a null second
 * argument. The notice rules read the totals computed earlier in the same call, so those
 * assignments have to stay ahead of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.ViewModels;

/// <summary>
/// Plain data for one notice row: display strings, a hex badge colour and a page name like those
/// passed to the navigate action.
/// </summary>
public class DashboardAttentionItem
{
    public string Icon { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string BadgeText { get; set; }
    public string BadgeColor { get; set; }
    public string TargetPage { get; set; }
}

public class DashboardViewModel : ViewModelBase
{
    private readonly FamilyRepository _repository;
    private readonly Action<string, string?> _navigateAction;

    private int _totalFamilies;
    public int TotalFamilies
    {
        get => _totalFamilies;
        set
        {
            // IsEmpty and HasFamilies are computed from this count, so their change notices are
            // raised here, and only when the count actually changed.
            if (SetField(ref _totalFamilies, value))
            {
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(HasFamilies));
            }
        }
    }

    private int _totalLibraries;
    public int TotalLibraries
    {
        get => _totalLibraries;
        set => SetField(ref _totalLibraries, value);
    }

    private int _totalFavorites;
    public int TotalFavorites
    {
        get => _totalFavorites;
        set => SetField(ref _totalFavorites, value);
    }

    private int _totalDuplicates;
    public int TotalDuplicates
    {
        get => _totalDuplicates;
        set => SetField(ref _totalDuplicates, value);
    }

    private int _totalNeedsReview;
    public int TotalNeedsReview
    {
        get => _totalNeedsReview;
        set => SetField(ref _totalNeedsReview, value);
    }

    /// <summary>
    /// Starts at 100 so that a dashboard that has not been refreshed shows a full score, matching
    /// the default summary text.
    /// </summary>
    private int _averageHealth = 100;
    public int AverageHealth
    {
        get => _averageHealth;
        set => SetField(ref _averageHealth, value);
    }

    private string _healthSummaryText = "100% Healthy";
    public string HealthSummaryText
    {
        get => _healthSummaryText;
        set => SetField(ref _healthSummaryText, value);
    }

    public bool IsEmpty => TotalFamilies == 0;
    public bool HasFamilies => TotalFamilies > 0;

    /// <summary>
    /// The five bands split scores at 90, 75, 60 and 40 with no gaps or overlap; for example, a
    /// score of 75 is Healthy and 74 is Needs Review.
    /// </summary>
    private int _healthExcellentCount;
    public int HealthExcellentCount { get => _healthExcellentCount; set => SetField(ref _healthExcellentCount, value); }

    private int _healthHealthyCount;
    public int HealthHealthyCount { get => _healthHealthyCount; set => SetField(ref _healthHealthyCount, value); }

    private int _healthNeedsReviewCount;
    public int HealthNeedsReviewCount { get => _healthNeedsReviewCount; set => SetField(ref _healthNeedsReviewCount, value); }

    private int _healthWarningCount;
    public int HealthWarningCount { get => _healthWarningCount; set => SetField(ref _healthWarningCount, value); }

    private int _healthCriticalCount;
    public int HealthCriticalCount { get => _healthCriticalCount; set => SetField(ref _healthCriticalCount, value); }

    public ObservableCollection<FamilyItem> RecentFamilies { get; } = new ObservableCollection<FamilyItem>();
    public ObservableCollection<FamilyItem> RecentlyAddedFamilies { get; } = new ObservableCollection<FamilyItem>();
    public ObservableCollection<FamilyItem> AttentionFamilies { get; } = new ObservableCollection<FamilyItem>();
    public ObservableCollection<DashboardAttentionItem> AttentionItems { get; } = new ObservableCollection<DashboardAttentionItem>();

    public ICommand NavigateCommand { get; }
    public ICommand SelectFamilyCommand { get; }
    public ICommand QuickLoadCommand { get; }
    public ICommand QuickPlaceCommand { get; }
    public ICommand QuickRescanCommand { get; }
    public ICommand QuickAllFamiliesCommand { get; }
    public ICommand QuickFavoritesCommand { get; }
    public ICommand QuickProjectAuditCommand { get; }
    public ICommand QuickAddLibraryCommand { get; }

    public Action<FamilyItem>? OnFamilySelected { get; set; }
    public Action<FamilyItem>? OnLoadFamilyRequested { get; set; }
    public Action<FamilyItem>? OnPlaceFamilyRequested { get; set; }
    public Action? OnRescanRequested { get; set; }
    public Action? OnAddLibraryRequested { get; set; }

    public DashboardViewModel(FamilyRepository repository, Action<string, string?> navigateAction)
    {
        _repository = repository;
        _navigateAction = navigateAction;

        NavigateCommand = new RelayCommand(param =>
        {
            if (param is string target)
            {
                _navigateAction?.Invoke(target, null);
            }
        });

        // Each family command ignores parameters that are not a FamilyItem, and does nothing when
        // its callback is unset.
        SelectFamilyCommand = new RelayCommand(param =>
        {
            if (param is FamilyItem item)
            {
                OnFamilySelected?.Invoke(item);
            }
        });

        QuickLoadCommand = new RelayCommand(param =>
        {
            if (param is FamilyItem item)
            {
                OnLoadFamilyRequested?.Invoke(item);
            }
        });

        QuickPlaceCommand = new RelayCommand(param =>
        {
            if (param is FamilyItem item)
            {
                OnPlaceFamilyRequested?.Invoke(item);
            }
        });

        QuickRescanCommand = new RelayCommand(_ => OnRescanRequested?.Invoke());
        QuickAllFamiliesCommand = new RelayCommand(_ => _navigateAction?.Invoke("Browser", null));
        QuickFavoritesCommand = new RelayCommand(_ => _navigateAction?.Invoke("Favorites", null));
        QuickProjectAuditCommand = new RelayCommand(_ => _navigateAction?.Invoke("ProjectAudit", null));
        QuickAddLibraryCommand = new RelayCommand(_ => OnAddLibraryRequested?.Invoke());
    }

    /// <summary>
    /// Reads the repository once for the full list and derives every total and band count from it;
    /// the library count and the three short lists come from separate repository calls.
    /// </summary>
    public void RefreshData()
    {
        var all = _repository.GetAllFamilies();
        TotalFamilies = all.Count;
        TotalLibraries = _repository.GetLibraryItems().Count;
        TotalFavorites = all.Count(f => f.IsFavorite);
        TotalDuplicates = all.Count(f => f.Status == "Duplicate");
        // The review threshold of 80 is not a band boundary. A family scoring 78 is counted here
        // and also in HealthHealthyCount, and a family with status Needs Review counts even with a
        // score of 95.
        TotalNeedsReview = all.Count(f => f.HealthScore < 80 || f.Status == "Needs Review");

        // Average throws on an empty sequence, hence the guard; an empty library shows 100 with
        // the text No data.
        if (all.Count > 0)
        {
            // Math.Round rounds half to even by default: scores 90 and 79 average 84.5, which
            // becomes 84.
            AverageHealth = (int)Math.Round(all.Average(f => f.HealthScore));
            HealthSummaryText = $"{AverageHealth}% Healthy";
        }
        else
        {
            AverageHealth = 100;
            HealthSummaryText = "No data";
        }

        HealthExcellentCount = all.Count(f => f.HealthScore >= 90);
        HealthHealthyCount = all.Count(f => f.HealthScore >= 75 && f.HealthScore < 90);
        HealthNeedsReviewCount = all.Count(f => f.HealthScore >= 60 && f.HealthScore < 75);
        HealthWarningCount = all.Count(f => f.HealthScore >= 40 && f.HealthScore < 60);
        HealthCriticalCount = all.Count(f => f.HealthScore < 40);

        // Recent Families
        RecentFamilies.Clear();
        // Asks for six families; the list is cleared first so that repeated refreshes never
        // accumulate entries.
        var recent = _repository.GetRecentFamilies(6);
        foreach (var f in recent)
        {
            RecentFamilies.Add(f);
        }

        // Recently Added
        RecentlyAddedFamilies.Clear();
        var added = _repository.SearchFamilies(sortBy: "Date Added");
        // Caps the loop at the result size, so fewer than six results are copied without going out
        // of range; with 3 results, the limit is 3.
        int limit = Math.Min(6, added.Count);
        for (int i = 0; i < limit; i++)
        {
            RecentlyAddedFamilies.Add(added[i]);
        }

        // Attention Families
        AttentionFamilies.Clear();
        // AttentionFamilies is filled from GetFrequentFamilies, with a request for six.
        var attention = _repository.GetFrequentFamilies(6);
        foreach (var f in attention)
        {
            AttentionFamilies.Add(f);
        }

        // Attention Items List
        AttentionItems.Clear();
        // Notices are added in a fixed order: duplicates, then review, then either the
        // missing-library notice or the all-clear notice.
        if (TotalDuplicates > 0)
        {
            AttentionItems.Add(new DashboardAttentionItem
            {
                Icon = "🔍",
                Title = $"{TotalDuplicates} Duplicate Families Detected",
                Description = "Duplicate groups detected across your library folders.",
                BadgeText = $"{TotalDuplicates} Duplicates",
                BadgeColor = "#F38BA8",
                TargetPage = "Duplicates"
            });
        }

        if (TotalNeedsReview > 0)
        {
            AttentionItems.Add(new DashboardAttentionItem
            {
                Icon = "🩺",
                Title = $"{TotalNeedsReview} Families Need Quality Review",
                Description = "Families with health score < 80% or rule warnings.",
                BadgeText = $"{TotalNeedsReview} Review",
                BadgeColor = "#FAB387",
                TargetPage = "Health"
            });
        }

        // The last two notices exclude each other. With libraries configured but no families
        // indexed, neither is added, so 2 libraries and 0 families with no other issues gives an
        // empty notice list.
        if (TotalLibraries == 0)
        {
            AttentionItems.Add(new DashboardAttentionItem
            {
                Icon = "📁",
                Title = "No Family Libraries Configured",
                Description = "Add a local or network library directory to index families.",
                BadgeText = "Configure",
                BadgeColor = "#89DCEB",
                TargetPage = "Settings"
            });
        }
        else if (TotalDuplicates == 0 && TotalNeedsReview == 0 && TotalFamilies > 0)
        {
            // All clear requires at least one library, at least one family, and zero duplicate and
            // review counts.
            AttentionItems.Add(new DashboardAttentionItem
            {
                Icon = "✨",
                Title = "All Indexed Content In Healthy State",
                Description = "No duplicate issues or critical rule violations found.",
                BadgeText = "All Clear",
                BadgeColor = "#A6E3A1",
                TargetPage = "Browser"
            });
        }
    }
}
