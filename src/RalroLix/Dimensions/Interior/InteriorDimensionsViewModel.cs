/*
 * Holds the settings and result state for the interior room dimensioning screen, and passes work
 * to Revit through an external event. LoadInitialData reads the project's length unit and
 * dimension type names and fills unit-aware defaults and labels. The Analyze and Create commands
 * gather the current choices into one settings object, store it and the requested action on the
 * shared handler, then raise the event. The handler reports back through its OnInteriorResult
 * callback, which DisplayResult fills. That call clears the busy state, writes counts and a text
 * log, and enables Create only after a successful analysis that plans at least one dimension.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DimensionTools;
using RalroLix.Dimensions.Helpers;
using RalroLix.Dimensions.Interior.Models;
using RalroLix.WallFinish.ViewModels;

namespace RalroLix.Dimensions.Interior
{
    /// <summary>
    /// Every settable property raises PropertyChanged with its own name, and computed properties
    /// are raised from the setters they depend on, so bindings stay in step.
    /// </summary>
    public class InteriorDimensionsViewModel : INotifyPropertyChanged
    {
        private readonly ExternalEvent _exEvent;
        /// <summary>
        /// Shared with the external event's work: this class writes CurrentAction and
        /// InteriorSettings into it and receives results back through its callback.
        /// </summary>
        private readonly DimensionAnalysisHandler _handler;
        /// <summary>
        /// Not readonly because LoadInitialData can swap in a new document after construction.
        /// </summary>
        private Document _doc;

        // ════════════════════════════════════════════════════════════════════
        // Properties
        // ════════════════════════════════════════════════════════════════════

        // Scope
        private bool _scopeSelectedRooms;
        /// <summary>
        /// The three scope flags are independent booleans. BuildSettings resolves them by priority
        /// rather than requiring that exactly one is true.
        /// </summary>
        public bool ScopeSelectedRooms { get => _scopeSelectedRooms; set { _scopeSelectedRooms = value; OnPropertyChanged("ScopeSelectedRooms"); } }

        private bool _scopeActiveViewRooms = true;
        public bool ScopeActiveViewRooms { get => _scopeActiveViewRooms; set { _scopeActiveViewRooms = value; OnPropertyChanged("ScopeActiveViewRooms"); } }

        private bool _scopeAllRoomsInView;
        public bool ScopeAllRoomsInView { get => _scopeAllRoomsInView; set { _scopeAllRoomsInView = value; OnPropertyChanged("ScopeAllRoomsInView"); } }

        // Dimensions Types
        private bool _totalDimensionsEnabled = true;
        public bool TotalDimensionsEnabled { get => _totalDimensionsEnabled; set { _totalDimensionsEnabled = value; OnPropertyChanged("TotalDimensionsEnabled"); } }

        private bool _detailedDimensionsEnabled = true;
        public bool DetailedDimensionsEnabled { get => _detailedDimensionsEnabled; set { _detailedDimensionsEnabled = value; OnPropertyChanged("DetailedDimensionsEnabled"); } }

        // Dimension types list
        public ObservableCollection<string> DimensionTypes { get; } = new ObservableCollection<string>();
        private string _selectedDimensionType;
        public string SelectedDimensionType { get => _selectedDimensionType; set { _selectedDimensionType = value; OnPropertyChanged("SelectedDimensionType"); } }

        // Settings & Units
        public string UnitSymbol { get; set; } = "mm";
        /// <summary>
        /// Starting values describe millimetres, 304.8 mm to a foot. LoadInitialData replaces them
        /// with the project's own unit, so offsets typed by the user are in that unit and are
        /// converted with these factors.
        /// </summary>
        public double FactorToFeet { get; set; } = 1.0 / 304.8;
        public double FactorFromFeet { get; set; } = 304.8;

        private double _firstOffsetValue = 500;
        public double FirstOffsetValue { get => _firstOffsetValue; set { _firstOffsetValue = value; OnPropertyChanged("FirstOffsetValue"); } }

        private double _totalDetailedSpacing = 500;
        public double TotalDetailedSpacing { get => _totalDetailedSpacing; set { _totalDetailedSpacing = value; OnPropertyChanged("TotalDetailedSpacing"); } }

        private string _firstOffsetLabel = "First Dimension Offset (mm)";
        public string FirstOffsetLabel { get => _firstOffsetLabel; set { _firstOffsetLabel = value; OnPropertyChanged("FirstOffsetLabel"); } }

        private string _spacingLabel = "Total ↔ Detailed Spacing (mm)";
        public string SpacingLabel { get => _spacingLabel; set { _spacingLabel = value; OnPropertyChanged("SpacingLabel"); } }

        // Advanced Options
        private bool _autoAvoidOverlap = true;
        public bool AutoAvoidOverlap { get => _autoAvoidOverlap; set { _autoAvoidOverlap = value; OnPropertyChanged("AutoAvoidOverlap"); } }

        private bool _avoidDuplicateDimensions = true;
        public bool AvoidDuplicateDimensions { get => _avoidDuplicateDimensions; set { _avoidDuplicateDimensions = value; OnPropertyChanged("AvoidDuplicateDimensions"); } }

        private bool _ignoreFinishLayers = true;
        public bool IgnoreFinishLayers { get => _ignoreFinishLayers; set { _ignoreFinishLayers = value; OnPropertyChanged("IgnoreFinishLayers"); OnPropertyChanged("IgnoreFinishes"); } }
        /// <summary>
        /// Second name for the same backing field as IgnoreFinishLayers, so setting either one
        /// changes both. BuildSettings copies the one value into both settings fields.
        /// </summary>
        public bool IgnoreFinishes { get => _ignoreFinishLayers; set { _ignoreFinishLayers = value; OnPropertyChanged("IgnoreFinishes"); OnPropertyChanged("IgnoreFinishLayers"); } }

        private bool _includeColumnProtrusions = true;
        /// <summary>
        /// Also raises ColumnProtrusionVisibility, because that property is computed from this
        /// field and would not refresh on its own.
        /// </summary>
        public bool IncludeColumnProtrusions { get => _includeColumnProtrusions; set { _includeColumnProtrusions = value; OnPropertyChanged("IncludeColumnProtrusions"); OnPropertyChanged("ColumnProtrusionVisibility"); } }

        private double _maxColumnProtrusion = 1200;
        public double MaxColumnProtrusion { get => _maxColumnProtrusion; set { _maxColumnProtrusion = value; OnPropertyChanged("MaxColumnProtrusion"); } }

        private string _maxColumnProtrusionLabel = "Max Column Protrusion (mm)";
        public string MaxColumnProtrusionLabel { get => _maxColumnProtrusionLabel; set { _maxColumnProtrusionLabel = value; OnPropertyChanged("MaxColumnProtrusionLabel"); } }

        /// <summary>
        /// Collapses the maximum protrusion input when column protrusions are excluded.
        /// </summary>
        public Visibility ColumnProtrusionVisibility => _includeColumnProtrusions ? Visibility.Visible : Visibility.Collapsed;

        // Analysis Results
        private string _roomsFound = "—";
        /// <summary>
        /// Result fields are strings so they can show "—" before any analysis has run.
        /// </summary>
        public string RoomsFound { get => _roomsFound; set { _roomsFound = value; OnPropertyChanged("RoomsFound"); } }

        private string _boundariesFound = "—";
        public string BoundariesFound { get => _boundariesFound; set { _boundariesFound = value; OnPropertyChanged("BoundariesFound"); } }

        private string _openingsFound = "—";
        public string OpeningsFound { get => _openingsFound; set { _openingsFound = value; OnPropertyChanged("OpeningsFound"); } }

        private string _totalDimensionsCount = "—";
        public string TotalDimensionsCount { get => _totalDimensionsCount; set { _totalDimensionsCount = value; OnPropertyChanged("TotalDimensionsCount"); } }

        private string _detailedDimensionsCount = "—";
        public string DetailedDimensionsCount { get => _detailedDimensionsCount; set { _detailedDimensionsCount = value; OnPropertyChanged("DetailedDimensionsCount"); } }

        private string _warningsCount = "—";
        public string WarningsCount { get => _warningsCount; set { _warningsCount = value; OnPropertyChanged("WarningsCount"); } }

        // Status / Busy states
        private bool _isBusy;
        /// <summary>
        /// Also raises IsBusyVisibility, which is computed from IsBusy.
        /// </summary>
        public bool IsBusy { get => _isBusy; set { _isBusy = value; OnPropertyChanged("IsBusy"); OnPropertyChanged("IsBusyVisibility"); } }
        public Visibility IsBusyVisibility => IsBusy ? Visibility.Visible : Visibility.Collapsed;

        private string _busyStatusText = "Processing...";
        public string BusyStatusText { get => _busyStatusText; set { _busyStatusText = value; OnPropertyChanged("BusyStatusText"); } }

        private string _resultText = "Ready. Configure parameters and click Analyze.";
        public string ResultText { get => _resultText; set { _resultText = value; OnPropertyChanged("ResultText"); } }

        private bool _canCreate;
        public bool CanCreate { get => _canCreate; set { _canCreate = value; OnPropertyChanged("CanCreate"); } }

        // Commands
        public ICommand AnalyzeCommand { get; }
        public ICommand CreateCommand { get; }

        // ════════════════════════════════════════════════════════════════════
        // Constructor
        // ════════════════════════════════════════════════════════════════════
        public InteriorDimensionsViewModel(Document doc = null, ExternalEvent exEvent = null, DimensionAnalysisHandler handler = null)
        {
            _doc = doc;
            _exEvent = exEvent;
            _handler = handler;

            if (_handler != null)
            {
                _handler.OnInteriorResult = DisplayResult;
            }

            AnalyzeCommand = new RelayCommand(RunAnalyze, null);
            // Create is gated on CanCreate, which stays false until DisplayResult sees a
            // successful analysis with planned dimensions.
            CreateCommand = new RelayCommand(RunCreate, param => CanCreate);

            // Runs even when doc is null, because every constructor argument is optional.
            LoadInitialData(_doc);
        }

        public void LoadInitialData(Document doc = null)
        {
            // A null argument keeps the current document, so the method can be called again to
            // refresh from the same document.
            if (doc != null) _doc = doc;

            var unitInfo = DimensionUnitUtils.GetProjectLengthUnit(_doc);
            UnitSymbol = unitInfo.Symbol;
            FactorToFeet = unitInfo.FactorToFeet;
            FactorFromFeet = unitInfo.FactorFromFeet;

            // Labels are rebuilt with the project unit symbol so the offsets read in the units the
            // user types. For example, a unit of "cm" gives "First Dimension Offset (cm)".
            FirstOffsetLabel = string.Format("First Dimension Offset ({0})", unitInfo.Symbol);
            SpacingLabel = string.Format("Total ↔ Detailed Spacing ({0})", unitInfo.Symbol);

            FirstOffsetValue = DimensionUnitUtils.GetDefaultOffset(unitInfo);
            TotalDetailedSpacing = DimensionUnitUtils.GetDefaultSpacing(unitInfo);

            MaxColumnProtrusionLabel = string.Format("Max Column Protrusion ({0})", unitInfo.Symbol);
            // The same physical limit in each metric unit: 1200 mm, 120 cm or 1.2 m. Any other
            // symbol gets 4.0 in that unit.
            if (unitInfo.Symbol == "mm") MaxColumnProtrusion = 1200;
            else if (unitInfo.Symbol == "cm") MaxColumnProtrusion = 120;
            else if (unitInfo.Symbol == "m") MaxColumnProtrusion = 1.2;
            else MaxColumnProtrusion = 4.0;

            // Cleared first so a reload does not append duplicate names.
            DimensionTypes.Clear();
            var dts = DimensionTypeFinder.GetDimensionTypeNames(_doc);
            foreach (var dt in dts)
            {
                DimensionTypes.Add(dt);
            }

            // With no dimension types found, SelectedDimensionType keeps its previous value, which
            // is null on first load.
            if (DimensionTypes.Count > 0)
            {
                SelectedDimensionType = DimensionTypes[0];
            }
        }

        private InteriorDimensionSettings BuildSettings()
        {
            // ActiveViewRooms is the fallback. SelectedRooms wins over AllRoomsInView, so if both
            // of those flags are true the result is SelectedRooms, and if neither is true it is
            // ActiveViewRooms.
            InteriorDimensionScope scope = InteriorDimensionScope.ActiveViewRooms;
            if (ScopeSelectedRooms) scope = InteriorDimensionScope.SelectedRooms;
            else if (ScopeAllRoomsInView) scope = InteriorDimensionScope.AllRoomsInView;

            // The values are copied once at call time, so changes made in the UI afterwards do not
            // affect a request that is already queued.
            return new InteriorDimensionSettings
            {
                UnitSymbol = UnitSymbol,
                FactorToFeet = FactorToFeet,
                FactorFromFeet = FactorFromFeet,
                Scope = scope,
                TotalDimensionsEnabled = TotalDimensionsEnabled,
                DetailedDimensionsEnabled = DetailedDimensionsEnabled,
                SelectedDimensionTypeName = SelectedDimensionType,
                FirstOffsetValue = FirstOffsetValue,
                TotalDetailedSpacing = TotalDetailedSpacing,
                AutoAvoidOverlap = AutoAvoidOverlap,
                AvoidDuplicateDimensions = AvoidDuplicateDimensions,
                IgnoreFinishes = IgnoreFinishLayers,
                IgnoreFinishLayers = IgnoreFinishLayers,
                IncludeColumnProtrusions = IncludeColumnProtrusions,
                MaxColumnProtrusion = MaxColumnProtrusion
            };
        }

        /// <summary>
        /// Runs the analysis through the external event.
        /// </summary>
        private void RunAnalyze(object obj)
        {
            IsBusy = true;
            BusyStatusText = "Analyzing rooms...";
            // Clears CanCreate before the new analysis so Create cannot run on the previous result
            // while this one is pending.
            CanCreate = false;

            var settings = BuildSettings();

            // The request is sent only when both the event and the handler were supplied. Without
            // them, only the busy state and status text change.
            if (_exEvent != null && _handler != null)
            {
                _handler.CurrentAction = AnalysisAction.Analyze;
                _handler.InteriorSettings = settings;
                // The action and settings are written before Raise. Revit runs the external event
                // later, outside this call, so they must already be in place when it runs.
                _exEvent.Raise();
            }
        }

        /// <summary>
        /// Follows the same path as RunAnalyze with the Create action. It leaves CanCreate as it
        /// is, and the next DisplayResult recomputes it.
        /// </summary>
        private void RunCreate(object obj)
        {
            IsBusy = true;
            BusyStatusText = "Creating dimensions...";

            var settings = BuildSettings();

            if (_exEvent != null && _handler != null)
            {
                _handler.CurrentAction = AnalysisAction.Create;
                _handler.InteriorSettings = settings;
                _exEvent.Raise();
            }
        }

        /// <summary>
        /// Receives the handler's callback for both Analyze and Create results.
        /// </summary>
        private void DisplayResult(InteriorAnalysisResult result)
        {
            // Busy is cleared before the null check, so the indicator also goes away when no
            // result arrives.
            IsBusy = false;
            if (result == null) return;

            RoomsFound = result.RoomsFound.ToString();
            BoundariesFound = result.BoundariesFound.ToString();
            OpeningsFound = result.OpeningsFound.ToString();
            TotalDimensionsCount = result.TotalDimensionsPlanned.ToString();
            DetailedDimensionsCount = result.DetailedDimensionsPlanned.ToString();
            WarningsCount = result.WarningCount.ToString();

            // The log starts with a fixed header, then the log messages in order. Warnings (⚠) and
            // errors (❌) follow, each under a heading that appears only when that list is
            // non-empty.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== RALROLIX INTERIOR DIMENSIONS ===");
            foreach (var msg in result.LogMessages)
            {
                sb.AppendLine(msg);
            }

            if (result.Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Warnings ---");
                foreach (var warn in result.Warnings)
                {
                    sb.AppendLine("⚠ " + warn);
                }
            }

            if (result.Errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Errors ---");
                foreach (var err in result.Errors)
                {
                    sb.AppendLine("❌ " + err);
                }
            }

            ResultText = sb.ToString();

            // Enable Create button if analysis was successful and items were found
            CanCreate = result.Success && (result.TotalDimensionsPlanned > 0 || result.DetailedDimensionsPlanned > 0);
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters pass names explicitly. CallerMemberName fills the name only when it is
        /// omitted.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
