/*
 * Holds the state of a dialog for joining or unjoining geometry and turns it into work for the
 * host application. The scope, the ordered category list, each category's type list and the option
 * flags all live here. Each action method validates them, marks the view model busy, tells the
 * shared handler which action to run and raises the external event, so the work runs later inside
 * Revit's API context. BuildSettings packs the current choices, with priorities taken from list
 * positions, into one settings object. The Display methods turn a finished result into ResultText,
 * and the handler's ExecutionCompleted callback clears the busy flag.
 */
using Autodesk.Revit.DB;
using Licensing;
using RalroLix.SmartJoin.Models;
using RalroLix.WallFinish.ViewModels;
using ScheduleExport;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;

namespace RalroLix.SmartJoin.ViewModels
{
    public class SmartJoinViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raising this event queues the handler for Revit to run; the view model itself never
        /// calls the model API.
        /// </summary>
        private readonly ExternalEvent _exEvent;
        /// <summary>
        /// Shared with the event: its Action must be set before each Raise, because Raise passes no
        /// arguments of its own.
        /// </summary>
        private readonly SmartJoinEventHandler _handler;

        /// <summary>
        /// The order of this list is the category priority, with position 1 highest. BuildSettings
        /// reads positions, not the stored PriorityOrder values.
        /// </summary>
        public ObservableCollection<CategoryItemModel> Categories { get; set; } = new ObservableCollection<CategoryItemModel>();

        private JoinScope _selectedScope;
        /// <summary>
        /// Defaults: type filtering is off, both join modes are on and all four options are on.
        /// ValidateInput rejects the case where both join modes are off.
        /// </summary>
        private bool _filterByTypes = false;
        private bool _joinSameCategories = true;
        private bool _joinDifferentCategories = true;
        private bool _skipAlreadyJoined = true;
        private bool _ignoreUnsupportedPairs = true;
        private bool _autoFixJoinOrder = true;
        private bool _keepExistingValidJoins = true;

        private bool _isProcessing;
        private string _resultText = "Ready. Select scope & categories, then click Load Types, Analyze, Join, or Unjoin.";

        public SmartJoinViewModel(ExternalEvent exEvent, SmartJoinEventHandler handler)
        {
            _exEvent = exEvent;
            _handler = handler;
            // Hands this instance to the handler so the dialog state can be reached from the
            // handler's side.
            _handler.ViewModel = this;

            // The busy flag set by each Run method is cleared only here. If the handler never
            // raises this event, the four action commands stay blocked.
            _handler.ExecutionCompleted += () =>
            {
                IsProcessing = false;
            };

            InitializeCategories();

            // The second lambda makes each action command report that it cannot run while
            // IsProcessing is true. This guards the handler's Action from being overwritten before
            // a pending run uses it.
            AnalyzeCommand = new RelayCommand(_ => RunAnalyze(), _ => !IsProcessing);
            JoinCommand = new RelayCommand(_ => RunJoin(), _ => !IsProcessing);
            UnjoinCommand = new RelayCommand(_ => RunUnjoin(), _ => !IsProcessing);
            RefreshTypesCommand = new RelayCommand(_ => RunRefreshTypes(), _ => !IsProcessing);

            // The reorder commands have no busy check. The parameter is cast with as, so a wrong
            // type becomes null and the move method returns at once.
            MoveCategoryUpCommand = new RelayCommand(p => MoveCategoryUp(p as CategoryItemModel));
            MoveCategoryDownCommand = new RelayCommand(p => MoveCategoryDown(p as CategoryItemModel));
            MoveTypeUpCommand = new RelayCommand(p => MoveTypeUp(p as TypeItemModel));
            MoveTypeDownCommand = new RelayCommand(p => MoveTypeDown(p as TypeItemModel));
        }

        /// <summary>
        /// The three scope properties act as a radio group over one field. Assigning true selects
        /// that scope, assigning false is ignored, and only the property that was assigned raises a
        /// change.
        /// </summary>
        public bool IsScopeCurrentSelection
        {
            get => _selectedScope == JoinScope.CurrentSelection;
            set { if (value) { _selectedScope = JoinScope.CurrentSelection; OnPropertyChanged(); } }
        }

        public bool IsScopeActiveView
        {
            get => _selectedScope == JoinScope.ActiveView;
            set { if (value) { _selectedScope = JoinScope.ActiveView; OnPropertyChanged(); } }
        }

