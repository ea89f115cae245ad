/*
 * Holds the state behind a modeless matching palette and hands all Revit work to an external
 * event. Commands and public methods change the mode, expansion, multi and preset state directly.
 * Revit actions go through RaiseExternalAction, which writes an action kind on the shared handler
 * and raises the event, so the handler runs later inside Revit's API context. The constructor
 * gives the handler this view model, and results come back through the UpdateSource methods and
 * DisplaySummary. Each setter raises notices for every computed property that reads it, so
 * bindings refresh without logic of their own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using ScheduleExport;
using RalroLix.Modify.SmartMatch.Models;
using RalroLix.Modify.CopyCrop.ViewModels;

namespace RalroLix.Modify.SmartMatch.ViewModels
{
    /// <summary>
    /// View Model for SmartMatch palette UI.
    /// </summary>
    public class SmartMatchViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The event and the handler work as a pair: the handler receives the action kind, and
        /// raising the event makes Revit call it later. If either is null, every external action
        /// does nothing.
        /// </summary>
        private readonly ExternalEvent _exEvent;
        private readonly SmartMatchEventHandler _handler;

        // --- Header & State ---
        private SmartMatchMode _selectedMode = SmartMatchMode.Instance;
        /// <summary>
        /// The expanded panel belongs to the selected mode, and every IsXActive and IsXChevronUp
        /// flag needs both the mode and this flag.
        /// </summary>
        private bool _isExpanded = false;
        /// <summary>
        /// Static, so it lasts for the process and is shared by all instances; it carries the last
        /// multi choice into any palette opened later.
        /// </summary>
        private static bool _persistedIsMulti = false;
        /// <summary>
        /// Static fields are initialised before instance field initialisers run, so a new palette
        /// starts with the stored choice rather than false.
        /// </summary>
        private bool _isMulti = _persistedIsMulti;
        private bool _isPinned = true;
        private string _statusMessage = "Ready. Select an element or face to match.";

        // --- Shared Configuration Options ---
        private bool _includeType = true;
        private bool _showAdvancedParameters = false;
        /// <summary>
        /// Compared with exact case by IsRecommendedPreset and the other preset flags.
        /// </summary>
        private string _activePreset = "Recommended"; // Recommended / Constraints / Identity / All

        // --- Material Match State ---
        private MaterialInfo _sourceMaterialInfo;
        private Reference _sourceFaceRef;
        /// <summary>
        /// Neutral swatch shown until UpdateSourceMaterial receives info and replaces it with the
        /// material's own RGB.
        /// </summary>
        private SolidColorBrush _materialColorBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
        /// <summary>
        /// Orientation is the default, and it is also the first entry built into
        /// BatchFaceStrategies.
        /// </summary>
        private BatchFaceStrategy _selectedBatchFaceStrategy = BatchFaceStrategy.Orientation;
        /// <summary>
        /// Raises no change notice, so it relies on being filled in the constructor before any
        /// binding can read it.
        /// </summary>
        public List<BatchFaceStrategyOption> BatchFaceStrategies { get; private set; }

        /// <summary>
        /// Each entry pairs a BatchFaceStrategy value with a title and a description for display;
        /// only the Strategy value differs in meaning.
        /// </summary>
        private void InitializeBatchFaceStrategies()
        {
            BatchFaceStrategies = new List<BatchFaceStrategyOption>
            {
                new BatchFaceStrategyOption
                {
                    Strategy = BatchFaceStrategy.Orientation,
                    Title = "Matching Orientation (Normal)",
                    Description = "Paints target faces facing the same direction as source face"
                },
                new BatchFaceStrategyOption
                {
                    Strategy = BatchFaceStrategy.Exterior,
                    Title = "Exterior / Outward Faces",
                    Description = "Paints exterior wall faces and outer surfaces"
                },
                new BatchFaceStrategyOption
                {
                    Strategy = BatchFaceStrategy.AllFaces,
                    Title = "All Visible Solid Faces",
                    Description = "Paints all visible outer solid faces indiscriminately"
                }
            };
        }

        /// <summary>
        /// Runs from the constructor because the command properties have private setters and raise
        /// no notice, so a later assignment would not reach existing bindings.
        /// </summary>
        private void InitializeCommands()
        {
            // The parameter must be the mode name as a string; a null, another type or an unknown
            // name is ignored. Example: "Type" while Type is selected toggles its panel, while
            // "Material" switches to Material and opens it.
            SelectModeCommand = new RelayCommand(param =>
            {
                if (param is string modeStr && Enum.TryParse(modeStr, out SmartMatchMode mode))
                {
                    if (SelectedMode == mode)
                    {
                        IsExpanded = !IsExpanded;
                    }
                    else
                    {
                        // Both setters raise the Active and Chevron notices, so whichever one
                        // actually changes, the view ends with the right pair.
                        SelectedMode = mode;
                        IsExpanded = true;
                    }
                }
            }, null);

            // Goes through the IsMulti setter, which also stores the choice in the static field
            // for later palettes.
            ToggleMultiCommand = new RelayCommand(() => { IsMulti = !IsMulti; });
            TogglePinCommand = new RelayCommand(() => { IsPinned = !IsPinned; });

            // Picking happens in Revit, not here: only the action kind is queued, and the handler
            // does the work when Revit calls it.
            PickSourceCommand = new RelayCommand(() => 
            {
                RaiseExternalAction(ExternalActionKind.PickSource);
            });
            StartMatchCommand = new RelayCommand(() => 
            {
                RaiseExternalAction(ExternalActionKind.StartMatchMode);
            });

            // Instance Parameter Selection Commands
            SelectAllInstanceParamsCommand = new RelayCommand(() =>
            {
                // Only the items change here; no notice is raised for
                // SelectedParametersSummaryText or ActivePreset.
                foreach (var p in InstanceParameters)
                {
                    p.IsSelected = true;
                }
            });

            SelectNoneInstanceParamsCommand = new RelayCommand(() =>
            {
                foreach (var p in InstanceParameters)
                {
                    p.IsSelected = false;
                }
            });

            AutoSelectInstanceParamsCommand = new RelayCommand(() =>
            {
                foreach (var p in InstanceParameters)
                {
                    // Restores each item's recommended flag, the same choice the Recommended
                    // preset makes, but without changing ActivePreset.
                    p.IsSelected = p.IsRecommended;
                }
            });

            // Type Parameter Selection Commands
            SelectAllTypeParamsCommand = new RelayCommand(() =>
            {
                foreach (var p in TypeParameters)
                {
                    p.IsSelected = true;
                }
            });

            SelectNoneTypeParamsCommand = new RelayCommand(() =>
            {
                foreach (var p in TypeParameters)
                {
                    p.IsSelected = false;
                }
            });

            // Only hides the panel; the counts and text stay until the next DisplaySummary
            // overwrites them.
            CloseResultSummaryCommand = new RelayCommand(() => { HasResultSummary = false; });

            // Closing is left to whoever subscribes to RequestClose; with no subscriber, the
            // command does nothing.
            CloseCommand = new RelayCommand(() => { RequestClose?.Invoke(); });
        }

        /// <summary>
        /// Links the handler back to this view model so it can push picked sources and summaries. A
        /// null for either argument gives a palette whose external actions are ignored.
        /// </summary>
        public SmartMatchViewModel(ExternalEvent exEvent, SmartMatchEventHandler handler)
        {
            _exEvent = exEvent;
            _handler = handler;

            if (_handler != null)
            {
                _handler.ViewModel = this;
            }

            // Strategies and commands are built before the constructor returns, so no binding sees
            // them as null.
            InitializeBatchFaceStrategies();
            InitializeCommands();
        }

        /// <summary>
        /// Writes the action kind on the handler before Raise, so it is in place by the time Revit
        /// calls the handler. Returns at once; the Revit work happens later.
        /// </summary>
        public void RaiseExternalAction(ExternalActionKind action)
        {
            // With either part missing, nothing is queued and no message is shown.
            if (_handler == null || _exEvent == null) return;

            _handler.Action = action;
            _exEvent.Raise();
        }

        // Core Icon 1-to-1 Action Methods
        public void SelectMode(SmartMatchMode mode)
        {
            // Always collapses the panel, even when the mode changes, unlike SelectModeCommand and
            // ToggleModeExpand, which open a newly chosen mode.
            SelectModeOnly(mode);
        }

        public void SelectModeOnly(SmartMatchMode mode)
        {
            SelectedMode = mode;
            IsExpanded = false;
        }

        /// <summary>
        /// Choosing the current mode toggles its panel, and choosing another mode switches to it
        /// and opens it. Example: with Instance collapsed, ToggleModeExpand(Type) gives Type
        /// expanded, and calling it again gives Type collapsed.
        /// </summary>
        public void ToggleModeExpand(SmartMatchMode mode)
        {
            if (SelectedMode != mode)
            {
                SelectedMode = mode;
                IsExpanded = true;
            }
            else
            {
                IsExpanded = !IsExpanded;
            }
        }

        public void ToggleMulti()
        {
            IsMulti = !IsMulti;
        }

        public void TogglePin()
        {
            IsPinned = !IsPinned;
        }


        // --- Properties ---

        public SmartMatchMode SelectedMode
        {
            get => _selectedMode;
            set
            {
                // The equality check stops the long list of notices from firing when the same mode
                // is set again.
                if (_selectedMode != value)
                {
                    // Every property named below reads SelectedMode; a new mode-dependent property
                    // needs a notice here, or its binding keeps the old value.
                    _selectedMode = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SelectedModeTitle));
                    OnPropertyChanged(nameof(SelectedModeBadge));
                    OnPropertyChanged(nameof(IsMaterialSelected));
                    OnPropertyChanged(nameof(IsInstanceSelected));
                    OnPropertyChanged(nameof(IsTypeSelected));
                    OnPropertyChanged(nameof(IsOverrideSelected));
                    OnPropertyChanged(nameof(IsMaterialActive));
                    OnPropertyChanged(nameof(IsInstanceActive));
                    OnPropertyChanged(nameof(IsTypeActive));
                    OnPropertyChanged(nameof(IsOverrideActive));
                    OnPropertyChanged(nameof(IsMaterialChevronUp));
                    OnPropertyChanged(nameof(IsInstanceChevronUp));
                    OnPropertyChanged(nameof(IsTypeChevronUp));
                    OnPropertyChanged(nameof(IsOverrideChevronUp));
                    OnPropertyChanged(nameof(HasSource));
                    OnPropertyChanged(nameof(SourceBadgeText));
                }
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged();
                    // Only the flags that combine mode and expansion are notified; the IsXSelected
                    // flags do not read IsExpanded.
                    OnPropertyChanged(nameof(IsMaterialActive));
                    OnPropertyChanged(nameof(IsInstanceActive));
                    OnPropertyChanged(nameof(IsTypeActive));
                    OnPropertyChanged(nameof(IsOverrideActive));
                    OnPropertyChanged(nameof(IsMaterialChevronUp));
                    OnPropertyChanged(nameof(IsInstanceChevronUp));
                    OnPropertyChanged(nameof(IsTypeChevronUp));
                    OnPropertyChanged(nameof(IsOverrideChevronUp));
                }
            }
        }

        public bool IsMulti
        {
            get => _isMulti;
            set
            {
                if (_isMulti != value)
                {
                    _isMulti = value;
                    _persistedIsMulti = value; // Keep multi-mode choice for palettes opened later
                    OnPropertyChanged();
                    // All five labels below switch on IsMulti, so a new IsMulti-dependent label
                    // needs its notice here.
                    OnPropertyChanged(nameof(ActionButtonText));
                    OnPropertyChanged(nameof(MultiTooltipText));
                    OnPropertyChanged(nameof(MultiStatusText));
                    OnPropertyChanged(nameof(PickAndMatchButtonText));
                    OnPropertyChanged(nameof(PickAndMatchTooltip));
                }
            }
        }

        public bool IsPinned
        {
            get => _isPinned;
            set
            {
                if (_isPinned != value)
                {
                    _isPinned = value;
                    OnPropertyChanged();
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SelectedModeTitle
        {
            get
            {
                switch (SelectedMode)
                {
                    case SmartMatchMode.Material: return "MATERIAL";
                    case SmartMatchMode.Instance: return "INSTANCE";
                    case SmartMatchMode.Type: return "TYPE";
                    case SmartMatchMode.Override: return "OVERRIDE";
                    // Values outside the four modes fall back to a generic title, which
                    // SelectedModeBadge also shows.
                    default: return "SMART MATCH";
                }
            }
        }

        /// <summary>
        /// Computed on each read, so its notice is raised together with SelectedModeTitle in the
        /// SelectedMode setter.
        /// </summary>
        public string SelectedModeBadge => "● " + SelectedModeTitle;

        /// <summary>
        /// Selected flags mark the current mode even while its panel is collapsed.
        /// </summary>
        public bool IsMaterialSelected => SelectedMode == SmartMatchMode.Material;
        public bool IsInstanceSelected => SelectedMode == SmartMatchMode.Instance;
        public bool IsTypeSelected => SelectedMode == SmartMatchMode.Type;
        public bool IsOverrideSelected => SelectedMode == SmartMatchMode.Override;

        /// <summary>
        /// Active flags need the panel open as well. Example: Material selected with IsExpanded
        /// false gives IsMaterialSelected true and IsMaterialActive false.
        /// </summary>
        public bool IsMaterialActive => SelectedMode == SmartMatchMode.Material && IsExpanded;
        public bool IsInstanceActive => SelectedMode == SmartMatchMode.Instance && IsExpanded;
        public bool IsTypeActive => SelectedMode == SmartMatchMode.Type && IsExpanded;
        public bool IsOverrideActive => SelectedMode == SmartMatchMode.Override && IsExpanded;

        /// <summary>
        /// Same values as the Active flags under separate names; both sets are notified together by
        /// both setters.
        /// </summary>
        public bool IsMaterialChevronUp => IsMaterialSelected && IsExpanded;
        public bool IsInstanceChevronUp => IsInstanceSelected && IsExpanded;
        public bool IsTypeChevronUp => IsTypeSelected && IsExpanded;
        public bool IsOverrideChevronUp => IsOverrideSelected && IsExpanded;

        // --- Instance Options Group ---
        public bool HasInstanceParameters => InstanceParameters != null && InstanceParameters.Count > 0;
        public bool HasNoInstanceParameters => !HasInstanceParameters;
        /// <summary>
        /// Example: five items give "(5)", while an empty or null collection gives an empty string,
        /// so the label can be placed inside other text.
        /// </summary>
        public string InstanceParametersCountText => (InstanceParameters != null && InstanceParameters.Count > 0)
            ? $"({InstanceParameters.Count})"
            : string.Empty;

        // --- Type Options Group ---
        public bool HasTypeParameters => TypeParameters != null && TypeParameters.Count > 0;
        public bool HasNoTypeParameters => !HasTypeParameters;
        public string TypeParametersCountText => (TypeParameters != null && TypeParameters.Count > 0)
            ? $"({TypeParameters.Count})"
            : string.Empty;

        public bool IncludeType
        {
            get => _includeType;
            set
            {
                if (_includeType != value)
                {
                    _includeType = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ShowAdvancedParameters
        {
            get => _showAdvancedParameters;
            set
            {
                if (_showAdvancedParameters != value)
                {
                    _showAdvancedParameters = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(AdvancedButtonText));
                }
            }
        }

        /// <summary>
        /// The collapsed label embeds the instance count, not the type count. Example: with 12
        /// items it reads "Customize Parameters (12) ▼". Its notice comes from
        /// ShowAdvancedParameters and ApplyPreset, not from changes to the collection.
        /// </summary>
        public string AdvancedButtonText => ShowAdvancedParameters
            ? "Hide Custom Parameters ▲"
            : "Customize Parameters " + InstanceParametersCountText + " ▼";

        public string ActivePreset
        {
            get => _activePreset;
            set
            {
                if (_activePreset != value)
                {
                    _activePreset = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsRecommendedPreset));
                    OnPropertyChanged(nameof(IsConstraintsPreset));
                    OnPropertyChanged(nameof(IsIdentityPreset));
                    OnPropertyChanged(nameof(IsAllPreset));
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparisons against the name that ApplyPreset stores, which keeps
        /// the caller's casing.
        /// </summary>
        public bool IsRecommendedPreset => ActivePreset == "Recommended";
        public bool IsConstraintsPreset => ActivePreset == "Constraints";
        public bool IsIdentityPreset => ActivePreset == "Identity";
        public bool IsAllPreset => ActivePreset == "All";

        public string SelectedParametersSummaryText
        {
            get
            {
                if (InstanceParameters == null || InstanceParameters.Count == 0)
                    return "No parameters";
                // Counted on each read. Example: 4 selected of 12 gives "4 of 12 parameters
                // selected".
                int selectedCount = InstanceParameters.Count(p => p.IsSelected);
                return $"{selectedCount} of {InstanceParameters.Count} parameters selected";
            }
        }

        /// <summary>
        /// Stores the name first so the preset flags update even with no parameters, then sets
        /// every item's selection by a rule on its group or name. presetName must be non-null
        /// because ToLowerInvariant is called on it. An unknown name changes only ActivePreset and the
        /// trailing notices.
        /// </summary>
        public void ApplyPreset(string presetName)
        {
            ActivePreset = presetName;
            // A null collection stops after the name is stored, so the count and summary notices
            // below are skipped.
            if (InstanceParameters == null) return;

            // Lower-casing makes the match ignore case, so "ALL" and "all" select the same items.
            switch (presetName.ToLowerInvariant())
            {
                case "recommended":
                    foreach (var p in InstanceParameters)
                        p.IsSelected = p.IsRecommended;
                    break;
                case "constraints":
                    foreach (var p in InstanceParameters)
                    {
                        // Checks substrings without regard to case, so "Top Offset", "Sill Height"
                        // or any parameter in a group containing "Constraint" is selected. Every
                        // other item is cleared, not left as it was. GroupName and Name must be
                        // non-null.
                        bool isC = p.GroupName.IndexOf("Constraint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("Level", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("Offset", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("Height", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("Sill", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("Head", StringComparison.OrdinalIgnoreCase) >= 0;
                        p.IsSelected = isC;
                    }
                    break;
                case "identity":
                    foreach (var p in InstanceParameters)
                    {
                        // Selects identity and phase groups plus names containing Comment, Mark or
                        // Description; "Comments" matches through "Comment". All other items are
                        // cleared.
                        bool isI = p.GroupName.IndexOf("Identity", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.GroupName.IndexOf("Phase", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("Comment", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("Mark", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("Description", StringComparison.OrdinalIgnoreCase) >= 0;
                        p.IsSelected = isI;
                    }
                    break;
                case "all":
                    foreach (var p in InstanceParameters)
                        p.IsSelected = true;
                    break;
                // "none" has no matching IsXPreset flag, so afterwards all four preset flags are
                // false.
                case "none":
                    foreach (var p in InstanceParameters)
                        p.IsSelected = false;
                    break;
            }
            // The items changed one by one above; these notices refresh the labels that count
            // them, including the advanced button text that embeds the count.
            OnPropertyChanged(nameof(InstanceParametersCountText));
            OnPropertyChanged(nameof(SelectedParametersSummaryText));
            OnPropertyChanged(nameof(AdvancedButtonText));
        }

        public void PickAndMatch()
        {
            // Returns at once like the other action methods; picking and matching run when Revit
            // calls the handler.
            RaiseExternalAction(ExternalActionKind.PickAndMatch);
        }

        public void MatchAllInView()
        {
            RaiseExternalAction(ExternalActionKind.MatchAllInView);
        }

        public void ToggleAdvancedParameters()
        {
            ShowAdvancedParameters = !ShowAdvancedParameters;
        }

        // Multi Mode label properties
        public string MultiStatusText => IsMulti ? "Multi: ON" : "Multi: OFF";
        /// <summary>
        /// Every label here is notified from the IsMulti setter, so it stays in step with the flag.
        /// </summary>
        public string PickAndMatchButtonText => IsMulti ? "⚡ Pick & Multi Match" : "⚡ Pick & Match";
        public string PickAndMatchTooltip => IsMulti
            ? "Batch Mode: Pick source, then drag-box or select multiple targets to match all at once!"
            : "Continuous Brush Mode: Pick source, then click target elements/faces one-by-one (ESC to finish)";
        public string ActionButtonText => IsMulti 
            ? "⚡ Apply Batch Match (Multi)" 
            : "🖌️ Apply / Start Match (ESC to finish)";

        public string MultiTooltipText => IsMulti
            ? "Multi Mode: ON (Drag box or Ctrl+Click multiple elements to match in batch)"
            : "Multi Mode: OFF (Click targets continuously one-by-one with brush until ESC)";

        /// <summary>
        /// No equality check, so assigning the same object again still refreshes the name, badge
        /// and HasSource bindings.
        /// </summary>
        public MaterialInfo SourceMaterialInfo
        {
            get => _sourceMaterialInfo;
            set
            {
                _sourceMaterialInfo = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSourceMaterial));
                OnPropertyChanged(nameof(MaterialNameDisplay));
                OnPropertyChanged(nameof(HasSource));
                OnPropertyChanged(nameof(SourceBadgeText));
            }
        }

        /// <summary>
        /// A source exists only when the info is non-null and its MaterialId is set and not
        /// InvalidElementId; otherwise Material mode shows the pick prompt and the badge "No Face".
        /// </summary>
        public bool HasSourceMaterial => SourceMaterialInfo != null && SourceMaterialInfo.MaterialId != null && SourceMaterialInfo.MaterialId != ElementId.InvalidElementId;

        public string MaterialNameDisplay
        {
            get
            {
                if (!HasSourceMaterial)
                    return "Click 'Pick Source Face' to copy material";
                return SourceMaterialInfo.MaterialName;
            }
        }

        /// <summary>
        /// Replaced rather than changed in place, so the new brush reaches the binding through this
        /// notice.
        /// </summary>
        public SolidColorBrush MaterialColorBrush
        {
            get => _materialColorBrush;
            set
            {
                _materialColorBrush = value;
                OnPropertyChanged();
            }
        }

        public BatchFaceStrategy SelectedBatchFaceStrategy
        {
            get => _selectedBatchFaceStrategy;
            set
            {
                if (_selectedBatchFaceStrategy != value)
                {
                    _selectedBatchFaceStrategy = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The info is set before the brush. A null info clears the material source but leaves the
        /// previous colour shown, because the brush is only replaced when info is present.
        /// </summary>
        public void UpdateSourceMaterial(MaterialInfo info, Reference faceRef)
        {
            SourceMaterialInfo = info;
            _sourceFaceRef = faceRef;

            if (info != null)
            {
                // Color.FromRgb builds a fully opaque colour from the three channel values.
                MaterialColorBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(info.Red, info.Green, info.Blue));
            }
        }

        // --- Instance Mode Properties ---
        private Element _sourceElement;
        /// <summary>
        /// Shared by three modes: UpdateSourceType and UpdateSourceOverride also set it, so a pick
        /// in one of those modes also makes HasSourceElement true for Instance mode.
        /// </summary>
        public Element SourceElement
        {
            get => _sourceElement;
            set
            {
                _sourceElement = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSourceElement));
                OnPropertyChanged(nameof(SourceElementId));
                OnPropertyChanged(nameof(HasSource));
                OnPropertyChanged(nameof(SourceBadgeText));
            }
        }

        /// <summary>
        /// Returns InvalidElementId when no source is set, so callers can compare ids without a
        /// null check.
        /// </summary>
        public ElementId SourceElementId => SourceElement?.Id ?? ElementId.InvalidElementId;
        public bool HasSourceElement => SourceElement != null;

        private string _sourceElementTitle = "No source element selected";
        public string SourceElementTitle
        {
            get => _sourceElementTitle;
            set
            {
                if (_sourceElementTitle != value)
                {
                    _sourceElementTitle = value;
                    OnPropertyChanged();
                }
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<ParameterMatchItem> _instanceParameters =
            new System.Collections.ObjectModel.ObservableCollection<ParameterMatchItem>();
        /// <summary>
        /// The setter raises only its own notice, so the Has, count and summary properties refresh
        /// only when UpdateSourceElement or ApplyPreset raises them.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ParameterMatchItem> InstanceParameters
        {
            get => _instanceParameters;
            set
            {
                _instanceParameters = value;
                OnPropertyChanged();
            }
        }

        // --- Instance Quick Find ---
        private string _paramSearchText = string.Empty;

        /// <summary>
        /// Order matters. The element and title are set first. The list is then refilled in place,
        /// and ApplyPreset("Recommended") runs after filling so every new item takes its
        /// recommended flag and ActivePreset resets. Only then do the count and summary notices
        /// fire. A null element still loads items, and null items leave the list empty.
        /// </summary>
        public void UpdateSourceElement(Element elem, List<ParameterMatchItem> items)
        {
            SourceElement = elem;
            if (elem != null)
            {
                // A missing category falls back to "Element". Example: category "Walls" and name
                // "Generic" give "Walls: Generic (ID: …)", with the id text from
                // ElementIdConverter.GetIdValue.
                string catName = elem.Category?.Name ?? "Element";
                SourceElementTitle = $"{catName}: {elem.Name} (ID: {ElementIdConverter.GetIdValue(elem.Id)})";
            }
            else
            {
                SourceElementTitle = "No source element selected";
            }
            // Cleared and refilled rather than replaced, so views bound to this collection see
            // collection-change events instead of needing a new reference.
            InstanceParameters.Clear();
            if (items != null)
            {
                foreach (var item in items)
                    InstanceParameters.Add(item);
            }
            ApplyPreset("Recommended");
            OnPropertyChanged(nameof(HasInstanceParameters));
            OnPropertyChanged(nameof(HasNoInstanceParameters));
            OnPropertyChanged(nameof(InstanceParametersCountText));
            OnPropertyChanged(nameof(SelectedParametersSummaryText));
        }

        public void SelectAllInstanceParams()
        {
            // Same effect as SelectAllInstanceParamsCommand, with a null check added; neither
            // refreshes SelectedParametersSummaryText.
            if (InstanceParameters != null)
            {
                foreach (var p in InstanceParameters)
                {
                    p.IsSelected = true;
                }
            }
        }

        public void SelectNoneInstanceParams()
        {
            if (InstanceParameters != null)
            {
                foreach (var p in InstanceParameters)
                {
                    p.IsSelected = false;
                }
            }
        }

        public void AutoSelectInstanceParams()
        {
            if (InstanceParameters != null)
            {
                foreach (var p in InstanceParameters)
                {
                    p.IsSelected = p.IsRecommended;
                }
            }
        }

        // --- Type Mode Properties ---
        private ElementType _sourceElementType;
        /// <summary>
        /// Setting the type alone does not touch SourceTypeTitle or TypeParameters;
        /// UpdateSourceType keeps the three in step.
        /// </summary>
        public ElementType SourceElementType
        {
            get => _sourceElementType;
            set
            {
                _sourceElementType = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSourceType));
                OnPropertyChanged(nameof(HasSource));
                OnPropertyChanged(nameof(SourceBadgeText));
            }
        }

        public bool HasSourceType => SourceElementType != null;

        private string _sourceTypeTitle = "No source type selected";
        public string SourceTypeTitle
        {
            get => _sourceTypeTitle;
            set
            {
                if (_sourceTypeTitle != value)
                {
                    _sourceTypeTitle = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// AssignType is the default action, so IsAssignTypeSelected starts true.
        /// </summary>
        private TypeMatchAction _selectedTypeAction = TypeMatchAction.AssignType;
        public TypeMatchAction SelectedTypeAction
        {
            get => _selectedTypeAction;
            set
            {
                if (_selectedTypeAction != value)
                {
                    _selectedTypeAction = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsAssignTypeSelected));
                    OnPropertyChanged(nameof(IsCopyParamsSelected));
                }
            }
        }

        /// <summary>
        /// Radio-style pair: setting true selects the action and setting false is ignored, so
        /// clearing one option never leaves both false.
        /// </summary>
        public bool IsAssignTypeSelected
        {
            get => SelectedTypeAction == TypeMatchAction.AssignType;
            set { if (value) SelectedTypeAction = TypeMatchAction.AssignType; }
        }

        public bool IsCopyParamsSelected
        {
            get => SelectedTypeAction == TypeMatchAction.CopyParameters;
            set { if (value) SelectedTypeAction = TypeMatchAction.CopyParameters; }
        }

        private System.Collections.ObjectModel.ObservableCollection<TypeParameterMatchItem> _typeParameters =
            new System.Collections.ObjectModel.ObservableCollection<TypeParameterMatchItem>();
        public System.Collections.ObjectModel.ObservableCollection<TypeParameterMatchItem> TypeParameters
        {
            get => _typeParameters;
            set
            {
                _typeParameters = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Also sets SourceElement, so the Instance badge and HasSourceElement change too. Example:
        /// family "Door" and type "Single" give "Door: Single", with "Type" used when FamilyName is
        /// null. Unlike UpdateSourceElement, no preset is applied, so each item keeps the
        /// IsSelected it arrived with.
        /// </summary>
        public void UpdateSourceType(Element elem, ElementType elemType, List<TypeParameterMatchItem> items)
        {
            SourceElement = elem;
            SourceElementType = elemType;
            if (elemType != null)
            {
                SourceTypeTitle = (elemType.FamilyName ?? "Type") + ": " + elemType.Name;
            }
            else
            {
                SourceTypeTitle = "No source type selected";
            }
            // Refilled in place for the same reason as InstanceParameters, so bound views see the
            // collection change.
            TypeParameters.Clear();
            if (items != null)
            {
                foreach (var item in items)
                    TypeParameters.Add(item);
            }
            OnPropertyChanged(nameof(HasTypeParameters));
            OnPropertyChanged(nameof(HasNoTypeParameters));
            OnPropertyChanged(nameof(TypeParametersCountText));
        }

        public void SelectAllTypeParams()
        {
            if (TypeParameters != null)
            {
                foreach (var p in TypeParameters)
                {
                    p.IsSelected = true;
                }
            }
        }

        public void SelectNoneTypeParams()
        {
            if (TypeParameters != null)
            {
                foreach (var p in TypeParameters)
                {
                    p.IsSelected = false;
                }
            }
        }

        // --- Override Mode Properties ---
        private Element _sourceOverrideElement;
        /// <summary>
        /// HasSourceOverride reads only SourceOverrides, so an element set without settings still
        /// counts as no override source.
        /// </summary>
        public Element SourceOverrideElement
        {
            get => _sourceOverrideElement;
            set
            {
                _sourceOverrideElement = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSourceOverride));
                OnPropertyChanged(nameof(HasSource));
                OnPropertyChanged(nameof(SourceBadgeText));
            }
        }

        private OverrideGraphicSettings _sourceOverrides;
        public OverrideGraphicSettings SourceOverrides
        {
            get => _sourceOverrides;
            set
            {
                _sourceOverrides = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSourceOverride));
                OnPropertyChanged(nameof(HasSource));
                OnPropertyChanged(nameof(SourceBadgeText));
            }
        }

        /// <summary>
        /// Starts as an empty object, and UpdateSourceOverride replaces null with a new one, so
        /// SourceBadgeText can read SourceElementTitle without a null check.
        /// </summary>
        private OverrideMatchInfo _sourceOverrideInfo = new OverrideMatchInfo();
        public OverrideMatchInfo SourceOverrideInfo
        {
            get => _sourceOverrideInfo;
            set
            {
                _sourceOverrideInfo = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Get-only, so the instance is never replaced; ToggleResetOverrideMode flips its flag
        /// directly, and any view update depends on OverrideCopyOptions raising its own notice.
        /// </summary>
        public OverrideCopyOptions OverrideOptions { get; } = new OverrideCopyOptions();

        public bool HasSourceOverride => SourceOverrides != null;

        /// <summary>
        /// Sets the element, SourceElement, settings and info in that order. The trailing notices
        /// repeat what the setters raised, so bindings see the final combination. A null settings
        /// argument leaves HasSourceOverride false even when an element is given.
        /// </summary>
        public void UpdateSourceOverride(Element elem, OverrideGraphicSettings settings, OverrideMatchInfo info)
        {
            SourceOverrideElement = elem;
            SourceElement = elem;
            SourceOverrides = settings;
            SourceOverrideInfo = info ?? new OverrideMatchInfo();
            OnPropertyChanged(nameof(HasSourceOverride));
            OnPropertyChanged(nameof(HasSource));
            OnPropertyChanged(nameof(SourceBadgeText));
        }

        public void ToggleResetOverrideMode()
        {
            OverrideOptions.ResetMode = !OverrideOptions.ResetMode;
        }

        /// <summary>
        /// Answers for the current mode only. Example: with a material picked but Instance
        /// selected, it reports HasSourceElement. SelectedMode and every source setter raise its
        /// notice.
        /// </summary>
        public bool HasSource
        {
            get
            {
                switch (SelectedMode)
                {
                    case SmartMatchMode.Material: return HasSourceMaterial;
                    case SmartMatchMode.Instance: return HasSourceElement;
                    case SmartMatchMode.Type: return HasSourceType;
                    case SmartMatchMode.Override: return HasSourceOverride;
                    default: return false;
                }
            }
        }

        public string SourceBadgeText
        {
            get
            {
                switch (SelectedMode)
                {
                    case SmartMatchMode.Material: return HasSourceMaterial ? SourceMaterialInfo.MaterialName : "No Face";
                    // A null category yields ": Name", because string concatenation treats null as
                    // empty.
                    case SmartMatchMode.Instance: return HasSourceElement ? SourceElement.Category?.Name + ": " + SourceElement.Name : "No Element";
                    case SmartMatchMode.Type: return HasSourceType ? SourceElementType.Name : "No Type";
                    case SmartMatchMode.Override: return HasSourceOverride ? SourceOverrideInfo.SourceElementTitle : "No Element";
                    default: return "Ready";
                }
            }
        }

        // --- Result Summary Properties ---
        private bool _hasResultSummary;
        public bool HasResultSummary
        {
            get => _hasResultSummary;
            set
            {
                if (_hasResultSummary != value)
                {
                    _hasResultSummary = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _resultSummaryText = string.Empty;
        public string ResultSummaryText
        {
            get => _resultSummaryText;
            set
            {
                if (_resultSummaryText != value)
                {
                    _resultSummaryText = value;
                    OnPropertyChanged();
                }
            }
        }

        private int _successCount;
        public int SuccessCount
        {
            get => _successCount;
            set
            {
                if (_successCount != value)
                {
                    _successCount = value;
                    OnPropertyChanged();
                }
            }
        }

        private int _skippedCount;
        public int SkippedCount
        {
            get => _skippedCount;
            set
            {
                if (_skippedCount != value)
                {
                    _skippedCount = value;
                    OnPropertyChanged();
                }
            }
        }

        private int _failedCount;
        public int FailedCount
        {
            get => _failedCount;
            set
            {
                if (_failedCount != value)
                {
                    _failedCount = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A null summary changes nothing. The counts and text are set first and HasResultSummary
        /// last, so the panel appears with its values already filled; the same text also goes to
        /// StatusMessage.
        /// </summary>
        public void DisplaySummary(MatchSummary summary)
        {
            if (summary == null) return;
            SuccessCount = summary.SuccessCount;
            SkippedCount = summary.SkippedCount;
            FailedCount = summary.FailedCount;
            ResultSummaryText = summary.GetSummaryText();
            HasResultSummary = true;
            StatusMessage = summary.GetSummaryText();
        }

        // --- Commands ---
        public ICommand SelectModeCommand { get; private set; }
        /// <summary>
        /// Like the other command properties, assigned once in InitializeCommands and never
        /// notified.
        /// </summary>
        public ICommand ToggleMultiCommand { get; private set; }
        public ICommand TogglePinCommand { get; private set; }
        public ICommand PickSourceCommand { get; private set; }
        public ICommand StartMatchCommand { get; private set; }

        // Instance parameter selection commands
        public ICommand SelectAllInstanceParamsCommand { get; private set; }
        public ICommand SelectNoneInstanceParamsCommand { get; private set; }
        public ICommand AutoSelectInstanceParamsCommand { get; private set; }

        // Type parameter selection commands
        public ICommand SelectAllTypeParamsCommand { get; private set; }
        public ICommand SelectNoneTypeParamsCommand { get; private set; }

        public ICommand CloseResultSummaryCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        /// <summary>
        /// Raised only by CloseCommand; this class holds no window reference, so the subscriber
        /// does the closing.
        /// </summary>
        public event Action RequestClose;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this without
        /// arguments, while dependent properties are passed with nameof so renames stay in step.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
