/*
 * Turns Revit rooms into per-side lists of dimension points and into planning counts for interior
 * dimensioning. AnalyzeRooms sends each room through GetRoomBoundaries. That method reads the
 * boundary loops as straight spans, merges collinear neighbours and attaches the doors, windows,
 * curtain walls and openings found by IdentifyOpeningsAlongBoundary. BuildRoomSides then turns
 * each loop into RoomSideInfo sides: one side per span, or, with column protrusions enabled,
 * parallel spans grouped per room side by GroupParallelBoundaries. Several helpers read
 * doc.ActiveView, so the active view's visibility and view range change the result. All lengths
 * are Revit internal feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Licensing;
using Resources2;
using RalroLix.Dimensions.Interior.Models;

namespace DimensionTools
{
    /// <summary>
    /// Analysiert Revit Room-Elemente und extrahiert Raumgrenzen, Öffnungen und Innenmaße.
    /// Verwendet Revit Boundary Segments via Room.GetBoundarySegments().
    /// Identifiziert Öffnungen (Türen, Fenster, Vorhangfassaden, Durchbrüche) entlang der Raumgrenzen.
    ///
    /// Ablauf:
    ///   1. Raumgrenzen extrahieren (Boundary Segments in Revit Koordinaten)
    ///   2. Öffnungen pro Grenze identifizieren
    ///   3. Grenzen pro Seite gruppieren und horizontale/vertikale/schräge Seiten trennen
    ///   4. InteriorAnalysisResult füllen
    ///
    /// Alle Längenwerte in Revit-internen Einheiten (Fuß).
    /// </summary>
    public static class RoomDimensionAnalyzer
    {
        /// <summary>
        /// Winkeltoleranz (Bogenmaß) für den Parallelcheck
        /// </summary>
        private const double ParallelTolerance = 0.1;

        /// <summary>
        /// Abstandstoleranz in Fuß für Kollinearität
        /// </summary>
        private const double CollinearityTolerance = 0.05;

        /// <summary>
        /// Analysiert alle Wohnräume, Studio's, Privaträume, Räumlichkeiten in einem Dokument.
        /// Extrahiert Raumgrenzen und identifiziert angrenzende Öffnungen.
        /// </summary>
        /// <param name="doc">Revit Dokument (muss nicht-null sein).</param>
        /// <param name="rooms">
        /// Liste der zu analysierenden Räume. Muss nicht-null sein.
        /// Eine leere Liste führt zu einer Fehlermeldung.
        /// </param>
        /// <param name="settings">Kalkulationseinstellungen (Toleranz, Öffnungserkennung).</param>
        /// <returns>
        /// <see cref="InteriorAnalysisResult"/> mit Zählern und Meldungen.
        /// Leeres Ergebnis bei ungültigen Eingabewerten.
        /// </returns>
        public static InteriorAnalysisResult AnalyzeRooms(
            Document doc,
            List<Room> rooms,
            InteriorDimensionSettings settings)
        {
            // The result object is created before validation so that the invalid-input path also
            // returns an object, carrying its error, instead of null.
            var result = new InteriorAnalysisResult();

            // A null document, a null list and an empty list all end here with the single
            // No_Rooms_Selected error and zero counters; no room is touched.
            if (doc == null || rooms == null || rooms.Count == 0)
            {
                result.AddError(Messages.No_Rooms_Selected);
                // Returning here also skips the log lines at the end, so an invalid call yields
                // only the error entry.
                return result;
            }

            // RoomsFound counts every room passed in, including rooms whose analysis later throws
            // and only produces a warning.
            result.RoomsFound = rooms.Count;

            // These running totals are summed over all rooms and copied into the result only after
            // the loop, so a room that throws part-way keeps whatever it had already added.
            int totalBoundaries = 0;
            int totalOpenings = 0;
            int totalDimensions = 0;
            int totalPerpendicular = 0;

            foreach (Room room in rooms)
            {
                // Each room has its own try block: any exception becomes a Room_Analysis_Failed
                // warning naming the room and its id, and the loop goes on with the next room.
                try
                {
                    // Schritt 1: Grenzen extrahieren
                    var localMessages = new List<string>();
                    // Skipped-curve notices go into a room-local list and are then raised as
                    // warnings, so a room with several arc segments yields one warning per arc.
                    var boundaries = GetRoomBoundaries(doc, room, settings, localMessages);
                    foreach (string msg in localMessages)
                    {
                        result.AddWarning(msg);
                    }
                    // Boundaries are counted right after extraction, so they stay in
                    // BoundariesFound even if side building below throws for this room.
                    totalBoundaries += boundaries.Count;

                    // Schritt 2: Grenzen nach Seiten gruppieren und Analysen durchführen
                    var sides = BuildRoomSides(doc, room, boundaries, settings);

                    // Sides are the planning unit: each side adds at most one total dimension and
                    // at most one detailed dimension.
                    foreach (var side in sides)
                    {
                        // Openings are counted from the side points, one per Point_Opening_Start
                        // entry, so an opening whose start point was dropped as a near-duplicate
                        // or lies at a side end during grouping is not counted.
                        totalOpenings += side.Points.Count(p => p.Description == Messages.Point_Opening_Start);

                        // With total dimensions on, every side plans exactly one overall
                        // dimension, whether or not it has openings.
                        if (settings.TotalDimensionsEnabled)
                            totalDimensions++;

                        // A side with breaks or openings always plans a detailed chain; a plain
                        // side plans one only when no total dimension covers it. Example: with
                        // both options on, a closed wall side gives 1 total and 0 detailed; with
                        // only detailed on, the same side gives 0 total and 1 detailed.
                        if (settings.DetailedDimensionsEnabled)
                        {
                            if (side.HasBreaksOrOpenings)
                                totalPerpendicular++;
                            else if (!settings.TotalDimensionsEnabled)
                                totalPerpendicular++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The warning carries the name from GetRoomName, the numeric element id and
                    // the exception text; counters already incremented for this room are kept.
                    result.AddWarning(
                        string.Format(
                            Messages.Room_Analysis_Failed,
                            GetRoomName(room),
                            ElementIdConverter.GetIdValue(room.Id),
                            ex.Message));
                }
            }

            // The totals are written once, after all rooms; WarningCount in the last log line
            // therefore includes every per-room warning and skipped-segment notice added above.
            result.BoundariesFound = totalBoundaries;
            result.OpeningsFound = totalOpenings;
            result.TotalDimensionsPlanned = totalDimensions;
            result.DetailedDimensionsPlanned = totalPerpendicular;

            // The log lines repeat the counters in a fixed order as formatted Messages strings,
            // warnings last.
            result.LogMessages.Add(string.Format(Messages.Log_RoomsAnalyzed, result.RoomsFound));
            result.LogMessages.Add(string.Format(Messages.Log_BoundariesFound, result.BoundariesFound));
            result.LogMessages.Add(string.Format(Messages.Log_OpeningsFound, result.OpeningsFound));
            result.LogMessages.Add(string.Format(Messages.Log_TotalDimensionsPlanned, result.TotalDimensionsPlanned));
            result.LogMessages.Add(string.Format(Messages.Log_DetailedDimensionsPlanned, result.DetailedDimensionsPlanned));
            result.LogMessages.Add(string.Format(Messages.Log_Warnings, result.WarningCount));

            return result;
        }

        /// <summary>
        /// Ermittelt die Raumgrenzen eines Wohnraums, Studio's, Privatraums oder einer Räumlichkeit.
        /// </summary>
        /// <param name="doc">Revit Dokument.</param>
        /// <param name="room">
        ///     Wohnraum,  Studio, Privatraum, Räumlichkeit.
        /// </param>
        /// <returns>
        /// Gibt eine Liste der gefundenen Raumgrenzen zurück.
        /// </returns>
        public static List<RoomBoundaryInfo> GetRoomBoundaries(Document doc, Room room)
        {
            // Convenience overload: it passes null settings, so the full overload reads finish
            // boundaries and keeps every boundary wall as found, with no substitution.
            return GetRoomBoundaries(doc, room, (InteriorDimensionSettings)null);
        }

        /// <summary>
        /// Ermittelt Wände, Bauteile entlang der Grenzen des angegebenen Wohnraums, Studio's,
        /// Privatraums oder der Räumlichkeit.
        /// </summary>
        /// <param name="doc">Revit Dokument.</param>
        /// <param name="room">
        ///     Wohnraum,  Studio, Privatraum, Räumlichkeit.
        /// </param>
        /// <param name="settings">
        ///     Einstellungen (z.B. Ausbauschichten ignorieren)
        /// </param>
        /// <returns>
        ///     Gibt eine Liste der gefundenen Raumgrenzen zurück.
        /// </returns>
        public static List<RoomBoundaryInfo> GetRoomBoundaries(
            Document doc,
            Room room,
            InteriorDimensionSettings settings)
        {
            // Forwards a null message list, so skipped segments are dropped without any notice.
            return GetRoomBoundaries(doc, room, settings, null);
        }

        /// <summary>
        /// Ermittelt Wände, Bauteile entlang der Grenzen des angegebenen Wohnraums, Studio's,
        /// Privatraums oder der Räumlichkeit.
        /// </summary>
        /// <param name="doc">Revit Dokument.</param>
        /// <param name="room">
        ///     Wohnraum,  Studio, Privatraum, Räumlichkeit.
        /// </param>
        /// <param name="settings">
        /// Einstellungen (z.B. Ausbauschichten ignorieren).
        /// </param>
        /// <param name="messages">Optionale Liste für Warnmeldungen.</param>
        /// <returns>
        /// Gibt eine Liste der gefundenen Raumgrenzen zurück.
        /// </returns>
        public static List<RoomBoundaryInfo> GetRoomBoundaries(
            Document doc,
            Room room,
            InteriorDimensionSettings settings,
            List<string> messages)
        {
            // The list comes back empty for a null room, for a room without boundary loops, and
            // for loops made only of curved segments.
            var boundaries = new List<RoomBoundaryInfo>();

            if (room == null)
                return boundaries;

            var boundaryOptions = new SpatialElementBoundaryOptions();

            // IgnoreFinishLayers measures to the wall core; with no settings, or with the flag
            // off, the boundary follows the finish face.
            if (settings != null && settings.IgnoreFinishLayers)
            {
                boundaryOptions.SpatialElementBoundaryLocation =
                    SpatialElementBoundaryLocation.CoreBoundary;
            }
            else
            {
                boundaryOptions.SpatialElementBoundaryLocation =
                    SpatialElementBoundaryLocation.Finish;
            }

            IList<IList<BoundarySegment>> allBoundarySegments = null;

            // If reading the core boundary throws, the call is retried once with Finish. An
            // exception from that second call is not caught here and reaches the caller, where
            // AnalyzeRooms turns it into a room warning.
            try
            {
                allBoundarySegments = room.GetBoundarySegments(boundaryOptions);
            }
            catch
            {
                boundaryOptions.SpatialElementBoundaryLocation =
                    SpatialElementBoundaryLocation.Finish;

                allBoundarySegments = room.GetBoundarySegments(boundaryOptions);
            }

            if (allBoundarySegments == null || allBoundarySegments.Count == 0)
                return boundaries;

            // The room's location point is stored on every boundary as RoomCenter. Rooms without a
            // LocationPoint fall back to the origin, which ProcessBoundaryLoop then uses to decide
            // top, bottom, left and right.
            LocationPoint locPt = room.Location as LocationPoint;
            XYZ roomCenter = locPt != null ? locPt.Point : XYZ.Zero;

            // loopIndex is stored on each boundary so BuildRoomSides can regroup the flat list by
            // loop; index 0 is the first loop Revit returns.
            for (int loopIndex = 0; loopIndex < allBoundarySegments.Count; loopIndex++)
            {
                IList<BoundarySegment> loop = allBoundarySegments[loopIndex];

                // Null or empty loops are skipped but still use up their index, so the loop
                // indices on the boundaries can have gaps.
                if (loop == null || loop.Count == 0)
                    continue;

                var loopSegments = new List<WallSegmentSpan>();

                foreach (BoundarySegment seg in loop)
                {
                    WallSegmentSpan segment = new WallSegmentSpan();
                    Curve curve = seg.GetCurve();

                    // A segment with no curve is skipped without a message, unlike the non-line
                    // curves handled next.
                    if (curve == null)
                        continue;

                    Line line = curve as Line;

                    // Only bounded straight lines are handled. Arcs and other curves are dropped
                    // and reported with the 1-based loop number, so a round room can produce no
                    // boundaries at all.
                    if (line == null || !line.IsBound)
                    {
                        if (messages != null)
                        {
                            messages.Add(
                                string.Format(
                                    Messages.Boundary_Loop_Skipped,
                                    GetRoomName(room),
                                    ElementIdConverter.GetIdValue(room.Id),
                                    loopIndex + 1)
                            );
                        }

                        continue;
                    }

                    // seg.ElementId is the element that bounds the room; when it is not a Wall,
                    // wall stays null and boundaryWallId keeps the raw id.
                    ElementId wallElementId = seg.ElementId;
                    Wall wall = doc.GetElement(wallElementId) as Wall;
                    ElementId boundaryWallId = wall != null ? wall.Id : wallElementId;
                    Wall finishWall = null;

                    // When finish layers are ignored, a non-curtain wall that fails
                    // RoomDimensioner.IsDimensionableWall is replaced by the wall from
                    // FindConnectedWall. If there is none, only the id is redirected to the
                    // element found by FindStructuralWallId, and wall keeps the original.
                    if (settings != null && settings.IgnoreFinishLayers && wall != null)
                    {
                        if (wall.WallType == null || wall.WallType.Kind != WallKind.Curtain)
                        {
                            if (!RoomDimensioner.IsDimensionableWall(wall))
                            {
                                Wall structuralHost = FindConnectedWall(doc, wall);

                                if (structuralHost != null)
                                {
                                    wall = structuralHost;
                                    boundaryWallId = structuralHost.Id;
                                }
                                else
                                {
                                    ElementId structuralWallId =
                                        FindStructuralWallId(doc, wall);

                                    if (structuralWallId != null &&
                                        structuralWallId != ElementId.InvalidElementId)
                                    {
                                        boundaryWallId = structuralWallId;
                                    }
                                }
                            }
                        }
                    }

                    // boundaryWalls holds the possibly substituted wall first and then the element
                    // that really bounds the segment, so after a substitution both walls are
                    // searched for openings.
                    var boundaryWalls = new List<Wall>();

                    if (wall != null)
                        boundaryWalls.Add(wall);

                    // finishWall is read again from the segment, whatever the substitution above
                    // did, which is what keeps the original wall in the list.
                    finishWall = doc.GetElement(seg.ElementId) as Wall;

                    if (finishWall != null &&
                        !boundaryWalls.Any(
                            w => w.Id == finishWall.Id))
                    {
                        boundaryWalls.Add(finishWall);
                    }

                    // Start and End keep Revit's loop order, so each span's direction follows the
                    // boundary orientation rather than a fixed axis.
                    segment.Start = line.GetEndPoint(0);
                    segment.End = line.GetEndPoint(1);
                    segment.Wall = wall;
                    segment.ElementId = boundaryWallId;
                    segment.AllWalls = boundaryWalls;

                    loopSegments.Add(segment);
                }

                // Merging runs per loop before lengths and openings are computed, so openings are
                // searched once over each whole straight run instead of once per Revit segment.
                List<WallSegmentSpan> mergedLoop = MergeCollinearBoundarySegments(loopSegments);

                foreach (WallSegmentSpan segment in mergedLoop)
                {
                    // rawDir is the unit 3D direction. Room boundary curves lie in a horizontal
                    // plane, so its Z part is zero and it also serves as the plan direction for
                    // projecting openings.
                    XYZ rawDir = (segment.End - segment.Start).Normalize();
                    double rawLength = segment.Start.DistanceTo(segment.End);

                    // Spans shorter than CollinearityTolerance (0.05 ft) are dropped before they
                    // become boundaries or get openings.
                    if (rawLength < CollinearityTolerance)
                        continue;

                    // Orientation is decided by the larger plan component, and an exact 45° line,
                    // with equal components, counts as vertical. Example: direction (0.6, 0.8)
                    // gives 0.6 > 0.8 false, so vertical.
                    bool isHorizontal = Math.Abs(rawDir.X) > Math.Abs(rawDir.Y);

                    // The span's wall list is copied, so adding segment.Wall here cannot change
                    // the span's own list.
                    var boundaryWalls = new List<Wall>(segment.AllWalls);

                    if (segment.Wall != null &&
                        !boundaryWalls.Any(
                            w => w.Id == segment.Wall.Id))
                    {
                        boundaryWalls.Add(segment.Wall);
                    }

                    // Each RoomBoundaryInfo carries the loop index, room centre and room id, so
                    // later steps can work on the flat list without the Room object.
                    RoomBoundaryInfo info = new RoomBoundaryInfo
                    {
                        StartPoint = segment.Start,
                        EndPoint = segment.End,
                        Direction = rawDir,
                        Length = rawLength,
                        BoundaryLoopIndex = loopIndex,
                        IsHorizontal = isHorizontal,
                        BoundaryWall = segment.Wall,
                        BoundaryWalls = boundaryWalls,
                        RoomCenter = roomCenter,
                        RoomId = room.Id
                    };
                    // Openings are searched with the document's active view, so the visibility and
                    // view range of whatever view is active change which openings each boundary
                    // gets.
                    info.Openings = IdentifyOpeningsAlongBoundary(
                        doc,
                        boundaryWalls,
                        segment.Start,
                        segment.End,
                        rawDir,
                        doc.ActiveView
                    );
                    boundaries.Add(info);
                }
            }

            return boundaries;
        }

        /// <summary>
        /// Working record for one straight boundary span during extraction and merging: AllWalls
        /// collects every wall seen along the span, Wall is the wall used for dimensioning and
        /// ElementId the id chosen for it.
        /// </summary>
        private sealed class WallSegmentSpan
        {
            public XYZ Start { get; set; }
            public XYZ End { get; set; }

            public Wall Wall { get; set; }
            public ElementId ElementId { get; set; }

            /// <summary>
            /// Starts as an empty list, so merging can copy it without a null check.
            /// </summary>
            public List<Wall> AllWalls { get; set; } = new List<Wall>();
        }

        /// <summary>
        /// Fügt Boundary-Segmente eines geschlossenen Raumloops zusammen,
        /// wenn sie fast am selben Treffpunkt liegen und fast dieselbe Richtung haben.
        /// </summary>
        private static List<WallSegmentSpan> MergeCollinearBoundarySegments(
            List<WallSegmentSpan> loop)
        {
            // Null loops and single-span loops come back as the same list instance, not a copy.
            if (loop == null || loop.Count <= 1)
                return loop;

            List<WallSegmentSpan> merged =
                new List<WallSegmentSpan>();

            // current is the span being grown; each next span either extends it or closes it and
            // becomes the new current.
            WallSegmentSpan current = loop[0];

            for (int i = 1; i < loop.Count; i++)
            {
                WallSegmentSpan next = loop[i];

                // Two spans count as connected only when the current end lies within
                // CollinearityTolerance (0.05 ft) of the next start, so the check depends on
                // Revit's loop order.
                bool connected =
                    current.End.DistanceTo(next.Start)
                    < CollinearityTolerance;

                bool sameDirection = false;

                if (connected)
                {
                    XYZ currentDir =
                        (current.End - current.Start).Normalize();

                    XYZ nextDir =
                        (next.End - next.Start).Normalize();

                    // The absolute dot product must exceed cos(ParallelTolerance), about 0.995.
                    // Example: a 5° bend (0.087 rad, cos 0.9962) merges, while a 6° bend (0.105
                    // rad, cos 0.9945) does not. Because of the absolute value, opposite
                    // directions also count as parallel.
                    sameDirection =
                        Math.Abs(
                            currentDir.DotProduct(nextDir)
                        ) > Math.Cos(ParallelTolerance);
                }

                if (connected && sameDirection)
                {
                    // The walls of both spans are united by element id, so a run bounded by two
                    // different walls keeps both for the opening search; null walls from the next
                    // span are skipped.
                    List<Wall> mergedWalls =
                        new List<Wall>(current.AllWalls);

                    foreach (Wall wall in next.AllWalls)
                    {
                        if (wall == null)
                            continue;

                        if (!mergedWalls.Any(
                            w => w.Id == wall.Id))
                        {
                            mergedWalls.Add(wall);
                        }
                    }

                    // A new span replaces current. It runs from the first start to the latest end
                    // and keeps the first non-null Wall and the first span's ElementId.
                    current = new WallSegmentSpan
                    {
                        Start = current.Start,
                        End = next.End,
                        Wall = current.Wall ?? next.Wall,
                        ElementId = current.ElementId,
                        AllWalls = mergedWalls
                    };
                }
                else
                {
                    // A break adds the finished span to the result; the last span is added after
                    // the loop.
                    merged.Add(current);
                    current = next;
                }
            }

            merged.Add(current);

            return merged;
        }

        #region IDENTIFIKATION VON ÖFFNUNGEN

        /// <summary>
        /// Builds the opening list for one boundary. It collects candidates from the boundary
        /// walls, their joined and connected neighbours, their inserts and a padded bounding-box
        /// search. It then filters them by category, visibility, height, plan distance and
        /// position, measures their extent along the boundary, finds a host wall and sorts them by
        /// position.
        /// </summary>
        private static List<BoundaryOpeningInfo> IdentifyOpeningsAlongBoundary(
            Document doc,
            List<Wall> boundaryWalls,
            XYZ boundaryStart,
            XYZ boundaryEnd,
            XYZ direction,
            View view = null)
        {
            var results = new List<BoundaryOpeningInfo>();

            if (doc == null)
                return results;

            // Callers already pass doc.ActiveView; this fallback covers the default parameter.
            if (view == null)
                view = doc.ActiveView;

            // One try block wraps the whole search: any exception ends it and returns the entries
            // added so far, which have not yet been sorted at that point.
            try
            {
                // openings is the candidate list, openingIds keeps the different sources below
                // from adding an element twice, and curtainWallIds marks curtain walls so they
                // count as curtain elements later even without a category match.
                var openings = new List<Element>();
                var openingIds = new HashSet<ElementId>();
                var curtainWallIds = new HashSet<ElementId>();

                var wallsToSearch = new List<Wall>();

                // Null walls and duplicate ids in the boundary list are skipped.
                if (boundaryWalls != null)
                {
                    foreach (Wall bw in boundaryWalls)
                    {
                        if (bw != null
                            && !wallsToSearch.Any(
                                w => w.Id == bw.Id))
                        {
                            wallsToSearch.Add(bw);
                        }
                    }
                }

                // Neighbours go into a separate list and are appended after the loop, because
                // wallsToSearch is being enumerated. Expansion is one level deep: neighbours of
                // neighbours are not added.
                var joinedWalls = new List<Wall>();

                foreach (Wall wall in wallsToSearch)
                {
                    try
                    {
                        // Walls joined in geometry to a boundary wall are searched too, so inserts
                        // cut into an adjoining wall are found; a failed join query is ignored for
                        // that wall.
                        ICollection<ElementId> joined =
                            JoinGeometryUtils.GetJoinedElements(doc, wall);

                        if (joined != null)
                        {
                            foreach (ElementId jId in joined)
                            {
                                Wall joinedWall =
                                    doc.GetElement(jId) as Wall;

                                if (joinedWall != null
                                    && !wallsToSearch.Any(
                                        w => w.Id == joinedWall.Id)
                                    && !joinedWalls.Any(
                                        w => w.Id == joinedWall.Id))
                                {
                                    joinedWalls.Add(joinedWall);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        // FindConnectedWall adds a dimensionable wall that is joined or parallel
                        // nearby, again only if it is not already in either list.
                        Wall connectedStructuralWall =
                            FindConnectedWall(doc, wall);

                        if (connectedStructuralWall != null
                            && !wallsToSearch.Any(
                                w => w.Id == connectedStructuralWall.Id)
                            && !joinedWalls.Any(
                                w => w.Id == connectedStructuralWall.Id))
                        {
                            joinedWalls.Add(connectedStructuralWall);
                        }
                    }
                    catch
                    {
                    }
                }

                wallsToSearch.AddRange(joinedWalls);

                foreach (Wall wall in wallsToSearch)
                {
                    try
                    {
                        // A curtain wall itself counts as one opening that spans its length, and
                        // it is marked in curtainWallIds.
                        if (wall.WallType != null
                            && wall.WallType.Kind == WallKind.Curtain)
                        {
                            // openingIds.Add returns false for an id already present, so a curtain
                            // wall reached through several boundary walls is listed once.
                            if (openingIds.Add(wall.Id))
                                openings.Add(wall);

                            curtainWallIds.Add(wall.Id);
                        }
                    }
                    catch
                    {
                    }

                    // Non-curtain walls are asked for their inserts with rectangular openings
                    // included, shadows excluded, embedded walls included and shared embedded
                    // inserts included, which are the four FindInserts flags in that order.
                    if (wall.WallType == null
                        || wall.WallType.Kind != WallKind.Curtain)
                    {
                        try
                        {
                            IList<ElementId> insertIds =
                                wall.FindInserts(
                                    true,
                                    false,
                                    true,
                                    true
                                );

                            if (insertIds != null)
                            {
                                foreach (ElementId insertId in insertIds)
                                {
                                    if (openingIds.Contains(insertId))
                                        continue;

                                    // The id is marked as seen before its type is checked, so an
                                    // insert that is neither a family instance, an Opening nor a
                                    // curtain wall is ignored from then on.
                                    openingIds.Add(insertId);

                                    Element elem =
                                        doc.GetElement(insertId);

                                    if (elem is FamilyInstance
                                        || elem is Opening)
                                    {
                                        openings.Add(elem);
                                    }
                                    else
                                    {
                                        // Embedded curtain walls returned as inserts count as
                                        // openings and are marked as curtain.
                                        Wall wallInsert =
                                            elem as Wall;

                                        if (wallInsert != null
                                            && wallInsert.WallType != null
                                            && wallInsert.WallType.Kind
                                               == WallKind.Curtain)
                                        {
                                            openings.Add(wallInsert);
                                            curtainWallIds.Add(
                                                wallInsert.Id
                                            );
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Vertical search window: from 10 ft below to 15 ft above the boundary's mid
                // height. Example: a boundary at Z 0 gives -10 to 15.
                double boundaryZ =
                    (boundaryStart.Z + boundaryEnd.Z) / 2.0;

                double zMin = boundaryZ - 10.0;
                double zMax = boundaryZ + 15.0;

                // The reference height comes from the given view; when it is null, only the fixed
                // window around the boundary applies and the height test later on lets everything
                // through.
                double? viewReferenceZ =
                    GetCutPlaneElevation(doc, view);

                // The window is only ever widened, by the reference height ±10 ft. Example: a
                // reference of 4 keeps -10 to 15; a reference of 20 gives -10 to 30.
                if (viewReferenceZ.HasValue)
                {
                    zMin =
                        Math.Min(
                            zMin,
                            viewReferenceZ.Value - 10.0
                        );

                    zMax =
                        Math.Max(
                            zMax,
                            viewReferenceZ.Value + 10.0
                        );
                }

                // The plan box is the boundary's X/Y extent grown by 3.5 ft on each side. Example:
                // a boundary from (0,0) to (12,0) searches X -3.5 to 15.5 and Y -3.5 to 3.5.
                double searchReach = 3.5;

                XYZ searchMin =
                    new XYZ(
                        Math.Min(
                            boundaryStart.X,
                            boundaryEnd.X
                        ) - searchReach,
                        Math.Min(
                            boundaryStart.Y,
                            boundaryEnd.Y
                        ) - searchReach,
                        zMin
                    );

                XYZ searchMax =
                    new XYZ(
                        Math.Max(
                            boundaryStart.X,
                            boundaryEnd.X
                        ) + searchReach,
                        Math.Max(
                            boundaryStart.Y,
                            boundaryEnd.Y
                        ) + searchReach,
                        zMax
                    );

                // One bounding-box filter is shared by all collectors below, so every spatial
                // candidate lies in the same padded box.
                BoundingBoxIntersectsFilter searchBoxFilter =
                    new BoundingBoxIntersectsFilter(
                        new Outline(
                            searchMin,
                            searchMax
                        )
                    );

                // These collectors are lazy and are only evaluated when they are enumerated
                // further down.
                var doorsInBox =
                    new FilteredElementCollector(doc)
                        .OfCategory(
                            BuiltInCategory.OST_Doors
                        )
                        .WherePasses(searchBoxFilter)
                        .OfClass(
                            typeof(FamilyInstance)
                        );

                var windowsInBox =
                    new FilteredElementCollector(doc)
                        .OfCategory(
                            BuiltInCategory.OST_Windows
                        )
                        .WherePasses(searchBoxFilter)
                        .OfClass(
                            typeof(FamilyInstance)
                        );

                var curtainPanelsInBox =
                    new FilteredElementCollector(doc)
                        .OfCategory(
                            BuiltInCategory.OST_CurtainWallPanels
                        )
                        .WherePasses(searchBoxFilter)
                        .OfClass(
                            typeof(FamilyInstance)
                        );

                // Family instances hosted by a curtain wall, of any category, are collected only
                // to find that curtain wall; they are never added as candidates themselves.
                var curtainHostedInstancesInBox =
                    new FilteredElementCollector(doc)
                        .OfClass(
                            typeof(FamilyInstance)
                        )
                        .WherePasses(searchBoxFilter)
                        .Cast<FamilyInstance>()
                        .Where(fi =>
                        {
                            Wall host = fi.Host as Wall;
                            return host != null
                                   && host.WallType != null
                                   && host.WallType.Kind == WallKind.Curtain;
                        });

                var openingsInBox =
                    new FilteredElementCollector(doc)
                        .OfClass(
                            typeof(Opening)
                        )
                        .WherePasses(searchBoxFilter);

                // The curtain walls in the box are materialised with ToList because they are
                // enumerated here and again for every hosted element in the host search.
                var wallsInBox =
                    new FilteredElementCollector(doc)
                        .OfClass(
                            typeof(Wall)
                        )
                        .WherePasses(searchBoxFilter)
                        .Cast<Wall>()
                        .Where(
                            w =>
                                w.WallType != null
                                && w.WallType.Kind == WallKind.Curtain
                        )
                        .ToList();

                // Doors, windows, Opening elements and curtain walls from the box become
                // candidates; curtain panels and curtain-hosted instances do not, they only
                // contribute their host wall.
                var allSearchItems =
                    doorsInBox.Cast<Element>()
                        .Concat(
                            windowsInBox.Cast<Element>()
                        )
                        .Concat(
                            openingsInBox.Cast<Element>()
                        )
                        .Concat(
                            wallsInBox.Cast<Element>()
                        );

                foreach (Element elem in allSearchItems)
                {
                    // Hits from the box are added once by id, so elements already found as inserts
                    // are not duplicated.
                    if (openingIds.Add(elem.Id))
                        openings.Add(elem);

                    Wall curtainHost = elem as Wall;

                    if (curtainHost != null
                        && curtainHost.WallType != null
                        && curtainHost.WallType.Kind
                           == WallKind.Curtain)
                    {
                        curtainWallIds.Add(
                            curtainHost.Id
                        );
                    }
                }

                var hostedElements =
                    curtainPanelsInBox.Cast<Element>()
                        .Concat(
                            curtainHostedInstancesInBox.Cast<Element>()
                        );

                foreach (Element elem in hostedElements)
                {
                    Wall elemHost = null;

                    FamilyInstance fi =
                        elem as FamilyInstance;

                    if (fi != null)
                        elemHost =
                            fi.Host as Wall;

                    // When a hosted element has no Wall host, the plan centre of its bounding box
                    // is matched against curtain walls from the box and from the search list, with
                    // 1 ft of slack; the first wall that contains it wins.
                    if (elemHost == null)
                    {
                        BoundingBoxXYZ elemBoundingBox =
                            elem.get_BoundingBox(null);

                        if (elemBoundingBox != null)
                        {
                            XYZ elemCenter =
                                (elemBoundingBox.Min
                                 + elemBoundingBox.Max)
                                * 0.5;

                            foreach (Wall hostWall in
                                     wallsInBox.Concat(
                                         wallsToSearch.Where(
                                             w => w.WallType != null
                                                  && w.WallType.Kind == WallKind.Curtain)))
                            {
                                BoundingBoxXYZ wb =
                                    hostWall.get_BoundingBox(null);

                                if (wb == null)
                                    continue;

                                // Example: a panel centred at (5.5, 2) matches a curtain wall
                                // whose box spans X 0 to 5 and Y 1.8 to 2.2, since 5.5 ≤ 6 and 2
                                // lies within 0.8 to 3.2.
                                if (elemCenter.X
                                        >= wb.Min.X - 1.0
                                    && elemCenter.X
                                        <= wb.Max.X + 1.0
                                    && elemCenter.Y
                                        >= wb.Min.Y - 1.0
                                    && elemCenter.Y
                                        <= wb.Max.Y + 1.0)
                                {
                                    elemHost = hostWall;
                                    break;
                                }
                            }
                        }
                    }

                    // A curtain host found either way becomes a candidate opening and is marked as
                    // curtain.
                    if (elemHost != null
                        && elemHost.WallType != null
                        && elemHost.WallType.Kind
                           == WallKind.Curtain)
                    {
                        if (openingIds.Add(
                            elemHost.Id))
                        {
                            openings.Add(
                                elemHost
                            );
                        }

                        curtainWallIds.Add(
                            elemHost.Id
                        );
                    }
                }

                double boundaryLength =
                    boundaryStart.DistanceTo(boundaryEnd);

                // planarTolerance is the largest plan distance, 3.5 ft, allowed between an
                // opening's reference point and the boundary line.
                double planarTolerance = 3.5;

                // boundaryUvDot is the boundary start projected on the boundary direction;
                // subtracting it from a point's projection gives that point's distance along the
                // boundary from its start.
                double boundaryUvDot =
                    boundaryStart.DotProduct(
                        direction
                    );

                // Every candidate runs the same chain of tests, and the first test that fails
                // drops it without a message.
                foreach (Element opening in openings)
                {
                    BuiltInCategory cat =
                        BuiltInCategory.INVALID;

                    // The category id is converted to BuiltInCategory; elements without a category
                    // stay INVALID and can only pass as curtain or Opening elements.
                    if (opening.Category != null)
                    {
                        cat =
                            (BuiltInCategory)
                            (long)ElementIdConverter
                            .GetCategoryIdValue(
                                opening.Category.Id
                            );
                    }

                    bool isDoor =
                        cat == BuiltInCategory.OST_Doors;

                    bool isWindow =
                        cat == BuiltInCategory.OST_Windows;

                    // A candidate is a curtain element if it was marked above, is a curtain panel,
                    // is itself a curtain wall, or is a family instance hosted in a curtain wall.
                    bool isCurtainElement =
                        curtainWallIds.Contains(
                            opening.Id
                        )
                        || cat == BuiltInCategory.OST_CurtainWallPanels
                        || (opening as Wall)?.WallType
                           ?.Kind == WallKind.Curtain
                        || ((opening as FamilyInstance)?.Host
                            as Wall)?.WallType?.Kind
                           == WallKind.Curtain;

                    bool isOpeningElement =
                        opening is Opening;

                    // Anything that is not a door, window, curtain element or Opening is dropped
                    // here.
                    if (!isDoor
                        && !isWindow
                        && !isCurtainElement
                        && !isOpeningElement)
                        continue;

                    // Elements hidden in the given view are dropped, so hiding a door in the
                    // active view removes it from the dimension points.
                    if (view != null
                        && opening.CanBeHidden(view)
                        && opening.IsHidden(view))
                        continue;

                    // Doors skip the height test; windows, curtain elements and Opening elements
                    // must reach the view reference height, see IsInViewVerticalRange.
                    bool isPotentialDoorwayOpening =
                        isWindow
                        || isCurtainElement
                        || isOpeningElement;

                    if (isPotentialDoorwayOpening
                        && !IsInViewVerticalRange(
                            opening,
                            viewReferenceZ
                        ))
                    {
                        continue;
                    }

                    // The reference point is the location point, else the midpoint of a bound
                    // location curve, else the bounding box centre; elements with none of these
                    // are skipped.
                    XYZ openingPoint =
                        XYZ.Zero;

                    LocationPoint openingLocPt =
                        opening.Location
                        as LocationPoint;

                    if (openingLocPt != null)
                    {
                        openingPoint =
                            openingLocPt.Point;
                    }
                    else
                    {
                        LocationCurve locCurve =
                            opening.Location
                            as LocationCurve;

                        if (locCurve != null
                            && locCurve.Curve != null
                            && locCurve.Curve
                                .IsBound)
                        {
                            // Evaluating at normalized parameter 0.5 gives the midpoint of the
                            // curve.
                            openingPoint =
                                locCurve.Curve
                                .Evaluate(
                                    0.5,
                                    true
                                );
                        }
                        else
                        {
                            BoundingBoxXYZ bbO =
                                opening.get_BoundingBox(
                                    null
                                );

                            if (bbO == null)
                                continue;

                            openingPoint =
                                (bbO.Min + bbO.Max)
                                * 0.5;
                        }
                    }

                    XYZ boundaryVec =
                        boundaryEnd
                        - boundaryStart;

                    XYZ boundary2D =
                        new XYZ(
                            boundaryVec.X,
                            boundaryVec.Y,
                            0.0
                        ).Normalize();

                    XYZ point2D =
                        new XYZ(
                            openingPoint.X
                                - boundaryStart.X,
                            openingPoint.Y
                                - boundaryStart.Y,
                            0.0
                        );

                    // cross2d is the plan distance from the opening point to the boundary's
                    // infinite line: the unit direction crossed with the offset from the start.
                    // Example: a boundary along +X from (0,0) and an opening at (4, 2) give |1·2 −
                    // 0·4| = 2, within the 3.5 ft limit.
                    double cross2d =
                        Math.Abs(
                            boundary2D.X
                                * point2D.Y
                            - boundary2D.Y
                                * point2D.X
                        );

                    if (cross2d > planarTolerance)
                        continue;

                    // The full 3D point is projected; with a horizontal direction its Z coordinate
                    // drops out.
                    double openingUvDot =
                        openingPoint.DotProduct(
                            direction
                        );

                    // relativeUvPosition is the distance of the opening centre along the boundary
                    // from its start, in feet.
                    double relativeUvPosition =
                        openingUvDot
                        - boundaryUvDot;

                    // Positions up to 1.5 ft beyond either end are still accepted, so openings
                    // near corners stay in; their extent is clipped further down. Example: a
                    // length of 10 accepts -1.5 to 11.5.
                    if (relativeUvPosition < -1.5
                        || relativeUvPosition
                           > boundaryLength
                             + 1.5)
                        continue;

                    double openingWidth =
                        GetOpeningWidth(
                            opening,
                            direction
                        );

                    // A width of zero, or a failed width lookup, falls back to 3 ft.
                    if (openingWidth <= 0.0)
                        openingWidth = 3.0;

                    // The offsets are centre ± half width. Example: position 5 and width 3 give
                    // 3.5 to 6.5.
                    double localStartOffset =
                        relativeUvPosition
                        - openingWidth / 2.0;

                    double localEndOffset =
                        relativeUvPosition
                        + openingWidth / 2.0;

                    Wall openingWallCheck =
                        opening as Wall;

                    // For a curtain wall the centre-based extent is replaced by the projection of
                    // its location curve ends. Example: ends projecting to 12 and 4 give start 4,
                    // end 12, width 8 and centre 8.
                    if (openingWallCheck != null
                        && openingWallCheck.Location
                            is LocationCurve
                            openingLocCurveOverride
                        && openingLocCurveOverride.Curve
                           != null
                        && openingLocCurveOverride.Curve.IsBound
                        && openingWallCheck.WallType != null
                        && openingWallCheck.WallType.Kind
                           == WallKind.Curtain)
                    {
                        XYZ overridePtA =
                            openingLocCurveOverride.Curve
                            .GetEndPoint(0);

                        XYZ overridePtB =
                            openingLocCurveOverride.Curve
                            .GetEndPoint(1);

                        double overrideDotA =
                            overridePtA.DotProduct(
                                direction
                            )
                            - boundaryUvDot;

                        double overrideDotB =
                            overridePtB.DotProduct(
                                direction
                            )
                            - boundaryUvDot;

                        localStartOffset =
                            Math.Min(
                                overrideDotA,
                                overrideDotB
                            );

                        localEndOffset =
                            Math.Max(
                                overrideDotA,
                                overrideDotB
                            );

                        // Width and centre are recomputed from the curtain wall ends, so the
                        // stored values describe the curtain wall and not the earlier estimate.
                        openingWidth =
                            localEndOffset
                            - localStartOffset;

                        relativeUvPosition =
                            (localStartOffset
                             + localEndOffset)
                            * 0.5;
                    }

                    // The extent is clipped to the boundary. Example: position -1 and width 3 give
                    // -2.5 to 0.5, clipped to 0 to 0.5.
                    localStartOffset =
                        Math.Max(
                            0.0,
                            localStartOffset
                        );

                    localEndOffset =
                        Math.Min(
                            boundaryLength,
                            localEndOffset
                        );

                    // Clipped extents under 0.2 ft are dropped. Example: position -1.3 and width
                    // 2.6 give -2.6 to 0, clipped to 0 to 0, so the opening is ignored.
                    if (localEndOffset
                        - localStartOffset
                        < 0.2)
                        continue;

                    // HostWall is the host of the family instance or Opening. For a curtain wall
                    // it is a wall that lists it among its inserts, looked for first among
                    // wallsToSearch and then among all walls in the search box.
                    Wall finalHostWall = null;

                    FamilyInstance fiOpening =
                        opening
                        as FamilyInstance;

                    if (fiOpening != null)
                    {
                        finalHostWall =
                            fiOpening.Host as Wall;
                    }
                    else
                    {
                        Opening openingOpening =
                            opening as Opening;

                        if (openingOpening != null)
                        {
                            finalHostWall =
                                openingOpening.Host
                                as Wall;
                        }
                        else
                        {
                            Wall openingWall =
                                opening as Wall;

                            if (openingWall != null
                                && openingWall.WallType != null
                                && openingWall.WallType.Kind
                                   == WallKind.Curtain)
                            {
                                // A curtain wall embedded in another wall is found by scanning the
                                // inserts of the searched walls, skipping the curtain wall itself.
                                foreach (Wall sw in
                                         wallsToSearch)
                                {
                                    if (sw.Id
                                        == openingWall.Id)
                                        continue;

                                    try
                                    {
                                        IList<ElementId>
                                            inserts =
                                                sw.FindInserts(
                                                    true,
                                                    false,
                                                    true,
                                                    true
                                                );

                                        if (inserts != null
                                            && inserts.Contains(
                                                openingWall.Id))
                                        {
                                            finalHostWall =
                                                sw;
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                // The fallback runs one FindInserts call per wall in the search
                                // box and only when no searched wall embeds the curtain wall.
                                if (finalHostWall
                                    == null)
                                {
                                    try
                                    {
                                        foreach (Wall wallAll in
                                                 new FilteredElementCollector(
                                                         doc
                                                     )
                                                     .OfClass(
                                                         typeof(
                                                             Wall
                                                         )
                                                     )
                                                     .WherePasses(
                                                         searchBoxFilter
                                                     )
                                                     .Cast<Wall>()
                                                     .Where(
                                                         w =>
                                                             w.Id
                                                             != openingWall
                                                                .Id
                                                     ))
                                        {
                                            IList<ElementId>
                                                inserts =
                                                    wallAll.FindInserts(
                                                        true,
                                                        false,
                                                        true,
                                                        true
                                                    );

                                            if (inserts
                                                    != null
                                                && inserts.Contains(
                                                    openingWall
                                                        .Id
                                                ))
                                            {
                                                finalHostWall =
                                                    wallAll;
                                                break;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }

                    // The category text has a fixed precedence: door, then curtain element, then
                    // window, then plain opening. A window hosted in a curtain wall is therefore
                    // labelled as a wall opening.
                    string desc =
                        isDoor
                        ? Messages.BoundaryOpening_Door
                        : isCurtainElement
                          ? Messages.BoundaryOpening_WallOpening
                          : isWindow
                            ? Messages.BoundaryOpening_Window
                            : Messages.BoundaryOpening_Opening;

                    // ProjectedPosition keeps the centre from before clipping, while StartOffset
                    // and EndOffset hold the clipped extent.
                    results.Add(
                        new BoundaryOpeningInfo()
                        {
                            OpeningElement = opening,
                            OpeningId = opening.Id,
                            OpeningCategory = desc,
                            ProjectedPosition =
                                relativeUvPosition,
                            Width = openingWidth,
                            StartOffset =
                                localStartOffset,
                            EndOffset =
                                localEndOffset,
                            HostWall =
                                finalHostWall
                        });
                }

                // Results are ordered by centre position along the boundary; the per-boundary
                // sides built when column protrusions are off take their opening points in this
                // order.
                results.Sort(
                    (a, b) =>
                        a.ProjectedPosition
                         .CompareTo(
                             b.ProjectedPosition
                         )
                );
            }
            catch
            {
            }

            // The list may be empty but is never null.
            return results;
        }

        /// <summary>
        /// Returns true unless a reference height is known and the element's bounding box, widened
        /// by 0.2 ft up and down, misses it. A missing height, a null element, a missing box or an
        /// exception all count as in range. Example: a reference of 4 and a window box from Z 4.3
        /// to 7.3 fail, since 4 &lt; 4.1.
        /// </summary>
        private static bool IsInViewVerticalRange(
            Element opening,
            double? viewReferenceZ)
        {
            if (!viewReferenceZ.HasValue
                || opening == null)
                return true;

            try
            {
                BoundingBoxXYZ bb =
                    opening.get_BoundingBox(
                        null);

                if (bb != null)
                {
                    return viewReferenceZ.Value
                               >= bb.Min.Z - 0.2
                           && viewReferenceZ.Value
                               <= bb.Max.Z + 0.2;
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Reference height for filtering openings. For plan views it is the elevation of the level
        /// of the view range's cut plane plus that plane's offset; other views use their
        /// generating level plus 4 ft. Example: a level at 10 ft with an offset of 4 gives 14;
        /// null when nothing resolves.
        /// </summary>
        public static double? GetCutPlaneElevation(
            Document doc,
            View view)
        {
            if (doc == null
                || view == null)
                return null;

            try
            {
                ViewPlan viewPlan =
                    view as ViewPlan;

                if (viewPlan != null)
                {
                    PlanViewRange range =
                        viewPlan
                        .GetViewRange();

                    if (range != null)
                    {
                        ElementId topLevelId =
                            range.GetLevelId(
                                PlanViewPlane.CutPlane
                            );

                        double offset =
                            range.GetOffset(
                                PlanViewPlane.CutPlane
                            );

                        Level topLevel = null;

                        // The id value must be positive; non-positive values leave topLevel null
                        // and lead to the GenLevel fallback.
                        if (topLevelId != null
                            && topLevelId
                            != ElementId.InvalidElementId
                            && ElementIdConverter
                                .GetIdValue(topLevelId)
                            > 0)
                        {
                            topLevel =
                                doc.GetElement(
                                    topLevelId
                                ) as Level;
                        }

                        // The fallback still adds the cut plane offset, now measured from the
                        // view's own level.
                        if (topLevel == null)
                        {
                            topLevel =
                                viewPlan
                                .GenLevel;
                        }

                        if (topLevel != null)
                            return topLevel.Elevation
                                   + offset;
                    }

                    // A plan view whose range or level cannot be resolved yields null, which turns
                    // off the height test and the widening of the search window.
                    return null;
                }

                Level generatingLevel =
                    view.GenLevel;

                // Views that are not plans use their generating level plus 4 ft; views without a
                // generating level yield null.
                if (generatingLevel != null)
                {
                    return generatingLevel.Elevation
                           + 4.0;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Width along the boundary. Curtain walls use the projected length of their location
        /// curve, family instances their type width parameter and then their instance width
        /// parameter, and everything else, including instances without a usable parameter, the plan
        /// bounding box projected on the direction. 0 means unknown.
        /// </summary>
        private static double GetOpeningWidth(
            Element opening,
            XYZ boundaryDirection)
        {
            if (opening == null)
                return 0.0;

            try
            {
                Wall finishWall =
                    opening as Wall;

                if (finishWall != null)
                {
                    LocationCurve wallLocCurve =
                        finishWall.Location
                        as LocationCurve;

                    if (wallLocCurve != null
                        && wallLocCurve.Curve != null
                        && wallLocCurve.Curve
                            .IsBound
                        && finishWall.WallType != null
                        && finishWall.WallType.Kind
                           == WallKind.Curtain)
                    {
                        XYZ pA =
                            wallLocCurve.Curve
                            .GetEndPoint(0);

                        // Only the part along the boundary counts. Example: a curtain wall 10 ft
                        // long at 30° to the boundary gives 10·cos30°, about 8.66.
                        double r =
                            Math.Abs(
                                (
                                    wallLocCurve.Curve
                                    .GetEndPoint(1)
                                    - pA
                                ).DotProduct(
                                    boundaryDirection
                                )
                            );

                        // Curtain walls shorter than 0.05 ft along the boundary fall through to
                        // the bounding box measure.
                        if (r > 0.05)
                            return r;
                    }
                }

                FamilyInstance fi =
                    opening
                    as FamilyInstance;

                if (fi != null)
                {
                    FamilySymbol sym =
                        fi.Symbol;

                    if (sym != null)
                    {
                        // Type parameters are tried first in a fixed chain of built-in and named
                        // width parameters. The first one that exists wins even if it is empty or
                        // too small, and the instance chain is tried after that.
                        Parameter p =
                            sym.get_Parameter(
                                BuiltInParameter
                                .FAMILY_WIDTH_PARAM
                            )
                            ?? sym.get_Parameter(
                                BuiltInParameter
                                .DOOR_WIDTH
                            )
                            ?? sym.get_Parameter(
                                BuiltInParameter
                                .WINDOW_WIDTH
                            )
                            ?? sym.LookupParameter(
                                Messages.Parameter_Width
                            )
                            ?? sym.LookupParameter(
                                Messages.Parameter_FamilyWidth
                            )
                            ?? sym.LookupParameter(
                                Messages.Parameter_OpeningWidth
                            )
                            ?? sym.LookupParameter(
                                Messages.Parameter_DoorWidth
                            )
                            ?? sym.LookupParameter(
                                Messages.Parameter_WindowWidth
                            )
                            ?? sym.LookupParameter(
                                Messages.Parameter_FamilyPromptWidth
                            )
                            ?? sym.LookupParameter(
                                Messages.Parameter_RoughWidth
                            );

                        // Values of 0.05 ft or less count as missing.
                        if (p != null
                            && p.HasValue
                            && p.AsDouble()
                               > 0.05)
                        {
                            return p.AsDouble();
                        }
                    }

                    // The instance chain is shorter than the type chain: it has no WINDOW_WIDTH
                    // built-in entry.
                    Parameter p2 =
                        fi.get_Parameter(
                            BuiltInParameter
                            .FAMILY_WIDTH_PARAM
                        )
                        ?? fi.get_Parameter(
                            BuiltInParameter
                            .DOOR_WIDTH
                        )
                        ?? fi.LookupParameter(
                            Messages.Parameter_Width
                        )
                        ?? fi.LookupParameter(
                            Messages.Parameter_FamilyWidth
                        )
                        ?? fi.LookupParameter(
                            Messages.Parameter_OpeningWidth
                        )
                        ?? fi.LookupParameter(
                            Messages.Parameter_DoorWidth
                        )
                        ?? fi.LookupParameter(
                            Messages.Parameter_WindowWidth
                        )
                        ?? fi.LookupParameter(
                            Messages.Parameter_FamilyPromptWidth
                        )
                        ?? fi.LookupParameter(
                            Messages.Parameter_RoughWidth
                        );

                    if (p2 != null
                        && p2.HasValue
                        && p2.AsDouble()
                           > 0.05)
                    {
                        return p2.AsDouble();
                    }
                }

                // Fallback: the four plan corners of the element's bounding box are projected on
                // the boundary direction, and their spread is the width. Example: a 3 by 1 ft box
                // with direction +X gives 3; with direction (0.707, 0.707) the projections 0,
                // 2.12, 2.83 and 0.71 give 2.83.
                BoundingBoxXYZ bb =
                    opening.get_BoundingBox(
                        null
                    );

                if (bb != null)
                {
                    XYZ[] corners =
                    {
                        new XYZ(
                            bb.Min.X,
                            bb.Min.Y,
                            0.0
                        ),
                        new XYZ(
                            bb.Max.X,
                            bb.Min.Y,
                            0.0
                        ),
                        new XYZ(
                            bb.Max.X,
                            bb.Max.Y,
                            0.0
                        ),
                        new XYZ(
                            bb.Min.X,
                            bb.Max.Y,
                            0.0
                        )
                    };

                    double[] dots =
                        corners.Select(
                            c =>
                                c.DotProduct(
                                    boundaryDirection
                                )
                        ).ToArray();

                    double w =
                        dots.Max()
                        - dots.Min();

                    if (w > 0.05)
                        return w;
                }
            }
            catch
            {
            }

            // Reached on any failure, or when every measure is 0.05 ft or less; the caller then
            // uses 3 ft.
            return 0.0;
        }

        #endregion

        /// <summary>
        /// Prefers the ROOM_NAME parameter, then Room.Name, then Unnamed_Room, which is also
        /// returned on any exception, so building the warning text cannot fail here.
        /// </summary>
        private static string GetRoomName(Room room)
        {
            try
            {
                Parameter nameParam =
                    room.get_Parameter(
                        BuiltInParameter.ROOM_NAME
                    );

                if (nameParam != null && nameParam.HasValue)
                    return nameParam.AsString();

                return room.Name ?? Messages.Unnamed_Room;
            }
            catch
            {
                return Messages.Unnamed_Room;
            }
        }

        /// <summary>
        /// Finds a dimensionable wall for a finish wall: first any wall joined in geometry that
        /// passes RoomDimensioner.IsDimensionableWall, else a dimensionable wall in the active view
        /// near the midpoint and within about 18° of parallel (|dot| &gt; 0.95). The first match in
        /// collector order is returned, not the nearest; null when none is found or on an
        /// exception.
        /// </summary>
        public static Wall FindConnectedWall(
            Document doc,
            Wall finishWall)
        {
            if (doc == null || finishWall == null)
                return null;

            try
            {
                ICollection<ElementId> joined =
                    JoinGeometryUtils.GetJoinedElements(
                        doc,
                        finishWall
                    );

                if (joined != null)
                {
                    foreach (ElementId jId in joined)
                    {
                        Wall joinedWall =
                            doc.GetElement(jId)
                            as Wall;

                        if (joinedWall != null
                            && RoomDimensioner
                               .IsDimensionableWall(
                                   joinedWall
                               ))
                        {
                            return joinedWall;
                        }
                    }
                }

                // Without a joined match, the search needs a bound straight location line, so a
                // curved finish wall yields null.
                LocationCurve loc =
                    finishWall.Location
                    as LocationCurve;

                if (loc != null)
                {
                    Line line =
                        loc.Curve as Line;

                    if (line != null
                        && line.IsBound)
                    {
                        XYZ dir =
                            line.Direction
                            .Normalize();

                        XYZ mid =
                            line.Evaluate(
                                0.5,
                                true
                            );

                        // The box is a 5 ft cube around the midpoint. Example: a midpoint of (10,
                        // 4, 0) searches X 7.5 to 12.5, Y 1.5 to 6.5 and Z -2.5 to 2.5.
                        double tolerance = 2.5;

                        BoundingBoxXYZ box =
                            new BoundingBoxXYZ()
                            {
                                Min =
                                    new XYZ(
                                        mid.X - tolerance,
                                        mid.Y - tolerance,
                                        mid.Z - tolerance
                                    ),
                                Max =
                                    new XYZ(
                                        mid.X + tolerance,
                                        mid.Y + tolerance,
                                        mid.Z + tolerance
                                    )
                            };

                        BoundingBoxIntersectsFilter filter =
                            new BoundingBoxIntersectsFilter(
                                new Outline(
                                    box.Min,
                                    box.Max
                                )
                            );

                        // The collector is limited to the active view, so walls not shown there
                        // are never candidates.
                        foreach (Wall candidate in
                                 new FilteredElementCollector(
                                         doc,
                                         doc.ActiveView.Id
                                     )
                                     .OfClass(
                                         typeof(
                                             Wall
                                         )
                                     )
                                     .WherePasses(
                                         filter
                                     )
                                     .Cast<Wall>()
                                     .Where(
                                         w =>
                                             w.Id
                                             != finishWall
                                                .Id
                                             && RoomDimensioner
                                                .IsDimensionableWall(
                                                    w
                                                )
                                     ))
                        {
                            LocationCurve cLoc =
                                candidate.Location
                                as LocationCurve;

                            if (cLoc != null)
                            {
                                Line cLine =
                                    cLoc.Curve
                                    as Line;

                                if (cLine != null
                                    && cLine.IsBound)
                                {
                                    double parallel =
                                        Math.Abs(
                                            cLine.Direction
                                                .Normalize()
                                                .DotProduct(
                                                    dir
                                                )
                                        );

                                    if (parallel > 0.95)
                                        return candidate;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the id of a column next to a finish wall: first a joined family instance in the
        /// Columns or Structural Columns category, else the first column in the active view whose
        /// box meets the finish wall box grown by 1.5 ft. Returns null when nothing is found.
        /// </summary>
        private static ElementId FindStructuralWallId(
            Document doc,
            Wall finishWall)
        {
            if (doc == null || finishWall == null)
                return null;

            try
            {
                ICollection<ElementId> joined =
                    JoinGeometryUtils.GetJoinedElements(
                        doc,
                        finishWall
                    );

                if (joined != null)
                {
                    foreach (ElementId jId in joined)
                    {
                        Element jElem =
                            doc.GetElement(jId);

                        if (jElem is FamilyInstance)
                        {
                            FamilyInstance fi =
                                jElem
                                as FamilyInstance;

                            // Category ids are compared as long values with the two column
                            // categories; an element without a category compares as 0 and never
                            // matches.
                            long fiCatId =
                                fi.Category?.Id
                                != null
                                ? ElementIdConverter
                                   .GetIdValue(fi.Category.Id)
                                : 0L;

                            if (
                                fiCatId
                                == (long)
                                   BuiltInCategory
                                   .OST_Columns
                                || fiCatId
                                == (long)
                                   BuiltInCategory
                                   .OST_StructuralColumns
                            )
                            {
                                // The first joined column is returned without any check of
                                // distance or orientation.
                                return fi.Id;
                            }
                        }
                    }
                }

                // Example: a finish wall box from X 0 to 10 becomes X -1.5 to 11.5, and the same
                // growth applies in Y and Z.
                BoundingBoxXYZ bb =
                    finishWall
                    .get_BoundingBox(null);

                if (bb != null)
                {
                    BoundingBoxIntersectsFilter filter =
                        new BoundingBoxIntersectsFilter(
                            new Outline(
                                bb.Min
                                - new XYZ(
                                    1.5,
                                    1.5,
                                    1.5
                                ),
                                bb.Max
                                + new XYZ(
                                    1.5,
                                    1.5,
                                    1.5
                                )
                            )
                        );

                    // Architectural columns are queried first, structural columns only when none
                    // is found.
                    Element structElem =
                        new FilteredElementCollector(
                                doc,
                                doc.ActiveView.Id
                            )
                            .OfCategory(
                                BuiltInCategory
                                .OST_Columns
                            )
                            .WherePasses(
                                filter
                            )
                            .FirstOrDefault()
                        ?? new FilteredElementCollector(
                                doc,
                                doc.ActiveView.Id
                            )
                            .OfCategory(
                                BuiltInCategory
                                .OST_StructuralColumns
                            )
                            .WherePasses(
                                filter
                            )
                            .FirstOrDefault();

                    if (structElem != null)
                        return structElem.Id;
                }
            }
            catch
            {
            }

            return null;
        }

        #region Seiten-Gruppierung

        /// <summary>
        /// Regroups the flat boundary list by BoundaryLoopIndex and processes each loop on its own,
        /// so a side never mixes spans of different loops; loops come in order of first occurrence,
        /// which is extraction order.
        /// </summary>
        public static List<RoomSideInfo> BuildRoomSides(
            Document doc,
            Room room,
            List<RoomBoundaryInfo> boundaries,
            InteriorDimensionSettings settings)
        {
            var sides = new List<RoomSideInfo>();

            // A null or empty list yields no sides.
            if (boundaries == null || boundaries.Count == 0)
                return sides;

            foreach (var group in boundaries
                .GroupBy(b => b.BoundaryLoopIndex))
            {
                sides.AddRange(
                    ProcessBoundaryLoop(
                        doc,
                        room,
                        group.ToList(),
                        settings
                    )
                );
            }

            return sides;
        }

        /// <summary>
        /// Works in two modes. Without column protrusions, every boundary becomes one side with its
        /// own points. With them, boundaries near an axis are sorted into bottom, top, left and
        /// right bins and merged by GroupParallelBoundaries, while slanted ones become single sides
        /// named Side_Perpendicular.
        /// </summary>
        private static List<RoomSideInfo> ProcessBoundaryLoop(
            Document doc,
            Room room,
            List<RoomBoundaryInfo> loopBoundaries,
            InteriorDimensionSettings settings)
        {
            var sides = new List<RoomSideInfo>();

            if (loopBoundaries == null || loopBoundaries.Count == 0)
                return sides;

            // ulo switches to the grouping mode; it is false when settings are null.
            bool ulo =
                settings != null
                && settings.IncludeColumnProtrusions;

            // tcps is the grouping tolerance in feet from MaxColumnProtrusion; null settings, and
            // a zero or negative result, take the fixed default.
            double tcps =
                settings != null
                    ? settings.ConvertToFeet(
                        settings.MaxColumnProtrusion
                    )
                    : 3.9370078740157477;

            if (tcps <= 0.0)
                tcps = 3.9370078740157477;

            // All boundaries of a room carry the same RoomCenter, so the first one serves the
            // whole loop.
            XYZ roomCenter =
                loopBoundaries[0].RoomCenter;

            // The room's own id is preferred; a null room falls back to the id stored on the
            // boundary.
            ElementId roomId =
                room != null
                    ? room.Id
                    : loopBoundaries[0].RoomId;

            // Ungrouped mode: one side per boundary in loop order, slanted boundaries included.
            if (!ulo)
            {
                foreach (RoomBoundaryInfo bd in
                         loopBoundaries)
                {
                    string sn;
                    XYZ sp, ep;
                    double sl;

                    // Sides are named by where the start point lies against the centre. Example:
                    // with a centre at Y 6, a horizontal boundary starting at Y 0 is Side_Bottom;
                    // a slanted boundary uses the same rule on its dominant axis.
                    sn =
                        bd.IsHorizontal
                            ? bd.StartPoint.Y < roomCenter.Y
                              ? Messages.Side_Bottom
                              : Messages.Side_Top
                            : bd.StartPoint.X < roomCenter.X
                              ? Messages.Side_Left
                              : Messages.Side_Right;

                    sp = bd.StartPoint;
                    ep = bd.EndPoint;
                    sl = bd.Length;

                    // The normal is the direction turned 90° counter-clockwise in plan, and here
                    // it is not flipped toward the room. Example: direction (1,0,0) gives (0,1,0).
                    XYZ normal =
                        new XYZ(
                            -bd.Direction.Y,
                            bd.Direction.X,
                            0.0
                        ).Normalize();

                    // Direction, start, end and length are copied unchanged, so the side keeps
                    // Revit's loop orientation.
                    RoomSideInfo side =
                        new RoomSideInfo
                        {
                            RoomId = roomId,
                            RoomCenter = roomCenter,
                            SideName = sn,
                            Direction =
                                bd.Direction,
                            Normal = normal,
                            StartPoint = sp,
                            EndPoint = ep,
                            Length = sl
                        };

                    if (bd.BoundaryWall != null)
                        side.AssociatedWalls.Add(
                            bd.BoundaryWall
                        );

                    if (bd.BoundaryWalls != null)
                    {
                        foreach (Wall wall in
                                 bd.BoundaryWalls)
                        {
                            if (wall != null
                                && !side.AssociatedWalls.Any(
                                    w =>
                                        w.Id
                                        == wall.Id))
                            {
                                side.AssociatedWalls.Add(
                                    wall
                                );
                            }
                        }
                    }

                    // Walls of neighbouring boundaries are added when either end of this boundary
                    // lies within 3 ft of an end of the other, so the corner walls at both ends
                    // join the side's wall list.
                    foreach (RoomBoundaryInfo other in
                             loopBoundaries)
                    {
                        if (other == bd)
                            continue;

                        double ds =
                            Math.Min(
                            other.StartPoint.DistanceTo(
                                bd.StartPoint
                            ),
                            other.EndPoint.DistanceTo(
                                bd.StartPoint
                            )
                        );

                        double de =
                            Math.Min(
                            other.StartPoint.DistanceTo(
                                bd.EndPoint
                            ),
                            other.EndPoint.DistanceTo(
                                bd.EndPoint
                            )
                        );

                        // Example: this boundary starts at (0,0) and another ends at (0.5, 2.5);
                        // the distance is about 2.55 < 3, so that boundary's walls are added.
                        if (ds < 3.0 || de < 3.0)
                        {
                            if (other.BoundaryWall
                                    != null
                                && !side
                                    .AssociatedWalls
                                    .Any(
                                        w =>
                                            w.Id
                                            == other.BoundaryWall
                                                .Id))
                            {
                                side.AssociatedWalls.Add(
                                    other
                                        .BoundaryWall
                                );
                            }

                            if (other.BoundaryWalls
                                    != null)
                            {
                                foreach (Wall
                                         wall in
                                         other.BoundaryWalls)
                                {
                                    if (wall != null
                                        && !side
                                            .AssociatedWalls
                                            .Any(
                                                w =>
                                                    w.Id
                                                    == wall.Id))
                                    {
                                        side.AssociatedWalls.Add(
                                            wall
                                        );
                                    }
                                }
                            }
                        }
                    }

                    // Points run from the start, through each opening's start and end in the order
                    // IdentifyOpeningsAlongBoundary sorted them, to the end. Distances are
                    // measured from this boundary's start and are not sorted again.
                    side.Points.Add(
                        new RoomSidePointInfo
                        {
                            Point = bd.StartPoint,
                            ProjectedDistance = 0.0,
                            AssociatedElement =
                                bd.BoundaryWall,
                            Description =
                                Messages
                                .Point_WallStart
                        });

                    foreach (BoundaryOpeningInfo op in
                             bd.Openings)
                    {
                        // Opening points are rebuilt from the clipped offsets along the boundary
                        // direction. Example: start (0,0), direction +X and offsets 3.5 and 6.5
                        // give (3.5,0) and (6.5,0).
                        XYZ ocs =
                            bd.StartPoint
                            + bd.Direction * op.StartOffset;

                        XYZ oce =
                            bd.StartPoint
                            + bd.Direction * op.EndOffset;

                        side.Points.Add(
                            new RoomSidePointInfo
                            {
                                Point = ocs,
                                ProjectedDistance =
                                    op.StartOffset,
                                AssociatedElement =
                                    op.OpeningElement,
                                Description =
                                    Messages
                                    .Point_Opening_Start
                            });

                        side.Points.Add(
                            new RoomSidePointInfo
                            {
                                Point = oce,
                                ProjectedDistance =
                                    op.EndOffset,
                                AssociatedElement =
                                    op.OpeningElement,
                                Description =
                                    Messages
                                    .Point_Opening_End
                            });
                    }

                    // The end point gets a ProjectedDistance equal to the boundary length, which
                    // closes the chain.
                    side.Points.Add(
                        new RoomSidePointInfo
                        {
                            Point = bd.EndPoint,
                            ProjectedDistance = bd.Length,
                            AssociatedElement =
                                bd.BoundaryWall,
                            Description =
                                Messages
                                .Point_WallEnd
                        });

                    sides.Add(side);
                }

                return sides;
            }

            // Bins: hlr and hur take the horizontal boundaries below and above the centre, lvr and
            // rvr the vertical ones left and right of it, and perp all the rest.
            var hlr = new List<RoomBoundaryInfo>();
            var hur = new List<RoomBoundaryInfo>();
            var lvr = new List<RoomBoundaryInfo>();
            var rvr = new List<RoomBoundaryInfo>();
            var perp = new List<RoomBoundaryInfo>();

            foreach (RoomBoundaryInfo bd in
                     loopBoundaries)
            {
                XYZ dir =
                    bd.Direction;

                // A boundary counts as horizontal when |X| of its direction exceeds 0.9, within
                // about 25.8° of the X axis, and as vertical when |Y| exceeds 0.9; anything else
                // goes to perp. The midpoint picks the bin, and a midpoint exactly at the centre
                // goes to bottom or left.
                if (Math.Abs(dir.X) > 0.9)
                {
                    if ((bd.StartPoint.Y
                            + bd.EndPoint.Y)
                        / 2.0
                        <= roomCenter.Y)
                    {
                        hlr.Add(bd);
                    }
                    else
                    {
                        hur.Add(bd);
                    }
                }
                else if (Math.Abs(dir.Y) > 0.9)
                {
                    if ((bd.StartPoint.X
                            + bd.EndPoint.X)
                        / 2.0
                        <= roomCenter.X)
                    {
                        lvr.Add(bd);
                    }
                    else
                    {
                        rvr.Add(bd);
                    }
                }
                else
                {
                    perp.Add(bd);
                }
            }

            // The bottom and left bins are ordered ascending and the top and right bins
            // descending, so each group starts with the boundary farthest from the room centre.
            sides.AddRange(
                GroupParallelBoundaries(
                    doc,
                    roomId,
                    roomCenter,
                    hlr,
                    isHorizontal: true,
                    ascending: true,
                    toleranceFeet: tcps,
                    sideName: Messages.Side_Bottom
                )
            );

            sides.AddRange(
                GroupParallelBoundaries(
                    doc,
                    roomId,
                    roomCenter,
                    hur,
                    isHorizontal: true,
                    ascending: false,
                    toleranceFeet: tcps,
                    sideName: Messages.Side_Top
                )
            );

            sides.AddRange(
                GroupParallelBoundaries(
                    doc,
                    roomId,
                    roomCenter,
                    lvr,
                    isHorizontal: false,
                    ascending: true,
                    toleranceFeet: tcps,
                    sideName: Messages.Side_Left
                )
            );

            sides.AddRange(
                GroupParallelBoundaries(
                    doc,
                    roomId,
                    roomCenter,
                    rvr,
                    isHorizontal: false,
                    ascending: false,
                    toleranceFeet: tcps,
                    sideName: Messages.Side_Right
                )
            );

            // Slanted boundaries become single sides; they are never merged with one another.
            foreach (RoomBoundaryInfo pb in perp)
            {
                XYZ pn = new XYZ(
                    -pb.Direction.Y,
                    pb.Direction.X,
                    0.0
                ).Normalize();

                // The normal is flipped when it points away from the centre as seen from the start
                // point, so slanted sides face into the room. Example: direction (0.6, 0.8) gives
                // (-0.8, 0.6); with the centre at (-5, 5) from the start the dot product is about
                // 0.99, so it is kept.
                if (pn.DotProduct(
                        (roomCenter
                         - pb.StartPoint)
                        .Normalize()) < 0)
                {
                    pn = pn.Negate();
                }

                // Slanted sides keep the boundary's own start, end, direction and length.
                RoomSideInfo ss =
                    new RoomSideInfo
                    {
                        RoomId = roomId,
                        RoomCenter = roomCenter,
                        SideName =
                            Messages.Side_Perpendicular,
                        Direction = pb.Direction,
                        Normal = pn,
                        StartPoint = pb.StartPoint,
                        EndPoint = pb.EndPoint,
                        Length = pb.Length
                    };

                // Walls are collected here only when the boundary has a BoundaryWall; that wall's
                // BoundaryWalls, its FindConnectedWall result and its joined walls are added too,
                // and errors from the join query are ignored.
                if (pb.BoundaryWall != null)
                {
                    ss.AssociatedWalls.Add(
                        pb.BoundaryWall
                    );

                    if (pb.BoundaryWalls != null)
                    {
                        foreach (Wall wall in
                                 pb.BoundaryWalls)
                        {
                            if (wall != null
                                && !ss.AssociatedWalls.Any(
                                    w =>
                                        w.Id
                                        == wall.Id))
                            {
                                ss.AssociatedWalls.Add(
                                    wall
                                );
                            }
                        }
                    }

                    // The connected wall is looked up from BoundaryWall only, not from the other
                    // walls in the list.
                    Wall structuralHost =
                        FindConnectedWall(
                            doc,
                            pb.BoundaryWall
                        );

                    if (structuralHost != null
                        && !ss.AssociatedWalls.Any(
                            w =>
                                w.Id
                                == structuralHost.Id))
                    {
                        ss.AssociatedWalls.Add(
                            structuralHost
                        );
                    }

                    try
                    {
                        ICollection<ElementId>
                            perpJoined =
                                JoinGeometryUtils.GetJoinedElements(
                                    doc,
                                    pb.BoundaryWall
                                );

                        if (perpJoined != null)
                        {
                            foreach (ElementId
                                     jId in
                                     perpJoined)
                            {
                                Wall joinedWall =
                                    doc.GetElement(
                                        jId
                                    ) as Wall;

                                if (joinedWall != null
                                    && !ss.AssociatedWalls
                                        .Any(w =>
                                            w.Id
                                            == joinedWall.Id))
                                {
                                    ss.AssociatedWalls.Add(
                                        joinedWall
                                    );
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Walls of neighbours within 3 ft of either end are added as in the ungrouped
                // mode.
                foreach (RoomBoundaryInfo other in
                         loopBoundaries)
                {
                    if (other == pb)
                        continue;

                    double ds1 =
                        Math.Min(
                        other.StartPoint.DistanceTo(
                            pb.StartPoint
                        ),
                        other.EndPoint.DistanceTo(
                            pb.StartPoint
                        )
                    );

                    double de1 =
                        Math.Min(
                        other.StartPoint.DistanceTo(
                            pb.EndPoint
                        ),
                        other.EndPoint.DistanceTo(
                            pb.EndPoint
                        )
                    );

                    if (ds1 < 3.0 || de1 < 3.0)
                    {
                        if (other.BoundaryWall != null
                            && !ss.AssociatedWalls
                                .Any(w =>
                                    w.Id
                                    == other.BoundaryWall.Id))
                        {
                            ss.AssociatedWalls.Add(
                                other.BoundaryWall
                            );
                        }

                        if (other.BoundaryWalls != null)
                        {
                            foreach (Wall wall in
                                     other.BoundaryWalls)
                            {
                                if (wall != null
                                    && !ss.AssociatedWalls
                                        .Any(w =>
                                            w.Id
                                            == wall.Id))
                                {
                                    ss.AssociatedWalls.Add(
                                        wall
                                    );
                                }
                            }
                        }
                    }
                }

                ss.Points.Add(
                    new RoomSidePointInfo
                    {
                        Point = pb.StartPoint,
                        ProjectedDistance = 0.0,
                        AssociatedElement =
                            pb.BoundaryWall,
                        Description =
                            Messages
                            .Point_WallStart
                    });

                // Opening points are placed along the slanted direction from the clipped offsets,
                // as in the ungrouped mode.
                foreach (BoundaryOpeningInfo op in
                         pb.Openings)
                {
                    XYZ ocs =
                        pb.StartPoint
                        + pb.Direction
                        * op.StartOffset;

                    XYZ oce =
                        pb.StartPoint
                        + pb.Direction
                        * op.EndOffset;

                    ss.Points.Add(
                        new RoomSidePointInfo
                        {
                            Point = ocs,
                            ProjectedDistance =
                                op.StartOffset,
                            AssociatedElement =
                                op.OpeningElement,
                            Description =
                                Messages
                                .Point_Opening_Start
                        });

                    ss.Points.Add(
                        new RoomSidePointInfo
                        {
                            Point = oce,
                            ProjectedDistance =
                                op.EndOffset,
                            AssociatedElement =
                                op.OpeningElement,
                            Description =
                                Messages
                                .Point_Opening_End
                        });
                }

                ss.Points.Add(
                    new RoomSidePointInfo
                    {
                        Point = pb.EndPoint,
                        ProjectedDistance =
                            pb.Length,
                        AssociatedElement =
                            pb.BoundaryWall,
                        Description =
                            Messages.Point_WallEnd
                    });

                // Unlike the ungrouped mode, these points are sorted by distance; OrderBy is
                // stable, so points at the same distance keep their insertion order.
                ss.Points = ss.Points
                              .OrderBy(
                                  pp =>
                                      pp
                                      .ProjectedDistance
                              )
                              .ToList();

                sides.Add(ss);
            }

            return sides;
        }

        /// <summary>
        /// Fasst parallele Grenzen einer Raumseite zusammen, deren Versatz innerhalb
        /// der Toleranz liegt (z.B. Stützenvorsprünge), und erzeugt daraus eine Seite.
        /// </summary>
        private static List<RoomSideInfo> GroupParallelBoundaries(
            Document doc,
            ElementId roomId,
            XYZ roomCenter,
            List<RoomBoundaryInfo> boundaries,
            bool isHorizontal,
            bool ascending,
            double toleranceFeet,
            string sideName)
        {
            var sides =
                new List<RoomSideInfo>();

            if (boundaries == null
                || boundaries.Count == 0)
            {
                return sides;
            }

            // lineOffsetOf is the boundary's midpoint Y for horizontal sides and midpoint X for
            // vertical ones, the coordinate across the side.
            Func<RoomBoundaryInfo, double> lineOffsetOf =
                b => isHorizontal
                    ? (b.StartPoint.Y + b.EndPoint.Y) / 2.0
                    : (b.StartPoint.X + b.EndPoint.X) / 2.0;

            List<RoomBoundaryInfo> orderedBoundaries =
                boundaries
                    .OrderBy(b =>
                        ascending
                            ? lineOffsetOf(b)
                            : -lineOffsetOf(b))
                    .ToList();

            var groups =
                new List<List<RoomBoundaryInfo>>();

            // Each boundary joins the first group whose first member lies within toleranceFeet of
            // it, or else starts a new group. The test is against the group's first member, not a
            // chain. Example with a tolerance of 1: offsets 0, 0.8 and 1.6 give the groups {0,
            // 0.8} and {1.6}.
            foreach (RoomBoundaryInfo boundary in
                     orderedBoundaries)
            {
                double boundaryOffset =
                    lineOffsetOf(boundary);

                bool grouped = false;

                foreach (var group in groups)
                {
                    if (Math.Abs(boundaryOffset - lineOffsetOf(group[0]))
                        <= toleranceFeet)
                    {
                        group.Add(boundary);
                        grouped = true;
                        break;
                    }
                }

                if (!grouped)
                {
                    groups.Add(
                        new List<RoomBoundaryInfo>
                        {
                            boundary
                        });
                }
            }

            // The axis is always +X or +Y, so side directions and projections ignore each
            // boundary's own running direction.
            XYZ axis =
                isHorizontal
                    ? XYZ.BasisX
                    : XYZ.BasisY;

            foreach (var group in groups)
            {
                RoomBoundaryInfo first =
                    group[0];

                // The side line sits at the first member's offset, and the other members are
                // projected onto it. Example: a bottom wall at Y 0 and a column face at Y 0.8 form
                // one side at Y 0.
                double lineOffset =
                    lineOffsetOf(first);

                // The extent starts inverted, so the first member sets both bounds.
                double minProjection = double.MaxValue;
                double maxProjection = double.MinValue;

                var rawPoints =
                    new List<RoomSidePointInfo>();

                var walls =
                    new List<Wall>();

                foreach (RoomBoundaryInfo boundary in group)
                {
                    if (boundary.BoundaryWall != null
                        && !walls.Any(a =>
                            a.Id == boundary.BoundaryWall.Id))
                    {
                        walls.Add(boundary.BoundaryWall);
                    }

                    if (boundary.BoundaryWalls != null)
                    {
                        foreach (Wall wall in
                                 boundary.BoundaryWalls)
                        {
                            if (wall != null
                                && !walls.Any(a =>
                                    a.Id == wall.Id))
                            {
                                walls.Add(wall);
                            }
                        }
                    }

                    // Opening host walls and curtain walls that act as openings are added too, so
                    // startWall and endWall below can be chosen from them.
                    if (boundary.Openings != null)
                    {
                        foreach (BoundaryOpeningInfo op in
                                 boundary.Openings)
                        {
                            if (op.HostWall != null
                                && !walls.Any(a =>
                                    a.Id == op.HostWall.Id))
                            {
                                walls.Add(op.HostWall);
                            }

                            if (op.OpeningElement is Wall openingWall
                                && !walls.Any(a =>
                                    a.Id == openingWall.Id))
                            {
                                walls.Add(openingWall);
                            }
                        }
                    }

                    // Projections are absolute coordinates on the axis; they are made relative to
                    // minProjection only when the points are placed.
                    double startProjection =
                        boundary.StartPoint.DotProduct(axis);

                    double endProjection =
                        boundary.EndPoint.DotProduct(axis);

                    // lower and upper make the extent independent of the member's running
                    // direction.
                    double lower =
                        Math.Min(startProjection, endProjection);

                    double upper =
                        Math.Max(startProjection, endProjection);

                    if (lower < minProjection)
                        minProjection = lower;

                    if (upper > maxProjection)
                        maxProjection = upper;

                    // Ends of members more than 0.15 ft off the side line are marked
                    // Point_WallProjected; ends on the line are Point_Backup and give way to
                    // openings at the same spot.
                    bool isOffsetFromLine =
                        Math.Abs(lineOffsetOf(boundary) - lineOffset)
                        > 0.15;

                    string wallPointDescription =
                        isOffsetFromLine
                            ? Messages.Point_WallProjected
                            : Messages.Point_Backup;

                    // Both ends of every member become candidate points, including the group's
                    // outer ends; those at 0 or at the side length are filtered out again below.
                    rawPoints.Add(
                        new RoomSidePointInfo
                        {
                            Point = boundary.StartPoint,
                            ProjectedDistance = startProjection,
                            AssociatedElement = boundary.BoundaryWall,
                            Description = wallPointDescription
                        });

                    rawPoints.Add(
                        new RoomSidePointInfo
                        {
                            Point = boundary.EndPoint,
                            ProjectedDistance = endProjection,
                            AssociatedElement = boundary.BoundaryWall,
                            Description = wallPointDescription
                        });

                    foreach (BoundaryOpeningInfo op in
                             boundary.Openings)
                    {
                        XYZ ocs =
                            boundary.StartPoint
                            + boundary.Direction
                            * op.StartOffset;

                        XYZ oce =
                            boundary.StartPoint
                            + boundary.Direction
                            * op.EndOffset;

                        double osd =
                            ocs.DotProduct(axis);

                        double oed =
                            oce.DotProduct(axis);

                        // Opening start and end are swapped when the boundary runs against the
                        // axis, so Point_Opening_Start always has the smaller projection. Example:
                        // a top boundary running −X from X 20 with offsets 3 and 6 gives
                        // projections 17 and 14, so the start becomes 14.
                        bool inOrder = osd <= oed;

                        rawPoints.Add(
                            new RoomSidePointInfo
                            {
                                Point = inOrder ? ocs : oce,
                                ProjectedDistance = Math.Min(osd, oed),
                                AssociatedElement = op.OpeningElement,
                                HostWall = op.HostWall,
                                Description = Messages.Point_Opening_Start
                            });

                        rawPoints.Add(
                            new RoomSidePointInfo
                            {
                                Point = inOrder ? oce : ocs,
                                ProjectedDistance = Math.Max(osd, oed),
                                AssociatedElement = op.OpeningElement,
                                HostWall = op.HostWall,
                                Description = Messages.Point_Opening_End
                            });
                    }
                }

                // Groups that span 0.1 ft or less along the axis produce no side.
                if (minProjection >= maxProjection - 0.1)
                    continue;

                // The side ends are the group's minimum and maximum projections, placed on the
                // side line at the first member's Z.
                XYZ sideStart =
                    isHorizontal
                        ? new XYZ(minProjection, lineOffset, first.StartPoint.Z)
                        : new XYZ(lineOffset, minProjection, first.StartPoint.Z);

                XYZ sideEnd =
                    isHorizontal
                        ? new XYZ(maxProjection, lineOffset, first.StartPoint.Z)
                        : new XYZ(lineOffset, maxProjection, first.StartPoint.Z);

                double sideLength =
                    maxProjection - minProjection;

                // The start wall is the non-curtain wall whose location-curve end lies nearest to
                // sideStart. Only when no non-curtain wall exists does it fall back to the first
                // wall, which may be a curtain wall or null.
                Wall startWall =
                    walls
                        .Where(w => w.WallType == null
                                    || w.WallType.Kind != WallKind.Curtain)
                        .OrderBy(w => GetEndpointDistance(w, sideStart))
                        .FirstOrDefault()
                    ?? walls.FirstOrDefault();

                // The end wall is chosen the same way against sideEnd, with the last and then the
                // first wall as fallbacks.
                Wall endWall =
                    walls
                        .Where(w => w.WallType == null
                                    || w.WallType.Kind != WallKind.Curtain)
                        .OrderBy(w => GetEndpointDistance(w, sideEnd))
                        .FirstOrDefault()
                    ?? walls.LastOrDefault()
                    ?? walls.FirstOrDefault();

                var sidePoints =
                    new List<RoomSidePointInfo>();

                // The start point is placed at distance 0 before any inner point, so the 0.25 ft
                // merge below also protects it.
                sidePoints.Add(
                    new RoomSidePointInfo
                    {
                        Point = sideStart,
                        ProjectedDistance = 0.0,
                        AssociatedElement = startWall,
                        Description = Messages.Point_WallStart
                    });

                // Inner points keep their original coordinates but get distances measured from the
                // side start. Only points more than 0.15 ft from both ends remain, and ties in
                // distance are ordered openings first, then projected wall points, then the rest.
                var innerPoints =
                    rawPoints
                        .Select(p =>
                            new RoomSidePointInfo
                            {
                                Point = p.Point,
                                ProjectedDistance =
                                    p.ProjectedDistance - minProjection,
                                AssociatedElement = p.AssociatedElement,
                                HostWall = p.HostWall,
                                Description = p.Description
                            })
                        .Where(p =>
                            p.ProjectedDistance > 0.15
                            && p.ProjectedDistance < sideLength - 0.15)
                        .OrderBy(p => p.ProjectedDistance)
                        .ThenBy(p => GetDescriptionOrder(p.Description))
                        .ToList();

                // A point within 0.25 ft of one already kept is merged: the first kept point wins,
                // except that an opening point replaces a Point_Backup or Point_WallProjected
                // point. Example: a wall step at 4.0 and an opening start at 4.1 keep only the
                // opening start; two opening points 0.2 ft apart keep only the first; a candidate
                // at 0.2 meets the start point and is dropped.
                foreach (var candidate in innerPoints)
                {
                    int existingIndex =
                        sidePoints.FindIndex(
                            pp =>
                                Math.Abs(
                                    pp.ProjectedDistance
                                    - candidate.ProjectedDistance)
                                < 0.25);

                    if (existingIndex < 0)
                    {
                        sidePoints.Add(candidate);
                    }
                    else
                    {
                        RoomSidePointInfo existing =
                            sidePoints[existingIndex];

                        if ((candidate.Description
                               == Messages.Point_Opening_Start
                             || candidate.Description
                                == Messages.Point_Opening_End)
                            && (existing.Description
                                == Messages.Point_Backup
                             || existing.Description
                                == Messages.Point_WallProjected))
                        {
                            sidePoints[existingIndex] = candidate;
                        }
                    }
                }

                // The kept points are sorted again because a replacement can shift a distance
                // slightly. The end point is appended afterwards without the 0.25 ft merge, so an
                // inner point 0.2 ft before the end stays next to it.
                sidePoints = sidePoints
                    .OrderBy(p => p.ProjectedDistance)
                    .ToList();

                sidePoints.Add(
                    new RoomSidePointInfo
                    {
                        Point = sideEnd,
                        ProjectedDistance = sideLength,
                        AssociatedElement = endWall,
                        Description = Messages.Point_WallEnd
                    });

                // The normal is the axis vector pointing toward the room centre. Example: a side
                // line at Y 0 with the centre at Y 6 gives +Y; with the centre below, −Y.
                XYZ normal =
                    isHorizontal
                        ? roomCenter.Y > lineOffset
                          ? XYZ.BasisY
                          : -XYZ.BasisY
                        : roomCenter.X > lineOffset
                          ? XYZ.BasisX
                          : -XYZ.BasisX;

                // The side's AssociatedWalls is the same list as walls, including opening hosts
                // and curtain walls.
                sides.Add(
                    new RoomSideInfo
                    {
                        RoomId = roomId,
                        RoomCenter = roomCenter,
                        SideName = sideName,
                        Direction = axis,
                        Normal = normal,
                        StartPoint = sideStart,
                        EndPoint = sideEnd,
                        Length = sideLength,
                        Points = sidePoints,
                        AssociatedWalls = walls
                    });
            }

            return sides;
        }

        /// <summary>
        /// Distance from the point to the nearer end of the wall's location curve; walls without a
        /// location curve, or with a null curve, return double.MaxValue and so sort last when start
        /// and end walls are chosen.
        /// </summary>
        private static double GetEndpointDistance(Wall wall, XYZ point)
        {
            LocationCurve locCurve =
                wall.Location as LocationCurve;

            if (locCurve != null && locCurve.Curve != null)
            {
                XYZ endA = locCurve.Curve.GetEndPoint(0);
                XYZ endB = locCurve.Curve.GetEndPoint(1);

                return Math.Min(
                    endA.DistanceTo(point),
                    endB.DistanceTo(point));
            }

            return double.MaxValue;
        }

        /// <summary>
        /// Sort rank for points at equal distance: opening points 0, projected wall points 1,
        /// everything else 2.
        /// </summary>
        private static int GetDescriptionOrder(string description)
        {
            if (description == Messages.Point_Opening_Start
                || description == Messages.Point_Opening_End)
            {
                return 0;
            }

            if (description == Messages.Point_WallProjected)
            {
                return 1;
            }

            return 2;
        }
        #endregion
    }
}