        public bool IsScopeEntireProject
        {
            get => _selectedScope == JoinScope.EntireProject;
            set { if (value) { _selectedScope = JoinScope.EntireProject; OnPropertyChanged(); } }
        }

        public bool FilterByTypes
        {
            get => _filterByTypes;
            set { _filterByTypes = value; OnPropertyChanged(); }
        }

        private void InitializeCategories()
        {
            // A fixed starting list whose PriorityOrder values 1 to 8 match list positions, the
            // same numbering UpdatePriorityIndexes would produce.
            Categories.Add(new CategoryItemModel { Name = "Walls", Category = BuiltInCategory.OST_Walls, PriorityOrder = 1 });
            Categories.Add(new CategoryItemModel { Name = "Floors", Category = BuiltInCategory.OST_Floors, PriorityOrder = 2 });
            Categories.Add(new CategoryItemModel { Name = "Structural Columns", Category = BuiltInCategory.OST_StructuralColumns, PriorityOrder = 3 });
            Categories.Add(new CategoryItemModel { Name = "Structural Framing", Category = BuiltInCategory.OST_StructuralFraming, PriorityOrder = 4 });
            Categories.Add(new CategoryItemModel { Name = "Roofs", Category = BuiltInCategory.OST_Roofs, PriorityOrder = 5 });
            Categories.Add(new CategoryItemModel { Name = "Ceilings", Category = BuiltInCategory.OST_Ceilings, PriorityOrder = 6 });
            Categories.Add(new CategoryItemModel { Name = "Foundations", Category = BuiltInCategory.OST_StructuralFoundation, PriorityOrder = 7 });
            Categories.Add(new CategoryItemModel { Name = "Generic Models", Category = BuiltInCategory.OST_GenericModel, PriorityOrder = 8 });
        }

        /// <summary>
        /// Moves an item one place toward the top, which means higher priority. An item that is
        /// already first, or is not in the list (index -1), is left alone.
        /// </summary>
        public void MoveCategoryUp(CategoryItemModel? item)
        {
            if (item == null) return;
            int index = Categories.IndexOf(item);
            if (index > 0)
            {
                Categories.Move(index, index - 1);
                UpdatePriorityIndexes();
            }
        }

        public void MoveCategoryDown(CategoryItemModel? item)
        {
            if (item == null) return;
            int index = Categories.IndexOf(item);
            // The bounds check covers both a missing item (-1) and the last item, so Move never
            // gets an out-of-range target.
            if (index >= 0 && index < Categories.Count - 1)
            {
                Categories.Move(index, index + 1);
                UpdatePriorityIndexes();
            }
        }

        /// <summary>
        /// The owning category is found by matching the type's Category, so the type must sit in
        /// the ElementTypes of the first category with that value. Otherwise IndexOf returns -1 and
        /// nothing moves.
        /// </summary>
        public void MoveTypeUp(TypeItemModel? item)
        {
            if (item == null) return;
            var cat = Categories.FirstOrDefault(c => c.Category == item.Category);
            if (cat != null)
            {
                int index = cat.ElementTypes.IndexOf(item);
                if (index > 0)
                {
                    cat.ElementTypes.Move(index, index - 1);
                    UpdatePriorityIndexes();
                }
            }
        }

        public void MoveTypeDown(TypeItemModel? item)
        {
            if (item == null) return;
            var cat = Categories.FirstOrDefault(c => c.Category == item.Category);
            if (cat != null)
            {
                int index = cat.ElementTypes.IndexOf(item);
                if (index >= 0 && index < cat.ElementTypes.Count - 1)
                {
                    cat.ElementTypes.Move(index, index + 1);
                    UpdatePriorityIndexes();
                }
            }
        }

        /// <summary>
        /// Rewrites every stored PriorityOrder from current list positions, 1-based, with type
        /// numbering restarting in each category. Example: after Floors is moved above Walls,
        /// Floors becomes 1, Walls 2, and the rest keep 3 to 8.
        /// </summary>
        public void UpdatePriorityIndexes()
        {
            for (int i = 0; i < Categories.Count; i++)
            {
                Categories[i].PriorityOrder = i + 1;
                for (int j = 0; j < Categories[i].ElementTypes.Count; j++)
                {
                    Categories[i].ElementTypes[j].PriorityOrder = j + 1;
                }
            }
        }

        public bool JoinSameCategories
        {
            get => _joinSameCategories;
            set { _joinSameCategories = value; OnPropertyChanged(); }
        }

