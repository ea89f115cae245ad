/*
 * Turns room boundary data into dimension requests. CreateDimensions groups the boundaries by room
 * and asks RoomDimensionAnalyzer for each room's sides. For every side it builds a segmented
 * request, an overall request, or both, each offset from the side's points. Both builders turn
 * each side point into a Revit Reference through GetPointReference, which tries, in order,
 * curtain-wall corner pairs, family-instance and opening face pairs, a scored search over nearby
 * planar faces, and then edge and wall-face fallbacks. Duplicate checks run on each request, and
 * overlap shifting runs once over the finished list. Failures go into the errors list as formatted
 * messages instead of being thrown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Licensing;
using RalroLix.Dimensions.Interior.Models;
using System;
using System.Collections.Generic;
using System.Linq;
namespace DimensionTools { public static class RoomDimensioner { /// <summary>
        /// Creates the detailed and total dimensions for every side of the given rooms
        /// </summary>
        public static List<DimensionRequest> CreateDimensions(Document doc, View activeView,
                                                    List<RoomBoundaryInfo> roomBoundaries,
                                                    InteriorDimensionSettings settings,
                                                    out List<string> errors)
        {
            // The errors list is created before any input check, so callers always get a non-null
            // list, even on the early empty return below.
            errors = new List<string>();
            List<DimensionRequest> result = new List<DimensionRequest>();

            // A null or empty input gives an empty result with no errors. The settings object is
            // not checked here and is used directly below.
            if (doc == null || activeView == null || roomBoundaries == null || roomBoundaries.Count == 0)
            {
                return result;
            }

            // Both settings values pass through ConvertToFeet because every distance below is
            // added to Revit geometry measured in feet.
            double firstOffset = (settings.ConvertToFeet(settings.FirstOffsetValue));
            double detailedSpacing = (settings.ConvertToFeet(settings.TotalDetailedSpacing));

            // Grouping by RoomId lets each room's boundary segments be handed together to
            // BuildRoomSides. A room whose segments share one RoomId therefore becomes a single
            // set of sides.
            var groupedRoomBoundaries = roomBoundaries.GroupBy(b => b.RoomId);

            foreach (var group in groupedRoomBoundaries)
            {
                Room room = doc.GetElement(group.Key) as Room;
                var boundariesOfRoom = group.ToList();

                var boundarySides = RoomDimensionAnalyzer.BuildRoomSides(doc, room, boundariesOfRoom, settings);

                foreach (var side in boundarySides)
                {
                    // Each side has its own try block, so an exception on one side adds a message
                    // and the loop moves on to the next side and room.
                    try
                    {
                        bool needsTotal = settings.TotalDimensionsEnabled;
                        // The segmented dimension is made only when it is enabled and either the
                        // side has breaks or openings, or totals are off. For example, a plain
                        // unbroken wall with both options on gets only the overall dimension.
                        bool needsDetailed = settings.DetailedDimensionsEnabled && (side.HasBreaksOrOpenings || !needsTotal);
                        
                        // maxDist is the largest positive distance of any side point from
                        // StartPoint, measured along side.Normal. Points on the other side of
                        // StartPoint count as zero. For points at 0, 0.3 and 0.5 ft, maxDist is
                        // 0.5.
                        double maxDist = 0;
                        foreach (var sp in side.Points)
                        {
                            double d = (sp.Point - side.StartPoint).DotProduct(side.Normal);
                            if (d > maxDist) maxDist = d;
                        }
                        
                        // With a first offset of 1.0 ft and maxDist 0.5, totalOffsetValue is 1.5.
                        // When both kinds are made and the spacing is 0.8, detailedOffsetValue
                        // becomes 2.3.
                        double totalOffsetValue = firstOffset + maxDist;
                        double detailedOffsetValue = totalOffsetValue;
                        if (needsTotal && needsDetailed)
                        {
                            detailedOffsetValue = totalOffsetValue + detailedSpacing;
                        }

                        if (needsDetailed)
                        {
                            // The segmented request is built at totalOffsetValue, and the overall
                            // request below at detailedOffsetValue. When both are made, the
                            // overall line therefore sits one spacing further out than the
                            // segmented one.
                            var dInfo = CreateDetailedDimension(doc, activeView, side, totalOffsetValue, settings, errors);
                            if (dInfo != null)
                            {
                                // When AvoidDuplicateDimensions is off, the request is always
                                // kept. When it is on, the request is kept only if
                                // HasOverlappingDimension finds nothing matching its references
                                // and line in the view.
                                if (!settings.AvoidDuplicateDimensions || !DimensionOverlapChecker.HasOverlappingDimension(doc, activeView, dInfo.References, dInfo.DimensionLine))
                                {
                                    result.Add(dInfo);
                                }
                            }
                        }

                        if (needsTotal)
                        {
                            var tInfo = CreateTotalDimension(doc, activeView, side, detailedOffsetValue, settings, errors);
                            if (tInfo != null)
                            {
                                if (!settings.AvoidDuplicateDimensions || !DimensionOverlapChecker.HasOverlappingDimension(doc, activeView, tInfo.References, tInfo.DimensionLine))
                                {
                                    result.Add(tInfo);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message is formatted with the side name and the exception text. The
                        // side produces no request, even if its segmented request was already
                        // added before the exception.
                        errors.Add(string.Format(Resources2.Messages.kgb(), side.SideName, ex.Message));
                    }
                }
            }

            // Overlap shifting runs once, after every room is done, so it sees all requests
            // together. The AutoAvoidOverlap flag is passed through for that call to use.
            DimensionGeometry.ShiftOverlappingDimensions(doc, activeView, result, settings.AutoAvoidOverlap);
            return result;
        }

        /// <summary>
        /// Creates a segmented dimension through every point of the side
        /// </summary>
        private static DimensionRequest CreateDetailedDimension(Document doc, View activeView, RoomSideInfo side, double offsetValue,
                                                  InteriorDimensionSettings settings, List<string> errors)
        {
            // A segmented dimension needs at least two side points. Each point is turned into a
            // reference, repeated references are dropped, and the rest are strung along one line
            // parallel to the side.
            if (side.Points == null || side.Points.Count < 2) return null;

            ReferenceArray refArray = new ReferenceArray();
            int validCount = 0;
            // addedRefs holds stable representation strings. If two points resolve to the same
            // wall face, the second is skipped and validCount counts that face once.
            HashSet<string> addedRefs = new HashSet<string>();

            foreach (var pt in side.Points)
            {
                Reference tr = GetPointReference(doc, activeView, side, pt, settings, errors);
                if (tr != null)
                {
                    string refStableStr = null;
                    // If ConvertToStableRepresentation throws, refStableStr stays null. Such a
                    // reference is then appended without any duplicate check.
                    try { refStableStr = tr.ConvertToStableRepresentation(doc); } catch { }
                    if (refStableStr == null || addedRefs.Add(refStableStr))
                    {
                        refArray.Append(tr);
                        validCount++;
                    }
                }
            }

            // Fewer than two distinct references cannot form a dimension. The side is reported in
            // errors, and the point list is appended to a file in the temp folder for diagnosis.
            // Any I/O failure there is swallowed so the dimensioning run continues.
            if (validCount < 2)
            {
                errors.Add(string.Format(Resources2.Messages.kgc(), side.SideName, ElementIdConverter.GetIdValue(side.RoomId)));
                try { 
                    string diagLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Resources2.Messages.kgd());
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine(string.Format(Resources2.Messages.kge(), System.DateTime.Now, ElementIdConverter.GetIdValue(side.RoomId), side.SideName, side.Points.Count, validCount));
                    // Each diagnostic line records the point's X and Y, its projected distance,
                    // its description and the type name of its associated element. The type name
                    // is null when there is no associated element.
                    foreach (var sp in side.Points) { sb.AppendLine(string.Format(Resources2.Messages.kgf(), sp.Point.X, sp.Point.Y, sp.ProjectedDistance, sp.Description, sp.AssociatedElement?.GetType().Name)); }
                    System.IO.File.AppendAllText(diagLogPath, sb.ToString());
                } catch {}
                return null;
            }

            // With openings or breaks the side needs a segmented dimension; two references alone are not enough.
            if (side.Points.Count > 2 && side.HasBreaksOrOpenings && validCount <= 2)
            {
                errors.Add(string.Format(Resources2.Messages.kgg(), side.SideName, ElementIdConverter.GetIdValue(side.RoomId)));
                try { 
                    string diagLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Resources2.Messages.kgd());
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine(string.Format(Resources2.Messages.kgh(), System.DateTime.Now, ElementIdConverter.GetIdValue(side.RoomId), side.SideName, side.Points.Count, validCount));
                    foreach (var sp in side.Points) { sb.AppendLine(string.Format(Resources2.Messages.kgf(), sp.Point.X, sp.Point.Y, sp.ProjectedDistance, sp.Description, sp.AssociatedElement?.GetType().Name)); }
                    System.IO.File.AppendAllText(diagLogPath, sb.ToString());
                } catch {}
                return null;
            }

            // The same line construction is used for the overall dimension. OffsetMidpointAwayFrom
            // receives the side ends, the room centre and the offset to place the line's centre
            // point.
            XYZ roomProj = DimensionGeometry.OffsetMidpointAwayFrom(side.StartPoint, side.EndPoint, side.RoomCenter, offsetValue);

            // The line runs along side.Direction and extends side.Length/2 + 2 ft each way from
            // its centre. A 10 ft side therefore gets a 14 ft dimension line, 2 ft past each end.
            Line dimLine = Line.CreateBound(roomProj - side.Direction * (side.Length / 2 + 2),
                                         roomProj + side.Direction * (side.Length / 2 + 2));

            if (dimLine == null) return null;

            return new DimensionRequest
            {
                DimensionLine = dimLine,
                References = refArray,
                Description = string.Format(Resources2.Messages.kgi(), side.SideName, ElementIdConverter.GetIdValue(side.RoomId))
            };
        }

                                                 /// <summary>
        /// Creates a total dimension spanning the entire side (from corner to corner)
        /// </summary>
        private static DimensionRequest CreateTotalDimension(Document doc, View activeView, RoomSideInfo side, double offsetValue,
                                                   InteriorDimensionSettings settings, List<string> errors)
        {
            // The overall dimension uses only two references: those of the first and last entries
            // of side.Points. The order of those entries comes from how the side's point list was
            // built.
            if (side.Points == null || side.Points.Count < 2) return null;

            var sortedPts = side.Points;
            Reference startRef = GetPointReference(doc, activeView, side, sortedPts[0], settings, errors);
            Reference endRef = GetPointReference(doc, activeView, side, sortedPts[sortedPts.Count - 1], settings, errors);

            // If either end has no reference, the side gets an error message and no overall
            // request. A segmented request for the same side may still have been added.
            if (startRef == null || endRef == null)
            {
                errors.Add(string.Format(Resources2.Messages.kgj(), side.SideName, ElementIdConverter.GetIdValue(side.RoomId)));
                return null;
            }

            ReferenceArray refArray = new ReferenceArray();
            refArray.Append(startRef);
            refArray.Append(endRef);

            // The position and length rules match the segmented dimension: centre from
            // OffsetMidpointAwayFrom, and the line extending 2 ft past each side end.
            XYZ roomProj = DimensionGeometry.OffsetMidpointAwayFrom(side.StartPoint, side.EndPoint, side.RoomCenter, offsetValue);

            Line dimLine = Line.CreateBound(roomProj - side.Direction * (side.Length / 2 + 2),
                                         roomProj + side.Direction * (side.Length / 2 + 2));

            if (dimLine == null) return null;

            return new DimensionRequest
            {
                DimensionLine = dimLine,
                References = refArray,
                Description = string.Format(Resources2.Messages.kgk(), side.SideName, ElementIdConverter.GetIdValue(side.RoomId))
            };
        }

        /// <summary>
        /// Finds the reference that a point of the side is dimensioned to
        /// </summary>
        private static Reference GetPointReference(Document doc, View activeView, RoomSideInfo side,
                                                RoomSidePointInfo point, InteriorDimensionSettings settings, List<string> errors)
        {
            // Strategies are tried in a fixed order, and the first one that yields a reference
            // wins. First come curtain-wall corners for points described by kei or kej. Next are
            // face pairs of non-panel family instances and of openings. Then comes a scored
            // planar-face search over gathered elements, and finally edge and wall-face fallbacks.
            // An exception in one of the first two is recorded in errors and the search goes on;
            // one in the later steps is recorded and null is returned.
            if (doc == null || point == null || side == null) return null;

            try
            {
                // Points at the start or end of the side
                bool isLoopStart = point.Description == Resources2.Messages.kei() || point.Description == Resources2.Messages.kej();

                try
                {
                if (isLoopStart)
                {
                    // The associated element is kept as primaryWall only if it is a curtain wall.
                    // Other walls are dropped here and handled by the later general search.
                    Wall primaryWall = point.AssociatedElement as Wall;
                    if (primaryWall != null)
                    {
                        if (primaryWall.WallType == null || primaryWall.WallType.Kind != WallKind.Curtain)
                            primaryWall = null;
                    }

                    if (primaryWall == null)
                    {
                        // A family instance counts as curtain-related if its category is curtain
                        // wall panels or its host is a curtain wall. Its host wall is then used,
                        // or, without a wall host, the side's first curtain wall.
                        if (point.AssociatedElement is FamilyInstance fi &&
                            ((fi.Category != null && ElementIdConverter.GetIntegerValue(fi.Category.Id) == (long)BuiltInCategory.OST_CurtainWallPanels) ||
                             (fi.Host as Wall)?.WallType?.Kind == WallKind.Curtain))
                        {
                            primaryWall = (fi.Host as Wall) ?? side.AssociatedWalls.FirstOrDefault(w => w.WallType != null && w.WallType.Kind == WallKind.Curtain);
                        }
                    }

                    if (primaryWall == null && point.AssociatedElement is Mullion)
                    {
                        primaryWall = side.AssociatedWalls.FirstOrDefault(w => w.WallType != null && w.WallType.Kind == WallKind.Curtain);
                    }
                    
                    if (primaryWall == null && isLoopStart)
                    {
                        // Failsafe: ensure LoopStart corners pierce a curtain wall
                        primaryWall = side.AssociatedWalls.FirstOrDefault(w => w.WallType != null && w.WallType.Kind == WallKind.Curtain);
                    }

                    // With a curtain wall found, the second wall of the corner is the point's
                    // HostWall, or failing that the first side wall whose Id differs.
                    // GetWallJoinFacePair then returns a pair, where Item1 serves kei points and
                    // Item2 serves kej points.
                    if (primaryWall != null && isLoopStart)
                    {
                        Wall secondaryWall = point.HostWall ?? side.AssociatedWalls.FirstOrDefault(w => w.Id != primaryWall.Id);
                        var cornerRefs = WallReferenceFinder.GetWallJoinFacePair(primaryWall, secondaryWall, side.Direction, side.AssociatedWalls);
                        if (cornerRefs != null)
                        {
                            if (point.Description == Resources2.Messages.kei() && cornerRefs.Item1 != null) return cornerRefs.Item1;
                            if (point.Description == Resources2.Messages.kej() && cornerRefs.Item2 != null) return cornerRefs.Item2;
                        }

                        // Fallback: pierce adjacent walls directly at corner point
                        foreach (var adjW in side.AssociatedWalls.Where(w => w != null && w.Id != primaryWall.Id).OrderBy(w =>
                        {
                            var locW = w.Location as LocationCurve;
                            return locW?.Curve != null ? Math.Min(locW.Curve.GetEndPoint(0).DistanceTo(point.Point), locW.Curve.GetEndPoint(1).DistanceTo(point.Point)) : double.MaxValue;
                        }))
                        {
                            // Each wall tries an insert-aware face first, then an edge within 2.5
                            // ft using the room centre, then an edge within 2.5 ft without it.
                            Reference rAdj = WallReferenceFinder.GetInsertAwareFaceReference(adjW, point.Point, false) ??
                                            WallReferenceFinder.GetEdgeReference(adjW, point.Point, side.RoomCenter, 2.5) ??
                                            WallReferenceFinder.GetEdgeReference(adjW, point.Point, null, 2.5);
                            if (rAdj != null) return rAdj;
                        }

                        // When no adjacent wall gives a reference, the curtain wall itself is
                        // tried with the same three steps. If that fails too, control falls
                        // through to the general search below.
                        Reference primFall = WallReferenceFinder.GetInsertAwareFaceReference(primaryWall, point.Point, false) ??
                                             WallReferenceFinder.GetEdgeReference(primaryWall, point.Point, side.RoomCenter, 2.5) ??
                                             WallReferenceFinder.GetEdgeReference(primaryWall, point.Point, null, 2.5);
                        if (primFall != null)
                        {
                            return primFall;
                        }
                    }
                }
                }
                catch (Exception ex)
                {
                    errors.Add(string.Format(Resources2.Messages.kgb(), side.SideName, ex.Message));
                }

                // Restituisco il riferimento all'oggetto ausiliario per uno snap coerente
                try
                {
                if (point.AssociatedElement is FamilyInstance fi2 &&
                    (fi2.Category == null || ElementIdConverter.GetIntegerValue(fi2.Category.Id) != (long)BuiltInCategory.OST_CurtainWallPanels))
                {
                    // The face pair is sought against the instance's host wall, or the side's
                    // first wall when there is no wall host. A kei point takes Item1 and a kej
                    // point takes Item2. Any other point takes whichever item is non-null,
                    // preferring Item1.
                    var wall = (fi2.Host as Wall) ?? side.AssociatedWalls.FirstOrDefault();
                    var refs = WallReferenceFinder.GetFamilyInstanceFacePair(fi2, wall, side.Direction, side.AssociatedWalls);
                    if (refs != null)
                    {
                        if (point.Description == Resources2.Messages.kei() && refs.Item1 != null) return refs.Item1;
                        if (point.Description == Resources2.Messages.kej() && refs.Item2 != null) return refs.Item2;
                        return refs.Item1 ?? refs.Item2;
                    }
                }

                // Openings: use the face pair of the opening in its host wall
                if (point.AssociatedElement is Opening op)
                {
                    Wall opHost = op.Host as Wall ?? side.AssociatedWalls.FirstOrDefault();
                    // Openings follow the same rule as family instances. The only difference is
                    // that GetOpeningFacePair also receives the document.
                    var refs = WallReferenceFinder.GetOpeningFacePair(doc, op, opHost, side.Direction, side.AssociatedWalls);
                    if (refs != null)
                    {
                        if (point.Description == Resources2.Messages.kei() && refs.Item1 != null) return refs.Item1;
                        if (point.Description == Resources2.Messages.kej() && refs.Item2 != null) return refs.Item2;
                        return refs.Item1 ?? refs.Item2;
                    }
                }
                }
                catch (Exception ex)
                {
                    errors.Add(string.Format(Resources2.Messages.kgb(), side.SideName, ex.Message));
                }

                // The search box is a cube extending 6 ft from the point on every axis, 12 ft
                // across. It limits which walls and columns the filters below collect.
                double searchRadius = 6.0;
                XYZ checkPoint = point.Point;

                // Search box around the point
                var bbox = new BoundingBoxXYZ
                {
                    Min = new XYZ(checkPoint.X - searchRadius, checkPoint.Y - searchRadius, checkPoint.Z - searchRadius),
                    Max = new XYZ(checkPoint.X + searchRadius, checkPoint.Y + searchRadius, checkPoint.Z + searchRadius)
                };

                var outline = new Outline(bbox.Min, bbox.Max);
                var filter = new BoundingBoxIntersectsFilter(outline);

                var elements = new List<Element>();

                // 1. Always include exact associated element and host wall first (to ensure dimensions hook on exact objects even if hidden)
                if (point.AssociatedElement != null)
                {
                    elements.Add(point.AssociatedElement);
                }
                if (point.HostWall != null && !elements.Any(e => e.Id == point.HostWall.Id))
                {
                    elements.Add(point.HostWall);
                }

                // 1.2 For curtain walls, include the mullions of the curtain grid
                if (point.AssociatedElement is Wall wallHost && wallHost.WallType != null && wallHost.WallType.Kind == WallKind.Curtain && wallHost.CurtainGrid != null)
                {
                    try
                    {
                        var mIds = wallHost.CurtainGrid.GetMullionIds();
                        if (mIds != null)
                        {
                            foreach (var mId in mIds)
                            {
                                var mEl = doc.GetElement(mId);
                                if (mEl != null && !elements.Any(e => e.Id == mEl.Id))
                                {
                                    elements.Add(mEl);
                                }
                            }
                        }
                    }
                    catch { }
                }

                // 1.5 Add all walls of the side
                foreach (var w in side.AssociatedWalls)
                {
                    if (w != null && !elements.Any(e => e.Id == w.Id))
                    {
                        elements.Add(w);
                    }
                }

                // 2. Add walls inside the search box
                foreach (var e in new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .WherePasses(filter))
                {
                    if (!elements.Any(el => el.Id == e.Id)) elements.Add(e);
                }

                // 3. Add walls in the current view as a fallback to catch axial misalignments or halted wall segments
                foreach (var w in new FilteredElementCollector(doc, activeView.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList())
                {
                    if (elements.Any(e => e.Id == w.Id)) continue;
                    var locW = w.Location as LocationCurve;
                    if (locW != null && locW.Curve != null && locW.Curve.IsBound)
                    {
                        // Distances are taken in plan with Z set to 0, so walls at other heights
                        // are still caught. Walls shorter than 0.1 ft in plan are skipped before
                        // Line.CreateBound is called. A wall is added when its location line
                        // passes within 5 ft of the point.
                        var pt = new XYZ(checkPoint.X, checkPoint.Y, 0);
                        var p1 = new XYZ(locW.Curve.GetEndPoint(0).X, locW.Curve.GetEndPoint(0).Y, 0);
                        var p2 = new XYZ(locW.Curve.GetEndPoint(1).X, locW.Curve.GetEndPoint(1).Y, 0);
                        if (p1.DistanceTo(p2) > 0.1)
                        {
                            double dist = Line.CreateBound(p1, p2).Distance(pt);
                            if (dist < 5.0)
                            {
                                elements.Add(w);
                            }
                        }
                    }
                }

                // 4. Add columns and structural columns in the current view
                foreach (var e in new FilteredElementCollector(doc, activeView.Id)
                    .OfCategory(BuiltInCategory.OST_Columns)
                    .WherePasses(filter)
                    .Concat(new FilteredElementCollector(doc, activeView.Id)
                    .OfCategory(BuiltInCategory.OST_StructuralColumns)
                    .WherePasses(filter)).ToList())
                {
                    if (!elements.Any(el => el.Id == e.Id)) elements.Add(e);
                }

                // 4.5 Filter out non-structural finish layers to remove plaster/coating interference
                if (settings != null && settings.IgnoreFinishLayers)
                {
                    // Walls that IsDimensionableWall rejects are removed, while non-wall elements
                    // always stay. If this would leave nothing, the unfiltered list is kept.
                    var structuralOnly = elements.Where(el =>
                    {
                        var w = el as Wall;
                        return w == null || IsDimensionableWall(w);
                    }).ToList();
                    if (structuralOnly.Count > 0)
                    {
                        elements = structuralOnly;
                    }
                }
                else
                {
                    // Sort elements: structural walls last
                    elements = elements.OrderBy(el =>
                    {
                        var w = el as Wall;
                        return (w != null && IsDimensionableWall(w)) ? 1 : 0;
                    }).ToList();
                }

                // The edge-fallback radius is 2.0 ft for points described by kei or kej, and 1.5
                // ft for all other points.
                double protectiveDist = (point.Description == Resources2.Messages.kei() || point.Description == Resources2.Messages.kej()) ? 2.0 : 1.5;

                // 1. Force corner search if it's the entrance/exit boundary line start/end points
                if (side.SideName == Resources2.Messages.kfy())
                {
                    if (point.Description == Resources2.Messages.kfw() || point.Description == Resources2.Messages.kfx())
                    {
                        bool isStart = (point.Description == Resources2.Messages.kfx());
                        // For this side and a kfw or kfx point, GetRoomSideReference gets a 4.5 ft
                        // radius, with isStart true only for kfx. It is followed by an edge search
                        // within 3.5 ft. If both fail, the method returns null and never reaches
                        // the face search below.
                        Reference dynRef = WallReferenceFinder.GetRoomSideReference(doc, elements, checkPoint, side.Direction, side.Normal, isStart, side.Points, 4.5, activeView);
                        if (dynRef != null)
                        {
                            return dynRef;
                        }
                        foreach (var el in elements)
                        {
                            Reference forcedRef = GetEdgeReferenceNearPoint(el, checkPoint, side.RoomCenter, 3.5);
                            if (forcedRef != null)
                            {
                                return forcedRef;
                            }
                        }
                        return null;
                    }
                }

                // ComputeReferences must be true, or the faces returned would carry no Reference
                // for a dimension to attach to. Hidden geometry is left out here, unlike in
                // GetEdgeReferenceNearPoint.
                var opt = new Options
                {
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = false
                };

                Reference bestRef = null;
                // minDist holds the best face score so far and is passed by reference into every
                // FindCoincidentFaceReference call. A face only replaces bestRef if it beats every
                // face from earlier solids and elements.
                double minDist = double.MaxValue;

                foreach (var el in elements)
                {
                    GeometryElement geom = el.get_Geometry(opt);
                    if (geom == null) continue;

                    foreach (GeometryObject obj in geom)
                    {
                        Solid solid = obj as Solid;
                        if (solid != null && solid.Faces.Size > 0)
                        {
                            var r = FindCoincidentFaceReference(solid, checkPoint, side.Direction, ref minDist);
                            if (r != null) bestRef = r;
                        }
                        else
                        {
                            // Scan instances as well
                            GeometryInstance inst = obj as GeometryInstance;
                            if (inst != null)
                            {
                                GeometryElement instGeom = inst.GetInstanceGeometry();
                                if (instGeom != null)
                                {
                                    foreach (GeometryObject instObj in instGeom)
                                    {
                                        Solid instSolid = instObj as Solid;
                                        if (instSolid != null && instSolid.Faces.Size > 0)
                                        {
                                            var r = FindCoincidentFaceReference(instSolid, checkPoint, side.Direction, ref minDist);
                                            if (r != null) bestRef = r;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Optimization: stop if we hit an ideal flush face (very close)
                    if (bestRef != null && minDist < 0.2) break;
                }

                if (bestRef != null)
                {
                    return bestRef;
                }

                // 2. Fallback for the start and end points of the side
                if (point.Description == Resources2.Messages.kfw() || point.Description == Resources2.Messages.kfx())
                {
                    bool isStart = (point.Description == Resources2.Messages.kfx());
                    // This second try for kfw and kfx points uses a 3.5 ft radius. It runs only
                    // after the face search found nothing.
                    Reference dynRef = WallReferenceFinder.GetRoomSideReference(doc, elements, checkPoint, side.Direction, side.Normal, isStart, side.Points, 3.5, activeView);
                    if (dynRef != null)
                    {
                        return dynRef;
                    }
                }

                foreach (var el in elements)
                {
                    // The first element with a vertical edge within protectiveDist wins. Element
                    // order, set above, decides between candidates.
                    Reference fallbackRef = GetEdgeReferenceNearPoint(el, checkPoint, side.RoomCenter, protectiveDist);
                    if (fallbackRef != null)
                    {
                        return fallbackRef;
                    }
                }

                // 3. General fallback: if still no face found, snap to a wall face
                bool isCoincidentSide = (point.Description == Resources2.Messages.kei() || point.Description == Resources2.Messages.kej());
                foreach (var el in elements)
                {
                    Wall w = el as Wall;
                    if (w != null)
                    {
                        // The last fallback returns the first wall whose insert-aware face lookup
                        // succeeds. The flag passed is false for kei and kej points and true for
                        // all others.
                        Reference wRef = WallReferenceFinder.GetInsertAwareFaceReference(w, checkPoint, !isCoincidentSide);
                        if (wRef != null) return wRef;
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(string.Format(Resources2.Messages.kgb(), side.SideName, ex.Message));
            }

            return null;
        }

        /// <summary>
        /// Finds the reference of the vertical edge nearest to the point within the given distance
        /// </summary>
        private static Reference GetEdgeReferenceNearPoint(Element el, XYZ point, XYZ roomCenter, double maxDistance)
        {
            // Walls are handed to WallReferenceFinder.GetEdgeReference, first with the room centre
            // and then without it. Other elements are searched over their own solids and instance
            // solids for the vertical edge whose midpoint lies closest in plan.
            if (el == null || point == null) return null;

            Wall wall = el as Wall;
            if (wall != null)
            {
                Reference wallRef = WallReferenceFinder.GetEdgeReference(wall, point, roomCenter, maxDistance);
                if (wallRef != null) return wallRef;
                return WallReferenceFinder.GetEdgeReference(wall, point, null, maxDistance);
            }

            try
            {
                // Hidden geometry is included here, so invisible parts of an element can still
                // supply an edge.
                var opt = new Options
                {
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = true
                };
                GeometryElement geom = el.get_Geometry(opt);
                if (geom == null) return null;

                Reference bestRef = null;
                double bestDist = double.MaxValue;

                void ConsiderEdge(Edge edge)
                {
                    if (edge == null || edge.Reference == null) return;
                    Curve curve = edge.AsCurve();
                    if (curve == null) return;

                    XYZ e0 = curve.GetEndPoint(0);
                    XYZ e1 = curve.GetEndPoint(1);

                    // Only vertical edges
                    if (Math.Abs((e1 - e0).Normalize().Z) < 0.85) return;

                    XYZ mid = (e0 + e1) / 2.0;
                    // The distance is taken in plan by moving the edge midpoint to the point's Z.
                    // An edge from (0,0,0) to (0,0,10) tested against (1,0,3) has its midpoint
                    // moved to (0,0,3), giving 1 ft.
                    double dist = new XYZ(mid.X, mid.Y, point.Z).DistanceTo(point);
                    if (dist > maxDistance) return;

                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestRef = edge.Reference;
                    }
                }

                foreach (GeometryObject obj in geom)
                {
                    Solid solid = obj as Solid;
                    if (solid != null && solid.Edges.Size > 0)
                    {
                        foreach (Edge e in solid.Edges) ConsiderEdge(e);
                    }
                    else
                    {
                        GeometryInstance inst = obj as GeometryInstance;
                        if (inst != null)
                        {
                            GeometryElement instGeom = inst.GetInstanceGeometry();
                            if (instGeom != null)
                            {
                                foreach (GeometryObject instObj in instGeom)
                                {
                                    Solid instSolid = instObj as Solid;
                                    if (instSolid != null && instSolid.Edges.Size > 0)
                                    {
                                        foreach (Edge e in instSolid.Edges) ConsiderEdge(e);
                                    }
                                }
                            }
                        }
                    }
                }

                return bestRef;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attempts to snap to a face within a solid if it is exactly coincident and parallel
        /// </summary>
        private static Reference FindCoincidentFaceReference(Solid s, XYZ p, XYZ dir, ref double minFaceOffset)
        {
            // Only vertical planar faces whose normal runs along dir qualify, that is, faces that
            // cut across the side's direction. The best of them by score is returned. A face is
            // stored only when its score beats minFaceOffset, which is updated in place so the
            // caller keeps the best score across calls.
            if (s == null || s.Faces.Size == 0 || p == null || dir == null) return null;
            Reference result = null;

            // w is dir turned 90 degrees in plan. For dir (1,0,0), w is (0,1,0). A qualifying face
            // spans along w, so pWDot places the point along that span.
            XYZ w = new XYZ(-dir.Y, dir.X, 0).Normalize();
            double pWDot = p.DotProduct(w);

            foreach (Face f in s.Faces)
            {
                if (f == null || f.Reference == null) continue;

                // FIRST: Only snap to PLANAR (flat) faces.
                // SECOND: Filter by widthwise position (W-axis) to eliminate skewed faces 
                // and adjacent parallel walls running along the room length.
                PlanarFace pf = f as PlanarFace;
                if (pf == null) continue;
                if (Math.Abs(pf.FaceNormal.Z) > 0.1) continue;        // not vertical
                if (Math.Abs(pf.FaceNormal.DotProduct(dir)) < 0.98) continue; // not aligned to room long axis

                XYZ fOrigin = pf.Origin;

                // 1. Check normal distance
                double normalDist = Math.Abs((p - fOrigin).DotProduct(pf.FaceNormal));
                if (normalDist > 1.2) continue; // Face must be within 1.2 ft (about 366 mm) of point along normal

                // 2. Check tangential distance (Span) along the width axis (W) 
                // Compute face's physical span along W (the widthwise transverse axis)
                double fStart = double.MaxValue;
                double fEnd = double.MinValue;
                try
                {
                    // The four corners of the face's UV bounding box are evaluated and projected
                    // onto w. Their minimum and maximum give the face's extent across the side.
                    var bb = ((Face)pf).GetBoundingBox();
                    XYZ p1 = ((Face)pf).Evaluate(bb.Min);
                    XYZ p2 = ((Face)pf).Evaluate(bb.Max);
                    XYZ p3 = ((Face)pf).Evaluate(new UV(bb.Min.U, bb.Max.V));
                    XYZ p4 = ((Face)pf).Evaluate(new UV(bb.Max.U, bb.Min.V));

                    fStart = Math.Min(Math.Min(p1.DotProduct(w), p2.DotProduct(w)),
                                     Math.Min(p3.DotProduct(w), p4.DotProduct(w)));
                    fEnd = Math.Max(Math.Max(p1.DotProduct(w), p2.DotProduct(w)),
                                    Math.Max(p3.DotProduct(w), p4.DotProduct(w)));
                }
                catch
                {
                    // If the evaluation throws, the face is treated as spanning 20 ft either side
                    // of its origin along w.
                    fStart = fOrigin.DotProduct(w) - 20.0;
                    fEnd = fOrigin.DotProduct(w) + 20.0;
                }

                double distTangential = 0;
                // The width gap is zero when the point lies inside the span. For a span of [2, 5]
                // and pWDot of 6.5 the gap is 1.5, which passes the 4 ft limit.
                if (pWDot < fStart)
                {
                    distTangential = fStart - pWDot;
                }
                else if (pWDot > fEnd)
                {
                    distTangential = pWDot - fEnd;
                }

                // Reject faces that are significantly out of width range (e.g., skewed diagonal walls or perpendicular walls)
                if (distTangential > 4.0) continue;

                // Weighted score: prioritize normal proximity, but widthwise match is mandatory
                double score = (normalDist * 20.0) + (distTangential * 0.5);
                if (score < minFaceOffset)
                {
                    minFaceOffset = score;
                    result = pf.Reference;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks whether a wall is a curtain wall or a structural wall rather than a finish layer
        /// </summary>
        public static bool IsDimensionableWall(Wall w)
        {
            // A null wall or wall type returns false. Curtain walls always pass. A wall is
            // rejected when its type name contains any of seven resource strings, when it has
            // layers but none with the Structure function, or when it is a basic wall between 0
            // and 0.25 ft wide. Every other case, including any exception, returns true.
            if (w == null || w.WallType == null) return false;

            try
            {
                // Check WallKind (native wall kind)
                WallKind kind = w.WallType.Kind;
                if (kind == WallKind.Curtain)
                {
                    return true;
                }

                // String-based structural verification
                string typeName = w.WallType.Name ?? Resources2.Messages.fft();
                if (typeName.IndexOf(Resources2.Messages.hfa(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf(Resources2.Messages.kgl(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf(Resources2.Messages.kgm(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf(Resources2.Messages.kgn(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf(Resources2.Messages.kgo(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf(Resources2.Messages.kgp(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf(Resources2.Messages.kgq(), System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                // Check CompoundStructure for structural layers
                CompoundStructure cs = w.WallType.GetCompoundStructure();
                if (cs != null)
                {
                    var layers = cs.GetLayers();
                    if (layers != null && layers.Count > 0)
                    {
                        // Layers are listed but none is marked as 'Structure': treat it as a finish element.
                        if (!layers.Any(layer => layer.Function == MaterialFunctionAssignment.Structure))
                        {
                            return false;
                        }
                    }
                }

                // If it's a basic wall without strong negative keyword marker, check thickness
                if (kind == WallKind.Basic)
                {
                    // Basic walls thinner than 0.25 ft are often finish coatings
                    double thickness = w.WallType.Width;
                    if (thickness > 0 && thickness < 0.25) // 0.25 ft = ~76 mm
                    {
                        return false;
                    }
                }

                return true; // Default to structural to avoid silent failures unless definitively rejected above
            }
            catch
            {
                return true; // Default to structural to avoid silent failures
            }
        }

        /// <summary>
        /// Creates a perpendicular line at the back reference plane
        /// </summary>
        private static Line CreateBoundaryLine(RoomBoundaryInfo boundary, XYZ backRef)
        {
            // Builds a line centred on backRef along the boundary's direction, with the boundary's
            // full length. It returns null when the two ends are under 0.01 ft apart or when any
            // step throws.
            try
            {
                XYZ dir = boundary.Direction;
                double baseLength = boundary.Length / 2.0;

                XYZ p1 = backRef - dir * baseLength;
                XYZ p2 = backRef + dir * baseLength;

                if (p1.DistanceTo(p2) < 0.01)
                {
                    return null;
                }

                return Line.CreateBound(p1, p2);
            }
            catch
            {
                return null;
            }
        }
    }
}
