/*
 * Compares two families, A and B, and presents the result as seven filtered difference lists plus
 * the property rows of one selected type. Setting either family, or both through SetFamilies,
 * reloads that side's preview and reruns the comparison. ExecuteCompare stores the result, and
 * ApplyFilters then rebuilds every list from it using the shared FilterMode and SearchText.
 * Changing FilterMode or SearchText reruns only ApplyFilters, not the comparison. After each
 * comparison a type row is selected automatically, and that selection drives
 * SelectedTypeProperties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using App.FamilyAnalysis;
using App.Health.Rules;
using Comparison;
using DimensionTools;
using RalroLix.FamilyManager.Compare.Models;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.ViewModels
{
    /// <summary>
    /// Family comparison view model.
    /// Supports Overview, Types, Parameters, Nested, Materials, Metadata, and Health grouping.
    /// </summary>
    public class FamilyCompareViewModel : ViewModelBase
    {
        private readonly FamilyRepository _repository;
        private readonly AuditReporter _compareService;
        private readonly IThumbnailService _thumbnailService;

        private FamilyItem? _familyA;
        private FamilyItem? _familyB;
        private BitmapImage? _previewA;
        private BitmapImage? _previewB;
        private FamilyCompareResultV2? _compareResult;
        /// <summary>
        /// Every Filter* method reads this through MatchesStatusFilter, and
        /// UpdateSelectedTypeProperties reads it too; changing it refilters the lists but does not
        /// rerun the comparison.
        /// </summary>
        private CompareFilterMode _filterMode;
        private string _searchText = "";
        private TypeComparisonItem? _selectedTypeDiff;

        /// <summary>
        /// Each change reloads preview A and reruns the comparison; while B is still null, that
        /// comparison only clears the result and the lists.
        /// </summary>
        public FamilyItem? FamilyA
        {
            get => _familyA;
            set
            {
                if (SetField(ref _familyA, value))
                {
                    LoadPreviewA();
                    ExecuteCompare();
                }
            }
        }

        public FamilyItem? FamilyB
        {
            get => _familyB;
            set
            {
                if (SetField(ref _familyB, value))
                {
                    LoadPreviewB();
                    ExecuteCompare();
                }
            }
        }

        public BitmapImage? PreviewA
        {
            get => _previewA;
            set => SetField(ref _previewA, value);
        }

        public BitmapImage? PreviewB
        {
            get => _previewB;
            set => SetField(ref _previewB, value);
        }

        public FamilyCompareResultV2? CompareResult
        {
            get => _compareResult;
            set => SetField(ref _compareResult, value);
        }

        public CompareFilterMode FilterMode
        {
            get => _filterMode;
            set
            {
                if (SetField(ref _filterMode, value))
                {
                    ApplyFilters();
                }
            }
        }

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

        /// <summary>
        /// Assigned by ExecuteCompare after every comparison as well as by the view; each change
        /// rebuilds SelectedTypeProperties.
        /// </summary>
        public TypeComparisonItem? SelectedTypeDiff
        {
            get => _selectedTypeDiff;
            set
            {
                if (SetField(ref _selectedTypeDiff, value))
                {
                    UpdateSelectedTypeProperties();
                }
            }
        }

        // Filtered Category Collections
        public ObservableCollection<FamilyDifferenceItem> FilteredOverviewDiffs { get; } = new();
        public ObservableCollection<TypeComparisonItem> FilteredTypeDiffs { get; } = new();
        public ObservableCollection<ParameterComparisonItem> FilteredParameterDiffs { get; } = new();
        public ObservableCollection<NestedFamilyComparisonItem> FilteredNestedDiffs { get; } = new();
        public ObservableCollection<MaterialComparisonItem> FilteredMaterialDiffs { get; } = new();
        public ObservableCollection<FamilyDifferenceItem> FilteredFileMetadataDiffs { get; } = new();
        public ObservableCollection<FamilyDifferenceItem> FilteredHealthDiffs { get; } = new();
        public ObservableCollection<TypePropertyDiff> SelectedTypeProperties { get; } = new();

        // Commands
        public ICommand SetFilterModeCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand RefreshCompareCommand { get; }

        public FamilyCompareViewModel(FamilyRepository repository, AuditReporter? compareService, IThumbnailService? thumbnailService)
        {
            _repository = repository;
            // A null comparison service is replaced by a FamilyComparisonService on the same
            // repository, and a null thumbnail service by a new FamilyThumbnailCache.
            _compareService = compareService ?? new FamilyComparisonService(repository, null);
            _thumbnailService = thumbnailService ?? new FamilyThumbnailCache();

            // Accepts either a CompareFilterMode value or its name as a string, such as "OnlyInA";
            // any other parameter, or a string that does not parse, leaves FilterMode unchanged.
            SetFilterModeCommand = new RelayCommand(param =>
            {
                if (param is CompareFilterMode mode)
                {
                    FilterMode = mode;
                }
                else if (param is string modeStr && Enum.TryParse<CompareFilterMode>(modeStr, out var parsed))
                {
                    FilterMode = parsed;
                }
            });

            ClearSearchCommand = new RelayCommand(_ => { SearchText = ""; });
            // Reruns the comparison with forceRefresh set to true, whereas family changes pass the
            // default of false.
            RefreshCompareCommand = new RelayCommand(_ => ExecuteCompare(forceRefresh: true));
        }

        /// <summary>
        /// Writes both backing fields directly and raises the change notifications by hand, so the
        /// comparison runs once. Setting FamilyA and then FamilyB through the properties would
        /// compare twice, the first time against the old B.
        /// </summary>
        public void SetFamilies(FamilyItem? a, FamilyItem? b)
        {
            _familyA = a;
            _familyB = b;
            OnPropertyChanged(nameof(FamilyA));
            OnPropertyChanged(nameof(FamilyB));

            LoadPreviewA();
            LoadPreviewB();
            ExecuteCompare();
        }

        /// <summary>
        /// Clears the preview when there is no family or no thumbnail path, so the previous
        /// family's image is not left showing.
        /// </summary>
        private void LoadPreviewA()
        {
            if (FamilyA != null && !string.IsNullOrEmpty(FamilyA.ThumbnailPath))
            {
                PreviewA = _thumbnailService.LoadThumbnail(FamilyA.ThumbnailPath);
            }
            else
            {
                PreviewA = null;
            }
        }

        private void LoadPreviewB()
        {
            if (FamilyB != null && !string.IsNullOrEmpty(FamilyB.ThumbnailPath))
            {
                PreviewB = _thumbnailService.LoadThumbnail(FamilyB.ThumbnailPath);
            }
            else
            {
                PreviewB = null;
            }
        }

        /// <summary>
        /// ApplyFilters must run before the automatic selection below, because the selection is
        /// taken from the filtered type list and not from the full result.
        /// </summary>
        public void ExecuteCompare(bool forceRefresh = false)
        {
            // With either side missing there is nothing to compare, so the result is set to null
            // and every list, including SelectedTypeProperties, is emptied.
            if (FamilyA == null || FamilyB == null)
            {
                CompareResult = null;
                ClearAllFiltered();
                return;
            }

            CompareResult = _compareService.Compare(FamilyA, FamilyB, forceRefresh);
            ApplyFilters();

            // Auto-select first changed/modified type diff if any
            SelectedTypeDiff = FilteredTypeDiffs.FirstOrDefault(t => t.Status == DiffStatus.Modified) ??
                               FilteredTypeDiffs.FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds all seven lists in place from CompareResult. The collections are get-only, so
        /// they are cleared and refilled rather than replaced. SelectedTypeProperties is not
        /// touched here.
        /// </summary>
        public void ApplyFilters()
        {
            if (CompareResult == null)
            {
                ClearAllFiltered();
                return;
            }

            // The query is trimmed and lower-cased once, and each Filter* method lower-cases the
            // fields it checks, so matching is a case-insensitive substring test. For example, "
            // Door " becomes "door" and matches a title of "Single Door". An empty query matches
            // every row that passes the status filter.
            string query = SearchText?.Trim().ToLowerInvariant() ?? "";

            // Filter Overview
            FilteredOverviewDiffs.Clear();
            foreach (var diff in FilterDifferences(CompareResult.OverviewDiffs, query))
                FilteredOverviewDiffs.Add(diff);

            // Filter Types
            FilteredTypeDiffs.Clear();
            foreach (var type in FilterTypes(CompareResult.TypeDiffs, query))
                FilteredTypeDiffs.Add(type);

            // Filter Parameters
            FilteredParameterDiffs.Clear();
            foreach (var param in FilterParameters(CompareResult.ParameterDiffs, query))
                FilteredParameterDiffs.Add(param);

            // Filter Nested
            FilteredNestedDiffs.Clear();
            foreach (var nested in FilterNested(CompareResult.NestedDiffs, query))
                FilteredNestedDiffs.Add(nested);

            // Filter Materials
            FilteredMaterialDiffs.Clear();
            foreach (var mat in FilterMaterials(CompareResult.MaterialDiffs, query))
                FilteredMaterialDiffs.Add(mat);

            // Filter File Metadata
            FilteredFileMetadataDiffs.Clear();
            foreach (var meta in FilterDifferences(CompareResult.FileMetadataDiffs, query))
                FilteredFileMetadataDiffs.Add(meta);

            // Filter Health
            FilteredHealthDiffs.Clear();
            foreach (var health in FilterDifferences(CompareResult.HealthDiffs, query))
                FilteredHealthDiffs.Add(health);
        }

        /// <summary>
        /// Shared by the overview, file metadata and health lists. A row passes when its status
        /// fits FilterMode and the query occurs in its title or in either side's value; a null
        /// field never matches.
        /// </summary>
        private IEnumerable<FamilyDifferenceItem> FilterDifferences(IEnumerable<FamilyDifferenceItem> source, string query)
        {
            return source.Where(d => MatchesStatusFilter(d.Status) &&
                (string.IsNullOrEmpty(query) ||
                 (d.Title?.ToLowerInvariant().Contains(query) ?? false) ||
                 (d.ValueA?.ToLowerInvariant().Contains(query) ?? false) ||
                 (d.ValueB?.ToLowerInvariant().Contains(query) ?? false)));
        }

        /// <summary>
        /// A type row is filtered on its own status only. It then matches the query through its
        /// type name or through the parameter name of any of its property rows, so searching for a
        /// parameter name lists every type that carries it.
        /// </summary>
        private IEnumerable<TypeComparisonItem> FilterTypes(IEnumerable<TypeComparisonItem> source, string query)
        {
            return source.Where(t =>
            {
                if (!MatchesStatusFilter(t.Status)) return false;
                if (string.IsNullOrEmpty(query)) return true;
                if (t.TypeName?.ToLowerInvariant().Contains(query) == true) return true;
                return t.Properties.Any(p => p.ParameterName.ToLowerInvariant().Contains(query));
            });
        }

        private IEnumerable<ParameterComparisonItem> FilterParameters(IEnumerable<ParameterComparisonItem> source, string query)
        {
            return source.Where(p => MatchesStatusFilter(p.Status) &&
                (string.IsNullOrEmpty(query) ||
                 (p.ParameterName?.ToLowerInvariant().Contains(query) ?? false) ||
                 (p.ParameterTypeA?.ToLowerInvariant().Contains(query) ?? false) ||
                 (p.ParameterTypeB?.ToLowerInvariant().Contains(query) ?? false)));
        }

        private IEnumerable<NestedFamilyComparisonItem> FilterNested(IEnumerable<NestedFamilyComparisonItem> source, string query)
        {
            return source.Where(n => MatchesStatusFilter(n.Status) &&
                (string.IsNullOrEmpty(query) ||
                 (n.FamilyName?.ToLowerInvariant().Contains(query) ?? false)));
        }

        private IEnumerable<MaterialComparisonItem> FilterMaterials(IEnumerable<MaterialComparisonItem> source, string query)
        {
            return source.Where(m => MatchesStatusFilter(m.Status) &&
                (string.IsNullOrEmpty(query) ||
                 (m.MaterialName?.ToLowerInvariant().Contains(query) ?? false) ||
                 (m.ParameterName?.ToLowerInvariant().Contains(query) ?? false)));
        }

        /// <summary>
        /// In Diff mode any status other than Same passes, so a Modified row stays and a Same row
        /// is dropped. OnlyInA, OnlyInB and Same each keep just that status, and any other mode
        /// lets every row through.
        /// </summary>
        private bool MatchesStatusFilter(DiffStatus status)
        {
            return FilterMode switch
            {
                CompareFilterMode.Diff => status != DiffStatus.Same,
                CompareFilterMode.OnlyInA => status == DiffStatus.OnlyInA,
                CompareFilterMode.OnlyInB => status == DiffStatus.OnlyInB,
                CompareFilterMode.Same => status == DiffStatus.Same,
                _ => true
            };
        }

        /// <summary>
        /// Only Diff mode hides unchanged properties; every other mode lists all of the selected
        /// type's properties. The list is rebuilt only when SelectedTypeDiff changes, because the
        /// FilterMode setter calls ApplyFilters and not this method.
        /// </summary>
        private void UpdateSelectedTypeProperties()
        {
            SelectedTypeProperties.Clear();
            if (SelectedTypeDiff?.Properties != null)
            {
                foreach (var prop in SelectedTypeDiff.Properties)
                {
                    if (FilterMode != CompareFilterMode.Diff || prop.Status != DiffStatus.Same)
                    {
                        SelectedTypeProperties.Add(prop);
                    }
                }
            }
        }

        /// <summary>
        /// Empties the same lists that ApplyFilters fills, plus SelectedTypeProperties.
        /// </summary>
        private void ClearAllFiltered()
        {
            FilteredOverviewDiffs.Clear();
            FilteredTypeDiffs.Clear();
            FilteredParameterDiffs.Clear();
            FilteredNestedDiffs.Clear();
            FilteredMaterialDiffs.Clear();
            FilteredFileMetadataDiffs.Clear();
            FilteredHealthDiffs.Clear();
            SelectedTypeProperties.Clear();
        }
    }
}
