/*
 * Backs the lintel schedule panel: WPF binds to its properties and commands, and BuildSettings
 * turns the chosen scope, columns, sort keys and options into a LintelScheduleSettingsModel.
 * Analyse and create requests go one of two ways. If an event and handler were given, the handler
 * gets the action and settings before the ExternalEvent is raised, and it calls back DisplayResult
 * or DisplayAnalysisResult. Otherwise the ILintelScheduleService runs directly. The column
 * commands move items between AvailableFields and SelectedFields and rebuild SortFields after each
 * change. Schedule-list refreshes and result displays are pushed onto the WPF dispatcher thread
 * when they are called from another thread.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleExport;
using App.Health.Rules;
using App.FamilyAnalysis;
using RalroLix.Lintels.Models;
using RalroLix.WallFinish.ViewModels;
using System.Windows;

namespace RalroLix.Lintels.ViewModels
{
    public class LintelsSchedulesViewModel : INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// _exEvent and _handler are only used as a pair: when either is null, both commands call
        /// _lintelService synchronously instead.
        /// </summary>
        private readonly ExternalEvent _exEvent;
        private readonly LintelEventHandler _handler;
        /// <summary>
        /// Never null after construction, because the constructor puts a LintelsCreator in its
        /// place when no service is passed.
        /// </summary>
        private readonly ILintelScheduleService _lintelService;

        /// <summary>
        /// The public setters keep at most one scope flag true by clearing the other two.
        /// _scopeProject starts true, so the default scope is the whole project.
        /// </summary>
        private bool _scopeSelection;
        private bool _scopeView;
        private bool _scopeProject = true;
        private bool _createNewSchedule = true;
        private bool _updateExistingSchedule;
        private string _newScheduleName = "RalroLix - Lintels Schedule";
        private string _selectedExistingSchedule;
        private ScheduleFieldItem _selectedAvailableField;
        private ScheduleFieldItem _selectedSelectedField;
        
        /// <summary>
        /// Both primary sort setters keep this field the inverse of _sortAscendingPrimary.
        /// BuildSettings reads only the ascending flag.
        /// </summary>
        private bool _sortDescendingPrimary;
        private bool _sortDescendingSecondary;
        /// <summary>
        /// Itemizing starts off because grouping starts on, and setting either of them true clears
        /// the other.
        /// </summary>
        private bool _itemizeEveryInstance;
        private bool _currentPhaseOnly;
        private bool _currentViewOnly;
        
        /// <summary>
        /// Set when a command starts and cleared only by DisplayResult or DisplayAnalysisResult, so
        /// it stays true until a result comes back.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// _doc and _uiDoc may be null until LoadInitialData supplies them. Passing null there
        /// keeps the stored values.
        /// </summary>
        private Document _doc;
        private UIDocument _uiDoc;
        #endregion

        #region Public Properties
        // Scopes
        public bool ScopeSelection { get => _scopeSelection; set { if (_scopeSelection != value) { _scopeSelection = value; OnPropertyChanged(); if (value) { _scopeView = false; _scopeProject = false; OnPropertyChanged(nameof(ScopeView)); OnPropertyChanged(nameof(ScopeProject)); } } } }
        /// <summary>
        /// Setting a scope true clears the other two and notifies for them. Setting one false
        /// changes nothing else, so all three can end up false, and BuildSettings then falls
        /// through to EntireProject.
        /// </summary>
        public bool ScopeView { get => _scopeView; set { if (_scopeView != value) { _scopeView = value; OnPropertyChanged(); if (value) { _scopeSelection = false; _scopeProject = false; OnPropertyChanged(nameof(ScopeSelection)); OnPropertyChanged(nameof(ScopeProject)); } } } }
        public bool ScopeProject { get => _scopeProject; set { if (_scopeProject != value) { _scopeProject = value; OnPropertyChanged(); if (value) { _scopeSelection = false; _scopeView = false; OnPropertyChanged(nameof(ScopeSelection)); OnPropertyChanged(nameof(ScopeView)); } } } }

        // Schedule Mode
        public bool CreateNewSchedule
        {
            get => _createNewSchedule;
            // Unlike the scope setters there is no equality check, so every assignment raises
            // change events. Both visibility properties are re-notified because they are computed
            // from the two mode flags.
            set
            {
                _createNewSchedule = value;
                OnPropertyChanged();
                if (value) { _updateExistingSchedule = false; OnPropertyChanged(nameof(UpdateExistingSchedule)); }
                OnPropertyChanged(nameof(CreateNewScheduleVisibility));
                OnPropertyChanged(nameof(UpdateExistingScheduleVisibility));
            }
        }

        public bool UpdateExistingSchedule
        {
            get => _updateExistingSchedule;
            set
            {
                _updateExistingSchedule = value;
                OnPropertyChanged();
                if (value) { _createNewSchedule = false; OnPropertyChanged(nameof(CreateNewSchedule)); }
                OnPropertyChanged(nameof(CreateNewScheduleVisibility));
                OnPropertyChanged(nameof(UpdateExistingScheduleVisibility));
            }
        }

        /// <summary>
        /// Computed rather than stored, so they update only through the notifications raised by the
        /// two mode setters.
        /// </summary>
        public Visibility CreateNewScheduleVisibility => CreateNewSchedule ? Visibility.Visible : Visibility.Collapsed;
        public Visibility UpdateExistingScheduleVisibility => UpdateExistingSchedule ? Visibility.Visible : Visibility.Collapsed;

        public string NewScheduleName { get => _newScheduleName; set { _newScheduleName = value; OnPropertyChanged(); } }
        /// <summary>
        /// LoadInitialData clears this and refills it from the service's schedule names on each
        /// refresh.
        /// </summary>
        public ObservableCollection<string> ExistingSchedules { get; } = new ObservableCollection<string>();
        public string SelectedExistingSchedule { get => _selectedExistingSchedule; set { _selectedExistingSchedule = value; OnPropertyChanged(); } }

        // Fields
        public ObservableCollection<ScheduleFieldItem> AvailableFields { get; } = new ObservableCollection<ScheduleFieldItem>();
        /// <summary>
        /// The add, remove and move commands transfer the same ScheduleFieldItem instances between
        /// AvailableFields and SelectedFields rather than copying them. The order of SelectedFields
        /// is the column order that BuildSettings passes on.
        /// </summary>
        public ObservableCollection<ScheduleFieldItem> SelectedFields { get; } = new ObservableCollection<ScheduleFieldItem>();

        public ScheduleFieldItem SelectedAvailableField { get => _selectedAvailableField; set { _selectedAvailableField = value; OnPropertyChanged(); } }
        public ScheduleFieldItem SelectedSelectedField { get => _selectedSelectedField; set { _selectedSelectedField = value; OnPropertyChanged(); } }

        // Sorting
        public ObservableCollection<string> SortFields { get; } = new ObservableCollection<string>();
        /// <summary>
        /// The defaults name columns from the default selection, and UpdateSortFieldsList replaces
        /// them if their column is removed.
        /// </summary>
        private string _selectedSortByField = "Mark";
        public string SelectedSortByField { get => _selectedSortByField; set { _selectedSortByField = value; OnPropertyChanged(); } }
        
        private bool _sortAscendingPrimary = true;
        /// <summary>
        /// Each sort setter writes its partner's backing field directly and notifies for it, so
        /// radio buttons bound to either flag stay consistent.
        /// </summary>
        public bool SortAscendingPrimary { get => _sortAscendingPrimary; set { if (_sortAscendingPrimary != value) { _sortAscendingPrimary = value; _sortDescendingPrimary = !value; OnPropertyChanged(); OnPropertyChanged(nameof(SortDescendingPrimary)); } } }
        public bool SortDescendingPrimary { get => _sortDescendingPrimary; set { if (_sortDescendingPrimary != value) { _sortDescendingPrimary = value; _sortAscendingPrimary = !value; OnPropertyChanged(); OnPropertyChanged(nameof(SortAscendingPrimary)); } } }

        private string _selectedThenByField = "Level";
        public string SelectedThenByField { get => _selectedThenByField; set { _selectedThenByField = value; OnPropertyChanged(); } }
        private bool _sortAscendingSecondary = true;
        public bool SortAscendingSecondary { get => _sortAscendingSecondary; set { if (_sortAscendingSecondary != value) { _sortAscendingSecondary = value; _sortDescendingSecondary = !value; OnPropertyChanged(); OnPropertyChanged(nameof(SortDescendingSecondary)); } } }
        public bool SortDescendingSecondary { get => _sortDescendingSecondary; set { if (_sortDescendingSecondary != value) { _sortDescendingSecondary = value; _sortAscendingSecondary = !value; OnPropertyChanged(); OnPropertyChanged(nameof(SortAscendingSecondary)); } } }

        // Filter & Options
        private bool _groupIdenticalLintels = true;
        /// <summary>
        /// Setting either grouping or itemizing true clears the other. Setting one false leaves the
        /// other unchanged, so both can be false.
        /// </summary>
        public bool GroupIdenticalLintels { get => _groupIdenticalLintels; set { if (_groupIdenticalLintels != value) { _groupIdenticalLintels = value; OnPropertyChanged(); if (value) { _itemizeEveryInstance = false; OnPropertyChanged(nameof(ItemizeEveryInstance)); } } } }

        public bool ItemizeEveryInstance { get => _itemizeEveryInstance; set { if (_itemizeEveryInstance != value) { _itemizeEveryInstance = value; OnPropertyChanged(); if (value) { _groupIdenticalLintels = false; OnPropertyChanged(nameof(GroupIdenticalLintels)); } } } }

        private bool _onlyRalroLixLintels = true;
        public bool OnlyRalroLixLintels { get => _onlyRalroLixLintels; set { _onlyRalroLixLintels = value; OnPropertyChanged(); } }

        private bool _ignoreDeletedHosts = true;
        public bool IgnoreDeletedHosts { get => _ignoreDeletedHosts; set { _ignoreDeletedHosts = value; OnPropertyChanged(); } }

        public bool CurrentPhaseOnly { get => _currentPhaseOnly; set { _currentPhaseOnly = value; OnPropertyChanged(); } }
        public bool CurrentViewOnly { get => _currentViewOnly; set { _currentViewOnly = value; OnPropertyChanged(); } }

        private bool _autoColumnWidth = true;
        public bool AutoColumnWidth { get => _autoColumnWidth; set { _autoColumnWidth = value; OnPropertyChanged(); } }

        private bool _showTotals = true;
        public bool ShowTotals { get => _showTotals; set { _showTotals = value; OnPropertyChanged(); } }

        private bool _grandTotals = true;
        public bool GrandTotals { get => _grandTotals; set { _grandTotals = value; OnPropertyChanged(); } }

        private bool _freezeHeader = true;
        public bool FreezeHeader { get => _freezeHeader; set { _freezeHeader = value; OnPropertyChanged(); } }

        private bool _openScheduleAfterCreation = true;
        public bool OpenScheduleAfterCreation { get => _openScheduleAfterCreation; set { _openScheduleAfterCreation = value; OnPropertyChanged(); } }

        // Busy
        public bool IsBusy { get => _isBusy; set { _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsBusyVisibility)); } }
        /// <summary>
        /// The IsBusy setter also raises this notification, since WPF would not otherwise learn
        /// that this computed value changed.
        /// </summary>
        public Visibility IsBusyVisibility => IsBusy ? Visibility.Visible : Visibility.Collapsed;
        
        private string _busyStatusText = "Processing...";
        public string BusyStatusText { get => _busyStatusText; set { _busyStatusText = value; OnPropertyChanged(); } }

        private string _resultText = "Ready. Configure options and click Analyze or Create Schedule.";
        public string ResultText { get => _resultText; set { _resultText = value; OnPropertyChanged(); } }

        // Commands
        public ICommand AddFieldCommand { get; }
        public ICommand RemoveFieldCommand { get; }
        public ICommand AddAllFieldsCommand { get; }
        public ICommand RemoveAllFieldsCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }
        public ICommand AnalyzeCommand { get; }
        public ICommand CreateScheduleCommand { get; }
        public ICommand RefreshSchedulesCommand { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// Every parameter is optional, so the panel can be built with no document, event or
        /// service. Defaults are set up before LoadInitialData fills the schedule list.
        /// </summary>
        public LintelsSchedulesViewModel(Document doc = null, ExternalEvent exEvent = null, LintelEventHandler handler = null, ILintelScheduleService service = null, UIDocument uiDoc = null)
        {
            _doc = doc;
            _uiDoc = uiDoc;
            _exEvent = exEvent;
            _handler = handler;
            _lintelService = service ?? new LintelsCreator();

            if (_handler != null)
            {
                // Plain assignment replaces any earlier callbacks on the handler, so only the most
                // recently constructed view model receives its results.
                _handler.OnScheduleResult = DisplayResult;
                _handler.OnScheduleAnalysisResult = DisplayAnalysisResult;
            }

            AddFieldCommand = new RelayCommand(RunAddField);
            RemoveFieldCommand = new RelayCommand(RunRemoveField);
            AddAllFieldsCommand = new RelayCommand(RunAddAllFields);
            RemoveAllFieldsCommand = new RelayCommand(RunRemoveAllFields);
            MoveUpCommand = new RelayCommand(RunMoveUp);
            MoveDownCommand = new RelayCommand(RunMoveDown);
            AnalyzeCommand = new RelayCommand(RunAnalyze);
            CreateScheduleCommand = new RelayCommand(RunCreateSchedule);
            RefreshSchedulesCommand = new RelayCommand(RunRefreshSchedules);

            // This runs first so SortFields already lists the default columns before anything else
            // touches the sort keys.
            InitializeDefaultFields();
            LoadInitialData(_doc, _uiDoc);
        }

        /// <summary>
        /// Rebuilds both lists from a fixed catalogue of twenty items. Items are matched to
        /// defaultSelected by Name, so SelectedFields starts as Mark, Beam Type, Level, Total
        /// Length, Count, Comments in catalogue order, and the other fourteen go to
        /// AvailableFields.
        /// </summary>
        private void InitializeDefaultFields()
        {
            AvailableFields.Clear();
            SelectedFields.Clear();

            var allFields = new System.Collections.Generic.List<ScheduleFieldItem>
            {
                new ScheduleFieldItem("Mark", "Mark", "Mark"),
                new ScheduleFieldItem("Beam Type", "Type", "Beam Type"),
                new ScheduleFieldItem("Family", "Family", "Family"),
                new ScheduleFieldItem("Level", "Reference Level", "Level"),
                new ScheduleFieldItem("Total Length", "Cut Length", "Total Length"),
                new ScheduleFieldItem("Count", "Count", "Count"),
                new ScheduleFieldItem("Volume", "Volume", "Volume"),
                new ScheduleFieldItem("Structural Usage", "Structural Usage", "Structural Usage"),
                new ScheduleFieldItem("Comments", "Comments", "Comments"),
                new ScheduleFieldItem("Phase", "Phase Created", "Phase"),
                new ScheduleFieldItem("Workset", "Workset", "Workset"),
                new ScheduleFieldItem("Cost", "Cost", "Cost"),
                new ScheduleFieldItem("Structural Material", "Structural Material", "Structural Material"),
                new ScheduleFieldItem("Description", "Description", "Description"),
                new ScheduleFieldItem("Host Wall", "Host Wall", "Host Wall", false),
                new ScheduleFieldItem("Host Opening", "Host Opening", "Host Opening", false),
                new ScheduleFieldItem("Opening Width", "Opening Width", "Opening Width", false),
                new ScheduleFieldItem("Bearing Length", "Bearing Length", "Bearing Length", false),
                new ScheduleFieldItem("Created By", "Created By", "Created By", false),
                new ScheduleFieldItem("Creation Date", "Creation Date", "Creation Date", false)
            };

            // Only membership matters here: the order of the set has no effect on column order.
            var defaultSelected = new System.Collections.Generic.HashSet<string> { "Mark", "Beam Type", "Level", "Total Length", "Count", "Comments" };

            foreach (var field in allFields)
            {
                if (defaultSelected.Contains(field.Name))
                {
                    SelectedFields.Add(field);
                }
                else
                {
                    AvailableFields.Add(field);
                }
            }

            UpdateSortFieldsList();
        }

        /// <summary>
        /// 'None' always sits at index 0, followed by the selected column names in column order. If
        /// the primary key no longer exists it moves to the first real column, or to 'None' when
        /// there are no columns. For example, removing Mark from the defaults makes
        /// SelectedSortByField Beam Type. A missing secondary key just drops to 'None'.
        /// </summary>
        private void UpdateSortFieldsList()
        {
            SortFields.Clear();
            SortFields.Add("None");
            foreach (var field in SelectedFields)
            {
                SortFields.Add(field.Name);
            }

            if (!SortFields.Contains(SelectedSortByField))
            {
                SelectedSortByField = SortFields.Count > 1 ? SortFields[1] : "None";
            }
            if (!SortFields.Contains(SelectedThenByField))
            {
                SelectedThenByField = "None";
            }
        }

        /// <summary>
        /// Public so the host can point the panel at another document. The rebuild runs on the
        /// dispatcher thread because bound ObservableCollections must be changed there. It runs
        /// inline when there is no WPF Application or the caller is already on that thread.
        /// </summary>
        public void LoadInitialData(Document doc = null, UIDocument uiDoc = null)
        {
            if (doc != null) _doc = doc;
            if (uiDoc != null) _uiDoc = uiDoc;

            void updateAction()
            {
                ExistingSchedules.Clear();
                var schedules = _lintelService.GetScheduleNames(_doc);
                foreach (var sched in schedules)
                {
                    ExistingSchedules.Add(sched);
                }

                if (ExistingSchedules.Count > 0)
                {
                    // Keeps the user's choice if it survives the refresh, otherwise picks the
                    // first name. When the service returns no schedules, the previous selection is
                    // left as it is.
                    if (string.IsNullOrEmpty(SelectedExistingSchedule) || !ExistingSchedules.Contains(SelectedExistingSchedule))
                    {
                        SelectedExistingSchedule = ExistingSchedules[0];
                    }
                }
            }

            if (System.Windows.Application.Current?.Dispatcher != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(updateAction);
            }
            else
            {
                updateAction();
            }
        }

        /// <summary>
        /// Builds a fresh snapshot on every call. ToList copies the column list, so later edits in
        /// the panel don't reorder a model already handed off. Scope checks Selection, then View,
        /// and otherwise uses EntireProject.
        /// </summary>
        public LintelScheduleSettingsModel BuildSettings()
        {
            var model = new LintelScheduleSettingsModel
            {
                Scope = ScopeSelection ? LintelScheduleScope.CurrentSelection : 
                        ScopeView ? LintelScheduleScope.CurrentView : 
                        LintelScheduleScope.EntireProject,
                Mode = CreateNewSchedule ? LintelScheduleMode.CreateNew : LintelScheduleMode.UpdateExisting,
                NewScheduleName = NewScheduleName,
                SelectedExistingSchedule = SelectedExistingSchedule,
                
                SelectedFields = SelectedFields.ToList(),
                
                SortByField = SelectedSortByField,
                SortByOrder = SortAscendingPrimary ? LintelSortOrder.Ascending : LintelSortOrder.Descending,
                
                ThenByField = SelectedThenByField,
                ThenByOrder = SortAscendingSecondary ? LintelSortOrder.Ascending : LintelSortOrder.Descending,
                
                GroupIdenticalLintels = GroupIdenticalLintels,
                ItemizeEveryInstance = ItemizeEveryInstance,
                OnlyRalroLixLintels = OnlyRalroLixLintels,
                IgnoreDeletedHosts = IgnoreDeletedHosts,
                CurrentPhaseOnly = CurrentPhaseOnly,
                CurrentViewOnly = CurrentViewOnly,
                
                AutoColumnWidth = AutoColumnWidth,
                ShowTotals = ShowTotals,
                GrandTotals = GrandTotals,
                FreezeHeader = FreezeHeader,
                OpenScheduleAfterCreation = OpenScheduleAfterCreation
            };

            return model;
        }
        #endregion

        #region Command Handlers
        /// <summary>
        /// Appends the highlighted available item to the end of the columns, and does nothing when
        /// no item is highlighted.
        /// </summary>
        private void RunAddField(object obj)
        {
            if (SelectedAvailableField == null) return;

            var field = SelectedAvailableField;
            AvailableFields.Remove(field);
            SelectedFields.Add(field);
            UpdateSortFieldsList();
        }

        /// <summary>
        /// The removed column is appended to the end of AvailableFields, not put back at its
        /// catalogue position.
        /// </summary>
        private void RunRemoveField(object obj)
        {
            if (SelectedSelectedField == null) return;

            var field = SelectedSelectedField;
            SelectedFields.Remove(field);
            AvailableFields.Add(field);
            UpdateSortFieldsList();
        }

        /// <summary>
        /// Always taking index 0 keeps the available order as the items are appended after the
        /// existing columns. SortFields is rebuilt once after the loop.
        /// </summary>
        private void RunAddAllFields(object obj)
        {
            while (AvailableFields.Count > 0)
            {
                var field = AvailableFields[0];
                AvailableFields.Remove(field);
                SelectedFields.Add(field);
            }
            UpdateSortFieldsList();
        }

        /// <summary>
        /// Same pattern in reverse: every column returns to AvailableFields in column order, and
        /// the sort keys then fall to 'None'.
        /// </summary>
        private void RunRemoveAllFields(object obj)
        {
            while (SelectedFields.Count > 0)
            {
                var field = SelectedFields[0];
                SelectedFields.Remove(field);
                AvailableFields.Add(field);
            }
            UpdateSortFieldsList();
        }

        /// <summary>
        /// IndexOf gives -1 when the highlighted item is not a column, and 0 for the top column, so
        /// both cases leave the list unchanged.
        /// </summary>
        private void RunMoveUp(object obj)
        {
            if (SelectedSelectedField == null) return;

            int index = SelectedFields.IndexOf(SelectedSelectedField);
            if (index > 0)
            {
                var field = SelectedSelectedField;
                SelectedFields.Move(index, index - 1);
                SelectedSelectedField = field; // Preserve selection
                // Rebuilding SortFields keeps the sort dropdowns in the new column order.
                UpdateSortFieldsList();
            }
        }

        private void RunMoveDown(object obj)
        {
            if (SelectedSelectedField == null) return;

            int index = SelectedFields.IndexOf(SelectedSelectedField);
            // The upper bound keeps the last column in place. With six columns, only indexes 0 to
            // 4 can move down.
            if (index >= 0 && index < SelectedFields.Count - 1)
            {
                var field = SelectedSelectedField;
                SelectedFields.Move(index, index + 1);
                SelectedSelectedField = field; // Preserve selection
                UpdateSortFieldsList();
            }
        }

        private void RunRefreshSchedules(object obj)
        {
            // Reuses the stored document and UI document, so the list reflects that document's
            // current schedules.
            LoadInitialData(_doc, _uiDoc);
        }

        /// <summary>
        /// The busy state is set before dispatching, and only DisplayAnalysisResult clears it.
        /// </summary>
        private void RunAnalyze(object obj)
        {
            IsBusy = true;
            BusyStatusText = "Analyzing lintels and schedules...";

            var model = BuildSettings();
            if (_exEvent != null && _handler != null)
            {
                // Both values are set before Raise, because ExternalEvent.Raise only queues the
                // request and Revit runs the handler later in a valid API context.
                _handler.CurrentAction = LintelAction.AnalyzeSchedules;
                _handler.ScheduleSettings = model;
                _exEvent.Raise();
            }
            else
            {
                // With no event, the service runs synchronously on the calling thread and its
                // result is shown straight away.
                var analysis = _lintelService.AnalyzeLintelSchedule(_doc, _uiDoc, model);
                DisplayAnalysisResult(analysis);
            }
        }

        /// <summary>
        /// Same dispatch pattern as RunAnalyze but with the ExecuteSchedule action; DisplayResult
        /// clears the busy flag.
        /// </summary>
        private void RunCreateSchedule(object obj)
        {
            IsBusy = true;
            BusyStatusText = "Generating schedule in Revit...";

            var model = BuildSettings();
            if (_exEvent != null && _handler != null)
            {
                _handler.CurrentAction = LintelAction.ExecuteSchedule;
                _handler.ScheduleSettings = model;
                _exEvent.Raise();
            }
            else
            {
                var res = _lintelService.CreateLintelSchedule(_doc, _uiDoc, model);
                DisplayResult(res);
            }
        }

        /// <summary>
        /// May be called from whatever thread runs the handler callback. It then re-invokes itself
        /// on the dispatcher and returns, so the body runs once, on the UI thread.
        /// </summary>
        private void DisplayAnalysisResult(LintelScheduleAnalysisResult analysis)
        {
            if (System.Windows.Application.Current?.Dispatcher != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => DisplayAnalysisResult(analysis));
                return;
            }

            IsBusy = false;
            // The formatter receives a new BuildSettings snapshot of the panel as it stands now,
            // together with the analysis.
            var model = BuildSettings();
            ResultText = ScheduleResultFormatter.BuildSummary(analysis, model);
        }

        private void DisplayResult(LintelScheduleExecutionResult res)
        {
            if (System.Windows.Application.Current?.Dispatcher != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => DisplayResult(res));
                return;
            }

            IsBusy = false;
            // A null result still clears the busy indicator but keeps the previous ResultText.
            if (res == null) return;

            ResultText = ScheduleResultFormatter.BuildSummary(res);
            // Refreshes ExistingSchedules so that a newly created schedule can be picked for
            // updating.
            LoadInitialData(_doc, _uiDoc);
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this without an
        /// argument and use nameof only for the properties they affect.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
