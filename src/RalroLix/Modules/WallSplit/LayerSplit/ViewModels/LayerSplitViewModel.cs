/*
 * Holds the state of the layer-split dialog and turns button presses into requests for the
 * external handler. Each run method marks the view model busy, sets the handler's Action and
 * raises the external event, so the work runs later inside Revit's API context. The handler reads
 * BuildSettings and GetPreviewLayers back, calls the split helpers and hands each result to one of
 * the Display methods, which turn it into ResultText; its ExecutionCompleted clears the busy flag.
 * Preview layers come from the wall type picked in the dialog; the custom group editor edits them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Modules.WallSplit.LayerSplit.Models;
using RalroLix.WallFinish.ViewModels;
using ScheduleExport;

namespace RalroLix.Modules.WallSplit.LayerSplit.ViewModels
{
    public class LayerSplitViewModel : INotifyPropertyChanged
    {
        private readonly ExternalEvent _exEvent;
        private readonly LayerSplitExternalHandler _handler;
        private readonly Document _doc;

        private WallTypeItem _selectedWallType;
        private List<LayerInfo> _previewLayers;
        private SourceScope _scope = SourceScope.ActiveSelection;
        private LayerPresetOption _preset = LayerPresetOption.FinishCoreFinish;
        private AlignmentOption _alignment = AlignmentOption.KeepExteriorFace;
        private OriginalWallOption _originalWallAction = OriginalWallOption.DeleteOriginal;
        private string _customWallTypePrefix = "Split_";
        private bool _isProcessing;
        private string _resultText = "Ready. Choose the scope and preset, then Analyze or Split.";

        public LayerSplitViewModel(ExternalEvent exEvent, LayerSplitExternalHandler handler, Document doc)
        {
            _exEvent = exEvent;
            _handler = handler;
            _doc = doc;
            _handler.ViewModel = this;
            _handler.ExecutionCompleted += () => IsProcessing = false;

            if (doc != null)
            {
                foreach (WallType wallType in WallLayerReader.FindLayeredWallTypes(doc).OrderBy(wt => wt.Name))
                {
                    WallTypes.Add(new WallTypeItem { Id = wallType.Id, Name = wallType.Name, WallType = wallType });
                }
            }
            _selectedWallType = WallTypes.FirstOrDefault();

            AnalyzeCommand = new RelayCommand(_ => Run(HandlerAction.Analyze, "Analyzing walls..."), _ => !IsProcessing);
            SplitCommand = new RelayCommand(_ => Run(HandlerAction.Split, "Splitting walls..."), _ => !IsProcessing);
            JoinByPriorityCommand = new RelayCommand(_ => Run(HandlerAction.JoinByPriority, "Joining walls by layer priority..."), _ => !IsProcessing);
            OpenCustomEditorCommand = new RelayCommand(_ => OpenCustomEditorAction?.Invoke(), _ => !IsProcessing);
        }

        /// <summary>Set by LayerSplitWindow: opens the layer group editor over the dialog.</summary>
        public Action OpenCustomEditorAction { get; set; }

        public ICommand AnalyzeCommand { get; }
        public ICommand SplitCommand { get; }
        public ICommand JoinByPriorityCommand { get; }
        public ICommand OpenCustomEditorCommand { get; }

        /// <summary>Basic wall types with layers; the picked one supplies the preview layers.</summary>
        public ObservableCollection<WallTypeItem> WallTypes { get; } = new ObservableCollection<WallTypeItem>();

        public WallTypeItem SelectedWallType
        {
            get => _selectedWallType;
            set { _selectedWallType = value; _previewLayers = null; OnPropertyChanged(); }
        }

        public SourceScope[] Scopes { get; } = (SourceScope[])Enum.GetValues(typeof(SourceScope));
        public LayerPresetOption[] Presets { get; } = (LayerPresetOption[])Enum.GetValues(typeof(LayerPresetOption));
        public AlignmentOption[] Alignments { get; } = (AlignmentOption[])Enum.GetValues(typeof(AlignmentOption));
        public OriginalWallOption[] OriginalWallActions { get; } = (OriginalWallOption[])Enum.GetValues(typeof(OriginalWallOption));

        public SourceScope Scope { get => _scope; set { _scope = value; OnPropertyChanged(); } }
        public LayerPresetOption Preset { get => _preset; set { _preset = value; OnPropertyChanged(); } }
        public AlignmentOption Alignment { get => _alignment; set { _alignment = value; OnPropertyChanged(); } }
        public OriginalWallOption OriginalWallAction { get => _originalWallAction; set { _originalWallAction = value; OnPropertyChanged(); } }
        public string CustomWallTypePrefix { get => _customWallTypePrefix; set { _customWallTypePrefix = value; OnPropertyChanged(); } }

        public bool CopyInstanceParameters { get; set; } = true;
        public bool PreserveBaseConstraint { get; set; } = true;
        public bool PreserveTopConstraint { get; set; } = true;
        public bool PreserveRoomBounding { get; set; } = true;
        public bool JoinGeneratedWalls { get; set; } = true;
        public bool ReuseMatchingWallTypes { get; set; } = true;
        public bool AutoCreateMissingWallTypes { get; set; } = true;
        public bool PreservePhase { get; set; } = true;
        public bool PreserveWorkset { get; set; } = true;

        /// <summary>Groups returned by the layer group editor; used by the Custom preset.</summary>
        public List<LayerGroup> CustomGroups { get; set; } = new List<LayerGroup>();

        public bool IsProcessing
        {
            get => _isProcessing;
            set { _isProcessing = value; OnPropertyChanged(); }
        }

        public string ResultText
        {
            get => _resultText;
            set { _resultText = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Layers of the picked wall type, read once per pick, so edits made in the group editor
        /// stay on them until another type is picked.
        /// </summary>
        public List<LayerInfo> GetPreviewLayers()
        {
            if (_previewLayers == null)
                _previewLayers = WallLayerReader.BuildLayerInfos(_selectedWallType?.WallType, _doc);
            return _previewLayers;
        }

        public LayerSplitSettings BuildSettings()
        {
            return new LayerSplitSettings
            {
                Scope = Scope,
                Preset = Preset,
                Alignment = Alignment,
                OriginalWallAction = OriginalWallAction,
                CustomWallTypePrefix = CustomWallTypePrefix ?? string.Empty,
                CopyInstanceParameters = CopyInstanceParameters,
                PreserveBaseConstraint = PreserveBaseConstraint,
                PreserveTopConstraint = PreserveTopConstraint,
                PreserveRoomBounding = PreserveRoomBounding,
                JoinGeneratedWalls = JoinGeneratedWalls,
                ReuseMatchingWallTypes = ReuseMatchingWallTypes,
                AutoCreateMissingWallTypes = AutoCreateMissingWallTypes,
                PreservePhase = PreservePhase,
                PreserveWorkset = PreserveWorkset,
                CustomGroups = CustomGroups ?? new List<LayerGroup>()
            };
        }

        private void Run(HandlerAction action, string busyText)
        {
            IsProcessing = true;
            ResultText = busyText;
            _handler.Action = action;
            _exEvent.Raise();
        }

        public void DisplayAnalyzeResult(LayerSplitResult result)
        {
            ResultText = Format("Layer Split — Analysis", result) +
                         $"\nWalls: {result.TotalCandidateWalls}, planned walls: {result.TotalGeneratedWalls}, planned types: {result.TotalCreatedTypes}";
        }

        public void DisplaySplitResult(LayerSplitResult result)
        {
            ResultText = Format("Layer Split — Result", result) + SplitSummary(result);
        }

        public void DisplayCombinedSplitAndJoinResult(LayerSplitResult split, LayerSplitResult join)
        {
            ResultText = Format("Layer Split — Result", split) + SplitSummary(split) + "\n\n" + Format("Join by Layer Priority", join);
        }

        public void DisplayJoinByPriorityResult(LayerSplitResult result)
        {
            ResultText = Format("Join by Layer Priority", result) + $"\nWalls considered: {result.TotalCandidateWalls}";
        }

        private static string SplitSummary(LayerSplitResult result)
        {
            return $"\nWalls processed: {result.TotalProcessedWalls}/{result.TotalCandidateWalls}, new walls: {result.TotalGeneratedWalls}, " +
                   $"types: {result.TotalCreatedTypes}, failed: {result.FailedWalls}";
        }

        private static string Format(string title, LayerSplitResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"═══ {title} ({result.ExecutionTimeMs} ms) ═══");
            foreach (string line in result.LogMessages) sb.AppendLine(line);
            foreach (string line in result.Warnings) sb.AppendLine("⚠ " + line);
            foreach (string line in result.Errors) sb.AppendLine("✖ " + line);
            return sb.ToString().TrimEnd();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
