/*
 * Drives a tabbed window that gathers wall-middle and wall-height options from its controls,
 * copies them onto a shared WallJobHandler and raises one ExternalEvent so the model work runs
 * inside Revit. Before each run the handler's Result is set to a pending value. A 500 ms
 * DispatcherTimer per tab then polls Result and restores that tab's buttons once it changes.
 * CurrentUIDocument tracks the active document, preferring the handler's ActiveUIDocument. Lists
 * and unit labels reload whenever the document switches, and numeric inputs are parsed with
 * fallbacks and converted to feet before the handover.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using Resources2;
using RalroLix.Helpers;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace RalroLix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One event and one handler serve both tabs, so every button writes its options onto the
        /// same handler object before raising.
        /// </summary>
        private readonly ExternalEvent _executeEvent;
        private readonly WallJobHandler _handler;
        /// <summary>
        /// Holds the last valid document; it may be replaced by OnDocumentChanged or by
        /// CurrentUIDocument when the handler reports a newer one.
        /// </summary>
        private UIDocument _uiDoc;

        /// <summary>
        /// Both timers are created stopped and only run between raising the event and seeing a
        /// finished Result.
        /// </summary>
        private DispatcherTimer _actionTimer;  // Wall middle operation status.
        private DispatcherTimer _heightTimer; // Height mode status.

        public RalroLix.WallFinish.ViewModels.WallFinishViewModel WallFinishVM { get; private set; }

        public MainWindow(ExternalEvent executeEvent, WallJobHandler handler, UIDocument uiDoc,
                        ExternalEvent wallFinishEvent,
                        WallJobDispatcher wallFinishHandler)
        {
            // Must run first, because the icon helper and the load methods below touch the named
            // controls it creates.
            InitializeComponent();
            RalroLix.Helpers.WindowIconHelper.ApplyIcon(this);
            _executeEvent = executeEvent;
            _handler = handler;
            _uiDoc = uiDoc;
            // Built from its own event and dispatcher, separate from the wall-middle and height
            // jobs handled here.
            WallFinishVM = new RalroLix.WallFinish.ViewModels.WallFinishViewModel(wallFinishEvent, wallFinishHandler);
            wallFinishView.DataContext = WallFinishVM;

            _actionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _actionTimer.Tick += new EventHandler(ActionTimer_Tick);

            _heightTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _heightTimer.Tick += new EventHandler(HeightTimer_Tick);

            LoadWallTypes();
            LoadLinks();
            UpdateUnitLabels();
        }

        /// <summary>
        /// The enum's numeric value is used directly as the tab index, so its order has to match
        /// the XAML tab order: 0 is the first tab, 1 the second. The null check covers calls made
        /// before the controls exist.
        /// </summary>
        public void SelectTab(MainTab tab)
        {
            if (mainTabs != null)
                mainTabs.SelectedIndex = (int)tab;
        }

        /// <summary>
        /// Switches the window to a new active document and reloads its lists.
        /// </summary>
        public void OnDocumentChanged(UIDocument uiDocument)
        {
            // A null or closed document is ignored, so the window keeps its previous document and
            // list contents.
            if (uiDocument != null && uiDocument.IsValidObject)
            {
                _uiDoc = uiDocument;
                // The handler gets the same document, so later runs and CurrentUIDocument agree on
                // which model is active.
                if (_handler != null)
                    _handler.ActiveUIDocument = uiDocument;
                LoadWallTypes();
                LoadLinks();
                UpdateUnitLabels();
            }
        }

        private UIDocument CurrentUIDocument
        {
            get
            {
                // Prefers the handler's document when it is still valid and caches it in _uiDoc.
                // Otherwise the last stored document is returned, which may be null.
                if (_handler?.ActiveUIDocument != null && _handler.ActiveUIDocument.IsValidObject)
                    _uiDoc = _handler.ActiveUIDocument;
                return _uiDoc;
            }
        }

        private string GetLengthUnitSymbol()
        {
            return UniversalUnitHelper.GetUnitInfo(CurrentUIDocument?.Document).Symbol;
        }

        private void UpdateUnitLabels()
        {
            try
            {
                string unitSymbol = GetLengthUnitSymbol();
                // Each label is a fixed prefix, the length unit symbol of the current document and
                // a fixed suffix. The user therefore types values in the unit that ToFeet later
                // converts from.
                searchHeightLabel.Content = Messages.fsz() + unitSymbol + Messages.fta();
                offsetLabel.Content = Messages.ftb() + unitSymbol + Messages.fta();
                shadowGapLabel.Content = Messages.ftc() + unitSymbol + Messages.fta();
            }
            catch { }
        }

        private double ToFeet(double value)
        {
            // Converts through the same helper that supplies the label symbol. For a null document
            // it relies on that helper's own handling.
            return UniversalUnitHelper.ConvertToFeet(CurrentUIDocument?.Document, value);
        }

        private void LoadWallTypes()
        {
            try
            {
                var doc = CurrentUIDocument?.Document;
                if (doc == null || !doc.IsValidObject) return;

                // Collects the type names of walls actually placed in the model, not every wall
                // type defined. Walls without a WallType fall back to a fixed name, and Distinct
                // plus OrderBy give each name once in sorted order.
                List<string> wallTypeNames = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Select(a => (doc.GetElement(a.GetTypeId()) as WallType)?.Name ?? Messages.fft())
                    .Where(a => !string.IsNullOrEmpty(a))
                    .Distinct()
                    .OrderBy(a => a)
                    .ToList();

                // All three lists are cleared and refilled from the same names, so any current
                // selections in them are lost on refresh.
                typeAList.Items.Clear();
                typeBList.Items.Clear();
                heightWallTypesList.Items.Clear();
                foreach (string wallType in wallTypeNames)
                {
                    typeAList.Items.Add(wallType);
                    typeBList.Items.Add(wallType);
                    heightWallTypesList.Items.Add(wallType);
                }
            }
            catch { }
        }

        private void LoadLinks()
        {
            try
            {
                var doc = CurrentUIDocument?.Document;
                if (doc == null || !doc.IsValidObject) return;

                linkComboBox.Items.Clear();
                // The fixed first entry is the choice at index 0 before any link. Selecting index
                // 0 below makes it the default each time the links reload.
                linkComboBox.Items.Add(Messages.ftd());

                var links = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();

                foreach (var link in links)
                {
                    // Only the instance names are kept. HeightApplyButton_Click passes the chosen
                    // name on as text.
                    linkComboBox.Items.Add(link.Name);
                }

                linkComboBox.SelectedIndex = 0;
            }
            catch { }
        }

        private void RefreshWallTypesButton_Click(object sender, RoutedEventArgs e)
        {
            LoadWallTypes();
            statusBox.Text = Messages.fte();
        }

        private void ActionTimer_Tick(object sender, EventArgs e)
        {
            // The run is finished only when Result is non-null and no longer equals the pending
            // value set before Raise. Until then each tick does nothing.
            if (_handler.Result != null && _handler.Result != Messages.ftf())
            {
                _actionTimer.Stop();
                statusBox.Text = _handler.Result;
                progressBar.Visibility = Visibility.Hidden;
                runButton.IsEnabled = true;
                runButton.Content = Messages.ftg();
            }
        }

        private void RunButton_Click(object sender, RoutedEventArgs e)
        {
            // Multiple selected types are joined into one string with a fixed separator. With
            // nothing selected the string is empty.
            string typeA = string.Join(Messages.fth(), typeAList.SelectedItems.Cast<string>());
            string typeB = string.Join(Messages.fth(), typeBList.SelectedItems.Cast<string>());

            _handler.TypeA = typeA;
            _handler.TypeB = typeB;
            // Flags that other buttons may have set on the shared handler are cleared here so this
            // run does not inherit them.
            _handler.ListTypes = false;
            _handler.HeightMode = false;
            _handler.JoinAll = joinAllCheck.IsChecked.GetValueOrDefault();
            _handler.ActiveView = activeViewCheck.IsChecked.GetValueOrDefault();
            _handler.UseSelection = useSelectionCheck.IsChecked.GetValueOrDefault();
            _handler.ResetColors = false;
            // Result is set to the pending value before Raise so the timer does not mistake an
            // earlier run's message for this run's result.
            _handler.Result = Messages.ftf();

            double tol;
            // TryParse leaves 0 on failure, so any unparsable, zero or negative input falls back
            // to 1.0. For example, "abc" gives 1.0, "-2" gives 1.0 and "0.5" stays 0.5.
            double.TryParse(toleranceBox.Text, out tol);
            _handler.Tolerance = tol > 0 ? tol : 1.0;

            runButton.IsEnabled = false;
            runButton.Content = Messages.fti();
            progressBar.Visibility = Visibility.Visible;
            statusBox.Text = Messages.ftf();

            // Raise only queues the handler for Revit to run later in its API context, so all
            // handler fields must be set before this call.
            _executeEvent.Raise();
            _actionTimer.Start();
        }

        private void ResetColorsButton_Click(object sender, RoutedEventArgs e)
        {
            _handler.ResetColors = true;
            // HeightMode is cleared because the height buttons set it to true on the same shared
            // handler.
            _handler.HeightMode = false;
            _handler.Result = Messages.ftf();
            statusBox.Text = Messages.ftj();

            runButton.IsEnabled = false;
            progressBar.Visibility = Visibility.Visible;

            _executeEvent.Raise();
            _actionTimer.Start();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute is needed so the operating system opens the URI with its default
            // handler rather than trying to start it as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void RefreshHeightWallTypesButton_Click(object sender, RoutedEventArgs e)
        {
            LoadWallTypes();
            heightStatusBox.Text = Messages.fte();
        }

        private void RefreshLinksButton_Click(object sender, RoutedEventArgs e)
        {
            LoadLinks();
            heightStatusBox.Text = Messages.ftk();
        }

        private void HeightTimer_Tick(object sender, EventArgs e)
        {
            if (_handler.Result != null && _handler.Result != Messages.ftf())
            {
                _heightTimer.Stop();
                heightStatusBox.Text = _handler.Result;
                heightProgressBar.Visibility = Visibility.Hidden;
                heightApplyButton.IsEnabled = true;
                heightApplyButton.Content = Messages.ftl();
            }
        }

        private void HeightPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Preview only counts and reports. It never raises the event and changes nothing
                // in the model.
                var doc = CurrentUIDocument?.Document;
                if (doc == null || !doc.IsValidObject) return;

                List<string> selectedWallTypes = heightWallTypesList.SelectedItems.Cast<string>().ToList();
                bool useActiveView = heightActiveViewCheck.IsChecked.GetValueOrDefault();
                bool useSelection = heightUseSelectionCheck.IsChecked.GetValueOrDefault();

                List<Wall> walls;
                // Scope priority is the current selection first, then the active view, then the
                // whole document. Non-wall elements in a selection are dropped by OfType.
                if (useSelection)
                {
                    walls = _uiDoc.Selection.GetElementIds()
                        .Select(id => doc.GetElement(id))
                        .OfType<Wall>()
                        .ToList();
                }
                else if (useActiveView)
                {
                    walls = new FilteredElementCollector(doc, _uiDoc.ActiveView.Id)
                        .OfClass(typeof(Wall))
                        .Cast<Wall>()
                        .ToList();
                }
                else
                {
                    walls = new FilteredElementCollector(doc)
                        .OfClass(typeof(Wall))
                        .Cast<Wall>()
                        .ToList();
                }

                // With no type selected all walls in scope are counted. For example, 12 walls in
                // the view, of which 5 have a chosen type, gives a count of 5.
                if (selectedWallTypes.Count > 0)
                {
                    walls = walls.Where(w => doc.GetElement(w.GetTypeId()) is WallType wallType && selectedWallTypes.Contains(wallType.Name)).ToList();
                }

                // Only the names of the checked element kinds are collected for the message; no
                // such elements are searched here.
                List<string> elementTypesFound = new List<string>();
                if (searchBeamsCheck.IsChecked.GetValueOrDefault())
                    elementTypesFound.Add(Messages.ftm());
                if (searchFloorsCheck.IsChecked.GetValueOrDefault())
                    elementTypesFound.Add(Messages.ftn());
                if (searchCeilingsCheck.IsChecked.GetValueOrDefault())
                    elementTypesFound.Add(Messages.fto());
                if (searchRoofsCheck.IsChecked.GetValueOrDefault())
                    elementTypesFound.Add(Messages.ftp());

                heightStatusBox.Text = Messages.ftq() + walls.Count + Messages.ftr() +
                            string.Join(Messages.fts(), elementTypesFound) + Messages.ftt();
            }
            catch (Exception ex)
            {
                heightStatusBox.Text = Messages.ftu() + ex.Message;
            }
        }

        private void HeightApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                double searchHeight = 3000.0;
                double offset = 0.0;
                double shadowGap = 0.0;
                // A failed TryParse sets the out value to 0, so the default of 3000 must be
                // reassigned. An empty or unparsable offset or gap simply stays 0.
                if (!double.TryParse(searchHeightBox.Text, out searchHeight))
                    searchHeight = 3000.0;
                double.TryParse(offsetBox.Text, out offset);
                double.TryParse(shadowGapBox.Text, out shadowGap);

                // All three lengths are converted from the document's display unit to feet before
                // they reach the handler.
                double searchHeightFeet = ToFeet(searchHeight);
                double offsetFeet = ToFeet(offset);
                double shadowGapFeet = ToFeet(shadowGap);

                // With nothing selected in the combo box, a fixed fallback name is sent instead of
                // null.
                string linkName = (linkComboBox.SelectedItem)?.ToString() ?? Messages.fft();
                List<string> selectedWallTypes = heightWallTypesList.SelectedItems.Cast<string>().ToList();
                bool useActiveView = heightActiveViewCheck.IsChecked.GetValueOrDefault();
                bool useSelection = heightUseSelectionCheck.IsChecked.GetValueOrDefault();
                bool processAllWalls = heightAllWallsCheck.IsChecked.GetValueOrDefault();
                bool searchBeams = searchBeamsCheck.IsChecked.GetValueOrDefault();
                bool searchFloors = searchFloorsCheck.IsChecked.GetValueOrDefault();
                bool searchCeilings = searchCeilingsCheck.IsChecked.GetValueOrDefault();
                bool searchRoofs = searchRoofsCheck.IsChecked.GetValueOrDefault();

                heightApplyButton.IsEnabled = false;
                heightApplyButton.Content = Messages.fti();
                heightProgressBar.Visibility = Visibility.Visible;
                heightStatusBox.Text = Messages.ftf();

                _handler.HeightMode = true;
                _handler.HeightWallTypes = selectedWallTypes;
                _handler.HeightLinkName = linkName;
                _handler.HeightSearchHeight = searchHeightFeet;
                _handler.HeightOffset = offsetFeet;
                _handler.HeightShadowGap = shadowGapFeet;
                _handler.HeightActiveView = useActiveView;
                _handler.HeightUseSelection = useSelection;
                _handler.HeightAllWalls = processAllWalls;
                _handler.HeightResetColors = false;
                _handler.HeightSearchBeams = searchBeams;
                _handler.HeightSearchFloors = searchFloors;
                _handler.HeightSearchCeilings = searchCeilings;
                _handler.HeightSearchRoofs = searchRoofs;
                // Set last, just before Raise, so HeightTimer_Tick waits for this run's result.
                _handler.Result = Messages.ftf();

                _executeEvent.Raise();
                _heightTimer.Start();
            }
            catch (Exception ex)
            {
                // On any failure before Raise, the button and progress bar are restored here,
                // because the timer was never started to do it.
                heightStatusBox.Text = Messages.ftv() + ex.Message;
                heightApplyButton.IsEnabled = true;
                heightApplyButton.Content = Messages.ftl();
                heightProgressBar.Visibility = Visibility.Hidden;
            }
        }

        private void HeightResetButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reset reuses the height path with HeightResetColors set and the current scope
                // and type filters. It leaves the search, offset and link settings at whatever the
                // handler last held.
                _handler.HeightMode = true;
                _handler.HeightResetColors = true;
                _handler.HeightActiveView = heightActiveViewCheck.IsChecked.GetValueOrDefault();
                _handler.HeightUseSelection = heightUseSelectionCheck.IsChecked.GetValueOrDefault();
                _handler.HeightAllWalls = heightAllWallsCheck.IsChecked.GetValueOrDefault();
                _handler.HeightWallTypes = heightWallTypesList.SelectedItems.Cast<string>().ToList();

                // Set to the pending value so HeightTimer_Tick waits for this run's result.
                _handler.Result = Messages.ftf();

                heightStatusBox.Text = Messages.ftw();
                heightApplyButton.IsEnabled = false;
                heightProgressBar.Visibility = Visibility.Visible;

                _executeEvent.Raise();
                _heightTimer.Start();
            }
            catch (Exception ex)
            {
                heightStatusBox.Text = Messages.ftv() + ex.Message;
            }
        }

        private void MeasureButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // PostCommand queues a built-in Revit command, which runs after the current API
                // context ends. Any lookup or posting failure is swallowed, so the click then does
                // nothing.
                _uiDoc.Application.PostCommand(RevitCommandId.LookupPostableCommandId((PostableCommand)33032));
            }
            catch { }
        }

        private void DimensionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Works the same way as the measure shortcut, but posts a different postable
                // command id.
                _uiDoc.Application.PostCommand(RevitCommandId.LookupPostableCommandId((PostableCommand)33031));
            }
            catch { }
        }
    }
}
