/*
 * Counts, without changing the model, how many baseboards a run would create or replace for a set
 * of rooms. AnalyzeSkirting first fills TargetRooms, then resolves the display names of the sweep
 * type, profile and material. For each room it calls GetRoomBoundaries, and for each boundary
 * segment it calls FindWallForSegment to find a wall. Each wall is then classified against the
 * tagged sweeps already in the model. The counts, diagnostic log lines and warnings all go into
 * one SkirtingAnalysisResult, which is returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.Skirting.Models;
using Messages = Resources2.Messages;

namespace ScheduleExport
{
    /// <summary>
    /// The analyzer holds state between calls only through TargetRooms; each call to
    /// AnalyzeSkirting starts from a fresh result object.
    /// </summary>
    public class RoomSkirtingAnalyzer
    {
        /// <summary>
        /// Rebuilt on every analysis: it is cleared in SelectedRooms mode and replaced by a new
        /// list in the other modes, so a reference a caller took earlier may be emptied or no
        /// longer be the current list.
        /// </summary>
        public List<Room> TargetRooms { get; private set; } = new List<Room>();

        /// <summary>
        /// Returns early with only a warning when there is no document or no usable room, so
        /// callers must treat zero counts together with a warning as "nothing analyzed".
        /// </summary>
        public SkirtingAnalysisResult AnalyzeSkirting(UIDocument uiDoc, SkirtingSettingsModel settings)
        {
            SkirtingAnalysisResult result = new SkirtingAnalysisResult();

            // Checking uiDoc?.Document covers both a null UIDocument and one without a document
            // before anything dereferences them.
            if (uiDoc?.Document == null)
            {
                result.Warnings.Add(Messages.StrScanErrorNoDoc());
                return result;
            }

            Document doc = uiDoc.Document;
            TargetRooms.Clear();

            if (settings.SelectionMode == RoomSelectionMode.SelectedRooms)
            {
                // Explicit room ids take priority; the live UI selection is read only when
                // SelectedRoomIds is null or empty.
                if (settings.SelectedRoomIds != null && settings.SelectedRoomIds.Count > 0)
                {
                    foreach (ElementId roomId in settings.SelectedRoomIds)
                    {
                        Element elem = doc.GetElement(roomId);
                        // Elements that are not rooms are ignored without a log line, and rooms
                        // reporting zero area (unplaced or unenclosed in Revit) are dropped,
                        // because they have no usable boundary.
                        if (elem is Room room && room.Area > 0)
                        {
                            TargetRooms.Add(room);
                        }
                    }
                }
                else
                {
                    ICollection<ElementId> selection = uiDoc.Selection.GetElementIds();
                    foreach (ElementId id in selection)
                    {
                        Element elem = doc.GetElement(id);
                        if (elem is Room room && room.Area > 0)
                        {
                            TargetRooms.Add(room);
                        }
                    }
                }
            }
            else if (settings.SelectionMode == RoomSelectionMode.CurrentViewRooms)
            {
                // Scoping the collector to the active view's id limits the result to rooms visible
                // in that view.
                TargetRooms = new FilteredElementCollector(doc, doc.ActiveView.Id)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .Where(r => r.Area > 0)
                    .ToList();
            }
            else
            {
                // Any selection mode other than the two named ones falls back to every room in the
                // document.
                TargetRooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .Where(r => r.Area > 0)
                    .ToList();
            }

            result.RoomsFound = TargetRooms.Count;

            // With no rooms, the type, profile and material names are never resolved and stay at
            // their defaults in the result.
            if (result.RoomsFound == 0)
            {
                result.Warnings.Add(Messages.StrScanWarnNoRooms());
                return result;
            }

            // A missing sweep type only adds a warning; the scan still runs and counts walls, so
            // the counts do not depend on the type.
            if (settings.SelectedSweepTypeId == null || settings.SelectedSweepTypeId == ElementId.InvalidElementId)
            {
                result.SelectedTypeName = Messages.StrScanTypeNoSelected();
                result.Warnings.Add(Messages.StrScanWarnTypeNoSelected());
            }
            else
            {
                Element typeElem = doc.GetElement(settings.SelectedSweepTypeId);
                result.SelectedTypeName = typeElem is ElementType et ? et.Name : Messages.StrScanUnknown();

                if (typeElem is ElementType type)
                {
                    // If the parameter has a value but its id resolves to no element, the profile
                    // is reported as custom instead of unknown, and no warning is added.
                    Parameter profileParam = type.get_Parameter(BuiltInParameter.WALL_PROFILE_PARAM);
                    if (profileParam != null && profileParam.HasValue)
                    {
                        Element p = doc.GetElement(profileParam.AsElementId());
                        result.ProfileName = p != null ? p.Name : Messages.StrScanCustomProfile();
                    }
                    else
                    {
                        result.ProfileName = Messages.StrScanDefaultProfile();
                        result.Warnings.Add(Messages.StrScanWarnProfileUnknown());
                    }

                    // Unlike the profile, a missing material parameter only sets a label and adds
                    // no warning.
                    Parameter materialParam = type.get_Parameter(BuiltInParameter.WALL_MATERIAL_PARAM);
                    if (materialParam != null && materialParam.HasValue)
                    {
                        Element m = doc.GetElement(materialParam.AsElementId());
                        result.MaterialName = m != null ? m.Name : Messages.StrScanCustomMaterial();
                    }
                    else
                    {
                        result.MaterialName = Messages.StrScanNoMaterial();
                    }
                }
            }

            // This runs after the type lookup, so an explicit profile overrides the type's profile
            // name; an id that resolves to nothing leaves the type-derived name in place.
            if (settings.SelectedProfileId != null && settings.SelectedProfileId != ElementId.InvalidElementId)
            {
                Element profileElem = doc.GetElement(settings.SelectedProfileId);
                if (profileElem != null)
                {
                    result.ProfileName = profileElem.Name;
                }
            }

            // Material override follows the same rule: it replaces the type's material name only
            // when the element exists.
            if (settings.SelectedMaterialId != null && settings.SelectedMaterialId != ElementId.InvalidElementId)
            {
                Element matElem = doc.GetElement(settings.SelectedMaterialId);
                if (matElem != null)
                {
                    result.MaterialName = matElem.Name;
                }
            }

            int willCreate = 0;
            int willReplace = 0;
            int willSkip = 0;
            int existingFound = 0;

            // Tagged sweeps are collected once from the whole document and reused for every wall,
            // so later lookups search this list and do not query the model again.
            List<WallSweep> existingSweeps = new FilteredElementCollector(doc)
                .OfClass(typeof(WallSweep))
                .Cast<WallSweep>()
                .Where(ws => SkirtingMetadata.HasMetadata(ws))
                .ToList();

            existingFound = existingSweeps.Count;
            result.ExistingSkirtingFound = existingFound;
            // 1-based room index used only in the log text.
            int logCounter = 1;

            foreach (Room room in TargetRooms)
            {
                result.DiagnosticLogs.Add($"{Messages.StrScanRoomProcessing()}{logCounter}{Messages.StrScanRoomNameLabel()}{room.Name}{Messages.StrScanRoomNumberLabel()}{room.Number}{Messages.StrScanRoomIdLabel()}{ElementIdConverter.GetIntegerValue(room.Id)}{Messages.StrScanRoomProcessingEnd()}");
                logCounter++;

                IList<IList<BoundarySegment>> segments = GetRoomBoundaries(room);

                // A room without boundaries adds a warning but does not increase willSkip, which
                // counts segments only.
                if (segments == null || segments.Count == 0)
                {
                    result.DiagnosticLogs.Add(Messages.StrScanRoomNoBoundary());
                    result.Warnings.Add($"{Messages.StrScanRoomWarnNoBoundary()}{room.Name}{Messages.StrScanSeparator()}{room.Number}{Messages.StrScanRoomWarnNoBoundaryEnd()}");
                    continue;
                }

                result.DiagnosticLogs.Add($"{Messages.StrScanRoomLoops()}{segments.Count}");

                for (int loopIdx = 0; loopIdx < segments.Count; loopIdx++)
                {
                    // Only the first loop is processed unless IncludeInnerLoops is set; later
                    // loops are logged and skipped.
                    if (loopIdx > 0 && !settings.IncludeInnerLoops)
                    {
                        result.DiagnosticLogs.Add($"{Messages.StrScanLoopLabel()}{loopIdx}{Messages.StrScanRoomSkipInner()}");
                        continue;
                    }

                    IList<BoundarySegment> loop = segments[loopIdx];
                    if (loop == null)
                        continue;

                    result.DiagnosticLogs.Add($"{Messages.StrScanLoopLabel()}{loopIdx}{Messages.StrScanRoomLoopSegments()}{loop.Count}");

                    // The duplicate set is local to one loop, so a wall bounding two rooms, or
                    // appearing in two loops, is counted once in each. For example, a wall shared
                    // by two selected rooms adds 2 to willCreate.
                    HashSet<int> processedWallIds = new HashSet<int>();
                    int segmentNum = 1;

                    foreach (BoundarySegment seg in loop)
                    {
                        if (seg == null)
                            continue;

                        Wall wall = FindWallForSegment(doc, seg);

                        // Segments with no matching wall, such as room separation lines or curtain
                        // walls too far from any other wall, are counted in willSkip.
                        if (wall == null)
                        {
                            willSkip++;
                            string label = seg.ElementId != null ? ElementIdConverter.GetIntegerValue(seg.ElementId).ToString() : Messages.StrScanSegmentUnknown();
                            result.DiagnosticLogs.Add($"{Messages.StrScanSegmentLabel()}{segmentNum}{Messages.StrScanSkipFromElement()}{label}{Messages.StrScanSkipFromElementEnd()}");
                            segmentNum++;
                            continue;
                        }

                        int wallId = ElementIdConverter.GetIntegerValue(wall.Id);

                        // Walls in this branch are counted as new without the duplicate or
                        // existing-sweep checks.
                        if (wall.Document != doc || wall.Document.IsLinked)
                        {
                            if (!settings.IncludeLinkedModels)
                            {
                                result.DiagnosticLogs.Add($"{Messages.StrScanSegmentLabel()}{segmentNum}{Messages.StrScanWallLabel()}{wall.Name}{Messages.StrScanSeparator()}{wallId}{Messages.StrScanSkipLinked()}");
                                segmentNum++;
                                continue;
                            }
                            else
                            {
                                willCreate++;
                                result.DiagnosticLogs.Add($"{Messages.StrScanSegmentLabel()}{segmentNum}{Messages.StrScanWallLabel()}{wall.Name}{Messages.StrScanSeparator()}{wallId}{Messages.StrScanAddLinked()}");
                                segmentNum++;
                            }
                        }
                        else if (processedWallIds.Contains(wallId))
                        {
                            // Repeat segments of the same wall in this loop are only logged. For
                            // example, a wall split into three segments by joining walls adds 1 to
                            // willCreate and produces 2 duplicate log lines.
                            result.DiagnosticLogs.Add($"{Messages.StrScanSegmentLabel()}{segmentNum}{Messages.StrScanWallLabel()}{wall.Name}{Messages.StrScanSeparator()}{wallId}{Messages.StrScanSkipDuplicate()}");
                            segmentNum++;
                        }
                        else
                        {
                            processedWallIds.Add(wallId);

                            // Matching compares the wall id stored in each sweep's metadata with
                            // the integer id of this wall.
                            bool hasExisting = existingSweeps.Any(ws => SkirtingMetadata.GetWallId(ws) == wallId);

                            // When DetectExistingSkirting is off, walls that already have sweeps
                            // fall through to the create branch.
                            if (settings.DetectExistingSkirting && hasExisting)
                            {
                                if (settings.ExistingMode == ExistingSkirtingMode.Skip)
                                {
                                    result.DiagnosticLogs.Add($"{Messages.StrScanSegmentLabel()}{segmentNum}{Messages.StrScanWallLabel()}{wall.Name}{Messages.StrScanSeparator()}{wallId}{Messages.StrScanSkipExisting()}");
                                }
                                else if (settings.ExistingMode == ExistingSkirtingMode.ReplaceExisting)
                                {
                                    // A replacement adds to both counters, so WillBeCreated
                                    // includes replacements. For example, 5 new walls plus 2
                                    // replaced walls give WillBeCreated 7 and WillBeReplaced 2.
                                    willReplace++;
                                    willCreate++;
                                    result.DiagnosticLogs.Add($"{Messages.StrScanSegmentLabel()}{segmentNum}{Messages.StrScanWallLabel()}{wall.Name}{Messages.StrScanSeparator()}{wallId}{Messages.StrScanReplaceExisting()}");
                                }
                                else
                                {
                                    // Any other mode, which is neither Skip nor ReplaceExisting,
                                    // logs the wall and adds to no counter.
                                    result.DiagnosticLogs.Add($"{Messages.StrScanSegmentLabel()}{segmentNum}{Messages.StrScanWallLabel()}{wall.Name}{Messages.StrScanSeparator()}{wallId}{Messages.StrScanSkipExistingDuplicate()}");
                                }
                            }
                            else
                            {
                                willCreate++;
                                result.DiagnosticLogs.Add($"{Messages.StrScanSegmentLabel()}{segmentNum}{Messages.StrScanWallLabel()}{wall.Name}{Messages.StrScanSeparator()}{wallId}{Messages.StrScanCreateNew()}");
                            }

                            segmentNum++;
                        }
                    }
                }
            }

            // One summary warning covers wall-less segments from all rooms; the per-segment detail
            // exists only in DiagnosticLogs.
            if (willSkip > 0)
            {
                result.Warnings.Add($"{willSkip}{Messages.StrScanWarnSkippedSegments()}");
            }

            // willSkip is not stored in a field of the result; it reaches the caller only through
            // the warning text.
            result.WillBeCreated = willCreate;
            result.WillBeReplaced = willReplace;

            return result;
        }

        /// <summary>
        /// Tries the Finish boundary, then the Center boundary, then default options, and returns
        /// the first set that has at least one non-empty loop. Exceptions from any attempt are
        /// swallowed, so a failure moves on to the next option. Returns null when the room is null
        /// or all three attempts fail.
        /// </summary>
        public static IList<IList<BoundarySegment>> GetRoomBoundaries(Room room)
        {
            if (room == null)
                return null;

            try
            {
                SpatialElementBoundaryOptions options1 = new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
                };

                IList<IList<BoundarySegment>> segments1 = room.GetBoundarySegments(options1);
                // A result made only of null or empty loops is treated as a failure, so the next
                // option is tried instead of returning nothing useful.
                if (segments1 != null && segments1.Count > 0 && segments1.Any(l => l != null && l.Count > 0))
                {
                    return segments1;
                }
            }
            catch
            {
            }

            try
            {
                SpatialElementBoundaryOptions options2 = new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center
                };

                IList<IList<BoundarySegment>> segments2 = room.GetBoundarySegments(options2);
                if (segments2 != null && segments2.Count > 0 && segments2.Any(l => l != null && l.Count > 0))
                {
                    return segments2;
                }
            }
            catch
            {
            }

            try
            {
                SpatialElementBoundaryOptions options3 = new SpatialElementBoundaryOptions();
                IList<IList<BoundarySegment>> segments3 = room.GetBoundarySegments(options3);

                if (segments3 != null && segments3.Count > 0)
                {
                    if (segments3.Any(l => l != null && l.Count > 0))
                    {
                        return segments3;
                    }
                }
            }
            catch
            {
            }

            // Callers treat null the same as an empty list: the room is reported as having no
            // boundary.
            return null;
        }

        /// <summary>
        /// Resolves a segment to a non-curtain wall in two stages: it first looks up the segment's
        /// own element id directly, then falls back to the nearest wall to the segment's midpoint.
        /// Returns null if neither stage finds a wall.
        /// </summary>
        public static Wall FindWallForSegment(Document doc, BoundarySegment seg)
        {
            if (seg == null || doc == null)
                return null;

            if (seg.ElementId != null && seg.ElementId != ElementId.InvalidElementId)
            {
                Element el = doc.GetElement(seg.ElementId);

                if (el is Wall wall)
                {
                    // A curtain wall found by id is not returned. Because the fallback also
                    // excludes curtain walls, it can return a nearby non-curtain wall instead.
                    if (wall.WallType != null && wall.WallType.Kind != WallKind.Curtain)
                    {
                        return wall;
                    }
                }
            }

            try
            {
                Curve curve = seg.GetCurve();

                // Curves at or below the application's short-curve tolerance skip the geometric
                // search and yield null.
                if (curve != null && curve.Length > doc.Application.ShortCurveTolerance)
                {
                    // Evaluating at the normalized parameter 0.5 gives the midpoint of the curve
                    // regardless of its length.
                    XYZ midPoint = curve.Evaluate(0.5, true);

                    // Every wall in the document is collected again for each fallback segment, so
                    // the cost grows with segments multiplied by walls.
                    List<Wall> allWalls = new FilteredElementCollector(doc)
                        .OfClass(typeof(Wall))
                        .WhereElementIsNotElementType()
                        .Cast<Wall>()
                        .Where(w => w.WallType != null && w.WallType.Kind != WallKind.Curtain)
                        .ToList();

                    Wall closestWall = null;
                    double minDist = double.MaxValue;

                    foreach (Wall w in allWalls)
                    {
                        try
                        {
                            // Walls without a location curve are skipped, and any exception while
                            // measuring one wall is ignored so that the search continues.
                            LocationCurve wLoc = w.Location as LocationCurve;
                            if (wLoc != null && wLoc.Curve != null)
                            {
                                double dist = wLoc.Curve.Distance(midPoint);
                                // Because the comparison is strict, the first wall found wins a
                                // tie in distance.
                                if (dist < minDist)
                                {
                                    minDist = dist;
                                    closestWall = w;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // The nearest wall is accepted only within 3.0 in the document's internal
                    // length units. For example, a midpoint 0.4 from the nearest wall returns that
                    // wall, while one 3.5 away returns null.
                    if (closestWall != null && minDist <= 3.0)
                    {
                        return closestWall;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
