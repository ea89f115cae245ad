/*
 * Runs a duplicate scan over every family in the repository and shows the matches, filtered by
 * tier. The full result is kept in a private list, and the bound collection is rebuilt from it
 * whenever a scan finishes or the filter string changes, so filtering never loses matches.
 * Dismissing a match removes it from both lists until the next scan replaces them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.ViewModels;

public class DuplicateDetectionViewModel : ViewModelBase
{
    private readonly FamilyRepository _repository;
    private readonly DuplicateDetectorBase _duplicateService;

    private bool _isScanning;
    public bool IsScanning { get => _isScanning; set => SetField(ref _isScanning, value); }

    public ObservableCollection<DuplicateMatchItem> DuplicateMatches { get; } = new ObservableCollection<DuplicateMatchItem>();

    /// <summary>
    /// ApplyFilter compares against two exact strings; this default and any other value show every
    /// match.
    /// </summary>
    private string _selectedFilter = "All Tiers";
    public string SelectedFilter
    {
        get => _selectedFilter;
        set
        {
            if (SetField(ref _selectedFilter, value))
            {
                ApplyFilter();
            }
        }
    }

    private int _totalDuplicatesCount;
    public int TotalDuplicatesCount { get => _totalDuplicatesCount; set => SetField(ref _totalDuplicatesCount, value); }

    public ICommand ScanDuplicatesCommand { get; }
    public ICommand CompareMatchCommand { get; }
    public ICommand DismissMatchCommand { get; }

    public Action<FamilyItem, FamilyItem>? OnCompareRequested { get; set; }

    /// <summary>
    /// Holds the unfiltered result of the last scan; DuplicateMatches is always rebuilt from it.
    /// </summary>
    private readonly List<DuplicateMatchItem> _allMatches = new List<DuplicateMatchItem>();

    public DuplicateDetectionViewModel(FamilyRepository repository, DuplicateDetectorBase duplicateService)
    {
        _repository = repository;
        _duplicateService = duplicateService;

        ScanDuplicatesCommand = new RelayCommand(_ => RunDuplicateScan());
        CompareMatchCommand = new RelayCommand(param =>
        {
            if (param is DuplicateMatchItem match)
            {
                OnCompareRequested?.Invoke(match.FamilyA, match.FamilyB);
            }
        });

        DismissMatchCommand = new RelayCommand(param =>
        {
            if (param is DuplicateMatchItem match)
            {
                // Removing the match from both lists keeps a dismissed match from coming back when
                // the filter changes.
                _allMatches.Remove(match);
                DuplicateMatches.Remove(match);
                // The count reflects the visible, filtered list, not the full scan result.
                TotalDuplicatesCount = DuplicateMatches.Count;
            }
        });
    }

    public void RunDuplicateScan()
    {
        // The finally block resets the flag even when the repository or the detector throws.
        IsScanning = true;
        try
        {
            var all = _repository.GetAllFamilies();
            var matches = _duplicateService.FindDuplicates(all, 0.7); // 70%+ threshold

            _allMatches.Clear();
            _allMatches.AddRange(matches);

            ApplyFilter();
        }
        finally
        {
            IsScanning = false;
        }
    }

    private void ApplyFilter()
    {
        DuplicateMatches.Clear();

        var filtered = _allMatches;
        // Matches whose tier is neither Exact nor Probable appear only under the default filter or
        // an unlisted value.
        if (SelectedFilter == "Exact Only (100%)")
        {
            filtered = _allMatches.Where(m => m.Tier == DuplicateMatchTier.Exact).ToList();
        }
        else if (SelectedFilter == "Probable (80-99%)")
        {
            filtered = _allMatches.Where(m => m.Tier == DuplicateMatchTier.Probable).ToList();
        }

        foreach (var m in filtered)
        {
            DuplicateMatches.Add(m);
        }

        TotalDuplicatesCount = DuplicateMatches.Count;
    }
}
