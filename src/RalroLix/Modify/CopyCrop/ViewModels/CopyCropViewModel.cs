/*
 * Drives the copy-crop dialog. It holds the full list of eligible views and lets the user pick one
 * as the source. Every other view is shown as a selectable target, filtered by search text and a
 * view-type tab. Changing the source rebuilds the target list. Each target's IsSelected change is
 * relayed so the count, summary and Apply state stay current. Apply sets IsConfirmed and raises
 * RequestClose; after that the caller reads GetOptions and GetSelectedTargetViewIds to run the
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using RalroLix.Modify.CopyCrop.Models;

namespace RalroLix.Modify.CopyCrop.ViewModels
{
    public class CopyCropViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Master list given to the constructor; both the source list and the target list are built
        /// from it, and the same item objects are shared between them.
        /// </summary>
        private readonly List<ViewCropItemModel> _allViews;
        private ViewCropItemModel _selectedSourceView;

        private string _searchText = string.Empty;
        /// <summary>
        /// Tab key read by FilterTargetView; only "Plans", "Sections" and "Elevations" narrow the
        /// list, and any other value, such as "All", shows every target.
        /// </summary>
        private string _selectedFilterType = "All";

        // Copy Options
        private bool _copyNonRectangularShape = true;
        /// <summary>
        /// These defaults match those of CopyCropOptions, so an untouched dialog yields the same
        /// options as a new CopyCropOptions.
        /// </summary>
        private bool _copyAnnotationCrop = true;
        private bool _matchCropVisibility = true;
        private bool _activateCropInTargets = true;
        private bool _unlinkScopeBoxIfAssigned = true;

        // State
        private bool _isConfirmed = false;

        public ObservableCollection<ViewCropItemModel> SourceViews { get; } = new ObservableCollection<ViewCropItemModel>();
        public ObservableCollection<ViewCropItemModel> TargetViews { get; } = new ObservableCollection<ViewCropItemModel>();
        /// <summary>
        /// Filtered, bindable view over TargetViews; Refresh is called whenever the search text or
        /// tab changes so FilterTargetView runs again over every item.
        /// </summary>
        public ICollectionView FilteredTargetViews { get; }

        public ViewCropItemModel SelectedSourceView
        {
            get => _selectedSourceView;
            set
            {
                // Setting the same view again does nothing, so the target list is not rebuilt
                // needlessly.
                if (_selectedSourceView != value)
                {
                    _selectedSourceView = value;
                    OnPropertyChanged(nameof(SelectedSourceView));
                    OnPropertyChanged(nameof(SourceViewDetails));
                    OnPropertyChanged(nameof(SourceBadgeText));
                    OnPropertyChanged(nameof(SourceBadgeBg));
                    OnPropertyChanged(nameof(SourceBadgeFg));
                    // The details, badge and CanExecute values all read SelectedSourceView and
                    // have no setters of their own, so each is announced here.
                    OnPropertyChanged(nameof(CanExecute));

                    // Rebuilds the targets so the new source drops out of them and the previous
                    // source returns as a target.
                    RefreshTargetViewsList();
                }
            }
        }

        /// <summary>
        /// A LevelName of "-" marks a view without a level (see CollectViewCropItems), so the level
        /// part is left out; e.g. a floor plan on Level 1 shows "Floor Plan • Level: Level 1".
        /// </summary>
        public string SourceViewDetails => SelectedSourceView == null ? "No source view selected." :
            $"{SelectedSourceView.ViewTypeDisplay}" +
            (SelectedSourceView.LevelName != "-" ? $" • Level: {SelectedSourceView.LevelName}" : "");

        /// <summary>
        /// With no source, these fall back to the same text and neutral colours that
        /// ViewCropItemModel uses for a view whose crop is inactive.
        /// </summary>
        public string SourceBadgeText => SelectedSourceView?.StatusBadgeText ?? "Crop";
        public string SourceBadgeBg => SelectedSourceView?.StatusBadgeBg ?? "#282936";
        public string SourceBadgeFg => SelectedSourceView?.StatusBadgeFg ?? "#9399B2";

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    FilteredTargetViews.Refresh();
                }
            }
        }

        public string SelectedFilterType
        {
            get => _selectedFilterType;
            set
            {
                if (_selectedFilterType != value)
                {
                    _selectedFilterType = value;
                    OnPropertyChanged(nameof(SelectedFilterType));
                    FilteredTargetViews.Refresh();
                }
            }
        }

        // Options Bindings
        public bool CopyNonRectangularShape { get => _copyNonRectangularShape; set { _copyNonRectangularShape = value; OnPropertyChanged(nameof(CopyNonRectangularShape)); } }
        public bool CopyAnnotationCrop { get => _copyAnnotationCrop; set { _copyAnnotationCrop = value; OnPropertyChanged(nameof(CopyAnnotationCrop)); } }
        public bool MatchCropVisibility { get => _matchCropVisibility; set { _matchCropVisibility = value; OnPropertyChanged(nameof(MatchCropVisibility)); } }
        public bool ActivateCropInTargets { get => _activateCropInTargets; set { _activateCropInTargets = value; OnPropertyChanged(nameof(ActivateCropInTargets)); } }
        public bool UnlinkScopeBoxIfAssigned { get => _unlinkScopeBoxIfAssigned; set { _unlinkScopeBoxIfAssigned = value; OnPropertyChanged(nameof(UnlinkScopeBoxIfAssigned)); } }

        /// <summary>
        /// Stays false unless ExecuteApply ran, so after the window closes it tells whether the
        /// user confirmed.
        /// </summary>
        public bool IsConfirmed
        {
            get => _isConfirmed;
            private set
            {
                _isConfirmed = value;
                OnPropertyChanged(nameof(IsConfirmed));
            }
        }

        /// <summary>
        /// Counts over TargetViews only, so a check mark left on the current source view is never
        /// counted or returned.
        /// </summary>
        public int SelectedCount => TargetViews.Count(v => v.IsSelected);

        public string SelectionSummary => $"{SelectedCount} of {TargetViews.Count} target views selected";

        /// <summary>
        /// Needs a source and at least one selected target; ApplyCommand uses this as its
        /// can-execute test.
        /// </summary>
        public bool CanExecute => SelectedCount > 0 && SelectedSourceView != null;

        // Commands
        public ICommand SelectAllCommand { get; }
        public ICommand DeselectAllCommand { get; }
        public ICommand SelectSameTypeCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand FilterTabCommand { get; }

        public event Action RequestClose;

        /// <summary>
        /// A null input becomes an empty list. The source is the active view when it is eligible,
        /// otherwise the first view, otherwise none.
        /// </summary>
        public CopyCropViewModel(List<ViewCropItemModel> eligibleViews, ElementId activeViewId)
        {
            _allViews = eligibleViews ?? new List<ViewCropItemModel>();
            foreach (var v in _allViews)
                SourceViews.Add(v);

            // The field is set directly rather than through the property, so no change events fire
            // here and RefreshTargetViewsList runs once, explicitly, below.
            _selectedSourceView = SourceViews.FirstOrDefault(v => v.ViewId == activeViewId)
                                  ?? SourceViews.FirstOrDefault();

            RefreshTargetViewsList();

            // Created after the target list is filled; RefreshTargetViewsList must not use
            // FilteredTargetViews, because on its first call from the constructor it is still
            // null.
            FilteredTargetViews = CollectionViewSource.GetDefaultView(TargetViews);
            FilteredTargetViews.Filter = FilterTargetView;

            SelectAllCommand = new RelayCommand(_ => SetFilteredSelection(true), null);
            DeselectAllCommand = new RelayCommand(_ => SetFilteredSelection(false), null);
            SelectSameTypeCommand = new RelayCommand(_ => SelectSameTypeAsSource(), null);
            FilterTabCommand = new RelayCommand(p => SelectedFilterType = p?.ToString() ?? "All", null);
            ApplyCommand = new RelayCommand(_ => ExecuteApply(), _ => CanExecute);
        }

        /// <summary>
        /// Clears and refills TargetViews with every view except the source; with no source the
        /// list stays empty.
        /// </summary>
        private void RefreshTargetViewsList()
        {
            TargetViews.Clear();
            if (SelectedSourceView == null) return;

            foreach (var v in _allViews)
            {
                if (v.ViewId != SelectedSourceView.ViewId)
                {
                    // Unsubscribing first keeps each item at one handler no matter how many times
                    // the source changes.
                    v.PropertyChanged -= OnTargetViewPropertyChanged;
                    v.PropertyChanged += OnTargetViewPropertyChanged;
                    TargetViews.Add(v);
                }
            }

            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectionSummary));
            OnPropertyChanged(nameof(CanExecute));
        }

        private void OnTargetViewPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewCropItemModel.IsSelected))
            {
                OnPropertyChanged(nameof(SelectedCount));
                OnPropertyChanged(nameof(SelectionSummary));
                OnPropertyChanged(nameof(CanExecute));
            }
        }

        /// <summary>
        /// Both the search and the tab must pass. The search matches any part of the name, level or
        /// display type, ignoring case; e.g. "lev" matches level "Level 2". The tab then limits the
        /// view type.
        /// </summary>
        private bool FilterTargetView(object obj)
        {
            if (obj is ViewCropItemModel v)
            {
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    bool matchName = v.ViewName != null && v.ViewName.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool matchLevel = v.LevelName != null && v.LevelName.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool matchType = v.ViewTypeDisplay != null && v.ViewTypeDisplay.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!matchName && !matchLevel && !matchType) return false;
                }

                switch (SelectedFilterType)
                {
                    case "Plans":
                        if (v.ViewType != ViewType.FloorPlan &&
                            v.ViewType != ViewType.CeilingPlan &&
                            v.ViewType != ViewType.EngineeringPlan)
                            return false;
                        break;
                    case "Sections":
                        if (v.ViewType != ViewType.Section &&
                            v.ViewType != ViewType.Detail)
                            return false;
                        break;
                    case "Elevations":
                        if (v.ViewType != ViewType.Elevation)
                            return false;
                        break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Changes only the items the current search and tab let through; hidden targets keep their
        /// state.
        /// </summary>
        private void SetFilteredSelection(bool selected)
        {
            foreach (var o in FilteredTargetViews)
            {
                if (o is ViewCropItemModel v) v.IsSelected = selected;
            }
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectionSummary));
            OnPropertyChanged(nameof(CanExecute));
        }

        /// <summary>
        /// Unlike the select-all commands, this ignores the filter and also deselects every target
        /// whose type differs from the source's.
        /// </summary>
        private void SelectSameTypeAsSource()
        {
            if (SelectedSourceView == null) return;
            ViewType srcType = SelectedSourceView.ViewType;

            foreach (var v in TargetViews)
                v.IsSelected = (v.ViewType == srcType);

            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectionSummary));
            OnPropertyChanged(nameof(CanExecute));
        }

        private void ExecuteApply()
        {
            IsConfirmed = true;
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Snapshot of the option checkboxes at the moment of the call.
        /// </summary>
        public CopyCropOptions GetOptions()
        {
            return new CopyCropOptions
            {
                CopyNonRectangularShape = CopyNonRectangularShape,
                CopyAnnotationCrop = CopyAnnotationCrop,
                MatchCropVisibility = MatchCropVisibility,
                ActivateCropInTargets = ActivateCropInTargets,
                UnlinkScopeBoxIfAssigned = UnlinkScopeBoxIfAssigned
            };
        }

        /// <summary>
        /// Ids of the checked targets, in TargetViews order.
        /// </summary>
        public List<ElementId> GetSelectedTargetViewIds()
        {
            return TargetViews.Where(v => v.IsSelected).Select(v => v.ViewId).ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
