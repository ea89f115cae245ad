/*
 * Holds the wall-finish panel's settings and status texts for binding and turns button presses
 * into work for Revit. Each command stores a WallJobAction, and usually this instance, on the
 * shared WallJobDispatcher and raises the external event. Revit runs the dispatcher later in its
 * own context, which reads its Action and ViewModel. When the dispatcher finishes, its
 * ExecutionCompleted event clears IsProcessing. The dispatcher holds only one pending Action, so a
 * second command raised before the first runs replaces it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.WallFinish.Models;

namespace RalroLix.WallFinish.ViewModels
{
    public class WallFinishViewModel : INotifyPropertyChanged
    {
        private readonly ExternalEvent _externalEvent;
        private readonly WallJobDispatcher _eventHandler;

        /// <summary>
        /// These are the initial choices the panel shows before the user changes anything: full
        /// finish stack, all rooms in the project, and automatic joining of new walls. The setters
        /// do not keep related flags mutually exclusive.
        /// </summary>
        private bool _isFullFinishStack = true;
        private bool _isAddNewLayer = false;
        private bool _isActiveViewOnly = false;
        private bool _isUseSelection = false;
        private bool _isAllRoomsInProject = true;
        private bool _joinNewWallsAutomatically = true;
        
        /// <summary>
        /// By default both constraints are copied and custom levels are off. Offsets start at zero
        /// and the custom levels at null until a level is picked.
        /// </summary>
        private bool _copyBaseConstraint = true;
        private bool _copyTopConstraint = true;
        private bool _isCustomConstraints = false;
        private bool _includeLinkedModels = false;
        private LevelItem _customBaseLevel;
        private LevelItem _customTopLevel;
        private double _baseOffset = 0.0;
        private double _topOffset = 0.0;
        
        /// <summary>
        /// This is only a label string. Nothing here converts BaseOffset or TopOffset between
        /// units.
        /// </summary>
        private string _lengthUnit = "mm";
        private string _previewText = "Press Analyze to view scope details.";
        private string _resultText;
        private bool _isProcessing = false;
        /// <summary>
        /// Starts false, so Generate stays disabled until something sets CanGenerate to true.
        /// </summary>
        private bool _canGenerate = false;

        public ObservableCollection<FinishLayerModel> FinishLayers { get; set; }
        public ObservableCollection<LevelItem> AvailableLevels { get; set; }

        public bool IsFullFinishStack
        {
            get => _isFullFinishStack;
            set
            {
                _isFullFinishStack = value;
                OnPropertyChanged(nameof(IsFullFinishStack));
            }
        }

        public bool IsAddNewLayer
        {
            get => _isAddNewLayer;
            set
            {
                _isAddNewLayer = value;
                OnPropertyChanged(nameof(IsAddNewLayer));
            }
        }

        public bool IsActiveViewOnly
        {
            get => _isActiveViewOnly;
            set
            {
                _isActiveViewOnly = value;
                OnPropertyChanged(nameof(IsActiveViewOnly));
            }
        }

        public bool IsUseSelection
        {
            get => _isUseSelection;
            set
            {
                _isUseSelection = value;
                OnPropertyChanged(nameof(IsUseSelection));
            }
        }

        public bool IsAllRoomsInProject
        {
            get => _isAllRoomsInProject;
            set
            {
                _isAllRoomsInProject = value;
                OnPropertyChanged(nameof(IsAllRoomsInProject));
            }
        }

        public bool JoinNewWallsAutomatically
        {
            get => _joinNewWallsAutomatically;
            set
            {
                _joinNewWallsAutomatically = value;
                OnPropertyChanged(nameof(JoinNewWallsAutomatically));
            }
        }

        public bool CopyBaseConstraint
        {
            get => _copyBaseConstraint;
            set
            {
                _copyBaseConstraint = value;
                OnPropertyChanged(nameof(CopyBaseConstraint));
            }
        }

        public bool CopyTopConstraint
        {
            get => _copyTopConstraint;
            set
            {
                _copyTopConstraint = value;
                OnPropertyChanged(nameof(CopyTopConstraint));
            }
        }

        public bool IsCustomConstraints
        {
            get => _isCustomConstraints;
            set
            {
                // AreCustomConstraintsEnabled and AreDefaultConstraintsEnabled have no setters, so
                // they must be announced here or their bindings would keep the old values.
                _isCustomConstraints = value;
                OnPropertyChanged(nameof(IsCustomConstraints));
                OnPropertyChanged(nameof(AreCustomConstraintsEnabled));
                OnPropertyChanged(nameof(AreDefaultConstraintsEnabled));
            }
        }

        public bool IncludeLinkedModels
        {
            get => _includeLinkedModels;
            set
            {
                _includeLinkedModels = value;
                OnPropertyChanged(nameof(IncludeLinkedModels));
            }
        }

        public LevelItem CustomBaseLevel
        {
            get => _customBaseLevel;
            set
            {
                _customBaseLevel = value;
                OnPropertyChanged(nameof(CustomBaseLevel));
            }
        }

        public LevelItem CustomTopLevel
        {
            get => _customTopLevel;
            set
            {
                _customTopLevel = value;
                OnPropertyChanged(nameof(CustomTopLevel));
            }
        }

        /// <summary>
        /// Each derived flag mirrors or inverts IsCustomConstraints, so exactly one of them is true
        /// at any time.
        /// </summary>
        public bool AreCustomConstraintsEnabled => IsCustomConstraints;
        public bool AreDefaultConstraintsEnabled => !IsCustomConstraints;

        public double BaseOffset
        {
            get => _baseOffset;
            set
            {
                _baseOffset = value;
                OnPropertyChanged(nameof(BaseOffset));
            }
        }

        public double TopOffset
        {
            get => _topOffset;
            set
            {
                _topOffset = value;
                OnPropertyChanged(nameof(TopOffset));
            }
        }

        public string LengthUnit
        {
            get => _lengthUnit;
            set
            {
                _lengthUnit = value;
                OnPropertyChanged(nameof(LengthUnit));
            }
        }

        public string PreviewText
        {
            get => _previewText;
            set
            {
                _previewText = value;
                OnPropertyChanged(nameof(PreviewText));
            }
        }

        public string ResultText
        {
            get => _resultText;
            set
            {
                _resultText = value;
                OnPropertyChanged(nameof(ResultText));
            }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                OnPropertyChanged(nameof(IsProcessing));
            }
        }

        public bool CanGenerate
        {
            get => _canGenerate;
            set
            {
                _canGenerate = value;
                OnPropertyChanged(nameof(CanGenerate));
                // Forces WPF to re-query CanExecute at once, because RelayCommand only reports
                // changes through RequerySuggested. Setting IsProcessing does not do this, so the
                // Generate button picks up that change on WPF's next requery.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ICommand RefreshCommand { get; }
        public ICommand AnalyzeCommand { get; }
        public ICommand GenerateCommand { get; }
        public ICommand UndoCommand { get; }
        public ICommand RedoCommand { get; }

        public WallFinishViewModel(ExternalEvent externalEvent, WallJobDispatcher eventHandler)
        {
            _externalEvent = externalEvent;
            _eventHandler = eventHandler;

            FinishLayers = new ObservableCollection<FinishLayerModel>();
            AvailableLevels = new ObservableCollection<LevelItem>();
            BaseOffset = 0.0;
            TopOffset = 0.0;

            RefreshCommand = new RelayCommand(ExecuteRefresh);
            AnalyzeCommand = new RelayCommand(ExecuteAnalyze);
            // Generate is the only command with a predicate. It is enabled only while CanGenerate
            // is true and no run is in progress.
            GenerateCommand = new RelayCommand(ExecuteGenerate, CanExecuteGenerate);
            UndoCommand = new RelayCommand(ExecuteUndo);
            RedoCommand = new RelayCommand(ExecuteRedo);

            // The dispatcher fires this after every run, whether it succeeds, fails or has no
            // action, which is what ends the busy state.
            _eventHandler.ExecutionCompleted += OnExecutionCompleted;
        }

        private void ExecuteRefresh(object parameter)
        {
            // Raise only queues the request, so Action and ViewModel must be set before it is
            // called. The handler reads them later, when Revit runs it. Refresh does not set
            // IsProcessing.
            _eventHandler.Action = WallJobAction.RefreshData;
            _eventHandler.ViewModel = this;
            _externalEvent.Raise();
        }

        private void ExecuteAnalyze(object parameter)
        {
            // Set before raising and cleared by OnExecutionCompleted once the dispatcher has run,
            // which blocks Generate in the meantime.
            IsProcessing = true;
            PreviewText = "Analyzing...";
            _eventHandler.Action = WallJobAction.Analyze;
            _eventHandler.ViewModel = this;
            _externalEvent.Raise();
        }

        private bool CanExecuteGenerate(object parameter)
        {
            // For example, with CanGenerate true and an Analyze run in progress, this returns
            // false.
            return CanGenerate && !IsProcessing;
        }

        private void ExecuteGenerate(object parameter)
        {
            IsProcessing = true;
            ResultText = "Generating finishes...";
            _eventHandler.Action = WallJobAction.Generate;
            _eventHandler.ViewModel = this;
            _externalEvent.Raise();
        }

        private void ExecuteUndo(object parameter)
        {
            // ViewModel is not set here, so an error during undo or redo is written to whichever
            // view model an earlier command assigned, or to none if no command has run yet.
            _eventHandler.Action = WallJobAction.RevitUndo;
            _externalEvent.Raise();
        }

        private void ExecuteRedo(object parameter)
        {
            _eventHandler.Action = WallJobAction.RevitRedo;
            _externalEvent.Raise();
        }

        private void OnExecutionCompleted()
        {
            // Also runs after a failed or empty dispatcher run, so the busy state always ends once
            // the event has executed.
            IsProcessing = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Every setter passes nameof explicitly, so CallerMemberName only supplies the name
            // when the method is called without an argument.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
