/*
 * Runs one of two wall jobs in Revit's API context when its external event is raised. The caller
 * sets the public properties first and then raises the event, and Execute reads them when Revit
 * calls it. HeightMode selects the job: the Height-prefixed properties feed WallHeightAdjuster,
 * and the remaining ones feed WallJoinReporter. Either job's text, or the text of any exception it
 * throws, ends up in Result, so callers should read Result only after Execute has run. The license
 * check comes before any document access, so an unlicensed run only produces an error message in
 * Result.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;
using System.Windows.Interop;
using Newtonsoft.Json;
namespace Licensing
{
    /// <summary>
    /// External event handler that runs the wall join job or the wall height job.
    /// </summary>
    public class WallJobHandler : IExternalEventHandler
    {
        /// <summary>
        /// Active UI document at time of event invocation.
        /// </summary>
        private UIDocument _activeUIDocument;
        /// <summary>
        /// Execute overwrites this on every run, even when it returns early because there is no
        /// usable document.
        /// </summary>
        public UIDocument ActiveUIDocument { get { return _activeUIDocument; } set { _activeUIDocument = value; } }

        /// <summary>
        /// Type A name.
        /// </summary>
        private string _typeA;
        /// <summary>
        /// TypeA and TypeB are passed unchanged to WallJoinReporter and are not used when
        /// HeightMode is set.
        /// </summary>
        public string TypeA { get { return _typeA; } set { _typeA = value; } }

        /// <summary>
        /// Type B name.
        /// </summary>
        private string _typeB;
        public string TypeB { get { return _typeB; } set { _typeB = value; } }

        /// <summary>
        /// List available types flag.
        /// </summary>
        private bool _listTypes;
        public bool ListTypes { get { return _listTypes; } set { _listTypes = value; } }

        /// <summary>
        /// Join Everything flag.
        /// </summary>
        private bool _joinAll;
        public bool JoinAll { get { return _joinAll; } set { _joinAll = value; } }

        /// <summary>
        /// Active View Only flag.
        /// </summary>
        private bool _activeView;
        public bool ActiveView { get { return _activeView; } set { _activeView = value; } }

        /// <summary>
        /// Use Selection flag.
        /// </summary>
        private bool _useSelection;
        public bool UseSelection { get { return _useSelection; } set { _useSelection = value; } }

        /// <summary>
        /// Reset Colors flag.
        /// </summary>
        private bool _resetColors;
        public bool ResetColors { get { return _resetColors; } set { _resetColors = value; } }

        /// <summary>
        /// Tolerance.
        /// </summary>
        private double _tolerance;
        /// <summary>
        /// Passed unchanged to WallJoinReporter as its last argument. It has no effect in height
        /// mode.
        /// </summary>
        public double Tolerance { get { return _tolerance; } set { _tolerance = value; } }

        /// <summary>
        /// Height mode flag.
        /// </summary>
        private bool _heightMode;
        public bool HeightMode { get { return _heightMode; } set { _heightMode = value; } }

        /// <summary>
        /// Height mode: wall type selections.
        /// </summary>
        private List<string> _heightWallTypes;
        /// <summary>
        /// The list is handed to WallHeightAdjuster by reference, so it must not be changed while a
        /// run is pending.
        /// </summary>
        public List<string> HeightWallTypes { get { return _heightWallTypes; } set { _heightWallTypes = value; } }

        /// <summary>
        /// Height mode: linked model name.
        /// </summary>
        private string _heightLinkName;
        public string HeightLinkName { get { return _heightLinkName; } set { _heightLinkName = value; } }

        /// <summary>
        /// Height mode: search height.
        /// </summary>
        private double _heightSearchHeight;
        public double HeightSearchHeight { get { return _heightSearchHeight; } set { _heightSearchHeight = value; } }

        /// <summary>
        /// Height mode: offset.
        /// </summary>
        private double _heightOffset;
        public double HeightOffset { get { return _heightOffset; } set { _heightOffset = value; } }

        /// <summary>
        /// Height mode: shadow gap.
        /// </summary>
        private double _heightShadowGap;
        public double HeightShadowGap { get { return _heightShadowGap; } set { _heightShadowGap = value; } }

        /// <summary>
        /// Height mode: active view only flag.
        /// </summary>
        private bool _heightActiveView;
        public bool HeightActiveView { get { return _heightActiveView; } set { _heightActiveView = value; } }

        /// <summary>
        /// Height mode: use selection flag.
        /// </summary>
        private bool _heightUseSelection;
        public bool HeightUseSelection { get { return _heightUseSelection; } set { _heightUseSelection = value; } }

        /// <summary>
        /// Height mode: all walls flag.
        /// </summary>
        private bool _heightAllWalls;
        public bool HeightAllWalls { get { return _heightAllWalls; } set { _heightAllWalls = value; } }

        /// <summary>
        /// Height mode: reset colors before run.
        /// </summary>
        private bool _heightResetColors;
        public bool HeightResetColors { get { return _heightResetColors; } set { _heightResetColors = value; } }

        /// <summary>
        /// Height mode: include beams in target detection.
        /// </summary>
        private bool _heightSearchBeams;
        public bool HeightSearchBeams { get { return _heightSearchBeams; } set { _heightSearchBeams = value; } }

        /// <summary>
        /// Height mode: include floors in target detection.
        /// </summary>
        private bool _heightSearchFloors;
        public bool HeightSearchFloors { get { return _heightSearchFloors; } set { _heightSearchFloors = value; } }

        /// <summary>
        /// Height mode: include ceilings in target detection.
        /// </summary>
        private bool _heightSearchCeilings;
        public bool HeightSearchCeilings { get { return _heightSearchCeilings; } set { _heightSearchCeilings = value; } }

        /// <summary>
        /// Height mode: include roofs in target detection.
        /// </summary>
        private bool _heightSearchRoofs;
        public bool HeightSearchRoofs { get { return _heightSearchRoofs; } set { _heightSearchRoofs = value; } }

        /// <summary>
        /// Result message of the last execution.
        /// </summary>
        private string _result;
        /// <summary>
        /// Result keeps its previous value when Execute returns early because there is no valid
        /// document, so a stale message can remain.
        /// </summary>
        public string Result { get { return _result; } set { _result = value; } }

        /// <summary>
        /// Executes the external event.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                // Runs before the document is read, so a license failure throws into the catch
                // below and becomes the Result text without touching the model.
                LicenseGuard2.EnsureLicensed();

                ActiveUIDocument = app.ActiveUIDocument;
                UIDocument uidoc = app.ActiveUIDocument;
                // The null-conditional operator gives a null document when no project is open, and
                // the next line then returns without changing Result.
                Document doc = uidoc?.Document;

                if (doc == null || !doc.IsValidObject) return;

                // The height job takes priority. The join settings are ignored for this run but
                // stay set for later runs.
                if (HeightMode)
                {
                    var heightProcessor = new WallHeightAdjuster(
                        doc, uidoc,
                        HeightWallTypes,
                        HeightLinkName,
                        HeightSearchHeight,
                        HeightOffset,
                        HeightShadowGap,
                        HeightActiveView,
                        HeightUseSelection,
                        HeightAllWalls,
                        HeightResetColors,
                        HeightSearchBeams,
                        HeightSearchFloors,
                        HeightSearchCeilings,
                        HeightSearchRoofs);
                    // AdjustWallHeights returns the message text for this run.
                    Result = heightProcessor.AdjustWallHeights();
                    // This line runs only when AdjustWallHeights returns normally, so later raises
                    // fall back to the join job unless HeightMode is set again. If it throws,
                    // HeightMode stays true and the next raise repeats the height job.
                    HeightMode = false;
                }
                else
                {
                    // The join settings are never cleared, so a later raise repeats the same join
                    // request unless the caller changes them.
                    var processor = new WallJoinReporter(doc, uidoc, TypeA, TypeB, ListTypes, JoinAll, ActiveView, UseSelection, ResetColors, Tolerance);
                    Result = processor.BuildReport();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the license check or either job is turned into a message
                // instead of reaching Revit. For example, a message "x" becomes ErrorPrefix()
                // followed by "x".
                Result = Resources2.Messages.ErrorPrefix() + ex.Message;
            }
        }

        /// <summary>
        /// Name of this external event handler.
        /// </summary>
        public string GetName()
        {
            // Revit uses this name to identify the handler.
            return Resources2.Messages.WallJobHandlerName();
        }
    }
}