        public bool JoinDifferentCategories
        {
            get => _joinDifferentCategories;
            set { _joinDifferentCategories = value; OnPropertyChanged(); }
        }

        public bool SkipAlreadyJoined
        {
            get => _skipAlreadyJoined;
            set { _skipAlreadyJoined = value; OnPropertyChanged(); }
        }

        public bool IgnoreUnsupportedPairs
        {
            get => _ignoreUnsupportedPairs;
            set { _ignoreUnsupportedPairs = value; OnPropertyChanged(); }
        }

        public bool AutoFixJoinOrder
        {
            get => _autoFixJoinOrder;
            set { _autoFixJoinOrder = value; OnPropertyChanged(); }
        }

        public bool KeepExistingValidJoins
        {
            get => _keepExistingValidJoins;
            set { _keepExistingValidJoins = value; OnPropertyChanged(); }
        }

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

        public System.Windows.Input.ICommand AnalyzeCommand { get; }
        public System.Windows.Input.ICommand JoinCommand { get; }
        public System.Windows.Input.ICommand UnjoinCommand { get; }
        public System.Windows.Input.ICommand RefreshTypesCommand { get; }

        public System.Windows.Input.ICommand MoveCategoryUpCommand { get; }
        public System.Windows.Input.ICommand MoveCategoryDownCommand { get; }
        public System.Windows.Input.ICommand MoveTypeUpCommand { get; }
        public System.Windows.Input.ICommand MoveTypeDownCommand { get; }

        /// <summary>
        /// Packs the current choices into a new settings object. It reads only view model state, so
        /// it can be called at any time.
        /// </summary>
        public SmartJoinSettings BuildSettings()
        {
            var enabledTypes = new HashSet<long>();
            // Types count only when FilterByTypes is on, the type is ticked and its category is
            // selected; otherwise the set stays empty.
            if (FilterByTypes)
            {
                foreach (var cat in Categories)
                {
                    if (cat.IsSelected && cat.ElementTypes != null)
                    {
                        foreach (var type in cat.ElementTypes)
                        {
                            if (type.IsSelected && type.TypeId != null)
                            {
                                enabledTypes.Add(ElementIdConverter.GetValue(type.TypeId));
                            }
                        }
                    }
                }
            }

            var catPriorities = new Dictionary<BuiltInCategory, int>();
            for (int i = 0; i < Categories.Count; i++)
            {
                // Category priority comes from position in Categories and covers every category,
                // selected or not.
                catPriorities[Categories[i].Category] = i + 1;
            }

            var typePriorities = new Dictionary<long, int>();
            foreach (var cat in Categories)
            {
                // Type priority is the 1-based position within its own category's list. If one
                // TypeId appears in two categories, the later category's value overwrites the
                // earlier one.
                for (int i = 0; i < cat.ElementTypes.Count; i++)
                {
                    if (cat.ElementTypes[i].TypeId != null)
                    {
                        typePriorities[ElementIdConverter.GetValue(cat.ElementTypes[i].TypeId)] = i + 1;
                    }
                }
            }

            // FilterByTypes is passed on only when at least one type was collected. Checking the
            // box with no types ticked therefore means no type filtering, not an empty filter that
            // matches nothing.
            return new SmartJoinSettings
            {
                Scope = _selectedScope,
                EnabledCategories = Categories.Where(c => c.IsSelected).Select(c => c.Category).ToList(),
                EnabledTypeIds = enabledTypes,
                FilterByTypes = FilterByTypes && enabledTypes.Count > 0,
                CategoryPriorities = catPriorities,
                TypePriorities = typePriorities,
                JoinSameCategories = JoinSameCategories,
                JoinDifferentCategories = JoinDifferentCategories,
                SkipAlreadyJoined = SkipAlreadyJoined,
                IgnoreUnsupportedPairs = IgnoreUnsupportedPairs,
                AutoFixJoinOrder = AutoFixJoinOrder,
                KeepExistingValidJoins = KeepExistingValidJoins
            };
        }

        /// <summary>
        /// Type scanning skips ValidateInput, so it runs even with no category selected and both
        /// join modes off.
        /// </summary>
        private void RunRefreshTypes()
        {
            IsProcessing = true;
            ResultText = "Scanning model element types...";
            _handler.Action = SmartJoinAction.RefreshTypes;
            _exEvent.Raise();
        }

