/*
 * Measures rooms in the active plan view and places interior dimension strings in one Revit
 * transaction. AnalyzeInterior collects rooms for the chosen scope, runs RoomDimensionAnalyzer on
 * them and stores the gathered boundaries in static fields. CreateDimensions calls AnalyzeInterior
 * inside its own transaction and then reads _lastBoundaries, so that read must come after the
 * call. When finish layers are to be ignored, qualifying walls are hidden in the view before the
 * analysis and unhidden before commit or on the way out. Each planned request becomes a dimension
 * through DimensionFactory, with an optional fallback reference set, and the transaction is
 * committed only if at least one dimension was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RalroLix.Dimensions.Interior.Models;

namespace DimensionTools
{  
    public static class DimensionAnalyzer
    {
        /// <summary>
        /// These hold the results of the most recent AnalyzeInterior call. They are cleared at the
        /// start of every call and set only when the call reaches its end, so after an early return
        /// all three are null. CreateDimensions reads _lastBoundaries right after its own call and
        /// nulls it again when it finishes. _lastResult and _lastSettings are only written by
        /// AnalyzeInterior.
        /// </summary>
        private static List<RalroLix.Dimensions.Interior.Models.RoomBoundaryInfo> _lastBoundaries;
        private static RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult _lastResult;
        private static RalroLix.Dimensions.Interior.Models.InteriorDimensionSettings _lastSettings;

        /// <summary>
        /// Returns the analysis result and also leaves the per-room boundary list in
        /// _lastBoundaries. A null document gives an error result, and no qualifying rooms gives a
        /// warning result with one log line. settings is read for its Scope here, so it must not be
        /// null.
        /// </summary>
        public static RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult AnalyzeInterior(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uiDoc, RalroLix.Dimensions.Interior.Models.InteriorDimensionSettings settings)
        {
            // The fields are reset first so that, after an early return from this run, a caller
            // never sees boundaries from an earlier run.
            _lastBoundaries = null;
            _lastResult = null;
            _lastSettings = null;
            if (doc == null)
            {
                RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult failed = new RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult();
                failed.AddError(Resources2.Messages.fys());
                return failed;
            }
            List<Autodesk.Revit.DB.Architecture.Room> rooms = CollectRooms(doc, uiDoc, settings.Scope);
            if (rooms.Count == 0)
            {
                RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult noRooms = new RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult();
                noRooms.AddWarning(Resources2.Messages.kgr());
                noRooms.LogMessages.Add(Resources2.Messages.kgs());
                return noRooms;
            }
            // Counts and warnings come from AnalyzeRooms, while the boundaries are fetched
            // separately below, one room at a time.
            RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult result = RoomDimensionAnalyzer.AnalyzeRooms(doc, rooms, settings);
            List<RalroLix.Dimensions.Interior.Models.RoomBoundaryInfo> boundaries = new List<RalroLix.Dimensions.Interior.Models.RoomBoundaryInfo>();
            foreach (Autodesk.Revit.DB.Architecture.Room room in rooms)
            {
                // If a room's boundary lookup throws, that room is skipped and adds nothing. The
                // list can therefore cover fewer rooms than rooms.Count, and a warning is raised.
                try
                {
                    List<RalroLix.Dimensions.Interior.Models.RoomBoundaryInfo> roomBoundaries = RoomDimensionAnalyzer.GetRoomBoundaries(doc, room, settings);
                    boundaries.AddRange(roomBoundaries);
                }
                catch (Exception ex)
                {
                    result.AddWarning("Room boundaries could not be read for room " + room.Id + ": " + ex.Message);
                }
            }
            // These are stored only on the success path, and CreateDimensions depends on
            // _lastBoundaries being set here.
            _lastBoundaries = boundaries;
            _lastResult = result;
            _lastSettings = settings;
            return result;
        }

        /// <summary>
        /// Runs the whole placement in one transaction on the active view and returns warnings,
        /// errors and log lines in one result. It needs a document with an active view; otherwise
        /// an error result comes back before any transaction starts.
        /// </summary>
        public static RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult CreateDimensions(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uiDoc, RalroLix.Dimensions.Interior.Models.InteriorDimensionSettings settings)
        {
            // The context carries the document and the view so the wall-filter lambdas below can
            // reach them.
            DimensionAnalyzer.AnalysisContext context = new DimensionAnalyzer.AnalysisContext();
            context.Document = doc;
            RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult result = new RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult();
            if (context.Document == null)
            {
                result.AddError(Resources2.Messages.fys());
                return result;
            }
            context.ActiveView = context.Document.ActiveView;
            if (context.ActiveView == null)
            {
                result.AddError(Resources2.Messages.kgt());
                return result;
            }
            // The named type is tried first. If the name is empty or has no match, the first
            // linear dimension type is used. dimensionType can still end up null, and it is passed
            // to DimensionFactory as it is.
            Autodesk.Revit.DB.DimensionType dimensionType = null;
            if (!string.IsNullOrEmpty(settings.SelectedDimensionTypeName))
            {
                dimensionType = DimensionTypeFinder.FindDimensionTypeByName(context.Document, settings.SelectedDimensionTypeName);
            }
            if (dimensionType == null)
            {
                dimensionType = DimensionTypeFinder.FindFirstLinearDimensionType(context.Document);
            }
            using (Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(context.Document, Resources2.Messages.kgu()))
            {
                // This is declared outside the try so the finally block can see which walls this
                // transaction hid.
                List<Autodesk.Revit.DB.ElementId> hiddenWallIds = new List<Autodesk.Revit.DB.ElementId>();
                try
                {
                    // The preprocessor is attached before Start so it covers every failure raised
                    // while the dimensions are created.
                    Autodesk.Revit.DB.FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(new FailureWarningPreprocessor());
                    transaction.SetFailureHandlingOptions(failureOptions);
                    transaction.Start();
                    RalroLix.Dimensions.Interior.Models.InteriorAnalysisResult analysis;
                    List<RalroLix.Dimensions.Interior.Models.RoomBoundaryInfo> boundaries;
                    List<string> planWarnings;
                    List<DimensionRequest> requests;
                    int createdCount;
                    // The walls chosen for hiding are non-curtain walls that are visible and
                    // hideable in the active view and that RoomDimensioner.IsDimensionableWall
                    // rejects. If anything here throws, no walls are hidden and the run goes on.
                    if (settings != null && settings.IgnoreFinishLayers)
                    {
                        try
                        {
                            List<Autodesk.Revit.DB.ElementId> wallIds = new FilteredElementCollector(context.Document, context.ActiveView.Id).OfClass(typeof(Wall)).Cast<Wall>().Where(wall => wall.WallType != null && wall.WallType.Kind != Autodesk.Revit.DB.WallKind.Curtain && !RoomDimensioner.IsDimensionableWall(wall) && wall.CanBeHidden(context.ActiveView) && !wall.IsHidden(context.ActiveView)).Select(wall => wall.Id).ToList();
                            if (wallIds.Count > 0)
                            {
                                context.ActiveView.HideElements(wallIds);
                                hiddenWallIds = wallIds;
                                // The document is regenerated after hiding so the analysis below
                                // runs on an updated document.
                                context.Document.Regenerate();
                            }
                        }
                        catch
                        {
                        }
                    }
                    // This is called inside the open transaction, after any hiding, and it
                    // overwrites all three static fields.
                    analysis = AnalyzeInterior(context.Document, uiDoc, settings);
                    foreach (string warning in analysis.Warnings)
                    {
                        result.AddWarning(warning);
                    }
                    // The boundaries are read from the static field, not from analysis, so this
                    // read has to follow the call above.
                    boundaries = _lastBoundaries;
                    if (boundaries == null || boundaries.Count == 0)
                    {
                        result.AddError(Resources2.Messages.kgv());
                        foreach (string message in analysis.LogMessages)
                        {
                            result.LogMessages.Add(message);
                        }
                        // Rolling back also undoes the hiding, because HideElements ran in this
                        // transaction.
                        transaction.RollBack();
                        return result;
                    }
                    // Planning happens in RoomDimensioner. Its warnings are copied into the result
                    // before any dimension is made.
                    requests = RoomDimensioner.CreateDimensions(context.Document, context.ActiveView, boundaries, settings, out planWarnings);
                    foreach (string planWarning in planWarnings)
                    {
                        result.AddWarning(planWarning);
                    }
                    if (requests.Count == 0)
                    {
                        transaction.RollBack();
                        result.AddWarning(Resources2.Messages.kgw());
                        result.LogMessages.Add(Resources2.Messages.kgx());
                        return result;
                    }
                    createdCount = 0;
                    foreach (DimensionRequest request in requests)
                    {
                        string error;
                        // Each request is first tried with its main references. If that gives no
                        // dimension and a fallback set with at least two references exists, that
                        // set is tried on the same line. Only the first attempt's error is
                        // reported, and only when both attempts failed and that error is
                        // non-empty. For example, three requests where one fails both times give
                        // createdCount 2 and one warning.
                        Autodesk.Revit.DB.Dimension dimension = DimensionFactory.CreateDimension(context.Document, context.ActiveView, request.DimensionLine, request.References, dimensionType, out error);
                        if (dimension == null && request.FallbackReferences != null && request.FallbackReferences.Size >= 2)
                        {
                            string fallbackError;
                            dimension = DimensionFactory.CreateDimension(context.Document, context.ActiveView, request.DimensionLine, request.FallbackReferences, dimensionType, out fallbackError);
                        }
                        if (dimension != null)
                        {
                            createdCount++;
                        } 
                        else if (!string.IsNullOrEmpty(error))
                        {
                            result.AddWarning(string.Format(Resources2.Messages.ked(), request.Description ?? Resources2.Messages.kee(), error));
                        }
                    }
                    // Walls are unhidden before Commit so the hidden state is not saved together
                    // with the new dimensions. Only ids that still resolve to a hidden element are
                    // passed on. The list is cleared after a successful unhide, which leaves the
                    // finally block nothing to do.
                    if (hiddenWallIds.Count > 0)
                    {
                        try
                        {
                            List<Autodesk.Revit.DB.ElementId> toUnhide = hiddenWallIds.Where(elementId => { var element = context.Document.GetElement(elementId); return element != null && element.IsHidden(context.ActiveView); }).ToList();
                            if (toUnhide.Count > 0)
                            {
                                context.ActiveView.UnhideElements(toUnhide);
                                hiddenWallIds.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed unhide rolls back the whole transaction, discarding any
                            // dimensions already created. It then returns an error with the
                            // exception text appended.
                            try
                            {
                                if (transaction.HasStarted() && !transaction.HasEnded())
                                {
                                    transaction.RollBack();
                                }
                            }
                            catch { }
                            result.AddError(Resources2.Messages.kgy() + ex.Message);
                            return result;
                        }
                    }
                    // When no dimension was created, the transaction is rolled back, and any
                    // hiding is undone with it.
                    if (createdCount > 0)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.RollBack();
                        result.AddError(Resources2.Messages.kgz());
                    }
                    // The summary lines fill their format strings with requests.Count,
                    // createdCount and the current WarningCount of the result.
                    result.LogMessages.Add(Resources2.Messages.kha());
                    result.LogMessages.Add(string.Format(Resources2.Messages.khb(), requests.Count));
                    result.LogMessages.Add(string.Format(Resources2.Messages.khc(), createdCount));
                    result.LogMessages.Add(string.Format(Resources2.Messages.kfh(), result.WarningCount));
                    if (createdCount > 0)
                    {
                        result.LogMessages.Add(Resources2.Messages.khd());
                    }
                    // Only the boundary list is dropped from the static state; _lastResult and
                    // _lastSettings keep their values.
                    _lastBoundaries = null;
                    return result;
                }
                finally
                {
                    // This covers exits where walls are still hidden and the transaction is still
                    // open, such as an exception thrown between hiding and the unhide step. After
                    // a rollback the transaction has ended, so nothing is done here, and the
                    // hiding is already undone. Errors here are swallowed so that an exception
                    // already in flight still propagates.
                    if (hiddenWallIds.Count > 0)
                    {
                        try
                        {
                            if (transaction.HasStarted() && !transaction.HasEnded())
                            {
                                List<Autodesk.Revit.DB.ElementId> stillHidden = hiddenWallIds.Where(elementId => { var element = context.Document.GetElement(elementId); return element != null && element.IsHidden(context.ActiveView); }).ToList();
                                if (stillHidden.Count > 0)
                                {
                                    context.ActiveView.UnhideElements(stillHidden);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns only rooms whose Area is greater than zero. SelectedRooms reads the current
        /// selection and keeps the elements that are rooms. Both view scopes collect the rooms in
        /// the active view. A missing uiDoc or view, an unhandled scope value or an exception gives
        /// an empty or partial list instead of an error.
        /// </summary>
        private static List<Autodesk.Revit.DB.Architecture.Room> CollectRooms(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uiDoc, RalroLix.Dimensions.Interior.Models.InteriorDimensionScope scope)
        {
            List<Autodesk.Revit.DB.Architecture.Room> rooms = new List<Autodesk.Revit.DB.Architecture.Room>();
            try
            {
                switch (scope)
                {
                    case RalroLix.Dimensions.Interior.Models.InteriorDimensionScope.SelectedRooms:
                        if (uiDoc != null)
                        {
                            foreach (Autodesk.Revit.DB.ElementId id in uiDoc.Selection.GetElementIds())
                            {
                                // The as-cast gives null for elements that are not rooms, and
                                // those are skipped along with zero-area rooms.
                                Autodesk.Revit.DB.Architecture.Room room = doc.GetElement(id) as Autodesk.Revit.DB.Architecture.Room;
                                if (room != null && room.Area > 0d)
                                {
                                    rooms.Add(room);
                                }
                            }
                        }
                        break;
                    case RalroLix.Dimensions.Interior.Models.InteriorDimensionScope.ActiveViewRooms:
                        Autodesk.Revit.DB.View view = doc.ActiveView;
                        if (view != null)
                        {
                            rooms = new FilteredElementCollector(doc, view.Id).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms).Cast<Autodesk.Revit.DB.Architecture.Room>().Where(r => r.Area > 0d).ToList();
                        }
                        break;
                    case RalroLix.Dimensions.Interior.Models.InteriorDimensionScope.AllRoomsInView:
                        Autodesk.Revit.DB.View currentView = doc.ActiveView;
                        if (currentView != null)
                        {
                            rooms = new FilteredElementCollector(doc, currentView.Id).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms).Cast<Autodesk.Revit.DB.Architecture.Room>().Where(r => r.Area > 0d).ToList();
                        }
                        break;
                }
            }
            catch
            {
            }
            return rooms;
        }

        /// <summary>
        /// Holds the document and active view that CreateDimensions works on.
        /// </summary>
        private sealed class AnalysisContext
        {
            public Autodesk.Revit.DB.View ActiveView;
            public Autodesk.Revit.DB.Document Document;
        }
    }
}
