/*
 * Shows one family in a details pane. Setting Family runs LoadDetails, which loads the thumbnail,
 * fills Types and Parameters from the repository and runs a health analysis whose issues fill
 * Issues. The load, place, open and compare commands pass the current family to delegates assigned
 * by the host, and issue navigation only moves SelectedTabIndex.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using App.FamilyAnalysis;
using App.Health.Rules;
using RalroLix.FamilyManager.Health.Models;
using RalroLix.FamilyManager.Models;

namespace RalroLix.FamilyManager.ViewModels
{
    /// <summary>
    /// Professional details inspector view model.
    /// Orchestrates metadata, type catalogs, parameters, preview, and health check details.
    /// </summary>
    public class FamilyDetailsViewModel : ViewModelBase
    {
        private readonly FamilyRepository _repository;
        private readonly FamilyHealthChecker _healthService;
        private readonly IThumbnailService _thumbnailService;

        private FamilyItem? _family;
        private BitmapImage? _previewImage;
        private FamilyHealthResult? _healthResult;
        private int _selectedTabIndex;
        /// <summary>
        /// Flipped by ToggleDetailsPaneCommand and cleared by CloseDetailsPaneCommand.
        /// </summary>
        private bool _isDetailsPaneVisible;

        public FamilyItem? Family
        {
            get => _family;
            set
            {
                if (SetField(ref _family, value))
                {
                    LoadDetails();
                }
            }
        }

        public BitmapImage? PreviewImage
        {
            get => _previewImage;
            set => SetField(ref _previewImage, value);
        }

        public FamilyHealthResult? HealthResult
        {
            get => _healthResult;
            set => SetField(ref _healthResult, value);
        }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetField(ref _selectedTabIndex, value);
        }

        public bool IsDetailsPaneVisible
        {
            get => _isDetailsPaneVisible;
            set => SetField(ref _isDetailsPaneVisible, value);
        }

        // Collections for Tabs
        public ObservableCollection<FamilyTypeItem> Types { get; } = new();
        public ObservableCollection<FamilyParameterItem> Parameters { get; } = new();
        public ObservableCollection<FamilyHealthIssue> Issues { get; } = new();

        // Commands
        public ICommand LoadCommand { get; }
        public ICommand PlaceCommand { get; }
        public ICommand OpenCommand { get; }
        public ICommand ShowInFolderCommand { get; }
        public ICommand CompareCommand { get; }
        public ICommand ReanalyzeHealthCommand { get; }
        public ICommand NavigateIssueCommand { get; }
        public ICommand ToggleDetailsPaneCommand { get; }
        public ICommand CloseDetailsPaneCommand { get; }

        // Request delegates
        public Action<FamilyItem>? OnLoadRequested { get; set; }
        public Action<FamilyItem>? OnPlaceRequested { get; set; }
        public Action<FamilyItem>? OnOpenRequested { get; set; }
        public Action<FamilyItem>? OnCompareRequested { get; set; }
        public Action<int>? OnTabSwitchRequested { get; set; }

        public FamilyDetailsViewModel(
            FamilyRepository repository,
            FamilyHealthChecker? healthService,
            IThumbnailService thumbnailService)
        {
            _repository = repository;
            // A null health service is replaced by a HealthAnalysisService on the same repository;
            // the thumbnail service has no fallback and is used as passed.
            _healthService = healthService ?? new HealthAnalysisService(repository, null);
            _thumbnailService = thumbnailService;

            // Each of these four commands invokes its request action only when a family is set and
            // the action is assigned, so an unassigned action turns the command into a no-op.
            LoadCommand = new RelayCommand(_ =>
            {
                if (Family != null) OnLoadRequested?.Invoke(Family);
            });

            PlaceCommand = new RelayCommand(_ =>
            {
                if (Family != null) OnPlaceRequested?.Invoke(Family);
            });

            OpenCommand = new RelayCommand(_ =>
            {
                if (Family != null) OnOpenRequested?.Invoke(Family);
            });

            CompareCommand = new RelayCommand(_ =>
            {
                if (Family != null) OnCompareRequested?.Invoke(Family);
            });

            // Runs only when the family's file exists. The /select argument quotes the path so
            // that paths with spaces reach the explorer intact, and any failure to start the
            // process is ignored.
            ShowInFolderCommand = new RelayCommand(_ =>
            {
                if (Family != null && File.Exists(Family.FilePath))
                {
                    try
                    {
                        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{Family.FilePath}\"");
                    }
                    catch { }
                }
            });

            // Reruns the analysis with forceRefresh set to true, unlike LoadDetails, and then
            // copies the new issues into Issues.
            ReanalyzeHealthCommand = new RelayCommand(_ =>
            {
                if (Family != null)
                {
                    HealthResult = _healthService.AnalyzeFamily(Family, forceRefresh: true);
                    RefreshIssues();
                }
            });

            // Maps an issue's category to a tab index: Metadata selects 0, Type selects 1 and
            // every other category selects 2. A parameter that is not a FamilyHealthIssue is
            // ignored.
            NavigateIssueCommand = new RelayCommand(param =>
            {
                if (param is FamilyHealthIssue issue)
                {
                    // Navigate to target tab
                    switch (issue.Category)
                    {
                        case IssueCategory.Metadata:
                            SelectedTabIndex = 0; // Metadata/Overview tab
                            break;
                        case IssueCategory.Type:
                            SelectedTabIndex = 1; // Types tab
                            break;
                        default:
                            SelectedTabIndex = 2;
                            break;
                    }
                }
            });

            ToggleDetailsPaneCommand = new RelayCommand(_ => IsDetailsPaneVisible = !IsDetailsPaneVisible);
            CloseDetailsPaneCommand = new RelayCommand(_ => IsDetailsPaneVisible = false);
        }

        /// <summary>
        /// A null family clears the preview, the health result and all three lists. Otherwise each
        /// list comes from the repository by FamilyId, falling back to the item's own list only
        /// when the repository returns nothing and the item has entries. For example, zero stored
        /// types and three types on the item shows those three.
        /// </summary>
        public void LoadDetails()
        {
            if (Family == null)
            {
                PreviewImage = null;
                HealthResult = null;
                Types.Clear();
                Parameters.Clear();
                Issues.Clear();
                return;
            }

            // Load Thumbnail
            if (!string.IsNullOrEmpty(Family.ThumbnailPath))
            {
                PreviewImage = _thumbnailService.LoadThumbnail(Family.ThumbnailPath);
            }
            else
            {
                PreviewImage = null;
            }

            // Load Types from SQLite
            Types.Clear();
            var types = _repository.GetFamilyTypes(Family.FamilyId);
            if (types.Count == 0 && Family.Types != null && Family.Types.Count > 0)
            {
                types = Family.Types;
            }
            foreach (var t in types)
            {
                Types.Add(t);
            }

            // Load Parameters from SQLite
            Parameters.Clear();
            var parameters = _repository.GetFamilyParameters(Family.FamilyId);

            if (parameters.Count == 0 && Family.Parameters != null && Family.Parameters.Count > 0)
            {
                parameters = Family.Parameters;
            }

            foreach (var p in parameters)
            {
                Parameters.Add(p);
            }

            // Run health check
            HealthResult = _healthService.AnalyzeFamily(Family, forceRefresh: false);
            // Must follow the HealthResult assignment, because Issues is copied from it; a null
            // result or a null issue list leaves Issues empty.
            RefreshIssues();
        }

        private void RefreshIssues()
        {
            Issues.Clear();
            if (HealthResult?.Issues != null)
            {
                foreach (var issue in HealthResult.Issues)
                {
                    Issues.Add(issue);
                }
            }
        }
    }
}