        private void RunAnalyze()
        {
            // Validation runs before IsProcessing is set, so a rejected request leaves the
            // commands enabled and shows its warning in ResultText.
            if (!ValidateInput()) return;
            IsProcessing = true;
            ResultText = "Analyzing candidate pairs...";
            _handler.Action = SmartJoinAction.Analyze;
            _exEvent.Raise();
        }

        private void RunJoin()
        {
            if (!ValidateInput()) return;
            IsProcessing = true;
            ResultText = "Joining geometry...";
            _handler.Action = SmartJoinAction.Join;
            _exEvent.Raise();
        }

        private void RunUnjoin()
        {
            if (!ValidateInput()) return;
            IsProcessing = true;
            ResultText = "Unjoining geometry...";
            _handler.Action = SmartJoinAction.Unjoin;
            _exEvent.Raise();
        }

        /// <summary>
        /// Returns false and writes a warning when no category is selected or when both join modes
        /// are off. Type selections are not checked here.
        /// </summary>
        private bool ValidateInput()
        {
            if (!Categories.Any(c => c.IsSelected))
            {
                ResultText = "⚠ No categories selected. Please select at least one category.";
                return false;
            }
            if (!JoinSameCategories && !JoinDifferentCategories)
            {
                ResultText = "⚠ No join mode selected. Enable 'Join Same' and/or 'Join Different Categories'.";
                return false;
            }
            return true;
        }

        public void DisplayRefreshResult()
        {
            // Re-numbers priorities so the stored PriorityOrder values match list positions. The
            // totals that follow sum over all categories, selected or not.
            UpdatePriorityIndexes();
            int totalTypes = Categories.Sum(c => c.ElementTypes.Count);
            int totalElements = Categories.Sum(c => c.ElementCount);
            ResultText = $"═══ Element Types Loaded ═══\nFound {totalTypes} unique types across {totalElements} candidate elements.";
        }

        public void DisplayAnalyzeResult(SmartJoinResult result)
        {
            // F0 rounds the elapsed time to whole milliseconds, so 1234.6 is shown as 1235.
            ResultText = $"═══ Smart Join — Analysis ═══\n" +
                $"Total Candidate Elements:  {result.TotalCandidateElements}\n" +
                $"Total Candidate Pairs:     {result.TotalCandidatePairs}\n" +
                $"Already Joined Pairs:      {result.AlreadyJoinedPairs}\n" +
                $"Unsupported Pairs:         {result.UnsupportedPairs}\n" +
                $"Estimated Join Operations: {result.EstimatedJoinOperations}\n" +
                $"Analysis Time:             {result.ExecutionTimeMs:F0} ms";
        }

        /// <summary>
        /// Shows at most ten failure details. With 13 failures the text lists ten lines and then
        /// "... and 3 more."
        /// </summary>
        public void DisplayJoinResult(SmartJoinResult result)
        {
            string txt = $"═══ Smart Join Completed ═══\n" +
                $"Joined Successfully:  {result.JoinedSuccessfully}\n" +
                $"Already Joined:       {result.AlreadyJoinedPairs}\n" +
                $"Skipped:              {result.Skipped}\n" +
                $"Failed:               {result.Failed}\n" +
                $"Execution Time:       {result.ExecutionTimeMs:F0} ms";

            if (result.FailedDetails.Count > 0)
            {
                txt += "\n\n── Failure Details ──\n";
                foreach (var detail in result.FailedDetails.Take(10))
                {
                    txt += detail + "\n";
                }
                if (result.FailedDetails.Count > 10)
                {
                    txt += $"... and {result.FailedDetails.Count - 10} more.";
                }
            }
            ResultText = txt;
        }

        /// <summary>
        /// Same layout as the join report but without an already-joined count. Failure details are
        /// capped at ten in the same way.
        /// </summary>
        public void DisplayUnjoinResult(SmartJoinResult result)
        {
            string txt = $"═══ Smart Unjoin Completed ═══\n" +
                $"Unjoined Successfully: {result.UnjoinedSuccessfully}\n" +
                $"Skipped:               {result.Skipped}\n" +
                $"Failed:                {result.Failed}\n" +
                $"Execution Time:        {result.ExecutionTimeMs:F0} ms";

            if (result.FailedDetails.Count > 0)
            {
                txt += "\n\n── Failure Details ──\n";
                foreach (var detail in result.FailedDetails.Take(10))
                {
                    txt += detail + "\n";
                }
                if (result.FailedDetails.Count > 10)
                {
                    txt += $"... and {result.FailedDetails.Count - 10} more.";
                }
            }
            ResultText = txt;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, which is why the setters above
        /// pass no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
