/*
 * Holds the state behind the exterior dimensions window and passes work to Revit through an
 * external event. The constructor registers DisplayResult as the handler's result callback and
 * loads units and dimension type names from the document. Analyze and Create each snapshot the
 * current options into a new settings object, store it and an action code on the shared handler,
 * then raise the event. Revit runs the handler later, and the handler reports back through
 * DisplayResult. DisplayResult fills the count fields and log text and decides whether Create is
 * enabled.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DimensionTools;
using RalroLix.Dimensions.Exterior.Models;
using RalroLix.Dimensions.Helpers;
using RalroLix.WallFinish.ViewModels;

namespace RalroLix.Dimensions.Exterior
{
    public class ExteriorDimensionsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The event and handler are shared by both commands. The handler holds a single
        /// CurrentAction and ExteriorSettings pair, so each raise carries whatever was set last.
        /// </summary>
        private readonly ExternalEvent _exEvent;
        private readonly DimensionAnalysisHandler _handler;
        private Document _doc;

        // Scope
        private bool _scopeActiveView = true;
        /// <summary>
        /// BuildSettings reads only this flag. When it is false the scope is ActiveView, whatever
        /// ScopeActiveView holds.
        /// </summary>
        private bool _scopeSelectedElements = false;

        // Types
        private bool _openingDimensionsEnabled = true;
        private bool _segmentDimensionsEnabled = true;
        private bool _gridDimensionsEnabled = true;
        private bool _overallDimensionsEnabled = true;
        private string _selectedDimensionType;

        // Options
        private double _firstOffsetValue = 500;
        /// <summary>
        /// These 500 values and the mm labels are only the starting state. LoadInitialData replaces
        /// them with defaults for the project's length unit.
        /// </summary>
        private double _dimensionSpacing = 500;
        private string _firstOffsetLabel = "First Dimension Offset (mm)";
        private string _spacingLabel = "Dimension Spacing (mm)";
        private bool _autoAvoidOverlap = true;
        private bool _avoidDuplicateDimensions = true;
        private bool _ignoreFinishLayers = true;
        private bool _includeWallBreaksInOpeningsDimensions = false;

        // Results
        private string _buildingFootprints = "—";
        /// <summary>
        /// The dash stays in each result field until the first DisplayResult call replaces it with
        /// a number.
        /// </summary>
        private string _exteriorSegments = "—";
        private string _openings = "—";
        private string _relevantGrids = "—";
        private string _openingDimensionsCount = "—";
        private string _segmentDimensionsCount = "—";
        private string _gridDimensionsCount = "—";
        private string _overallDimensionsCount = "—";
        private string _warningsCount = "—";

        // State
        private bool _isBusy = false;
        private string _busyStatusText = "Processing...";
        private string _resultText = "Ready. Configure parameters and click Analyze.";
        /// <summary>
        /// Stays false until an analysis reports success with at least one planned dimension, so
        /// Create cannot run before Analyze.
        /// </summary>
        private bool _canCreate = false;

        // --- Properties ---
        public bool ScopeActiveView { get => _scopeActiveView; set { _scopeActiveView = value; OnPropertyChanged(); } }
        public bool ScopeSelectedElements { get => _scopeSelectedElements; set { _scopeSelectedElements = value; OnPropertyChanged(); } }

        public bool OpeningDimensionsEnabled { get => _openingDimensionsEnabled; set { _openingDimensionsEnabled = value; OnPropertyChanged(); } }
        public bool SegmentDimensionsEnabled { get => _segmentDimensionsEnabled; set { _segmentDimensionsEnabled = value; OnPropertyChanged(); } }
        public bool GridDimensionsEnabled { get => _gridDimensionsEnabled; set { _gridDimensionsEnabled = value; OnPropertyChanged(); } }
        public bool OverallDimensionsEnabled { get => _overallDimensionsEnabled; set { _overallDimensionsEnabled = value; OnPropertyChanged(); } }

        /// <summary>
        /// Filled by LoadInitialData. It is cleared first, so a repeated call does not duplicate
        /// names.
        /// </summary>
        public ObservableCollection<string> DimensionTypes { get; } = new ObservableCollection<string>();
        public string SelectedDimensionType { get => _selectedDimensionType; set { _selectedDimensionType = value; OnPropertyChanged(); } }

        public double FirstOffsetValue { get => _firstOffsetValue; set { _firstOffsetValue = value; OnPropertyChanged(); } }
        public double DimensionSpacing { get => _dimensionSpacing; set { _dimensionSpacing = value; OnPropertyChanged(); } }
        public string UnitSymbol { get; set; } = "mm";
        /// <summary>
        /// Multiplying a value in the display unit by this factor gives feet. With the millimetre
        /// defaults, 500 × 1/304.8 ≈ 1.64 ft. FactorFromFeet is the inverse, 304.8.
        /// </summary>
        public double FactorToFeet { get; set; } = 1.0 / 304.8;
        public double FactorFromFeet { get; set; } = 304.8;

        public string FirstOffsetLabel { get => _firstOffsetLabel; set { _firstOffsetLabel = value; OnPropertyChanged(); } }
        public string SpacingLabel { get => _spacingLabel; set { _spacingLabel = value; OnPropertyChanged(); } }

        public bool AutoAvoidOverlap { get => _autoAvoidOverlap; set { _autoAvoidOverlap = value; OnPropertyChanged(); } }
        public bool AvoidDuplicateDimensions { get => _avoidDuplicateDimensions; set { _avoidDuplicateDimensions = value; OnPropertyChanged(); } }
        public bool IgnoreFinishLayers { get => _ignoreFinishLayers; set { _ignoreFinishLayers = value; OnPropertyChanged(); } }
        public bool IncludeWallBreaksInOpeningsDimensions { get => _includeWallBreaksInOpeningsDimensions; set { _includeWallBreaksInOpeningsDimensions = value; OnPropertyChanged(); } }

        public string BuildingFootprints { get => _buildingFootprints; set { _buildingFootprints = value; OnPropertyChanged(); } }
        public string ExteriorSegments { get => _exteriorSegments; set { _exteriorSegments = value; OnPropertyChanged(); } }
        public string Openings { get => _openings; set { _openings = value; OnPropertyChanged(); } }
        public string RelevantGrids { get => _relevantGrids; set { _relevantGrids = value; OnPropertyChanged(); } }
        public string OpeningDimensionsCount { get => _openingDimensionsCount; set { _openingDimensionsCount = value; OnPropertyChanged(); } }
        public string SegmentDimensionsCount { get => _segmentDimensionsCount; set { _segmentDimensionsCount = value; OnPropertyChanged(); } }
        public string GridDimensionsCount { get => _gridDimensionsCount; set { _gridDimensionsCount = value; OnPropertyChanged(); } }
        public string OverallDimensionsCount { get => _overallDimensionsCount; set { _overallDimensionsCount = value; OnPropertyChanged(); } }
        public string WarningsCount { get => _warningsCount; set { _warningsCount = value; OnPropertyChanged(); } }

        /// <summary>
        /// IsBusyVisibility has no backing field and is computed from IsBusy. The setter therefore
        /// raises its change as well, or bindings to the visibility would never update.
        /// </summary>
        public bool IsBusy { get => _isBusy; set { _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsBusyVisibility)); } }
        public Visibility IsBusyVisibility => IsBusy ? Visibility.Visible : Visibility.Collapsed;
        public string BusyStatusText { get => _busyStatusText; set { _busyStatusText = value; OnPropertyChanged(); } }
        public string ResultText { get => _resultText; set { _resultText = value; OnPropertyChanged(); } }
        public bool CanCreate { get => _canCreate; set { _canCreate = value; OnPropertyChanged(); } }

        public ICommand AnalyzeCommand { get; }
        public ICommand CreateCommand { get; }

        /// <summary>
        /// Every argument is optional. With no event or handler, both commands still set the busy
        /// state but raise nothing, and no result arrives to clear it.
        /// </summary>
        public ExteriorDimensionsViewModel(Document doc = null, ExternalEvent exEvent = null, DimensionAnalysisHandler handler = null)
        {
            _doc = doc;
            _exEvent = exEvent;
            _handler = handler;

            if (_handler != null)
            {
                // Results from the handler come back only through this delegate, so DisplayResult
                // is where the busy state ends.
                _handler.OnExteriorResult = new Action<ExteriorAnalysisResult>(DisplayResult);
            }

            AnalyzeCommand = new RelayCommand(RunAnalyze, null);
            // CreateCommand is enabled or disabled by CanCreate. Analyze has no condition and can
            // always run.
            CreateCommand = new RelayCommand(RunCreate, _ => CanCreate);

            LoadInitialData(_doc);
        }

        /// <summary>
        /// A null argument keeps the previous document. The unit lookup comes first because the
        /// labels, the default offset and the spacing all depend on it. Calling this again
        /// overwrites any offset and spacing the user entered.
        /// </summary>
        public void LoadInitialData(Document doc = null)
        {
            if (doc != null) _doc = doc;

            var unitInfo = DimensionUnitUtils.GetProjectLengthUnit(_doc);
            UnitSymbol = unitInfo.Symbol;
            FactorToFeet = unitInfo.FactorToFeet;
            FactorFromFeet = unitInfo.FactorFromFeet;

            FirstOffsetLabel = $"First Dimension Offset ({unitInfo.Symbol})";
            SpacingLabel = $"Dimension Spacing ({unitInfo.Symbol})";
            FirstOffsetValue = DimensionUnitUtils.GetDefaultExteriorOffset(unitInfo);
            DimensionSpacing = DimensionUnitUtils.GetDefaultExteriorSpacing(unitInfo);

            DimensionTypes.Clear();
            foreach (var typeName in DimensionTypeFinder.GetDimensionTypeNames(_doc))
            {
                DimensionTypes.Add(typeName);
            }
            // When the document yields no type names, SelectedDimensionType keeps its earlier
            // value, which is null on the first load.
            if (DimensionTypes.Count > 0)
            {
                SelectedDimensionType = DimensionTypes[0];
            }
        }

        /// <summary>
        /// A new object is built on every call. The handler therefore gets the values as they were
        /// at click time, and later edits in the window do not reach a pending run.
        /// </summary>
        private ExteriorDimensionSettings BuildSettings()
        {
            var scope = ScopeSelectedElements ? ExteriorDimensionScope.SelectedElements : ExteriorDimensionScope.ActiveView;
            return new ExteriorDimensionSettings
            {
                UnitSymbol = this.UnitSymbol,
                FactorToFeet = this.FactorToFeet,
                FactorFromFeet = this.FactorFromFeet,
                Scope = scope,
                OpeningDimensionsEnabled = OpeningDimensionsEnabled,
                SegmentDimensionsEnabled = SegmentDimensionsEnabled,
                GridDimensionsEnabled = GridDimensionsEnabled,
                OverallDimensionsEnabled = OverallDimensionsEnabled,
                SelectedDimensionTypeName = SelectedDimensionType,
                FirstOffsetValue = FirstOffsetValue,
                DimensionSpacing = DimensionSpacing,
                AutoAvoidOverlap = AutoAvoidOverlap,
                AvoidDuplicateDimensions = AvoidDuplicateDimensions,
                IgnoreFinishLayers = IgnoreFinishLayers,
                IncludeWallBreaksInOpeningsDimensions = IncludeWallBreaksInOpeningsDimensions
            };
        }

        private void RunAnalyze(object obj)
        {
            IsBusy = true;
            BusyStatusText = "Analyzing building geometry...";
            // Create is disabled before the event is raised, so it cannot run on a plan from an
            // earlier analysis while this one is pending.
            CanCreate = false;

            var settings = BuildSettings();
            if (_exEvent != null && _handler != null)
            {
                // Both fields are set before Raise because the handler reads them only when Revit
                // later runs it.
                _handler.CurrentAction = AnalysisAction.ExteriorAnalyze;
                _handler.ExteriorSettings = settings;
                _exEvent.Raise();
            }
        }

        /// <summary>
        /// Unlike RunAnalyze, this leaves CanCreate unchanged. Options edited after the analysis go
        /// into creation without a new analysis.
        /// </summary>
        private void RunCreate(object obj)
        {
            IsBusy = true;
            BusyStatusText = "Creating dimensions...";

            var settings = BuildSettings();
            if (_exEvent != null && _handler != null)
            {
                _handler.CurrentAction = AnalysisAction.ExteriorCreate;
                _handler.ExteriorSettings = settings;
                _exEvent.Raise();
            }
        }

        private void DisplayResult(ExteriorAnalysisResult result)
        {
            // The busy state is cleared before the null check, so the overlay closes even when no
            // result arrives.
            IsBusy = false;
            if (result == null) return;

            BuildingFootprints = result.BuildingFootprints.ToString();
            ExteriorSegments = result.ExteriorSegments.ToString();
            Openings = result.Openings.ToString();
            RelevantGrids = result.RelevantGrids.ToString();
            OpeningDimensionsCount = result.OpeningDimensionsPlanned.ToString();
            SegmentDimensionsCount = result.SegmentDimensionsPlanned.ToString();
            GridDimensionsCount = result.GridDimensionsPlanned.ToString();
            OverallDimensionsCount = result.OverallDimensionsPlanned.ToString();
            WarningsCount = result.WarningCount.ToString();

            // The text is built as a header, then the log lines, then Warnings and Errors
            // sections. Each section is added only when its list is non-empty.
            var sb = new StringBuilder();
            sb.AppendLine("=== RALROLIX EXTERIOR DIMENSIONS ===");
            foreach (var msg in result.LogMessages) sb.AppendLine(msg);

            if (result.Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Warnings ---");
                foreach (var w in result.Warnings) sb.AppendLine("⚠ " + w);
            }

            if (result.Errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Errors ---");
                foreach (var e in result.Errors) sb.AppendLine("❌ " + e);
            }

            ResultText = sb.ToString();
            // Success alone does not enable Create. For example, a successful analysis with all
            // four planned counts at 0 leaves it false.
            CanCreate = result.Success && (result.OpeningDimensionsPlanned > 0 || result.SegmentDimensionsPlanned > 0 ||
                                           result.GridDimensionsPlanned > 0 || result.OverallDimensionsPlanned > 0);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters above call this
        /// without arguments.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
