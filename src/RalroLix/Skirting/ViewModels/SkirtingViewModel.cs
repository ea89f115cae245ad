/*
 * Drives a WPF window for placing baseboard trims in Revit. It holds the room scope, trim type,
 * profile, material, offsets and option flags as bindable properties, and turns them into a
 * SkirtingSettingsModel. Button commands never touch the model directly: they set a request kind
 * on the shared handler and raise the external event. The public Execute methods receive the
 * Document or UIDocument, do the Revit work and write status and report text back. Changing the
 * trim type pushes its profile and material into the dropdowns, while a user edit to either asks
 * for confirmation before requesting a type update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalroLix.Skirting.Helpers;
using RalroLix.Skirting.Models;
using RalroLix.WallFinish.ViewModels;
using ScheduleExport;

namespace RalroLix.Skirting.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged for every bound property so the view stays in step. Most setters
    /// raise even when the value is unchanged, while the scope, type, profile and material setters
    /// compare first.
    /// </summary>
    public class SkirtingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared with _handler: every request is one assignment to _handler.Action followed by one
        /// Raise of this event.
        /// </summary>
        private readonly ExternalEvent _exEvent;
        private readonly SkirtingExternalEventHandler _handler;
        /// <summary>
        /// Set while code drives the dropdowns, on a type change or a declined edit, so the profile
        /// and material setters assign without asking the user to confirm.
        /// </summary>
        private bool _isUpdatingFromType = false;

        // Room Selection Modes
        private bool _isCurrentViewRooms = false;
        private bool _isAllProjectRooms = false;
        /// <summary>
        /// Selected-rooms scope is the starting mode, which also leaves the Select Rooms command
        /// enabled.
        /// </summary>
        private bool _isSelectedRooms = true;
        private List<ElementId> _selectedRoomIds = new List<ElementId>();
        private string _selectedRoomsCountText = "0 Rooms Selected";

        /// <summary>
        /// Filled only by ExecuteRefreshData. Type changes look up items in Profiles and Materials
        /// by Id, so these lists must already be loaded.
        /// </summary>
        public ObservableCollection<SkirtingTypeItem> SkirtingTypes { get; } = new ObservableCollection<SkirtingTypeItem>();
        public ObservableCollection<ProfileItem> Profiles { get; } = new ObservableCollection<ProfileItem>();
        public ObservableCollection<MaterialItem> Materials { get; } = new ObservableCollection<MaterialItem>();

        private double _horizontalOffset;
        private double _verticalOffset;
        private string _lengthUnitSymbol = "mm";
        /// <summary>
        /// Holds the project length unit read in ExecuteRefreshData. BuildSettingsModel converts
        /// the typed offsets with it, so until a refresh the default instance is used.
        /// </summary>
        private App.FamilyAnalysis.UnitInfo _unitInfo = new App.FamilyAnalysis.UnitInfo();

        // Options
        private bool _includeInnerLoops = true;
        private bool _includeLinkedModels = true;
        private bool _autoJoinCorners = true;
        private bool _cleanOverlappingSegments = true;
        private bool _detectExistingSkirting = true;
        /// <summary>
        /// Of the three existing-trim flags, only Replace and Update change the mode built in
        /// BuildSettingsModel; skip is the fallback when neither is set.
        /// </summary>
        private bool _isSkipExisting = true;
        private bool _isReplaceExisting = false;
        private bool _isUpdateExisting = false;

        // Status & Report
        private string _analysisReportText = "Click [ Analyze ] to inspect room boundaries and skirting configuration.";
        private string _statusMessage = "Ready.";
        private bool _isProcessing = false;

        /// <summary>
        /// The handler gets a back reference to this view model. A null handler or event is
        /// tolerated, and every request method then does nothing.
        /// </summary>
        public SkirtingViewModel(ExternalEvent exEvent, SkirtingExternalEventHandler handler)
        {
            _exEvent = exEvent;
            _handler = handler;
            if (_handler != null)
            {
                _handler.ViewModel = this;
            }

            // Select Rooms is enabled only while the selected-rooms scope is on; Analyze and
            // Create are given a null predicate.
            SelectRoomsCommand = new RelayCommand(OnSelectRooms, _ => IsSelectedRooms);
            AnalyzeCommand = new RelayCommand(OnAnalyze, null);
            CreateCommand = new RelayCommand(OnCreateSkirting, null);
        }

        /// <summary>
        /// Each of the three scope setters recomputes the summary text, because that text depends
        /// on which flag is set.
        /// </summary>
        public bool IsSelectedRooms
        {
            get => _isSelectedRooms;
            set
            {
                if (_isSelectedRooms != value)
                {
                    _isSelectedRooms = value;
                    OnPropertyChanged();
                    UpdateSelectedRoomsCountText();
                }
            }
        }

        public bool IsCurrentViewRooms
        {
            get => _isCurrentViewRooms;
            set
            {
                if (_isCurrentViewRooms != value)
                {
                    _isCurrentViewRooms = value;
                    OnPropertyChanged();
                    UpdateSelectedRoomsCountText();
                }
            }
        }

        public bool IsAllProjectRooms
        {
            get => _isAllProjectRooms;
            set
            {
                if (_isAllProjectRooms != value)
                {
                    _isAllProjectRooms = value;
                    OnPropertyChanged();
                    UpdateSelectedRoomsCountText();
                }
            }
        }

        /// <summary>
        /// Accepts null, which the count text treats as zero rooms. Notifies on every assignment,
        /// even with the same list.
        /// </summary>
        public List<ElementId> SelectedRoomIds
        {
            get => _selectedRoomIds;
            set
            {
                _selectedRoomIds = value;
                OnPropertyChanged();
                UpdateSelectedRoomsCountText();
            }
        }

        public string SelectedRoomsCountText
        {
            get => _selectedRoomsCountText;
            set
            {
                _selectedRoomsCountText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Checks selected-rooms first, then active view, and otherwise reports the whole project,
        /// so with no flag set the text still says All Rooms in Project. For example, 3 ids in
        /// selected mode give "3 Room(s) Selected".
        /// </summary>
        private void UpdateSelectedRoomsCountText()
        {
            if (IsSelectedRooms)
            {
                int count = SelectedRoomIds != null ? SelectedRoomIds.Count : 0;
                SelectedRoomsCountText = $"{count} Room(s) Selected";
            }
            else if (IsCurrentViewRooms)
            {
                SelectedRoomsCountText = "All Rooms in Active View";
            }
            else
            {
                SelectedRoomsCountText = "All Rooms in Project";
            }
        }

        private SkirtingTypeItem _selectedSkirtingType;
        public SkirtingTypeItem SelectedSkirtingType
        {
            get => _selectedSkirtingType;
            set
            {
                // Only a real change runs the profile and material sync, so reassigning the same
                // type does not overwrite a manual choice.
                if (_selectedSkirtingType != value)
                {
                    _selectedSkirtingType = value;
                    OnPropertyChanged();
                    OnSkirtingTypeChanged();
                }
            }
        }

        private ProfileItem _selectedProfile;
        public ProfileItem SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                // A user edit (guard off, different value) is stored and then confirmed in
                // OnProfileUserChanged, which can roll it back. Under the guard the value is taken
                // as is and no prompt appears. Assigning the same value with the guard off does
                // nothing.
                if (_selectedProfile != value && !_isUpdatingFromType)
                {
                    var oldVal = _selectedProfile;
                    _selectedProfile = value;
                    OnPropertyChanged();
                    OnProfileUserChanged(oldVal, value);
                }
                else if (_isUpdatingFromType)
                {
                    _selectedProfile = value;
                    OnPropertyChanged();
                }
            }
        }

        private MaterialItem _selectedMaterial;
        public MaterialItem SelectedMaterial
        {
            get => _selectedMaterial;
            set
            {
                // Same three cases as SelectedProfile: user edit with confirmation, guarded
                // assignment without a prompt, or no change.
                if (_selectedMaterial != value && !_isUpdatingFromType)
                {
                    var oldVal = _selectedMaterial;
                    _selectedMaterial = value;
                    OnPropertyChanged();
                    OnMaterialUserChanged(oldVal, value);
                }
                else if (_isUpdatingFromType)
                {
                    _selectedMaterial = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Copies the type's stored profile and material into the dropdowns under the guard. A null
        /// or invalid id leaves the current selection alone. An id with no matching list entry
        /// makes FirstOrDefault return null and clears that selection. The finally resets the guard
        /// even if a lookup throws; otherwise every later user edit would skip confirmation.
        /// </summary>
        private void OnSkirtingTypeChanged()
        {
            if (SelectedSkirtingType == null)
                return;

            _isUpdatingFromType = true;
            try
            {
                // Auto-select corresponding profile in dropdown
                if (SelectedSkirtingType.ProfileId != null && SelectedSkirtingType.ProfileId != ElementId.InvalidElementId)
                {
                    SelectedProfile = Profiles.FirstOrDefault(p => p.Id == SelectedSkirtingType.ProfileId);
                }

                // Auto-select corresponding material in dropdown
                if (SelectedSkirtingType.MaterialId != null && SelectedSkirtingType.MaterialId != ElementId.InvalidElementId)
                {
                    SelectedMaterial = Materials.FirstOrDefault(m => m.Id == SelectedSkirtingType.MaterialId);
                }
            }
            finally
            {
                _isUpdatingFromType = false;
            }
        }

        private void OnProfileUserChanged(ProfileItem oldVal, ProfileItem newVal)
        {
            // With no type, or with the dropdown cleared, there is nothing to write to the type,
            // so no prompt is shown.
            if (SelectedSkirtingType == null || newVal == null)
                return;

            var result = MessageBox.Show(
                "This will modify the selected Skirting Type and affect all instances using this Type. " +
                "Do you want to continue?",
                "Confirm Skirting Type Modification",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Yes only queues the request. The new profile is already stored, and
            // ExecuteUpdateType reads it from SelectedProfile when it runs.
            if (result == MessageBoxResult.Yes)
            {
                TriggerTypeUpdate();
            }
            else
            {
                // The guard sends the rollback through the setter's plain branch, so the dropdown
                // reverts and notifies without a second prompt. Example: changing A to B and
                // answering No leaves A selected.
                _isUpdatingFromType = true;
                SelectedProfile = oldVal;
                _isUpdatingFromType = false;
            }
        }

        /// <summary>
        /// Same confirm-or-revert flow as the profile handler, applied to the material dropdown.
        /// </summary>
        private void OnMaterialUserChanged(MaterialItem oldVal, MaterialItem newVal)
        {
            if (SelectedSkirtingType == null || newVal == null)
                return;

            var result = MessageBox.Show(
                "This will modify the selected Skirting Type and affect all instances using this Type. " +
                "Do you want to continue?",
                "Confirm Skirting Type Modification",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                TriggerTypeUpdate();
            }
            else
            {
                _isUpdatingFromType = true;
                SelectedMaterial = oldVal;
                _isUpdatingFromType = false;
            }
        }

        /// <summary>
        /// Only queues the request; the type parameters are written when ExecuteUpdateType runs
        /// with a document.
        /// </summary>
        private void TriggerTypeUpdate()
        {
            if (_handler != null && _exEvent != null)
            {
                _handler.Action = ExternalRequestKind.UpdateType;
                _exEvent.Raise();
            }
        }

        /// <summary>
        /// Offsets are stored in project units as typed. They are converted to feet only when
        /// BuildSettingsModel builds the settings.
        /// </summary>
        public double HorizontalOffset
        {
            get => _horizontalOffset;
            set
            {
                _horizontalOffset = value;
                OnPropertyChanged();
            }
        }

        public double VerticalOffset
        {
            get => _verticalOffset;
            set
            {
                _verticalOffset = value;
                OnPropertyChanged();
            }
        }

        public string LengthUnitSymbol
        {
            get => _lengthUnitSymbol;
            set
            {
                _lengthUnitSymbol = value;
                OnPropertyChanged();
            }
        }

        public bool IncludeInnerLoops
        {
            get => _includeInnerLoops;
            set
            {
                _includeInnerLoops = value;
                OnPropertyChanged();
            }
        }

        public bool IncludeLinkedModels
        {
            get => _includeLinkedModels;
            set
            {
                _includeLinkedModels = value;
                OnPropertyChanged();
            }
        }

        public bool AutoJoinCorners
        {
            get => _autoJoinCorners;
            set
            {
                _autoJoinCorners = value;
                OnPropertyChanged();
            }
        }

        public bool CleanOverlappingSegments
        {
            get => _cleanOverlappingSegments;
            set
            {
                _cleanOverlappingSegments = value;
                OnPropertyChanged();
            }
        }

        public bool DetectExistingSkirting
        {
            get => _detectExistingSkirting;
            set
            {
                _detectExistingSkirting = value;
                OnPropertyChanged();
            }
        }

        public bool IsSkipExisting
        {
            get => _isSkipExisting;
            set
            {
                _isSkipExisting = value;
                OnPropertyChanged();
            }
        }

        public bool IsReplaceExisting
        {
            get => _isReplaceExisting;
            set
            {
                _isReplaceExisting = value;
                OnPropertyChanged();
            }
        }

        public bool IsUpdateExisting
        {
            get => _isUpdateExisting;
            set
            {
                _isUpdateExisting = value;
                OnPropertyChanged();
            }
        }

        public string AnalysisReportText
        {
            get => _analysisReportText;
            set
            {
                _analysisReportText = value;
                OnPropertyChanged();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set true around analysis and creation, and reset in a finally block so it never stays on
        /// after an exception.
        /// </summary>
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                OnPropertyChanged();
            }
        }

        public ICommand SelectRoomsCommand { get; }
        public ICommand AnalyzeCommand { get; }
        public ICommand CreateCommand { get; }

        /// <summary>
        /// The three command handlers only record which request is pending and raise the event.
        /// Action holds a single value, so each call overwrites the previous kind.
        /// </summary>
        private void OnSelectRooms(object param)
        {
            if (_handler != null && _exEvent != null)
            {
                _handler.Action = ExternalRequestKind.SelectRooms;
                _exEvent.Raise();
            }
        }

        private void OnAnalyze(object param)
        {
            if (_handler != null && _exEvent != null)
            {
                _handler.Action = ExternalRequestKind.Analyze;
                _exEvent.Raise();
            }
        }

        private void OnCreateSkirting(object param)
        {
            if (_handler != null && _exEvent != null)
            {
                _handler.Action = ExternalRequestKind.Create;
                _exEvent.Raise();
            }
        }

        /// <summary>
        /// Reloads all three lists from SkirtingDataService, clearing each one first so repeated
        /// refreshes do not duplicate entries.
        /// </summary>
        public void ExecuteRefreshData(Document doc)
        {
            if (doc == null)
                return;

            // Read project length unit
            _unitInfo = RalroLix.Helpers.UniversalUnitHelper.GetUnitInfo(doc);
            // The unit is read first so the symbol label and later offset conversions match the
            // open project.
            LengthUnitSymbol = _unitInfo.Symbol;

            // Load skirting types
            var types = SkirtingDataService.GetSkirtingTypes(doc);
            SkirtingTypes.Clear();
            foreach (var t in types)
            {
                SkirtingTypes.Add(t);
            }

            // Load profiles
            var profiles = SkirtingDataService.GetProfiles(doc);
            Profiles.Clear();
            foreach (var p in profiles)
            {
                Profiles.Add(p);
            }

            // Load materials
            var materials = SkirtingDataService.GetMaterials(doc);
            Materials.Clear();
            foreach (var m in materials)
            {
                Materials.Add(m);
            }

            // Profiles and Materials are filled before the first type is selected, because
            // selecting it runs OnSkirtingTypeChanged, which looks up the type's profile and
            // material in those lists. An empty type list leaves SelectedSkirtingType unchanged.
            if (SkirtingTypes.Count > 0)
            {
                SelectedSkirtingType = SkirtingTypes.First();
            }

            StatusMessage = "Skirting types and project data refreshed.";
        }

        public void ExecuteSelectRooms(UIDocument uiDoc)
        {
            if (uiDoc == null)
                return;

            // PickObjects blocks until the user finishes picking in the Revit window. Pressing
            // Escape raises OperationCanceledException, which is caught below and keeps the old
            // selection.
            try
            {
                StatusMessage = "Please select Rooms in Revit window...";

                // The filter limits which elements the user can pick.
                var filter = new RoomSelectionFilter();
                IList<Reference> selectedRefs = uiDoc.Selection.PickObjects(ObjectType.Element, filter, "Select Rooms for Skirting Creation");

                // An empty pick leaves SelectedRoomIds unchanged and the prompt text in
                // StatusMessage.
                if (selectedRefs != null && selectedRefs.Count > 0)
                {
                    // Assigning through the property also refreshes the count text.
                    SelectedRoomIds = selectedRefs.Select(r => r.ElementId).ToList();
                    StatusMessage = $"Selected {SelectedRoomIds.Count} Room(s).";
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                StatusMessage = "Room selection canceled.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Selection error: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes the current dropdown choices into the selected type; a cleared dropdown is sent
        /// as InvalidElementId.
        /// </summary>
        public void ExecuteUpdateType(Document doc)
        {
            if (doc == null || SelectedSkirtingType == null)
                return;

            ElementId profileId = SelectedProfile != null ? SelectedProfile.Id : ElementId.InvalidElementId;
            ElementId materialId = SelectedMaterial != null ? SelectedMaterial.Id : ElementId.InvalidElementId;

            bool success = SkirtingDataService.ApplyTypeParameters(doc, SelectedSkirtingType.Id, profileId, materialId);
            // On success the local item is updated too, so selecting this type again syncs the
            // dropdowns to the new values rather than the ones loaded at refresh.
            if (success)
            {
                // Update local item model to reflect changes
                SelectedSkirtingType.ProfileId = profileId;
                SelectedSkirtingType.ProfileName = SelectedProfile != null ? SelectedProfile.Name : "";
                SelectedSkirtingType.MaterialId = materialId;
                SelectedSkirtingType.MaterialName = SelectedMaterial != null ? SelectedMaterial.Name : "";

                StatusMessage = $"Updated Type '{SelectedSkirtingType.Name}' Profile & Material in Revit.";
            }
            else
            {
                StatusMessage = "Failed to update Skirting Type in Revit.";
            }
        }

        /// <summary>
        /// Has no catch, so exceptions from the settings build or the analyzer leave the method,
        /// while the finally still clears IsProcessing.
        /// </summary>
        public void ExecuteAnalyze(UIDocument uiDoc)
        {
            if (uiDoc == null || uiDoc.Document == null)
                return;

            try
            {
                IsProcessing = true;
                StatusMessage = "Analyzing room boundaries and host elements...";

                SkirtingSettingsModel settings = BuildSettingsModel();

                // Fallback: Auto-detect selected rooms if mode is SelectedRooms but list is empty
                if (settings.SelectionMode == RoomSelectionMode.SelectedRooms)
                {
                    // The settings already hold a reference to the old list, so both the property
                    // (for the count text) and the settings receive the new list. Only Room
                    // elements with positive area count: a selection of two such rooms and a wall
                    // yields 2 ids.
                    if (settings.SelectedRoomIds == null || settings.SelectedRoomIds.Count == 0)
                    {
                        var activeRooms = uiDoc.Selection.GetElementIds()
                            .Where(id => uiDoc.Document.GetElement(id) is Room r && r.Area > 0)
                            .ToList();
                        if (activeRooms.Count > 0)
                        {
                            SelectedRoomIds = activeRooms;
                            settings.SelectedRoomIds = activeRooms;
                        }
                    }
                }

                RoomSkirtingAnalyzer engine = new RoomSkirtingAnalyzer();
                // The new report replaces whatever report text was shown before.
                SkirtingAnalysisResult result = engine.AnalyzeSkirting(uiDoc, settings);
                AnalysisReportText = result.ToReportString();
                StatusMessage = "Analysis complete.";
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// First runs a scope analysis to resolve TargetRooms. It then passes those rooms and the
        /// same settings to SkirtingAnalyzer, whose result supplies the counts shown to the user.
        /// </summary>
        public void ExecuteCreateSkirting(UIDocument uiDoc)
        {
            if (uiDoc == null || uiDoc.Document == null)
                return;

            try
            {
                IsProcessing = true;
                StatusMessage = "Generating skirting wall sweeps...";

                SkirtingSettingsModel settings = BuildSettingsModel();

                // Fallback: Auto-detect selected rooms if mode is SelectedRooms but list is empty
                if (settings.SelectionMode == RoomSelectionMode.SelectedRooms)
                {
                    // Same selection fallback as ExecuteAnalyze, so Create works without a prior
                    // Analyze.
                    if (settings.SelectedRoomIds == null || settings.SelectedRoomIds.Count == 0)
                    {
                        var activeRooms = uiDoc.Selection.GetElementIds()
                            .Where(id => uiDoc.Document.GetElement(id) is Room r && r.Area > 0)
                            .ToList();
                        if (activeRooms.Count > 0)
                        {
                            SelectedRoomIds = activeRooms;
                            settings.SelectedRoomIds = activeRooms;
                        }
                    }
                }

                RoomSkirtingAnalyzer analysisEngine = new RoomSkirtingAnalyzer();
                SkirtingAnalysisResult analysisResult = analysisEngine.AnalyzeSkirting(uiDoc, settings);

                // With no rooms resolved, it stops before SkirtingAnalyzer is built, shows the
                // scope report and warns; the finally still clears IsProcessing.
                if (analysisEngine.TargetRooms.Count == 0)
                {
                    StatusMessage = "No target rooms found. Please select Rooms or change scope to 'Active View'.";
                    AnalysisReportText = analysisResult.ToReportString();

                    MessageBox.Show("No target Rooms found for Skirting creation.\n\n" +
                                    "Please click [ Select Rooms ] to pick rooms in Revit, or change the scope option to 'Active View' or 'Entire Project'.",
                                    "Skirting Creation Warning",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                    return;
                }

                SkirtingAnalyzer creator = new SkirtingAnalyzer(uiDoc.Document);
                SkirtingAnalysisResult result = creator.Analyze(analysisEngine.TargetRooms, settings);

                // The creation result's report replaces the scope analysis report.
                AnalysisReportText = result.ToReportString() + "\nCreation Operation Complete.";
                StatusMessage = $"Skirting creation finished: {result.WillBeCreated} created, {result.WillBeReplaced} replaced.";

                // A success dialog appears when anything was created or replaced. Otherwise any
                // warnings are shown, and with neither only the status line changes.
                if (result.WillBeCreated > 0 || result.WillBeReplaced > 0)
                {
                    MessageBox.Show($"Skirting creation operation complete!\n\n" +
                                    $"Skirting Wall Sweeps Created: {result.WillBeCreated}\n" +
                                    $"Skirting Wall Sweeps Replaced/Updated: {result.WillBeReplaced}",
                                    "Skirting Tool — Success",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                }
                else if (result.Warnings.Count > 0)
                {
                    MessageBox.Show("Skirting creation completed with notes:\n\n" + string.Join("\n", result.Warnings),
                                    "Skirting Tool — Notice",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported both in the status line and in a dialog.
                StatusMessage = "Error: " + ex.Message;
                MessageBox.Show("Error creating skirting: " + ex.Message,
                                "Skirting Tool Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Takes a snapshot of the view model as settings. For scope, current view wins over
        /// all-project and selected rooms is the fallback, so with both flags true the mode is
        /// CurrentViewRooms. For existing trims, replace wins over update, otherwise skip. Missing
        /// choices become InvalidElementId.
        /// </summary>
        private SkirtingSettingsModel BuildSettingsModel()
        {
            RoomSelectionMode selectionMode = RoomSelectionMode.SelectedRooms;
            if (IsCurrentViewRooms) selectionMode = RoomSelectionMode.CurrentViewRooms;
            else if (IsAllProjectRooms) selectionMode = RoomSelectionMode.AllProjectRooms;

            ExistingSkirtingMode existingMode = ExistingSkirtingMode.SkipExisting;
            if (IsReplaceExisting) existingMode = ExistingSkirtingMode.ReplaceExisting;
            else if (IsUpdateExisting) existingMode = ExistingSkirtingMode.UpdateExisting;

            // SelectedRoomIds is passed as the same list reference, not a copy. Offsets go through
            // the factor of the unit held in _unitInfo.
            return new SkirtingSettingsModel
            {
                SelectionMode = selectionMode,
                SelectedRoomIds = SelectedRoomIds,
                SelectedSweepTypeId = SelectedSkirtingType != null ? SelectedSkirtingType.Id : ElementId.InvalidElementId,
                SelectedProfileId = SelectedProfile != null ? SelectedProfile.Id : ElementId.InvalidElementId,
                SelectedMaterialId = SelectedMaterial != null ? SelectedMaterial.Id : ElementId.InvalidElementId,
                HorizontalOffsetFeet = HorizontalOffset * _unitInfo.FactorToFeet,
                VerticalOffsetFeet = VerticalOffset * _unitInfo.FactorToFeet,
                IncludeInnerLoops = IncludeInnerLoops,
                IncludeLinkedModels = IncludeLinkedModels,
                AutoJoinCorners = AutoJoinCorners,
                CleanOverlappingSegments = CleanOverlappingSegments,
                DetectExistingSkirting = DetectExistingSkirting,
                ExistingMode = existingMode
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
