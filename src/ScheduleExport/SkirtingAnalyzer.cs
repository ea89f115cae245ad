/*
 * Turns a list of rooms and the chosen sweep settings into wall sweeps along each room's finish
 * boundary, all inside one transaction. Analyze first checks the sweep type and reads its profile
 * and material names, then walks every room's boundary loops segment by segment. A segment hosted
 * by an ordinary wall gets a horizontal sweep on the side ResolveWallSide finds facing the room.
 * Any other segment gets a placeholder wall built from the type FindSmallestBasicWallType picks.
 * Every created element is tagged through SkirtingMetadata, and a failure on one segment becomes a
 * warning and a log line instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Licensing;
using RalroLix.Skirting.Models;

namespace ScheduleExport
{
    /// <summary>
    /// Core logic for Revit Room boundaries analysis and Sweep skirting creation.
    /// </summary>
    public class SkirtingAnalyzer
    {
        /// <summary>
        /// The document that every lookup, collector and transaction runs against; it is fixed at
        /// construction, so one analyzer works on one model.
        /// </summary>
        private readonly Document document;

        public SkirtingAnalyzer(Document document)
        {
            this.document = document ?? throw new ArgumentNullException(Resources2.Messages.fwf());
        }

        /// <summary>
        /// Analyzes Revit Rooms boundaries and generates Sweeps along boundary walls.
        /// </summary>
        public SkirtingAnalysisResult Analyze(List<Room> rooms, SkirtingSettingsModel settings)
        {
            // RoomsFound is filled before any check, so even an early return reports how many
            // rooms were passed in (0 for a null list).
            var result = new SkirtingAnalysisResult { RoomsFound = rooms != null ? rooms.Count : 0 };

            if (document == null || rooms == null || rooms.Count == 0)
            {
                // Nothing is opened or changed on these early returns; the result carries only the
                // warning and RoomsFound.
                result.Warnings.Add(Resources2.Messages.gac());
                return result;
            }

            // ====================================================================
            // 1. Selected Sweep Profile and Material Parsing
            // ====================================================================
            if (settings.SelectedSweepTypeId == null || settings.SelectedSweepTypeId == ElementId.InvalidElementId)
            {
                result.Warnings.Add(Resources2.Messages.fyv());
                return result;
            }

            // An id that resolves to nothing, or to something that is not an ElementType, ends the
            // run before any transaction starts.
            var sweepType = document.GetElement(settings.SelectedSweepTypeId) as ElementType;
            if (sweepType == null)
            {
                result.Warnings.Add(Resources2.Messages.gad());
                return result;
            }

            result.SelectedTypeName = sweepType.Name;

            // The profile and material names start as the same placeholder text and keep it when
            // the parameter is missing or points to no element; they are only reported and stored
            // in metadata, not used to build the sweep.
            string profileName = Resources2.Messages.gae();
            var profileParam = sweepType.get_Parameter(BuiltInParameter.SWEEP_PROFILE);
            if (profileParam != null && profileParam.HasValue)
            {
                var profileEl = document.GetElement(profileParam.AsElementId());
                if (profileEl != null) profileName = profileEl.Name;
            }
            result.ProfileName = profileName;

            string materialName = Resources2.Messages.gae();
            var materialParam = sweepType.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
            if (materialParam != null && materialParam.HasValue)
            {
                var materialEl = document.GetElement(materialParam.AsElementId());
                if (materialEl != null) materialName = materialEl.Name;
            }
            result.MaterialName = materialName;

            // ====================================================================
            // 2. Iterate Rooms, collect boundary walls and generate Sweeps
            // ====================================================================
            int sweepsCreated = 0;
            int sweepsSkipped = 0;

            // The Finish location makes segment curves follow the wall faces the room sees rather
            // than wall centerlines, so the midpoint probes in ResolveWallSide start on the face
            // itself.
            var boundaryOptions = new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };

            // One transaction wraps every room, so all sweeps and placeholder walls commit
            // together. Each segment's work has its own try, so one failed segment does not undo
            // the rest. If something outside those blocks throws, the using disposes the started
            // transaction and Revit rolls all of it back.
            using (Transaction tx = new Transaction(document, Resources2.Messages.gaf()))
            {
                tx.Start();

                foreach (var room in rooms)
                {
                    // Skips deleted rooms and rooms whose area is zero or less, which is what
                    // Revit reports for unplaced or unenclosed rooms, before any boundary query.
                    if (room == null || !room.IsValidObject || room.Area <= 0) continue;

                    // Resolve Room Level to host Sweep accurately 
                    var level = document.GetElement(room.LevelId) as Level;
                    // The level is only needed for placeholder walls. When the room's level id
                    // resolves to nothing, the first Level the collector yields is used. If the
                    // model has no level, every fallback segment is skipped silently.
                    if (level == null)
                    {
                        level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                    }

                    // One list per boundary loop, each holding that loop's segments in order.
                    IList<IList<BoundarySegment>> segments = room.GetBoundarySegments(boundaryOptions);
                    if (segments == null || segments.Count == 0)
                    {
                        result.Warnings.Add(Resources2.Messages.fzi() + room.Name + Resources2.Messages.fzj() + room.Number + Resources2.Messages.gag());
                        continue;
                    }

                    result.DiagnosticLogs.Add($"{Resources2.Messages.gah()}{room.Name}{Resources2.Messages.fze()}{room.Number}{Resources2.Messages.fzf()}{ElementIdConverter.GetIntegerValue(room.Id)}{Resources2.Messages.fzg()}");

                    // Iterate through boundary loops (exterior and interior if included)
                    for (int loopIdx = 0; loopIdx < segments.Count; loopIdx++)
                    {
                        // When IncludeInnerLoops is off, only index 0 is kept, so the first loop
                        // returned is treated as the outer boundary. For example, a room around a
                        // column island has two loops, and only the first one gets skirting.
                        if (loopIdx > 0 && !settings.IncludeInnerLoops) continue;

                        var loop = segments[loopIdx];
                        if (loop == null || loop.Count == 0) continue;

                        result.DiagnosticLogs.Add($"{Resources2.Messages.gai()}{loopIdx}{Resources2.Messages.fyo()}{loop.Count}{Resources2.Messages.gaj()}");

                        // Retrieve unique walls bounding this room loop
                        var uniqueWallIds = new HashSet<int>();

                        foreach (var segment in loop)
                        {
                            if (segment == null) continue;

                            // The segment's element may be a non-wall element or nothing at all.
                            // Both cases go to CASE B, and hostElement is kept only for log text.
                            Element hostElement = document.GetElement(segment.ElementId);
                            Wall wall = hostElement as Wall;

                            Curve segmentCurve = segment.GetCurve();
                            // Segments shorter than the application's short-curve tolerance are
                            // dropped before either case, because Revit cannot build curve-driven
                            // elements from them.
                            if (segmentCurve == null || segmentCurve.Length < document.Application.ShortCurveTolerance)
                                continue;

                            // ================================================================
                            // CASE A: HOST IS A NON-CURTAIN REVIT WALL
                            // ================================================================
                            if (wall != null && wall.WallType != null && wall.WallType.Kind != WallKind.Curtain)
                            {
                                // The set is rebuilt for each loop, so de-duplication only applies
                                // within one loop. A wall met in two loops of one room, or
                                // bounding two rooms, gets a sweep each time, on the side resolved
                                // for that room.
                                if (uniqueWallIds.Contains(ElementIdConverter.GetIntegerValue(wall.Id)))
                                {
                                    // Already processed this wall for this room (e.g. room boundary has the same wall twice)
                                    continue;
                                }
                                uniqueWallIds.Add(ElementIdConverter.GetIntegerValue(wall.Id));

                                // Determine side of wall facing the room
                                WallSide wallSide = ResolveWallSide(wall, room, segmentCurve);

                                try
                                {
                                    // Create WallSweep sweep along the wall face on the room boundary!
                                    WallSweepType sweepKind = WallSweepType.Sweep;
                                    
                                    // The false argument makes the sweep horizontal. Distance is
                                    // measured from the wall base, so a wall whose base is offset
                                    // from the room floor moves the skirting by that offset. Both
                                    // offsets are in feet, Revit's internal length unit.
                                    WallSweepInfo sweepInfo = new WallSweepInfo(sweepKind, false)
                                    {
                                        Distance = settings.VerticalOffsetFeet, // Height above floor
                                        DistanceMeasuredFrom = Autodesk.Revit.DB.DistanceMeasuredFrom.Base,
                                        WallOffset = settings.HorizontalOffsetFeet, // Horizontal offset from wall core
                                        WallSide = wallSide
                                    };

                                    WallSweep sweep = WallSweep.Create(wall, settings.SelectedSweepTypeId, sweepInfo);
                                    if (sweep != null)
                                    {
                                        // Tagging happens in the same transaction. WriteMetadata
                                        // swallows its own failures, so the sweep is counted even
                                        // if tagging fails.
                                        SkirtingMetadata.WriteMetadata(sweep, wall, room, settings.SelectedSweepTypeId, profileName, materialName, settings.HorizontalOffsetFeet, settings.VerticalOffsetFeet);
                                        
                                        sweepsCreated++;
                                        result.DiagnosticLogs.Add($"{Resources2.Messages.gak()}{wall.Name}{Resources2.Messages.fzj()}{ElementIdConverter.GetIntegerValue(wall.Id)}{Resources2.Messages.gal()}{wallSide}{Resources2.Messages.gam()}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed sweep is logged with the wall id and also becomes a
                                    // user warning. The wall is already in uniqueWallIds, so
                                    // another segment of the same wall in this loop is not
                                    // retried.
                                    result.DiagnosticLogs.Add($"{Resources2.Messages.gan()}{wall.Name}{Resources2.Messages.fzj()}{ElementIdConverter.GetIntegerValue(wall.Id)}{Resources2.Messages.gao()}{ex.Message}");
                                    result.Warnings.Add($"{Resources2.Messages.gap()}{wall.Name}{Resources2.Messages.gaq()}{ex.Message}");
                                }
                            }
                            // ================================================================
                            // CASE B: CURTAIN WALL / CASEWORK / RAILING / OTHER HOST
                            // ================================================================
                            else
                            {
                                // Build a ghost wall from the thinnest basic WallType
                                try
                                {
                                    if (level == null) continue;

                                    // With no basic wall type in the model, every fallback segment
                                    // adds this same warning and is skipped.
                                    WallType fallbackWallType = FindSmallestBasicWallType(document);
                                    if (fallbackWallType == null)
                                    {
                                        result.Warnings.Add(Resources2.Messages.gar());
                                        continue;
                                    }

                                    double wallThicknessFeet = 0.33; // Minimal 4 inch boundary ghost wall
                                    // The placeholder wall is laid along the boundary curve
                                    // itself, on the resolved level, not flipped and not
                                    // structural.
                                    Wall skirtingBoundaryWall = Wall.Create(document, segmentCurve, fallbackWallType.Id, level.Id, wallThicknessFeet, settings.VerticalOffsetFeet, false, false);

                                    if (skirtingBoundaryWall != null)
                                    {
                                        // Keep the ghost wall from bounding rooms
                                        try
                                        {
                                            Parameter roomBoundingParam = skirtingBoundaryWall.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                                            if (roomBoundingParam != null && !roomBoundingParam.IsReadOnly)
                                            {
                                                // A value of 0 clears the room-bounding flag. If the
                                                // parameter is missing, read-only or throws, the
                                                // wall is still kept, tagged and counted.
                                                roomBoundingParam.Set(0);
                                            }
                                        }
                                        catch { }

                                        // Tag the ghost wall with skirting metadata
                                        SkirtingMetadata.WriteMetadata(skirtingBoundaryWall, wall, room, settings.SelectedSweepTypeId, profileName, materialName, settings.HorizontalOffsetFeet, settings.VerticalOffsetFeet);

                                        // Placeholder walls share the sweep tally. Their metadata
                                        // gets the loop's wall variable, which is null unless the
                                        // host was a curtain wall, so the stored host id is 0 or
                                        // that curtain wall's id.
                                        sweepsCreated++;
                                        string hostIssue = hostElement != null ? hostElement.Name : Resources2.Messages.fzp();
                                        result.DiagnosticLogs.Add($"{Resources2.Messages.gas()}{hostIssue}{Resources2.Messages.gat()}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // When the host element did not resolve, the message falls
                                    // back to the raw segment element id.
                                    string hostName = hostElement != null ? $"{hostElement.Name}{Resources2.Messages.gav()}{ElementIdConverter.GetIntegerValue(hostElement.Id)}{Resources2.Messages.fzg()}" : $"{Resources2.Messages.gau()}{ElementIdConverter.GetIntegerValue(segment.ElementId)}";
                                    result.DiagnosticLogs.Add($"{Resources2.Messages.gaw()}{hostName}{Resources2.Messages.gaq()}{ex.Message}");
                                    result.Warnings.Add($"{Resources2.Messages.gax()}{hostName}{Resources2.Messages.gaq()}{ex.Message}");
                                }
                            }
                        }
                    }
                }

                // Regenerate the document
                try { document.Regenerate(); } catch { }

                // Regeneration errors are ignored, so the commit always follows the loop and
                // everything created above lands as one undo step.
                tx.Commit();
            }

            // This counts the sweeps and placeholder walls actually made during this call.
            result.WillBeCreated = sweepsCreated;
            result.WillBeReplaced = sweepsSkipped;

            return result;
        }

        // --- HELPER: Extracts the thinnest basic WallType from the document ---
        private static WallType? FindSmallestBasicWallType(Document doc)
        {
            if (doc == null) return null;
            // Only basic wall types are considered, so curtain and stacked types are excluded. The
            // smallest Width wins, and ties go to whichever type the collector yields first. The
            // result is null when the model has no basic type.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(a => a.Kind == WallKind.Basic)
                .OrderBy(a => a.Width)
                .FirstOrDefault();
        }

        // --- HELPER: Calculates WallSide facing the room area using a 2-inch offset step ---
        private static WallSide ResolveWallSide(Wall wall, Room room, Curve curve)
        {
            // Any exception in the side test falls through to Exterior.
            try
            {
                // Normalized parameter 0.5 is the segment's midpoint, away from the corners where
                // a neighbouring wall could swallow a probe.
                XYZ midPt = curve.Evaluate(0.5, true);
                XYZ wallNormal = wall.Orientation;

                // Wall.Orientation points toward the wall's exterior face, so the positive step of
                // 1/6 ft probes the exterior side and the negative step probes the interior side.
                // For example, orientation (0,1,0) and midpoint (5,0,0) give probes (5,0.167,0)
                // and (5,-0.167,0).
                XYZ testPtPos = midPt + (wallNormal * (1.0 / 6.0)); // 2 inches normal offset
                XYZ testPtNeg = midPt - (wallNormal * (1.0 / 6.0));

                // Check if either shifted point is inside the room volume/boundary
                if (room.IsPointInRoom(testPtPos))
                {
                    // The positive probe is tested first, so if both probes fall inside the room,
                    // Exterior is returned.
                    return WallSide.Exterior; // Positive normal side
                }
                else if (room.IsPointInRoom(testPtNeg))
                {
                    return WallSide.Interior; // Negative normal side
                }

                // If not resolved using 2 inch test (e.g. very thin walls or protruding corners), use approach via room center point
                LocationPoint? centerLoc = room.Location as LocationPoint;
                // A placed room's location point is its placement point, which need not be the
                // geometric center.
                XYZ? roomCenter = centerLoc?.Point;

                if (roomCenter == null)
                {
                    // Fallback to bounding box center
                    BoundingBoxXYZ bb = room.get_BoundingBox(null);
                    // The bounding-box center is used only when the room has no location point;
                    // passing null asks for the model-space box.
                    if (bb != null) roomCenter = (bb.Min + bb.Max) * 0.5;
                }

                if (roomCenter != null)
                {
                    // For example, normal (0,1,0), midpoint (5,0,0) and center (5,4,0) give
                    // direction (0,1,0) and a dot of 1, so Exterior. A center at (5,-4,0) gives
                    // -1, so Interior. A dot of exactly 0 counts as Exterior.
                    XYZ toRoomDir = (roomCenter - midPt).Normalize();
                    double dot = wallNormal.DotProduct(toRoomDir);
                    return dot >= 0.0 ? WallSide.Exterior : WallSide.Interior;
                }
            }
            catch { }

            // This is also reached when both probes miss and no center point can be found.
            return WallSide.Exterior;
        }
    }
}
