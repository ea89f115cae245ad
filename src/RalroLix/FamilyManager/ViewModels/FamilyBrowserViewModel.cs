/*
 * Holds the browser's filter, folder, zoom and selection state and turns each change into a fresh
 * query. Setting search text, category, status, version, sort, folder or library calls
 * ApplyFilter, which asks FamilyRepository.SearchFamilies for matches, replaces Families and keeps
 * the selection valid. A library change rebuilds the folder tree first, and folder and
 * library-name changes rebuild the breadcrumb trail by walking parent links. SetScope writes
 * backing fields directly, so a scope change reloads the tree and queries only once. Load, place,
 * open and compare go out through Action delegates the window assigns; favourites, deletion and
 * folder sort are saved through the repository.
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
/// MVVM ViewModel for FamilyBrowserWindow.
/// Manages actual filter lists, search query changes, family selection, and UI commands.
/// </summary>
public class FamilyBrowserViewModel : ViewModelBase
{
    /// <summary>
    /// Every query, setting, favourite change and deletion goes through this repository.
    /// </summary>
    private readonly FamilyRepository _repository;

    // Search & Filter state
    private string _searchText = string.Empty;
    /// <summary>
    /// The "All ..." defaults match the placeholder entries put first into Categories, Statuses and
    /// Versions, and are passed to SearchFamilies unchanged.
    /// </summary>
    private string _selectedCategory = "All Categories";
    private string _selectedStatus = "All Statuses";
    private string _selectedVersion = "All Versions";
    /// <summary>
    /// "all" is also the id SetScope falls back to when no library is given.
    /// </summary>
    private string _selectedLibraryId = "all";
    private string _selectedLibraryName = "All Families";
    private string _selectedSort = "Name";

    // View mode state
    private bool _isGridView = true;
    private bool _isFolderPaneVisible = true;
    /// <summary>
    /// Card width in pixels drives every layout value below; 190 is the 100% baseline used by
    /// ZoomPercentage and ResetZoomCommand.
    /// </summary>
    private double _cardWidth = 190.0;

    // Selection & Results
    private FamilyItem? _selectedFamily;
    private int _totalResultsCount;
    private FolderNode? _selectedFolder;
    /// <summary>
    /// The constructor replaces this with the saved setting when that setting parses.
    /// </summary>
    private FolderSortOption _currentFolderSort = FolderSortOption.NameAsc;

    public ObservableCollection<FamilyItem> Families { get; } = new();
    public ObservableCollection<FolderNode> RootFolders { get; } = new();
    public ObservableCollection<BreadcrumbItem> Breadcrumbs { get; } = new();

    // Filter Collections
    public ObservableCollection<string> Categories { get; } = new();
    public ObservableCollection<string> Statuses { get; } = new();
    public ObservableCollection<string> Versions { get; } = new();
    public ObservableCollection<string> SortOptions { get; } = new();

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The query reruns only when SetField reports a real change, so assigning the same
            // text again does not search again.
            if (SetField(ref _searchText, value))
            {
                ApplyFilter();
            }
        }
    }

    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetField(ref _selectedCategory, value))
            {
                ApplyFilter();
            }
        }
    }

    public string SelectedStatus
    {
        get => _selectedStatus;
        set
        {
            if (SetField(ref _selectedStatus, value))
            {
                ApplyFilter();
            }
        }
    }

    public string SelectedVersion
    {
        get => _selectedVersion;
        set
        {
            if (SetField(ref _selectedVersion, value))
            {
                ApplyFilter();
            }
        }
    }

    public string SelectedLibraryId
    {
        get => _selectedLibraryId;
        set
        {
            // The folder tree is rebuilt for the new library before the results are queried.
            if (SetField(ref _selectedLibraryId, value))
            {
                _selectedFolder = null;
                OnPropertyChanged(nameof(SelectedFolder));
                ReloadFolderTree();
                ApplyFilter();
            }
        }
    }

    public string SelectedLibraryName
    {
        get => _selectedLibraryName;
        set
        {
            if (SetField(ref _selectedLibraryName, value))
            {
                // The name is used only for display, so only the breadcrumbs are rebuilt and no
                // query is run.
                UpdateBreadcrumbs();
            }
        }
    }

    public string SelectedSort
    {
        get => _selectedSort;
        set
        {
            if (SetField(ref _selectedSort, value))
            {
                ApplyFilter();
            }
        }
    }

    public bool IsGridView
    {
        get => _isGridView;
        set => SetField(ref _isGridView, value);
    }

    public FolderNode? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            if (SetField(ref _selectedFolder, value))
            {
                // Breadcrumbs are rebuilt first, then results are limited to the folder's
                // FullPath; a null folder removes the folder limit.
                UpdateBreadcrumbs();
                ApplyFilter();
            }
        }
    }

    public bool IsFolderPaneVisible
    {
        get => _isFolderPaneVisible;
        set => SetField(ref _isFolderPaneVisible, value);
    }

    public double CardWidth
    {
        get => _cardWidth;
        set
        {
            // Width stays within 90 to 400; 410 becomes 400, and zooming out from 90 gives 70,
            // which clamps back to 90, so SetField sees no change and no notifications are raised.
            double clamped = Math.Max(90.0, Math.Min(400.0, value));
            if (SetField(ref _cardWidth, clamped))
            {
                // These derived values have no backing fields, so bindings learn of the change
                // only through these notifications.
                OnPropertyChanged(nameof(CardHeight));
                OnPropertyChanged(nameof(ThumbnailHeight));
                OnPropertyChanged(nameof(SlotWidth));
                OnPropertyChanged(nameof(SlotHeight));
                OnPropertyChanged(nameof(ZoomPercentage));
                OnPropertyChanged(nameof(IsCompactMode));
            }
        }
    }

    /// <summary>
    /// At width 190 this gives thumbnail 114, card 246, slot 200 by 256 and zoom 100; at width 90
    /// it gives thumbnail 54, card 186, zoom 47 (47.4 truncated by the int cast) and compact mode.
    /// </summary>
    public double ThumbnailHeight => Math.Round(CardWidth * 0.6);
    public double CardHeight => ThumbnailHeight + 132;
    public double SlotWidth => CardWidth + 10.0;
    public double SlotHeight => CardHeight + 10.0;
    public int ZoomPercentage => (int)(CardWidth / 190.0 * 100.0);
    public bool IsCompactMode => CardWidth < 140.0;

    public FamilyItem? SelectedFamily
    {
        get => _selectedFamily;
        set
        {
            if (SetField(ref _selectedFamily, value))
            {
                // The window is told about every change, including null when the selection is
                // cleared.
                OnFamilySelected?.Invoke(_selectedFamily);
            }
        }
    }

    public int TotalResultsCount
    {
        get => _totalResultsCount;
        set => SetField(ref _totalResultsCount, value);
    }

    public FolderSortOption CurrentFolderSort
    {
        get => _currentFolderSort;
        set
        {
            if (SetField(ref _currentFolderSort, value))
            {
                // The enum name is stored under the same key the constructor reads back.
                _repository.SaveSetting("FolderSortOption", value.ToString());
                ApplyFolderSort();
                // Each radio-style flag is derived from CurrentFolderSort, so all four are raised
                // together.
                OnPropertyChanged(nameof(IsSortNameAsc));
                OnPropertyChanged(nameof(IsSortNameDesc));
                OnPropertyChanged(nameof(IsSortCountDesc));
                OnPropertyChanged(nameof(IsSortCountAsc));
            }
        }
    }

    public bool IsSortNameAsc => CurrentFolderSort == FolderSortOption.NameAsc;
    public bool IsSortNameDesc => CurrentFolderSort == FolderSortOption.NameDesc;
    public bool IsSortCountDesc => CurrentFolderSort == FolderSortOption.CountDesc;
    public bool IsSortCountAsc => CurrentFolderSort == FolderSortOption.CountAsc;

    public ICommand ToggleFavoriteCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand ToggleViewModeCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ResetZoomCommand { get; }
    public ICommand SortFoldersCommand { get; }
    public ICommand LoadFamilyCommand { get; }
    public ICommand PlaceFamilyCommand { get; }
    public ICommand OpenFamilyCommand { get; }
    public ICommand ShowInFolderCommand { get; }
    public ICommand CompareFamilyCommand { get; }
    public ICommand DeleteFamilyCommand { get; }
    public ICommand SelectFolderCommand { get; }
    public ICommand ToggleFolderPaneCommand { get; }
    public ICommand NavigateBreadcrumbCommand { get; }
    public ICommand ClearFolderFilterCommand { get; }

    // External action delegates from the Window layer
    public Action<FamilyItem>? OnFamilySelected { get; set; }
    public Action<FamilyItem>? OnLoadRequested { get; set; }
    public Action<FamilyItem>? OnPlaceRequested { get; set; }
    public Action<List<FamilyItem>>? OnBatchLoadRequested { get; set; }
    public Action<FamilyItem>? OnOpenRequested { get; set; }
    public Action<FamilyItem>? OnCompareRequested { get; set; }

    public FamilyBrowserViewModel(FamilyRepository repository)
    {
        _repository = repository;

        // Initialize Sort options
        SortOptions.Add("Name");
        SortOptions.Add("Category");
        SortOptions.Add("Last Modified");
        SortOptions.Add("Recently Used");
        SortOptions.Add("Most Used");
        SortOptions.Add("Type Count");
        SortOptions.Add("Health Score");
        SortOptions.Add("Date Added");

        // Initialize Status options
        Statuses.Add("All Statuses");
        Statuses.Add("Ready");
        Statuses.Add("Approved");
        Statuses.Add("New");
        Statuses.Add("Modified");
        Statuses.Add("Duplicate");
        Statuses.Add("Needs Review");
        Statuses.Add("Deprecated");

        // Command Initializations
        ToggleFavoriteCommand = new RelayCommand(param =>
        {
            if (param is FamilyItem item)
            {
                try
                {
                    // The flag is flipped on the item and saved before any removal from the list
                    // is considered.
                    item.IsFavorite = !item.IsFavorite;
                    _repository.SetFavorite(item.FamilyId, item.IsFavorite);

                    // Instantly remove from grid if we are in the Favorites collection and item is un-favorited
                    if (_isFavoritesOnly && !item.IsFavorite)
                    {
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        if (dispatcher != null)
                        {
                            // Removal is queued at Background priority on the UI dispatcher; the
                            // Contains check covers the case where a filter pass has already
                            // replaced the list. Without an application dispatcher the item stays
                            // listed until the next filter pass.
                            dispatcher.BeginInvoke(
                                new Action(() =>
                                {
                                    try
                                    {
                                        if (Families.Contains(item))
                                        {
                                            Families.Remove(item);
                                            TotalResultsCount = Families.Count;
                                            if (SelectedFamily == item)
                                            {
                                                // Selection moves to the first remaining item, or to
                                                // null when the list is empty.
                                                SelectedFamily = Families.FirstOrDefault();
                                            }
                                        }
                                    }
                                    catch { }
                                }),
                                System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                }
                catch (Exception) { }
            }
        });

        ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);

        ToggleViewModeCommand = new RelayCommand(_ => IsGridView = !IsGridView);

        // Steps of 20 pixels, about 10.5% of the 190 baseline; the setter's clamp keeps the range.
        ZoomInCommand = new RelayCommand(_ => CardWidth += 20.0);
        ZoomOutCommand = new RelayCommand(_ => CardWidth -= 20.0);
        ResetZoomCommand = new RelayCommand(_ => CardWidth = 190.0);

        // Load saved folder sort state
        if (Enum.TryParse<FolderSortOption>(_repository.GetSetting("FolderSortOption", FolderSortOption.NameAsc.ToString()), out var savedSort))
        {
            _currentFolderSort = savedSort;
        }

        // Accepts either the enum or its name as a string, such as "CountDesc"; any other
        // parameter is ignored.
        SortFoldersCommand = new RelayCommand(param =>
        {
            if (param is FolderSortOption opt)
            {
                CurrentFolderSort = opt;
            }
            else if (param is string sStr && Enum.TryParse<FolderSortOption>(sStr, out var parsed))
            {
                CurrentFolderSort = parsed;
            }
        });

        LoadFamilyCommand = new RelayCommand(param =>
        {
            if (param is FamilyItem item)
            {
                OnLoadRequested?.Invoke(item);
            }
        });

        PlaceFamilyCommand = new RelayCommand(param =>
        {
            if (param is FamilyItem item)
            {
                OnPlaceRequested?.Invoke(item);
            }
        });

        OpenFamilyCommand = new RelayCommand(param =>
        {
            if (param is FamilyItem item)
            {
                OnOpenRequested?.Invoke(item);
            }
        });

        ShowInFolderCommand = new RelayCommand(param =>
        {
            // Runs only for a file that exists; Explorer's /select opens the containing folder
            // with the file highlighted, and the quotes keep paths with spaces intact.
            if (param is FamilyItem item && System.IO.File.Exists(item.FilePath))
            {
                try
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + item.FilePath + "\"");
                }
                catch { }
            }
        });

        CompareFamilyCommand = new RelayCommand(param =>
        {
            if (param is FamilyItem item)
            {
                OnCompareRequested?.Invoke(item);
            }
        });

        DeleteFamilyCommand = new RelayCommand(param =>
        {
            if (param is FamilyItem item)
            {
                // The repository entry is deleted first, then the card; a deleted selection is
                // cleared rather than moved to another card.
                _repository.DeleteFamily(item.FamilyId);
                Families.Remove(item);
                TotalResultsCount = Families.Count;
                if (SelectedFamily == item) SelectedFamily = null;
            }
        });

        SelectFolderCommand = new RelayCommand(param =>
        {
            if (param is FolderNode node)
            {
                SelectedFolder = node;
            }
        });

        ToggleFolderPaneCommand = new RelayCommand(_ => IsFolderPaneVisible = !IsFolderPaneVisible);

        NavigateBreadcrumbCommand = new RelayCommand(param =>
        {
            if (param is BreadcrumbItem bc)
            {
                // The root crumb carries a null FolderNode, so clicking it clears the folder
                // filter just as ClearFolderFilterCommand does.
                SelectedFolder = bc.FolderNode;
            }
        });

        ClearFolderFilterCommand = new RelayCommand(_ =>
        {
            SelectedFolder = null;
        });
    }

    public void ApplyFolderSort()
    {
        // Reorders RootFolders in place by the current option through the repository's static
        // helper.
        FamilyRepository.SortFolders(RootFolders, CurrentFolderSort);
    }

    public void LoadInitialFilters()
    {
        // The "All" placeholder goes first so the default filter values always have a matching
        // entry.
        Categories.Clear();
        Categories.Add("All Categories");
        var cats = _repository.GetCategories();
        foreach (var c in cats) Categories.Add(c);

        Versions.Clear();
        Versions.Add("All Versions");
        var vers = _repository.GetRevitVersions();
        foreach (var v in vers) Versions.Add(v);

        ReloadFolderTree();
    }

    public void ReloadFolderTree()
    {
        // Old nodes are discarded, so the breadcrumbs are rebuilt against the new tree.
        RootFolders.Clear();
        var tree = _repository.GetFolderTree(SelectedLibraryId, null);
        foreach (var f in tree) RootFolders.Add(f);
        UpdateBreadcrumbs();
    }

    private void UpdateBreadcrumbs()
    {
        Breadcrumbs.Clear();

        // Root breadcrumb
        var rootCrumb = new BreadcrumbItem
        {
            Title = !string.IsNullOrEmpty(SelectedLibraryName) ? SelectedLibraryName : "All Families",
            Icon = "📚",
            FullPath = null,
            FolderNode = null,
            IsLast = SelectedFolder == null
        };
        Breadcrumbs.Add(rootCrumb);

        if (SelectedFolder != null)
        {
            // Collects the node and its ancestors leaf first, then reverses them; selecting
            // Interior under Doors gives [Interior, Doors], reversed to [Doors, Interior], with
            // Interior marked last.
            var stack = new List<FolderNode>();
            FolderNode? curr = SelectedFolder;
            while (curr != null)
            {
                stack.Add(curr);
                curr = curr.Parent;
            }
            stack.Reverse(); // Root down to leaf

            for (int i = 0; i < stack.Count; i++)
            {
                var node = stack[i];
                Breadcrumbs.Add(new BreadcrumbItem
                {
                    Title = node.Name,
                    Icon = "📁",
                    FullPath = node.FullPath,
                    FolderNode = node,
                    IsLast = i == stack.Count - 1
                });
            }
        }
    }

    public void SetScope(string? libraryId = null, string? libraryName = null, string? collectionId = null, bool isFavorites = false, string? category = null, string? status = null)
    {
        // Backing fields are written directly so that no setter triggers its own reload or query;
        // only SelectedLibraryName and SelectedFolder raise notifications here.
        _selectedLibraryId = libraryId ?? "all";
        // With no name given, "all" shows "All Families" and any other id shows "Library".
        _selectedLibraryName = libraryName ?? (_selectedLibraryId == "all" ? "All Families" : "Library");
        OnPropertyChanged(nameof(SelectedLibraryName));

        _selectedCollectionId = collectionId;
        _isFavoritesOnly = isFavorites;
        _selectedFolder = null;
        OnPropertyChanged(nameof(SelectedFolder));

        // A null or empty category or status leaves the current filter in place.
        if (!string.IsNullOrEmpty(category))
        {
            _selectedCategory = category;
        }
        if (!string.IsNullOrEmpty(status))
        {
            _selectedStatus = status;
        }

        // A single tree reload and a single query cover the whole scope change.
        ReloadFolderTree();
        ApplyFilter();
    }

    /// <summary>
    /// Collection and favourites scope are set only through SetScope and have no public properties.
    /// </summary>
    private string? _selectedCollectionId;
    private bool _isFavoritesOnly;

    /// <summary>
    /// Applies the active search query and filters using the Repository and loads matching families.
    /// </summary>
    public void ApplyFilter()
    {
        // The favourites argument is true only in favourites scope and null otherwise; the folder
        // argument is null when no folder is selected.
        var items = _repository.SearchFamilies(
            SearchText,
            SelectedCategory,
            SelectedStatus,
            favoritesOnly: _isFavoritesOnly ? true : null,
            libraryId: SelectedLibraryId,
            folderPath: SelectedFolder?.FullPath,
            sortBy: SelectedSort,
            revitVersion: SelectedVersion,
            collectionId: _selectedCollectionId);

        // Results are replaced as a whole on every pass.
        Families.Clear();
        foreach (var f in items)
        {
            Families.Add(f);
        }

        TotalResultsCount = Families.Count;

        // Select the first element if the previous selection is no longer in the list
        if (SelectedFamily != null && !Families.Any(f => f.FamilyId == SelectedFamily.FamilyId))
        {
            SelectedFamily = Families.FirstOrDefault();
        }
    }
}
