/*
 * Turns a set of Revit walls into building outlines for exterior dimensioning. Walls with a
 * location curve are filtered first: walls that ray casting finds enclosed on both sides are
 * dropped, and, if the setting asks, so are walls without a structural layer. The rest are grouped
 * into connected components by endpoint or line proximity, and each group becomes a footprint.
 * Each group's centerlines are flattened to XY and touching collinear pieces are merged into
 * facade segments. Every segment then gets its doors, windows and curtain elements, sorted along
 * it, and the grids that cross it. The active view limits which walls and openings are collected,
 * and the core-thickness helpers are public utilities that stand apart from that flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Dimensions.Exterior.Models;

namespace DimensionTools
{
    /// <summary>
    /// Extracts building footprints from Revit walls
    /// </summary>
    public static class FacadeAnalyzer
    {
        /// <summary>
        /// Distances are Revit internal feet. Endpoints closer than this count as touching, both
        /// when walls are grouped into buildings and when edges are merged into facades.
        /// </summary>
        private const double GAP_TO_IGNORE = 1.0; // feet - ignore gaps smaller than this
        /// <summary>
        /// Used as the minimum XY length a wall centerline needs to become an edge; shorter ones,
        /// such as a nearly vertical curve, are dropped before merging.
        /// </summary>
        private const double SEGMENT_MERGE_TOLERANCE = 0.05; // feet - skip segments shorter than this
        /// <summary>
        /// Compared through its cosine: cos(0.1) is about 0.995, so two edges whose directions
        /// differ by more than about 5.7 degrees, either way round, are never merged.
        /// </summary>
        private const double ANGLE_TO_MERGE = 0.1; // radians - merge segments with angle difference smaller than this

        /// <summary>
        /// Extract building footprints (closed polylines) from walls and link them to grids
        /// Returns list of BuildingFootprint objects, one per building
        /// </summary>
        public static List<BuildingFootprint> BuildFootprints(
            Document doc,
            List<Wall> walls,
            List<string> diagnosticMessages,
            ExteriorDimensionSettings? settings = null)
        {
            // Every early exit returns this empty list, so callers never receive null.
            var footprints = new List<BuildingFootprint>();

            // A null or empty input adds one diagnostic and yields no footprints, without touching
            // the document.
            if (walls == null || walls.Count == 0)
            {
                diagnosticMessages.Add(Resources2.Messages.NoWallsForFootprints());
                return footprints;
            }

            // Keep walls that have a location curve
            var exteriorWalls = walls
                .Where(w => w != null && w.Location is LocationCurve)
                .ToList();

            // Filter out internal (interior) walls - only use external/exterior walls. Each wall is
            // tested against the walls of its own connected group, so another building's walls
            // never make a facade look interior.
            exteriorWalls = GroupWallsByConnection(exteriorWalls).SelectMany(g => g.Where(w => !IsInteriorWall(w, g))).ToList();

            // Apply finish-layer filtering if setting is enabled (restrict to walls with structural layers)
            if (settings != null && settings.IgnoreFinishLayers)
            {
                // HasStructuralLayer also rejects wall types whose function is Interior, so this
                // step removes those as well.
                var coreWalls = exteriorWalls
                    .Where(w => HasStructuralLayer(w))
                    .ToList();
                // If the filter would remove every wall, the unfiltered list is kept, so a model
                // without layered wall types still gets footprints.
                if (coreWalls.Count > 0) exteriorWalls = coreWalls;
            }

            // Reached when no wall had a location curve or every wall was classed as interior.
            if (exteriorWalls.Count == 0)
            {
                diagnosticMessages.Add(Resources2.Messages.NoExteriorWalls());
                return footprints;
            }

            // Group walls by being connected / within proximity — each group becomes one building footprint
            var wallGroups = GroupWallsByConnection(exteriorWalls);

            // Counts only accepted footprints, so indices stay consecutive (0, 1, 2…) even when a
            // group is rejected.
            int footprintIndex = 0;
            foreach (var wallGroup in wallGroups)
            {
                // The count is of walls before merging; a group of two walls can never close an
                // outline.
                if (wallGroup.Count < 3)
                    continue; // Need at least 3 walls to form a closed footprint

                var footprint = CreateFootprintFromWalls(doc, wallGroup, footprintIndex, diagnosticMessages);
                // Merging can shrink the count: three collinear touching walls become one segment,
                // so such a group is dropped here even though it passed the wall-count test.
                if (footprint != null && footprint.Segments.Count >= 3)
                {
                    footprints.Add(footprint);
                    footprintIndex++;
                }
            }

            return footprints;
        }

        /// <summary>
        /// Group walls into connected components (walls that share endpoints or are within proximity)
        /// </summary>
        private static List<List<Wall>> GroupWallsByConnection(List<Wall> walls)
        {
            // Each inner list is one building; every wall ends up in exactly one group.
            var groups = new List<List<Wall>>();
            // Shared across all groups, so a wall claimed by an earlier group is never used to
            // seed or extend a later one.
            var visited = new HashSet<ElementId>();

            // Breadth-first search: each wall not yet visited seeds a new group, and the queue
            // pulls in everything reachable from it. Each dequeued wall is compared with every
            // wall, so the cost grows with the square of the wall count.
            foreach (var wall in walls)
            {
                if (visited.Contains(wall.Id))
                    continue;

                var group = new List<Wall>();
                var queue = new Queue<Wall>();
                queue.Enqueue(wall);
                // Walls are marked when enqueued rather than when dequeued, so no wall can sit in
                // the queue twice.
                visited.Add(wall.Id);

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    // A wall without a bound curve still joins the group that reached it, but it
                    // cannot pull further walls in.
                    group.Add(current);

                    // Find connected walls (share endpoints)
                    var locCurve = current.Location as LocationCurve;
                    if (locCurve?.Curve == null || !locCurve.Curve.IsBound)
                        continue;

                    // Endpoints are 3D here, so the endpoint test below also counts any difference
                    // in Z.
                    var startPoint = locCurve.Curve.GetEndPoint(0);
                    var endPoint = locCurve.Curve.GetEndPoint(1);

                    foreach (var otherWall in walls)
                    {
                        if (visited.Contains(otherWall.Id))
                            continue;

                        var otherLocCurve = otherWall.Location as LocationCurve;
                        if (otherLocCurve?.Curve == null || !otherLocCurve.Curve.IsBound)
                            continue;

                        var otherStart = otherLocCurve.Curve.GetEndPoint(0);
                        var otherEnd = otherLocCurve.Curve.GetEndPoint(1);

                        // Check if walls share endpoints (within tolerance)
                        bool areConnected = 
                            startPoint.DistanceTo(otherStart) < GAP_TO_IGNORE ||
                            startPoint.DistanceTo(otherEnd) < GAP_TO_IGNORE ||
                            endPoint.DistanceTo(otherStart) < GAP_TO_IGNORE ||
                            endPoint.DistanceTo(otherEnd) < GAP_TO_IGNORE;

                        // Also check if walls are within GAP_TO_IGNORE distance (collinear case)
                        if (!areConnected)
                        {
                            // Project points onto XY plane for distance calculation
                            var startPointXY = new XYZ(startPoint.X, startPoint.Y, 0);
                            // Flattening to XY lets walls on different base heights still connect
                            // in plan.
                            var endPointXY = new XYZ(endPoint.X, endPoint.Y, 0);
                            var otherStartXY = new XYZ(otherStart.X, otherStart.Y, 0);
                            var otherEndXY = new XYZ(otherEnd.X, otherEnd.Y, 0);
                            
                            // Both walls need more than 0.1 ft of XY extent before a bound line is
                            // built from them.
                            if (startPointXY.DistanceTo(endPointXY) > 0.1 && otherStartXY.DistanceTo(otherEndXY) > 0.1)
                            {
                                var wallLine = Line.CreateBound(startPointXY, endPointXY);
                                var otherWallLine = Line.CreateBound(otherStartXY, otherEndXY);

                                // Line.Distance on a bound line measures to the nearest point of
                                // the segment. A T-junction therefore connects: a wall ending 0.5
                                // ft from the middle of another wall joins it, even though no two
                                // ends are close.
                                areConnected = 
                                    wallLine.Distance(otherStartXY) < GAP_TO_IGNORE ||
                                    wallLine.Distance(otherEndXY) < GAP_TO_IGNORE ||
                                    otherWallLine.Distance(startPointXY) < GAP_TO_IGNORE ||
                                    otherWallLine.Distance(endPointXY) < GAP_TO_IGNORE;
                            }
                        }

                        // Marking at once keeps a later wall in the same scan from queuing it
                        // again.
                        if (areConnected)
                        {
                            queue.Enqueue(otherWall);
                            visited.Add(otherWall.Id);
                        }
                    }
                }

                if (group.Count > 0)
                {
                    groups.Add(group);
                }
            }

            return groups;
        }

        /// <summary>
        /// Create a BuildingFootprint from a group of connected walls
        /// </summary>
        private static BuildingFootprint? CreateFootprintFromWalls(
            Document doc,
            List<Wall> walls,
            int footprintIndex,
            List<string> diagnosticMessages)
        {
            // AllWalls keeps the whole group, including walls skipped below for having no usable
            // curve.
            var footprint = new BuildingFootprint
            {
                Index = footprintIndex,
                AllWalls = walls
            };

            // Calculate footprint bounds and create closed polyline from wall centerlines
            var wallSegments = new List<WallEdge>();

            foreach (var wall in walls)
            {
                var locCurve = wall.Location as LocationCurve;
                // Walls whose curve is missing or unbound contribute no edge.
                if (locCurve?.Curve == null || !locCurve.Curve.IsBound)
                    continue;

                // Arcs and other non-line curves are replaced by their straight chord between the
                // endpoints, with a diagnostic, so the footprint stays a polyline.
                var line = locCurve.Curve as Line;
                if (line == null)
                {
                    diagnosticMessages.Add(string.Format(Resources2.Messages.NonLinearWallSkipped(), Licensing.ElementIdConverter.Format(wall.Id)));
                    var curve2 = locCurve.Curve;
                    var curveStart2 = curve2.GetEndPoint(0);
                    var curveEnd2 = curve2.GetEndPoint(1);
                    if (curveStart2.DistanceTo(curveEnd2) > SEGMENT_MERGE_TOLERANCE)
                    {
                        wallSegments.Add(new WallEdge
                        {
                            Start = new XYZ(curveStart2.X, curveStart2.Y, 0),
                            End = new XYZ(curveEnd2.X, curveEnd2.Y, 0),
                            Wall = wall
                        });
                    }
                    continue;
                }

                // Project to XY plane
                var start = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, 0);
                var end = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, 0);

                // Edges shorter than 0.05 ft in plan, for example a wall whose ends share X and Y,
                // are dropped.
                if (start.DistanceTo(end) > SEGMENT_MERGE_TOLERANCE)
                {
                    wallSegments.Add(new WallEdge
                    {
                        Start = start,
                        End = end,
                        Wall = wall
                    });
                }
            }

            // Returning null makes the caller skip this group without using up a footprint index.
            if (wallSegments.Count == 0)
                return null;

            // Merge segments that form a continuous wall
            var mergedSegments = MergeContinuousWallSegments(wallSegments);

            // Calculate footprint bounds
            double minX = double.MaxValue;
            // Extents cover the merged edges only, in plan.
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            // The center is the average of the merged segment midpoints, not the area centroid. A
            // 10 by 10 square with four sides gives midpoints (5,0), (10,5), (5,10) and (0,5), so
            // the center is (5,5).
            double avgX = 0, avgY = 0;
            int pointCount = 0;

            foreach (var seg in mergedSegments)
            {
                minX = Math.Min(minX, Math.Min(seg.Start.X, seg.End.X));
                minY = Math.Min(minY, Math.Min(seg.Start.Y, seg.End.Y));
                maxX = Math.Max(maxX, Math.Max(seg.Start.X, seg.End.X));
                maxY = Math.Max(maxY, Math.Max(seg.Start.Y, seg.End.Y));
                
                var midPoint = (seg.Start + seg.End) / 2;
                avgX += midPoint.X;
                avgY += midPoint.Y;
                pointCount++;
            }

            // Get Z coordinate from first wall
            double zLevel = 0.0;
            // Every segment and extent is placed at the Z of the first wall's start point, even if
            // other walls start at other heights.
            if (walls.Count > 0)
            {
                var locCurve = walls[0].Location as LocationCurve;
                if (locCurve != null)
                {
                    zLevel = locCurve.Curve.GetEndPoint(0).Z;
                }
            }

            footprint.Center = pointCount > 0 
                ? new XYZ(avgX / pointCount, avgY / pointCount, zLevel)
                : XYZ.Zero;
            footprint.MinExtent = new XYZ(minX, minY, zLevel);
            footprint.MaxExtent = new XYZ(maxX, maxY, zLevel);

            // Create facade segments from merged wall segments
            foreach (var segment in mergedSegments)
            {
                // The direction follows the merged edge's start-to-end order, which comes from how
                // the walls were drawn, so facades of one outline are not all oriented the same
                // way round.
                var direction = (segment.End - segment.Start).Normalize();
                var length = segment.Start.DistanceTo(segment.End);
                // The comparison is strict: a 45-degree facade counts as not horizontal.
                bool isHorizontal = Math.Abs(direction.X) > Math.Abs(direction.Y);

                var start = new XYZ(segment.Start.X, segment.Start.Y, zLevel);
                var end = new XYZ(segment.End.X, segment.End.Y, zLevel);

                // AssociatedWalls is the merged list of walls along this facade, which is the list
                // the opening search starts from.
                var facadeSegment = new FacadeSegmentInfo
                {
                    StartPoint = start,
                    EndPoint = end,
                    Direction = direction,
                    Length = length,
                    IsHorizontal = isHorizontal,
                    FootprintIndex = footprintIndex,
                    AssociatedWalls = segment.Walls // All continuous walls forming this facade
                };

                // Extract openings for this facade segment
                facadeSegment.Openings = ExtractOpeningsForSegment(doc, facadeSegment, walls);

                // Segments are kept in merge order, which is the order of the walls in the group,
                // not an ordered walk around the outline.
                footprint.Segments.Add(facadeSegment);
            }

            // Find relevant grids for this footprint
            footprint.RelevantGrids = FindGridsForElement(doc, footprint);

            // Link grids to individual segments
            foreach (var facadeSegment in footprint.Segments)
            {
                // Only grids already kept for the whole footprint are tested, so this must run
                // after the footprint's RelevantGrids has been set.
                facadeSegment.RelevantGrids = FindGridsForFacade(facadeSegment, footprint.RelevantGrids);
            }

            return footprint;
        }

        /// <summary>
        /// Merge wall segments that are continuous (end-to-end, collinear)
        /// </summary>
        private static List<WallEdge> MergeContinuousWallSegments(List<WallEdge> wallSegments)
        {
            // An empty list or a single edge is returned as is.
            if (wallSegments.Count <= 1)
                return wallSegments;

            // One entry per facade: a seed edge extended by every edge absorbed into it.
            var merged = new List<WallEdge>();
            // Indices absorbed into an earlier seed; they are skipped both as seeds and as merge
            // candidates.
            var used = new HashSet<int>();

            for (int i = 0; i < wallSegments.Count; i++)
            {
                if (used.Contains(i))
                    continue;

                // Works on a copy, so the input edges keep their endpoints; Walls starts with the
                // seed wall.
                var current = new WallEdge
                {
                    Start = wallSegments[i].Start,
                    End = wallSegments[i].End,
                    Wall = wallSegments[i].Wall,
                    Walls = new List<Wall> { wallSegments[i].Wall }
                };

                // Try to merge with other segments
                bool mergedAny = true;
                // Passes repeat until nothing joins, because an absorbed edge moves an end that
                // may now touch an edge already rejected. With A (0 to 10), C (20 to 30) and B (10
                // to 20) in that order, the first pass rejects C, then absorbs B; the second pass
                // then absorbs C, giving 0 to 30.
                while (mergedAny)
                {
                    mergedAny = false;

                    for (int j = 0; j < wallSegments.Count; j++)
                    {
                        if (used.Contains(j) || i == j)
                            continue;

                        var other = wallSegments[j];

                        // Check if segments are collinear and continuous
                        var currentDir = (current.End - current.Start).Normalize();
                        var otherDir = (other.End - other.Start).Normalize();

                        // Check if directions are parallel
                        if (Math.Abs(currentDir.DotProduct(otherDir)) < Math.Cos(ANGLE_TO_MERGE))
                            continue; // Not parallel, skip

                        // Check if end connects to start (should merge)
                        if (current.End.DistanceTo(other.Start) < GAP_TO_IGNORE)
                        {
                            current.End = other.End;
                            current.Walls.Add(other.Wall);
                            used.Add(j);
                            mergedAny = true;
                            continue;
                        }

                        // Check if end connects to end (reverse direction)
                        if (current.End.DistanceTo(other.End) < GAP_TO_IGNORE)
                        {
                            // The other edge runs backwards, so its start becomes the new far end.
                            current.End = other.Start;
                            current.Walls.Add(other.Wall);
                            used.Add(j);
                            mergedAny = true;
                            continue;
                        }

                        // Check if start connects to end (extend backwards)
                        if (current.Start.DistanceTo(other.End) < GAP_TO_IGNORE)
                        {
                            // Extends the current edge backwards when the other edge ends at its
                            // start.
                            current.Start = other.Start;
                            current.Walls.Add(other.Wall);
                            used.Add(j);
                            mergedAny = true;
                            continue;
                        }

                        // Check if start connects to start (reverse direction backwards)
                        if (current.Start.DistanceTo(other.Start) < GAP_TO_IGNORE)
                        {
                            // The other edge runs backwards and ends at the current start, so its
                            // end becomes the new start.
                            current.Start = other.End;
                            current.Walls.Add(other.Wall);
                            used.Add(j);
                            mergedAny = true;
                            continue;
                        }
                    }
                }

                // Each seed yields exactly one entry, however many edges it absorbed.
                merged.Add(current);
            }

            // The returned edges are copies, each listing its walls in the order they were
            // absorbed.
            return merged;
        }

        /// <summary>
        /// Extract openings (doors, windows and curtain elements) for a specific facade segment
        /// </summary>
        private static List<FacadeOpeningInfo> ExtractOpeningsForSegment(
            Document doc,
            FacadeSegmentInfo segment,
            List<Wall>? buildingWalls = null)
        {
            // Always returns a list; an unusable segment yields an empty one.
            var openings = new List<FacadeOpeningInfo>();

            // Without associated walls there is nothing to anchor the search, so no openings are
            // collected.
            if (segment == null || segment.AssociatedWalls == null || segment.AssociatedWalls.Count == 0)
                return openings;

            // Expand wall list to include embedded/joined walls (outer + inner structure layers)
            var wallsToScan = new List<Wall>(segment.AssociatedWalls.Where(w => w != null));
            // This id set is shared by every stage below and keeps each wall in the scan list only
            // once.
            var hasWallId = new HashSet<ElementId>(wallsToScan.Select(w => w.Id));

            foreach (var wall in segment.AssociatedWalls)
            {
                if (wall == null) continue;
                // A failure on one wall is ignored so the remaining walls are still expanded.
                try
                {
                    // Joined elements can include non-walls; only walls are added, through the set
                    // so nothing is added twice.
                    var joinedIds = JoinGeometryUtils.GetJoinedElements(doc, wall);
                    if (joinedIds != null)
                    {
                        foreach (var jid in joinedIds)
                        {
                            var jWall = doc.GetElement(jid) as Wall;
                            if (jWall != null && hasWallId.Add(jWall.Id))
                                wallsToScan.Add(jWall);
                        }
                    }
                }
                catch { }
            }

            // Add parallel walls lying close to the facade line (e.g. separate inner/outer leaves)
            try
            {
                var activeView = doc.ActiveView;
                // Candidate walls come from the building group when it is given, else from walls
                // visible in the active view, else from every wall in the document.
                List<Wall> allMoreWalls = buildingWalls != null && buildingWalls.Count > 0
                    ? buildingWalls
                    : activeView != null
                        ? new FilteredElementCollector(doc, activeView.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList()
                        : new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();

                var segDir = segment.Direction;
                // The in-plane perpendicular, used to measure how far a wall sits off the facade
                // line.
                var segDirPerp = new XYZ(-segDir.Y, segDir.X, 0);

                foreach (var candidate in allMoreWalls)
                {
                    if (candidate == null || hasWallId.Contains(candidate.Id))
                        continue;

                    var locCurve = candidate.Location as LocationCurve;
                    if (locCurve?.Curve == null || !locCurve.Curve.IsBound)
                        continue;

                    var candidateDir = (locCurve.Curve.GetEndPoint(1) - locCurve.Curve.GetEndPoint(0)).Normalize();
                    // Directions must lie within about 18 degrees of the facade (the cosine of
                    // 18.2 degrees is 0.95), either way round.
                    if (Math.Abs(candidateDir.DotProduct(segDir)) < 0.95)
                        continue;

                    // The wall's curve midpoint, measured at half its length, must lie within 2.5
                    // ft of the facade line, sideways in plan.
                    if (Math.Abs((locCurve.Curve.Evaluate(0.5, true) - segment.StartPoint).DotProduct(segDirPerp)) > 2.5)
                        continue;

                    double along0 = (locCurve.Curve.GetEndPoint(0) - segment.StartPoint).DotProduct(segDir);
                    double along1 = (locCurve.Curve.GetEndPoint(1) - segment.StartPoint).DotProduct(segDir);
                    double minAlong = Math.Min(along0, along1);
                    // The wall's span along the facade must overlap the segment, with 0.5 ft of
                    // slack at each end. For a 20 ft segment, a wall spanning -3 to -0.6 is
                    // rejected and one spanning -3 to -0.4 is added.
                    if (Math.Max(along0, along1) > -0.5 && minAlong < segment.Length + 0.5 && hasWallId.Add(candidate.Id))
                        wallsToScan.Add(candidate);
                }
            }
            catch { }

            // Collect curtain walls and inserts hosted by the scanned walls
            foreach (var wall in wallsToScan)
            {
                // Curtain walls in the scan list are recorded as openings in their own right.
                if (wall == null) continue;

                try
                {
                    if (wall.WallType != null && wall.WallType.Kind == WallKind.Curtain)
                        AddOpening(wall, segment, openings, true, null);
                }
                catch { }

                // FindInserts is called with rectangular openings, embedded walls and shared
                // embedded inserts included and shadows excluded. Curtain walls are skipped
                // because they were recorded above.
                if (wall.WallType == null || wall.WallType.Kind != WallKind.Curtain)
                {
                    try
                    {
                        var insertIds = wall.FindInserts(true, false, true, true);
                        if (insertIds != null)
                        {
                            foreach (var insertId in insertIds)
                            {
                                var insert = doc.GetElement(insertId);
                                // Family instances are passed with their host wall; AddOpening
                                // itself drops anything that is not a door, window or curtain
                                // element.
                                if (insert is FamilyInstance insertInstance)
                                {
                                    AddOpening(insertInstance, segment, openings, false, wall);
                                }
                                else if (insert is Wall embeddedWall && embeddedWall.WallType != null && embeddedWall.WallType.Kind == WallKind.Curtain)
                                {
                                    // Embedded curtain walls are recorded with the wall that hosts
                                    // them.
                                    AddOpening(embeddedWall, segment, openings, true, wall);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // A second pass picks up doors and windows in the active view hosted by any scanned
            // wall, including ones FindInserts missed; repeats are dropped by AddOpening's id
            // check.
            try
            {
                var view = doc.ActiveView;
                var viewCollector = view != null
                    ? new FilteredElementCollector(doc, view.Id)
                    : new FilteredElementCollector(doc);

                var openingCategories = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Doors,
                    BuiltInCategory.OST_Windows
                };

                // Doors and windows hosted by one of the scanned walls
                var hostedInstances = viewCollector
                    .WherePasses(new ElementMulticategoryFilter(openingCategories))
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(fi => fi.Host != null && hasWallId.Contains(fi.Host.Id))
                    .ToList();

                // AddOpening's position tests decide whether each hosted instance belongs to this
                // segment.
                foreach (var instance in hostedInstances)
                    AddOpening(instance, segment, openings, false, null);

                // Curtain panels: use the curtain wall itself when the panel is hosted by one
                foreach (var panel in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>())
                {
                    // Every curtain panel in the document is offered, not just those in the view.
                    // A panel hosted by a curtain wall is replaced by that wall, so all panels of
                    // one curtain wall collapse to a single opening through the id check.
                    var panelHost = panel.Host as Wall;
                    if (panelHost != null && panelHost.WallType != null && panelHost.WallType.Kind == WallKind.Curtain)
                        AddOpening(panelHost, segment, openings, true, null);
                    else
                        AddOpening(panel, segment, openings, true, null);
                }

                // Every curtain wall in the building, or in the document when no building list is
                // given, is offered; AddOpening's distance tests keep only those lying on this
                // facade.
                IEnumerable<Wall> curtainCandidates;
                if (buildingWalls == null || buildingWalls.Count <= 0)
                    curtainCandidates = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>();
                else
                    curtainCandidates = buildingWalls;

                foreach (var candidate in curtainCandidates)
                {
                    try
                    {
                        if (candidate.WallType != null && candidate.WallType.Kind == WallKind.Curtain)
                            AddOpening(candidate, segment, openings, true, null);
                    }
                    catch { }
                }
            }
            catch { }

            // Ascending by distance from the segment start, so callers can walk the openings in
            // order along the facade.
            openings.Sort((a, b) => a.ProjectedPosition.CompareTo(b.ProjectedPosition));
            return openings;
        }

        /// <summary>
        /// Returns true if the element's bounding box overlaps the given Z level (elevation).
        /// Excludes elements that only exist on another floor.
        /// </summary>
        private static bool ElementBoundingBoxOverlapsOpeningZ(Element element, double? zOpening)
        {
            // A missing elevation or element keeps the element, so the level filter only ever
            // removes elements.
            if (!zOpening.HasValue || element == null) return true;
            try
            {
                var bb = element.get_BoundingBox(null);
                // There is a 0.2 ft margin at each end. With a box from 10 to 20 ft, an elevation
                // of 20.1 overlaps and 20.3 does not.
                if (bb != null)
                    return zOpening.Value >= bb.Min.Z - 0.2 && zOpening.Value <= bb.Max.Z + 0.2;
            }
            catch { }
            // Elements with no bounding box, or whose box cannot be read, are kept.
            return true;
        }

        /// <summary>
        /// Returns the Z elevation (in feet) of the given plan view so openings from other levels can be excluded.
        /// Returns null if not determinable.
        /// </summary>
        public static double? GetPlanViewElevation(Document doc, View? activeView)
        {
            // Returns null for anything but a plan view, and on any failure, which turns the level
            // filter off.
            if (doc == null || activeView == null) return null;
            try
            {
                if (activeView is ViewPlan vp)
                {
                    // The elevation is the cut plane's level plus that plane's offset: a
                    // level at 12 ft with an offset of 8 ft gives 20 ft. If that level cannot be
                    // found, the view's own level is used, and failing that the offset alone.
                    var range = vp.GetViewRange();
                    var levelId = range.GetLevelId(PlanViewPlane.CutPlane);
                    var level = doc.GetElement(levelId) as Level ?? vp.GenLevel;
                    double offset = range.GetOffset(PlanViewPlane.CutPlane);
                    return (level != null ? level.Elevation : 0) + offset;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Convert an opening element (door, window, curtain panel or curtain wall) to FacadeOpeningInfo
        /// </summary>
        private static void AddOpening(
            Element element,
            FacadeSegmentInfo segment,
            List<FacadeOpeningInfo> openings,
            bool forceCurtain = false,
            Wall? hostWallForInsert = null)
        {
            // Adds at most one entry and returns silently when the element is rejected.
            if (element == null || segment == null) return;
            // The first call for an element wins, so the host wall and position from that first
            // call are kept.
            if (openings.Any(o => o.OpeningId == element.Id)) return; // exact same Revit element = skip

            // This default stays in place if classification throws.
            string category = Resources2.Messages.OpeningCategoryDefault();
            bool isHostedCurtain = false;

            try
            {
                var cat = element.Category;
                // The category's id value is cast to BuiltInCategory; an element without a
                // category gets INVALID and can only pass as a curtain element.
                var bic = cat != null ? (BuiltInCategory)Licensing.ElementIdConverter.GetValue(cat.Id) : BuiltInCategory.INVALID;

                // Curtain: forced by caller, a curtain panel, a curtain wall, or an instance hosted by a curtain wall
                if (forceCurtain || bic == BuiltInCategory.OST_CurtainWallPanels)
                {
                    // Callers force curtain status for curtain walls, for panels and for panel
                    // replacements found above.
                    isHostedCurtain = true;
                }
                else if (element is Wall wallTest && wallTest.WallType != null && wallTest.WallType.Kind == WallKind.Curtain)
                {
                    isHostedCurtain = true;
                }
                else
                {
                    Wall? hostW = element is FamilyInstance fiH ? fiH.Host as Wall : null;
                    // A door or window hosted by a curtain wall is classed as curtain rather than
                    // as a door or window.
                    isHostedCurtain = hostW != null && hostW.WallType != null && hostW.WallType.Kind == WallKind.Curtain;
                }

                // Any other category, such as a generic model insert from FindInserts, is
                // discarded here.
                if (bic != BuiltInCategory.OST_Doors && bic != BuiltInCategory.OST_Windows && !isHostedCurtain)
                    return;

                // Curtain status takes priority over the door and window categories.
                if (isHostedCurtain)
                    category = Resources2.Messages.OpeningCategoryCurtain();
                else if (bic == BuiltInCategory.OST_Doors)
                    category = Resources2.Messages.OpeningCategoryDoor();
                else
                    category = Resources2.Messages.OpeningCategoryWindow();
            }
            catch { }

            // Exclude curtain elements that only exist on another floor
            try
            {
                // The elevation comes from the document's active view at each call; only curtain
                // elements are filtered by it, so doors and windows on other levels still pass.
                double? zOpening = GetPlanViewElevation(element.Document, element.Document?.ActiveView);
                if (isHostedCurtain && !ElementBoundingBoxOverlapsOpeningZ(element, zOpening))
                    return;
            }
            catch { }

            // Opening center: location point, then curve midpoint, then bounding box center
            XYZ? center = (element.Location as LocationPoint)?.Point;
            // Point-based families use their insertion point; walls and other curve-based elements
            // use their curve midpoint.
            if (center == null)
            {
                try
                {
                    var locCurve = element.Location as LocationCurve;
                    if (locCurve != null && locCurve.Curve != null && locCurve.Curve.IsBound)
                        center = locCurve.Curve.Evaluate(0.5, true);
                    // The bounding box is read here but only used when no curve midpoint was
                    // found.
                    var bb = element.get_BoundingBox(null);
                    if (center == null && bb != null)
                        center = (bb.Min + bb.Max) * 0.5;
                }
                catch { }
            }
            // Elements without any usable location are dropped.
            if (center == null) return;

            // Discard openings outside the segment extent or too far from the facade line
            double projectedPosition = (center - segment.StartPoint).DotProduct(segment.Direction);
            // There is 1.5 ft of slack beyond each end of the segment: for a 20 ft segment a
            // center at 21 ft is kept and one at 22 ft is dropped.
            if (projectedPosition < -1.5 || projectedPosition > segment.Length + 1.5)
                return;

            var segDirPerp = new XYZ(-segment.Direction.Y, segment.Direction.X, 0);
            // The perpendicular has no Z component, so this is a plan distance: centers more than
            // 3 ft off the facade line are dropped whatever their height.
            if (Math.Abs((center - segment.StartPoint).DotProduct(segDirPerp)) > 3.0)
                return;

            // Width from instance parameters, then type parameters
            double width = 0;
            try
            {
                // The order tried is instance door width, window width, then the two named
                // parameters. Values of 0.1 ft or less count as unset.
                var widthParam = element.get_Parameter(BuiltInParameter.DOOR_WIDTH)
                    ?? element.get_Parameter(BuiltInParameter.WINDOW_WIDTH)
                    ?? element.LookupParameter(Resources2.Messages.WidthParameterName())
                    ?? element.LookupParameter(Resources2.Messages.AlternateWidthParameterName());
                if (widthParam != null && widthParam.HasValue && widthParam.AsDouble() > 0.1)
                {
                    width = widthParam.AsDouble();
                }
                else if (element is FamilyInstance symbolInstance && symbolInstance.Symbol != null)
                {
                    // The type is consulted only when no instance value above 0.1 ft was found.
                    var typeWidthParam = symbolInstance.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH)
                        ?? symbolInstance.Symbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH)
                        ?? symbolInstance.Symbol.LookupParameter(Resources2.Messages.WidthParameterName());
                    if (typeWidthParam != null && typeWidthParam.HasValue && typeWidthParam.AsDouble() > 0.1)
                        width = typeWidthParam.AsDouble();
                }
            }
            catch { }

            // Fallbacks run in order until one is positive, ending at a fixed 3 ft so every
            // opening has an extent.
            if (width <= 0 && element is FamilyInstance familyInstance)
                width = GetInstanceWidthAlongDirection(familyInstance, segment.Direction);
            if (width <= 0)
                width = GetElementWidthAlongDirection(element, segment.Direction);
            if (width <= 0)
                width = 3.0;

            // The extent is centered on the projected position: a position of 8 ft with a width of
            // 3 ft gives 6.5 to 9.5.
            double startOffset = projectedPosition - width / 2;
            double endOffset = projectedPosition + width / 2;

            // Curtain walls: take the extent from the wall location curve
            if (element is Wall curtainWall)
            {
                // Curtain walls take their extent from their own curve, whatever width was found
                // above. Ends projecting to 12 and 4 give a start of 4, an end of 12, a width of 8
                // and a position of 8.
                var curtainCurve = curtainWall.Location as LocationCurve;
                if (curtainCurve != null && curtainCurve.Curve != null && curtainCurve.Curve.IsBound
                    && curtainWall.WallType != null && curtainWall.WallType.Kind == WallKind.Curtain)
                {
                    var p0 = curtainCurve.Curve.GetEndPoint(0);
                    var p1 = curtainCurve.Curve.GetEndPoint(1);
                    double along0 = (p0 - segment.StartPoint).DotProduct(segment.Direction);
                    double along1 = (p1 - segment.StartPoint).DotProduct(segment.Direction);
                    startOffset = Math.Min(along0, along1);
                    endOffset = Math.Max(along0, along1);
                    width = endOffset - startOffset;
                    projectedPosition = (startOffset + endOffset) * 0.5;
                    // The center becomes the 3D curve midpoint, replacing the point used for the
                    // position tests above.
                    center = (p0 + p1) * 0.5;
                }
            }

            // Resolve the host wall when the caller did not supply it
            if (hostWallForInsert == null)
            {
                // Family instances report their host directly.
                if (element is FamilyInstance hostedInstance)
                {
                    hostWallForInsert = hostedInstance.Host as Wall;
                }
                else if (element is Wall embeddedWall && embeddedWall.WallType != null
                    && embeddedWall.WallType.Kind == WallKind.Curtain && segment.AssociatedWalls != null)
                {
                    // For a curtain wall, the facade walls are searched for one whose inserts
                    // include it; the first match becomes its host.
                    foreach (var candidate in segment.AssociatedWalls)
                    {
                        if (candidate.Id == embeddedWall.Id)
                            continue;
                        try
                        {
                            var inserts = candidate.FindInserts(true, false, true, true);
                            if (inserts != null && inserts.Contains(embeddedWall.Id))
                            {
                                hostWallForInsert = candidate;
                                break;
                            }
                        }
                        catch { }
                    }
                }
            }

            // All offsets are distances along the segment direction from the segment start, in
            // feet.
            openings.Add(new FacadeOpeningInfo
            {
                OpeningElement = element,
                OpeningId = element.Id,
                OpeningCategory = category,
                CenterPoint = center,
                ProjectedPosition = projectedPosition,
                Width = width,
                StartOffset = startOffset,
                EndOffset = endOffset,
                HostWall = hostWallForInsert
            });
        }

        /// <summary>
        /// Width (ft) of an element along the given direction: curtain wall curve length, else bounding box span.
        /// </summary>
        private static double GetElementWidthAlongDirection(Element element, XYZ direction)
        {
            // Returns 0 on failure, so the caller moves on to its next fallback.
            try
            {
                if (element is Wall wall)
                {
                    var locCurve = wall.Location as LocationCurve;
                    if (locCurve != null && locCurve.Curve != null && locCurve.Curve.IsBound
                        && wall.WallType != null && wall.WallType.Kind == WallKind.Curtain)
                    {
                        var p0 = locCurve.Curve.GetEndPoint(0);
                        // The absolute dot product gives the span projected onto the direction; a
                        // curved curtain wall is measured by its chord.
                        double length = Math.Abs((locCurve.Curve.GetEndPoint(1) - p0).DotProduct(direction));
                        // Spans of 0.05 ft or less fall through to the bounding box.
                        if (length > 0.05)
                            return length;
                    }
                }

                var bb = element?.get_BoundingBox(null);
                if (bb == null)
                    return 0;

                // The four plan corners of the box are projected and the span between the extremes
                // is returned: along (1,0,0) a box from X 2 to X 5 gives 3. Along a diagonal
                // direction the span covers the box's corner-to-corner extent, which is larger
                // than the element itself.
                var projs = new[]
                {
                    new XYZ(bb.Min.X, bb.Min.Y, 0),
                    new XYZ(bb.Max.X, bb.Min.Y, 0),
                    new XYZ(bb.Max.X, bb.Max.Y, 0),
                    new XYZ(bb.Min.X, bb.Max.Y, 0)
                }.Select(p => p.DotProduct(direction)).ToArray();
                return projs.Max() - projs.Min();
            }
            catch
            {
                // A null element reaches here through the missing box and also yields 0.
                return 0;
            }
        }

        /// <summary>
        /// Width (ft) of a family instance along the segment direction.
        /// Uses bounding box if available; fallback to width parameters.
        /// </summary>
        private static double GetInstanceWidthAlongDirection(FamilyInstance element, XYZ segmentDirection)
        {
            try
            {
                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    // Same corner projection as GetElementWidthAlongDirection, applied to the
                    // instance's model bounding box.
                    var p0 = new XYZ(bb.Min.X, bb.Min.Y, 0);
                    var p1 = new XYZ(bb.Max.X, bb.Min.Y, 0);
                    var p2 = new XYZ(bb.Max.X, bb.Max.Y, 0);
                    var p3 = new XYZ(bb.Min.X, bb.Max.Y, 0);
                    var projs = new[] { p0.DotProduct(segmentDirection), p1.DotProduct(segmentDirection), p2.DotProduct(segmentDirection), p3.DotProduct(segmentDirection) };
                    double span = projs.Max() - projs.Min();
                    // A span of 0.05 ft or less counts as missing, for example a box seen edge-on.
                    if (span > 0.05)
                        return span;
                }
                // Unlike AddOpening, the named parameters are returned here without a minimum, so
                // a stored 0 comes back as 0.
                var paramW = element.LookupParameter(Resources2.Messages.WidthParameterName());
                if (paramW != null && paramW.HasValue)
                    return paramW.AsDouble();
                var paramLw = element.LookupParameter(Resources2.Messages.AlternateWidthParameterName());
                if (paramLw != null && paramLw.HasValue)
                    return paramLw.AsDouble();
            }
            catch { }
            // A 0 here sends AddOpening on to its next fallback.
            return 0;
        }

        /// <summary>
        /// Find grids that are relevant to a building footprint
        /// </summary>
        private static List<Grid> FindGridsForElement(Document doc, BuildingFootprint footprint)
        {
            // Returns an empty list for null input or on any failure.
            var relevantGrids = new List<Grid>();
            
            if (doc == null || footprint == null)
                return relevantGrids;

            try
            {
                // All grids in the document are considered, not only those visible in a view.
                var allGrids = new FilteredElementCollector(doc)
                    .OfClass(typeof(Grid))
                    .Cast<Grid>()
                    .ToList();

                // Find grids that are near the footprint boundaries
                double tolerance = 30.0; // feet - grids within this distance of footprint extent

                foreach (var grid in allGrids)
                {
                    var gridCurve = grid.Curve;
                    // Unbound grid curves are skipped; curved grids are reduced to their
                    // endpoints.
                    if (gridCurve == null || !gridCurve.IsBound)
                        continue;

                    var gridStart = gridCurve.GetEndPoint(0);
                    var gridEnd = gridCurve.GetEndPoint(1);
                    var gridDir = (gridEnd - gridStart).Normalize();

                    // Only orientation and the averaged coordinate are used; the grid's length or
                    // reach along the building is not checked.
                    bool isHorizontal = Math.Abs(gridDir.X) > Math.Abs(gridDir.Y);

                    if (isHorizontal)
                    {
                        // Horizontal grid - check if Y position is within the extended footprint bounds
                        double gridY = (gridStart.Y + gridEnd.Y) / 2;
                        // A horizontal grid is kept when its mean Y lies within 30 ft of the
                        // footprint's Y range: for a footprint from Y 0 to Y 50, a grid at 75 is
                        // kept and one at 85 is not.
                        if (gridY >= footprint.MinExtent.Y - tolerance && gridY <= footprint.MaxExtent.Y + tolerance)
                        {
                            relevantGrids.Add(grid);
                        }
                    }
                    else
                    {
                        // Vertical grid - check if X position is within the extended footprint bounds
                        double gridX = (gridStart.X + gridEnd.X) / 2;
                        // Vertical grids are tested the same way on X.
                        if (gridX >= footprint.MinExtent.X - tolerance && gridX <= footprint.MaxExtent.X + tolerance)
                        {
                            relevantGrids.Add(grid);
                        }
                    }
                }
            }
            catch { }

            return relevantGrids;
        }

        /// <summary>
        /// Find grids that cross a specific facade segment
        /// </summary>
        private static List<Grid> FindGridsForFacade(FacadeSegmentInfo segment, List<Grid> allGrids)
        {
            // Each grid is tried separately, so one bad grid does not stop the others.
            var relevantGrids = new List<Grid>();

            foreach (var grid in allGrids)
            {
                try
                {
                    var gridCurve = grid.Curve;
                    if (gridCurve == null || !gridCurve.IsBound)
                        continue;

                    var gridStart = gridCurve.GetEndPoint(0);
                    var gridEnd = gridCurve.GetEndPoint(1);
                    var gridDir = (gridEnd - gridStart).Normalize();

                    // Grid must be roughly perpendicular to the facade and pass near its midpoint
                    double dot = Math.Abs(gridDir.DotProduct(segment.Direction));
                    // The midpoint is moved to the grid's Z, so the distance below is measured
                    // in plan.
                    var facadeMid = (segment.StartPoint + segment.EndPoint) / 2;
                    facadeMid = new XYZ(facadeMid.X, facadeMid.Y, gridStart.Z);
                    // Grids must be within about 17.5 degrees of perpendicular (the arccosine of
                    // 0.3 is about 72.5 degrees) and pass within half the facade length plus 5 ft
                    // of its midpoint. For a 40 ft facade that is 25 ft, so grids up to 5 ft
                    // beyond either end still count.
                    if (dot < 0.3 && PointToLineDistance(facadeMid, gridStart, gridEnd) < segment.Length / 2 + 5)
                    {
                        relevantGrids.Add(grid);
                    }
                }
                catch { }
            }

            return relevantGrids;
        }

        /// <summary>
        /// Calculate perpendicular distance from a point to infinite line
        /// </summary>
        private static double PointToLineDistance(XYZ point, XYZ lineStart, XYZ lineEnd)
        {
            // The point is projected onto the infinite line through both points, so where the grid
            // ends does not matter. For the point (3,4,0) and a line along X through the origin,
            // the projection is (3,0,0) and the distance is 4.
            var direction = (lineEnd - lineStart).Normalize();
            double alongDist = (point - lineStart).DotProduct(direction);
            var projection = lineStart + direction * alongDist;
            
            return point.DistanceTo(projection);
        }

        /// <summary>
        /// Returns true if the wall type's function parameter is Interior
        /// </summary>
        public static bool IsNonBearingWall(Wall wall)
        {
            // A null wall, a missing or empty parameter, and any exception all give false.
            if (wall == null) return false;

            try
            {
                var functionParam = wall.WallType.get_Parameter(BuiltInParameter.FUNCTION_PARAM);
                if (functionParam != null && functionParam.HasValue && functionParam.AsInteger() == 0)
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Identify interior walls: rays cast to both sides of the wall hit other walls at several sample points
        /// </summary>
        private static bool IsInteriorWall(Wall wall, List<Wall> walls)
        {
            // With fewer than four walls nothing is classed interior, so small groups are never
            // thinned.
            if (wall == null || walls == null || walls.Count < 4)
                return false;

            var locCurve = wall.Location as LocationCurve;
            if (locCurve == null || locCurve.Curve == null || !locCurve.Curve.IsBound)
                return false;

            var curve = locCurve.Curve;
            var start = curve.GetEndPoint(0);
            var end = curve.GetEndPoint(1);
            // Centerlines under 0.1 ft long are kept as exterior.
            if (start.DistanceTo(end) < 0.1)
                return false;

            var direction = (end - start).Normalize();
            // The wall's left-hand normal in plan; its negative is the right-hand side.
            var normal = new XYZ(-direction.Y, direction.X, 0).Normalize();

            // Samples are taken at 15%, 50% and 85% along the curve. Every sample must see walls
            // on both sides, so one open side at any sample keeps the wall as exterior, as happens
            // along an outer facade.
            foreach (double t in new[] { 0.15, 0.5, 0.85 })
            {
                // Evaluated with normalized parameters, so t is a fraction of the curve, not a
                // length.
                var samplePoint = curve.Evaluate(t, true);
                bool hitLeft = false;
                bool hitRight = false;

                foreach (var other in walls)
                {
                    if (other.Id == wall.Id)
                        continue;

                    var otherCurve = other.Location as LocationCurve;
                    if (otherCurve == null || otherCurve.Curve == null || !otherCurve.Curve.IsBound)
                        continue;

                    var otherStart = otherCurve.Curve.GetEndPoint(0);
                    var otherEnd = otherCurve.Curve.GetEndPoint(1);

                    // Rays have no maximum length: any wall straight ahead on that side, however
                    // far away, counts as a hit.
                    if (!hitLeft && RayHitsSegment(samplePoint, normal, otherStart, otherEnd))
                        hitLeft = true;
                    if (!hitRight && RayHitsSegment(samplePoint, -normal, otherStart, otherEnd))
                        hitRight = true;
                    if (hitLeft && hitRight)
                        break;
                }

                // One open sample is enough to stop early.
                if (!hitLeft || !hitRight)
                    return false;
            }

            // Reached only when all three samples hit walls on both sides.
            return true;
        }

        /// <summary>
        /// 2D ray/segment intersection in the XY plane; hits closer than 0.2 ft are ignored
        /// </summary>
        private static bool RayHitsSegment(XYZ origin, XYZ rayDir, XYZ segStart, XYZ segEnd)
        {
            // The ray and the wall are solved as 2D lines using cross products of their X and Y
            // parts; Z is ignored.
            var segVec = segEnd - segStart;
            double denom = rayDir.X * segVec.Y - rayDir.Y * segVec.X;
            // A near-zero cross product means the ray is parallel to the wall, which counts as a
            // miss.
            if (Math.Abs(denom) < 1e-5)
                return false;

            var diff = segStart - origin;
            double segNumerator = diff.X * rayDir.Y - diff.Y * rayDir.X;
            // Solves origin + t·ray = segStart + u·segVec. With origin (0,0), ray (0,1) and a wall
            // from (-5,3) to (5,3), the denominator is -10, t is 3 and u is 0.5, so this is a hit
            // 3 ft away.
            double rayDistance = (diff.X * segVec.Y - diff.Y * segVec.X) / denom;
            double segParam = segNumerator / denom;
            // Hits within 0.2 ft are ignored so walls meeting at the sample point do not count.
            // The wall's endpoints are included (u from 0 to 1).
            return rayDistance > 0.2 && segParam >= 0 && segParam <= 1;
        }

        /// <summary>
        /// Returns true if the wall has a structural layer (non-interior walls only)
        /// </summary>
        public static bool HasStructuralLayer(Wall wall)
        {
            // A null wall or wall type gives false, so such walls are dropped by the setting.
            if (wall == null || wall.WallType == null) return false;
            try
            {
                // Interior-function types are rejected before their layers are looked at.
                if (wall.WallType.Function == WallFunction.Interior)
                    return false;

                // Any layer whose function is Structure is enough; a layered type without one
                // gives false.
                var cs = wall.WallType.GetCompoundStructure();
                if (cs != null)
                {
                    var layers = cs.GetLayers();
                    if (layers != null && layers.Count > 0)
                        return layers.Any(l => l.Function == MaterialFunctionAssignment.Structure);
                }

                // Types with no compound structure or no layers are decided by
                // RoomDimensioner.IsDimensionableWall.
                return RoomDimensioner.IsDimensionableWall(wall);
            }
            catch { return true; }
        }

        /// <summary>
        /// Thickness of the non-structural layers in front of the structural core, honouring the wall's Flipped state.
        /// </summary>
        public static double GetThicknessBeforeCore(Wall wall)
        {
            // Returns 0 for a null wall, a type without layers, a type without a structural layer,
            // or on any error.
            if (wall == null || wall.WallType == null) return 0;
            try
            {
                var cs = wall.WallType.GetCompoundStructure();
                if (cs == null) return 0;
                var layers = cs.GetLayers();
                if (layers == null || layers.Count == 0) return 0;

                // Records the first and last structural layers, so layers between two structural
                // layers count as core and are excluded from both sides.
                int firstStructIdx = -1;
                int lastStructIdx = -1;
                for (int i = 0; i < layers.Count; i++)
                {
                    if (layers[i].Function == MaterialFunctionAssignment.Structure)
                    {
                        if (firstStructIdx < 0) firstStructIdx = i;
                        lastStructIdx = i;
                    }
                }

                if (firstStructIdx < 0) return 0;

                double beforeThickness = 0;
                // Widths are in feet. With layers finish 0.05, structure 0.6, insulation 0.3 and
                // finish 0.05, the before side is 0.05 and the after side is 0.35.
                for (int i = 0; i < firstStructIdx; i++)
                {
                    if (layers[i].Function != MaterialFunctionAssignment.Structure)
                        beforeThickness += layers[i].Width;
                }

                double afterThickness = 0;
                for (int i = lastStructIdx + 1; i < layers.Count; i++)
                {
                    if (layers[i].Function != MaterialFunctionAssignment.Structure)
                        afterThickness += layers[i].Width;
                }

                // If Flipped cannot be read, the wall is treated as not flipped.
                bool isFlipped = false;
                try { isFlipped = wall.Flipped; } catch { }

                // For a flipped wall the layer order is reversed relative to the wall, so the
                // after side is returned in its place.
                return isFlipped ? afterThickness : beforeThickness;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Thickness of the non-structural layers behind the structural core, honouring the wall's Flipped state.
        /// </summary>
        public static double GetThicknessAfterCore(Wall wall)
        {
            // Mirrors GetThicknessBeforeCore with the two sides swapped.
            if (wall == null || wall.WallType == null) return 0;
            try
            {
                var cs = wall.WallType.GetCompoundStructure();
                if (cs == null) return 0;
                var layers = cs.GetLayers();
                if (layers == null || layers.Count == 0) return 0;

                int firstStructIdx = -1;
                int lastStructIdx = -1;
                for (int i = 0; i < layers.Count; i++)
                {
                    if (layers[i].Function == MaterialFunctionAssignment.Structure)
                    {
                        if (firstStructIdx < 0) firstStructIdx = i;
                        lastStructIdx = i;
                    }
                }

                // No structural layer means there is no core to measure from, so 0 is returned.
                if (lastStructIdx < 0) return 0;

                double beforeThickness = 0;
                for (int i = 0; i < firstStructIdx; i++)
                {
                    if (layers[i].Function != MaterialFunctionAssignment.Structure)
                        beforeThickness += layers[i].Width;
                }

                double afterThickness = 0;
                for (int i = lastStructIdx + 1; i < layers.Count; i++)
                {
                    if (layers[i].Function != MaterialFunctionAssignment.Structure)
                        afterThickness += layers[i].Width;
                }

                bool isFlipped = false;
                try { isFlipped = wall.Flipped; } catch { }

                // For a flipped wall the before side is returned, so before plus after still
                // equals the total non-core thickness.
                return isFlipped ? beforeThickness : afterThickness;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Wall centerline edge projected to XY; after merging, holds all walls of the facade
        /// </summary>
        private class WallEdge
        {
            /// <summary>
            /// The XY start point, with Z set to 0.
            /// </summary>
            public XYZ Start { get; set; } = null!;
            public XYZ End { get; set; } = null!;
            /// <summary>
            /// After merging, the seed wall of the facade; absorbed walls appear only in Walls.
            /// </summary>
            public Wall Wall { get; set; } = null!; // Original wall for reference
            /// <summary>
            /// Filled by the merge step: seed wall first, then absorbed walls in the order they
            /// were merged.
            /// </summary>
            public List<Wall> Walls { get; set; } = new List<Wall>(); // All walls in this facade
        }
    }
}
