/*
 * Searches wall, curtain wall, opening and family instance geometry for planar faces and
 * near-vertical edges whose references can anchor dimensions, and keeps the candidate that best
 * fits a given point, direction or side. Each finder builds geometry with ComputeReferences
 * enabled and walks the solids, usually including solids inside geometry instances. It filters by
 * face normal or edge slope, usually drops candidates that sit at a hosted insert's location
 * point, and ranks the rest by a distance or score. FindWallReference and GetNearestWallReference
 * chain the single-wall finders as fallbacks, and GetElementFacePair dispatches to the pair
 * finders by element kind. GetWallJoinFacePair reuses GetSolids, GetInsertAwareFaceReference and
 * GetEdgeReference. No state is shared between calls, and most geometry exceptions are caught and
 * turned into null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Resources2;
using RalroLix.Dimensions.Exterior.Models;
using RalroLix.Dimensions.Interior.Models;

namespace DimensionTools
{
    /// <summary>
    /// 墙体、开口、幕墙及族实例的尺寸标注参照查找。
    /// </summary>
    public static class WallReferenceFinder
    {
        private const double NormalTolerance = 0.01;

        /// <summary>
        /// 根据墙体和参考点获取平面距离最近的竖直平面参照。
        /// </summary>
        public static Reference GetNearestFaceReference(Wall wall, XYZ point, bool flag)
        {
            // Returns the reference of the near-vertical planar face whose infinite plane lies
            // nearest the point, using only the wall's top-level solids. Solids inside
            // GeometryInstance objects are not examined. There is no distance cap, so any wall
            // with at least one vertical face yields a result; FindWallReference relies on this by
            // calling it last.
            if (wall == null)
                return null;
            try
            {
                // ComputeReferences must be true; without it Face.Reference comes back null and
                // nothing returned here could host a dimension.
                Options options = new Options() { ComputeReferences = true, IncludeNonVisibleObjects = false };
                GeometryElement geometry = wall.get_Geometry(options);
                if (geometry == null)
                    return null;
                Reference bestRef = null;
                // The search starts at MaxValue, so the first qualifying face always becomes the
                // initial best.
                double bestDist = double.MaxValue;
                foreach (GeometryObject obj in geometry)
                {
                    Solid solid = obj as Solid;
                    // Solids with no faces are skipped before their face collection is enumerated.
                    if (solid != null && solid.Faces.Size != 0)
                    {
                        foreach (Face face in solid.Faces)
                        {
                            PlanarFace planar = face as PlanarFace;
                            // Keeping |normal.Z| at or below 0.1 admits faces whose normal is
                            // within about 5.7 degrees of horizontal, that is near-vertical faces;
                            // top and bottom faces drop out.
                            if (planar != null && !(Math.Abs(planar.FaceNormal.Z) > 0.1))
                            {
                                XYZ origin = planar.Origin;
                                XYZ normal = planar.FaceNormal;
                                // Measures distance to the face's plane, not to the face itself,
                                // by projecting point-minus-origin onto the unit normal. Example:
                                // normal (1,0,0), origin (10,0,0) and point (12.5,4,3) give |2.5|
                                // = 2.5 whatever Y and Z are. The two sides of a 0.5-thick wall
                                // give 2.5 and 3.0, so the nearer side wins.
                                double dist = Math.Abs((point - origin).DotProduct(normal));
                                // Strict less-than keeps the first face found when two are equally
                                // near.
                                if (dist < bestDist)
                                {
                                    bestDist = dist;
                                    bestRef = face.Reference;
                                }
                            }
                        }
                    }
                }
                return bestRef;
            }
            catch
            {
                // Any exception during geometry extraction is turned into null rather than
                // propagated.
                return null;
            }
        }

        public static Reference GetFaceReferenceStub(Wall wall, bool flag)
        {
            return null;
        }

        /// <summary>
        /// 返回法向与墙垂直的竖直平面参照，按到墙中心线的偏移升序取前两个。
        /// </summary>
        public static List<Reference> GetWallPlanarFaceReferences(Wall wall)
        {
            // Returns at most two references of faces parallel to the wall's location line,
            // ordered by signed offset along the wall's plan normal. A null wall, missing
            // geometry, or a location that is not a bound curve all give an empty list, never
            // null. GetWallReference depends on that when it tests Count.
            if (wall == null)
                return new List<Reference>();
            try
            {
                Options options = new Options() { ComputeReferences = true, IncludeNonVisibleObjects = false };
                GeometryElement geometry = wall.get_Geometry(options);
                if (geometry == null)
                    return new List<Reference>();

                // Only walls located by a bound curve can give a direction; point-located or
                // unbound walls return empty here.
                LocationCurve location = wall.Location as LocationCurve;
                if (location == null || location.Curve == null || !location.Curve.IsBound)
                    return new List<Reference>();

                // Direction runs from the curve's start point to its end point, so for an arc wall
                // it is the chord direction, not a tangent.
                XYZ direction = (location.Curve.GetEndPoint(1) - location.Curve.GetEndPoint(0)).Normalize();
                // Mapping (x, y) to (-y, x) turns the direction 90 degrees counter-clockwise in
                // plan. Example: direction (1,0,0) gives normal (0,1,0).
                XYZ normal = new XYZ(-direction.Y, direction.X, 0.0).Normalize();
                List<System.Tuple<Reference, double>> candidates = new List<System.Tuple<Reference, double>>();

                foreach (GeometryObject obj in geometry)
                {
                    Solid solid = obj as Solid;
                    if (solid == null || solid.Faces.Size == 0)
                        continue;
                    foreach (Face face in solid.Faces)
                    {
                        PlanarFace planar = face as PlanarFace;
                        // Keeps near-vertical faces whose normal is within about 25.8 degrees
                        // (|dot| > 0.9) of the wall normal, on either side. End faces, which are
                        // perpendicular to the wall line, are dropped.
                        if (planar == null || Math.Abs(planar.FaceNormal.Z) > 0.1 ||
                            Math.Abs(planar.FaceNormal.DotProduct(normal)) <= 0.9)
                            continue;
                        // The signed offset is measured from the curve point at normalized
                        // parameter 0.5 along the normal. Example: normal (0,1,0) with that point
                        // at y=0 gives -0.25 and +0.25 for faces at y=-0.25 and y=+0.25.
                        double offset = (planar.Origin - location.Curve.Evaluate(0.5, true)).DotProduct(normal);
                        candidates.Add(System.Tuple.Create(face.Reference, offset));
                    }
                }

                // Sorting is ascending by signed offset, and the first two are kept. When more
                // than two faces qualify, the two with the smallest signed offsets are returned.
                return candidates.OrderBy(t => t.Item2).Select(t => t.Item1).Take(2).ToList();
            }
            catch
            {
                return new List<Reference>();
            }
        }

        /// <summary>
        /// 获取墙体上距参考点最近的竖直平面参照，跳过门窗等嵌入构件所在位置。
        /// </summary>
        public static Reference GetInsertAwareFaceReference(Wall wall, XYZ point, bool includeInserts = true)
        {
            // Finds the near-vertical planar face whose face midpoint lies nearest the point in
            // plan, within 2.5, skipping faces whose midpoint falls in any hosted insert's
            // exclusion circle. Insert positions are collected first; then the wall's top-level
            // solids and the solids inside its geometry instances are scanned.
            if (wall == null || point == null) return null;

            try
            {
                // Each entry pairs an insert's location point with a width. Later, a plan circle
                // of radius width/2 + 0.3 around that point excludes faces.
                var windows = new List<Tuple<XYZ, double>>();

                try
                {
                    // With includeInserts false, inserts stays null and no face is excluded;
                    // GetWallJoinFacePair calls it this way. The FindInserts flags add rectangular
                    // openings, leave out shadows, and include embedded walls and shared embedded
                    // inserts.
                    var inserts = includeInserts ? wall.FindInserts(true, false, true, true) : null;
                    if (inserts != null && wall.Document != null)
                    {
                        foreach (var id in inserts)
                        {
                            // Only family instances located by a point are recorded. Opening
                            // elements and embedded walls that FindInserts returns are not
                            // FamilyInstance objects, so they never exclude faces here.
                            var fi = wall.Document.GetElement(id) as FamilyInstance;
                            if (fi != null)
                            {
                                var lp = fi.Location as LocationPoint;
                                if (lp != null)
                                {
                                    // A width of 3.0 is used when no width parameter is found or
                                    // its value is 0.1 or less.
                                    double width = 3.0;
                                    try
                                    {
                                        var symbol = fi.Symbol;
                                        // The type is searched first, in order: built-in
                                        // FURNITURE_WIDTH, built-in WINDOW_WIDTH, then parameters
                                        // looked up by the names from Messages.hbp() and
                                        // Messages.keh(). The ?. chain gives null when Symbol is
                                        // null.
                                        var pWidth = symbol?.get_Parameter(BuiltInParameter.FURNITURE_WIDTH) ??
                                                     symbol?.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ??
                                                     symbol?.LookupParameter(Messages.hbp()) ??
                                                     symbol?.LookupParameter(Messages.keh());
                                        if (pWidth == null)
                                        {
                                            // The instance's own parameters are tried only when
                                            // the type produced no parameter at all, and
                                            // Messages.keh() is not tried at this level.
                                            pWidth = fi.get_Parameter(BuiltInParameter.FURNITURE_WIDTH) ??
                                                     fi.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ??
                                                     fi.LookupParameter(Messages.hbp());
                                        }
                                        // AsDouble returns internal length units (feet). A
                                        // parameter that exists but holds 0.1 or less leaves the
                                        // 3.0 default in place.
                                        if (pWidth != null && pWidth.HasValue && pWidth.AsDouble() > 0.1)
                                        {
                                            width = pWidth.AsDouble();
                                        }
                                    }
                                    catch { }

                                    // Every point-located insert is recorded, either with its
                                    // parameter width or with 3.0.
                                    windows.Add(Tuple.Create(lp.Point, width));
                                }
                            }
                        }
                    }
                }
                catch { }

                // Unlike GetEdgeReference, non-visible objects are excluded, so only normally
                // visible solids compete.
                var options = new Options
                {
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = false
                };

                var geom = wall.get_Geometry(options);
                if (geom == null) return null;

                Reference bestRef = null;
                double bestDist = double.MaxValue;

                // The lambda writes to bestRef and bestDist in the enclosing method. The same
                // winner therefore accumulates across top-level solids and instance solids alike.
                Action<Face> ProcessFace = f =>
                {
                    var pf = f as PlanarFace;
                    // Faces without a reference are useless for dimensioning and are skipped
                    // before any measuring.
                    if (pf == null || f.Reference == null) return;
                    if (Math.Abs(pf.FaceNormal.Z) > 0.1) return;

                    var bbox = f.GetBoundingBox();
                    // The face point is the surface evaluated at the centre of its UV bounding
                    // box. For a non-rectangular face this point need not lie on the face.
                    var midUV = new UV((bbox.Min.U + bbox.Max.U) / 2.0, (bbox.Min.V + bbox.Max.V) / 2.0);
                    var pt = f.Evaluate(midUV);

                    bool isOnWindow = false;
                    foreach (var w in windows)
                    {
                        // Insert exclusion uses plan distance only. Example: an insert at (5,0)
                        // with width 3.0 gives radius 1.5 + 0.3 = 1.8. A face midpoint at (6.7,0)
                        // is 1.7 away and skipped; one at (7,0) is 2.0 away and kept.
                        var dist2 = Math.Sqrt(Math.Pow(pt.X - w.Item1.X, 2) + Math.Pow(pt.Y - w.Item1.Y, 2));
                        if (dist2 <= (w.Item2 / 2.0) + 0.3) { isOnWindow = true; break; }
                    }
                    if (isOnWindow) return;

                    // Distance to the target point is also plan-only; the Z coordinates of the
                    // face and the point are ignored.
                    double dist = new XYZ(pt.X - point.X, pt.Y - point.Y, 0).GetLength();
                    // Faces whose midpoint is more than 2.5 from the point never win, so a wall
                    // with only distant faces returns null.
                    if (dist > 2.5) return;

                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestRef = f.Reference;
                    }
                };

                // Top-level solids are handled directly; the continue keeps them out of the
                // instance branch.
                foreach (GeometryObject obj in geom)
                {
                    var solid = obj as Solid;
                    if (solid != null && solid.Faces.Size > 0)
                    {
                        foreach (Face f in solid.Faces) ProcessFace(f);
                        continue;
                    }

                    var instance = obj as GeometryInstance;
                    if (instance != null)
                    {
                        // GetInstanceGeometry returns geometry already placed in model
                        // coordinates, so its face points compare directly with point.
                        var instGeom = instance.GetInstanceGeometry();
                        if (instGeom != null)
                        {
                            foreach (GeometryObject iObj in instGeom)
                            {
                                var iSolid = iObj as Solid;
                                if (iSolid != null && iSolid.Faces.Size > 0)
                                {
                                    foreach (Face f in iSolid.Faces) ProcessFace(f);
                                }
                            }
                        }
                    }
                }
                // The result is null when every face was excluded by an insert, the 2.5 cap, or a
                // missing reference.
                return bestRef;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获取墙体上距参考点最近的竖直边参照；给定朝外点时只接受朝向该点一侧的边。
        /// </summary>
        public static Reference GetEdgeReference(Wall wall, XYZ point, XYZ outwardPoint = null, double radius = 1.0)
        {
            // Returns the reference of the near-vertical edge whose midpoint lies nearest the
            // point in plan within radius. When outwardPoint is given, at least one adjoining
            // vertical face must look toward it. FindWallReference passes radius 1.5 and
            // GetWallJoinFacePair passes 2.5.
            if (wall == null || point == null) return null;
            try
            {
                // Non-visible objects are included here, so hidden geometry objects also supply
                // candidate edges.
                var options = new Options()
                {
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = true
                };

                var geom = wall.get_Geometry(options);

                if (geom == null) return null;

                Reference bestRef = null;
                double bestDist = double.MaxValue;

                Action<Edge> CheckEdge = e =>
                {
                    // Edges without a reference cannot anchor a dimension and are dropped first.
                    if (e == null || e.Reference == null) return;
                    var c3d = e.AsCurve();
                    if (c3d == null) return;

                    var p1 = c3d.GetEndPoint(0);
                    var p2 = c3d.GetEndPoint(1);

                    // A normalized Z of at least 0.85 keeps edges within about 31.8 degrees of
                    // vertical; horizontal edges along the top, bottom and ends are dropped.
                    if (Math.Abs((p2 - p1).Normalize().Z) < 0.85) return;

                    var mid = (p1 + p2) / 2.0;
                    // The midpoint is moved to the point's elevation so the distance below is
                    // purely horizontal.
                    var flatMid = new XYZ(mid.X, mid.Y, point.Z);
                    var dist = flatMid.DistanceTo(point);

                    // Edges beyond radius in plan (default 1.0) are ignored.
                    if (dist > radius) return;

                    if (outwardPoint != null)
                    {
                        try
                        {
                            // GetFace(0) and GetFace(1) are the two faces meeting at the edge.
                            // Each lookup is wrapped on its own so that one failure does not
                            // discard the other.
                            var f1 = (Face)null;
                            var f2 = (Face)null;
                            try { f1 = e.GetFace(0); } catch { }
                            try { f2 = e.GetFace(1); } catch { }

                            bool hasPlanarFace = false;
                            var pf1 = f1 as PlanarFace;
                            if (pf1 != null && Math.Abs(pf1.FaceNormal.Z) < 0.1)
                            {
                                // The direction runs from the edge midpoint toward the outward
                                // point, computed in plan because flatMid shares point's Z;
                                // outwardPoint's own Z still enters the vector.
                                var dirToOutward = (outwardPoint - flatMid).Normalize();
                                // A dot above -0.3 accepts faces facing toward the outward point
                                // or sideways to it. Only faces pointing clearly away, more than
                                // about 107.5 degrees off, fail.
                                if (pf1.FaceNormal.DotProduct(dirToOutward) > -0.3) hasPlanarFace = true;
                            }
                            var pf2 = f2 as PlanarFace;
                            if (pf2 != null && Math.Abs(pf2.FaceNormal.Z) < 0.1)
                            {
                                var dirToOutward = (outwardPoint - flatMid).Normalize();
                                if (pf2.FaceNormal.DotProduct(dirToOutward) > -0.3) hasPlanarFace = true;
                            }

                            // The side filter applies only when at least one adjoining face was
                            // retrieved, so an edge with no retrievable faces still competes. An
                            // exception anywhere in the filter also lets the edge through.
                            if (f1 != null || f2 != null)
                            {
                                if (!hasPlanarFace)
                                    return;
                            }
                        }
                        catch { }
                    }

                    // Strict less-than keeps the first equally near edge.
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestRef = e.Reference;
                    }
                };

                // Walks top-level solids and the solids inside geometry instances, passing every
                // edge to CheckEdge, which updates the shared best result.
                Action<GeometryElement> CheckElement = ge =>
                {
                    if (ge == null) return;
                    foreach (GeometryObject obj in ge)
                    {
                        var solid = obj as Solid;
                        if (solid != null && solid.Edges.Size > 0)
                        {
                            foreach (Edge e in solid.Edges) CheckEdge(e);
                            continue;
                        }

                        var instance = obj as GeometryInstance;
                        if (instance != null)
                        {
                            var instGeom = instance.GetInstanceGeometry();
                            if (instGeom != null)
                            {
                                foreach (GeometryObject iObj in instGeom)
                                {
                                    var iSolid = iObj as Solid;
                                    if (iSolid != null && iSolid.Edges.Size > 0)
                                    {
                                        foreach (Edge iE in iSolid.Edges) CheckEdge(iE);
                                    }
                                }
                            }
                        }
                    }
                };

                // There is one pass over the wall geometry; no view-specific retry is made here.
                CheckElement(geom);

                return bestRef;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 在给定墙体/幕墙集合中查找房间一侧的竖直边参照，跳过门窗位置并按开口范围限定所在侧。
        /// </summary>
        public static Reference GetRoomSideReference(Document doc, IEnumerable<Element> elements, XYZ origin, XYZ normal, XYZ direction, bool useMaximum, IEnumerable<RoomSidePointInfo> sidePoints = null, double radius = 3.5, View activeView = null)
        {
            // Scans all given elements for the near-vertical edge nearest origin in plan within
            // radius. It skips edges at hosted inserts, edges on the wrong side of the opening
            // band taken from sidePoints, and edges too far behind origin along direction. The
            // lowest combined metric across all elements wins. Nothing here is wrapped in an outer
            // try, so only the guarded calls below are protected.
            if (elements == null || origin == null || normal == null) return null;

            Reference bestRef = null;
            double bestMetric = double.MaxValue;

            // myDot is origin's coordinate along normal. Comparing it with the opening band
            // decides which side of the band the search must stay on.
            double myDot = origin.DotProduct(normal);

            double minOpeningDot = double.MaxValue;
            double maxOpeningDot = double.MinValue;
            if (sidePoints != null)
            {
                foreach (var p in sidePoints)
                {
                    // Only side points whose Description equals Messages.kei() or Messages.kej()
                    // contribute, and their coordinates along normal span the band [minOpeningDot,
                    // maxOpeningDot]. If none match, the sentinels stay at MaxValue and MinValue
                    // and the side tests below are disabled.
                    if (p.Description == Messages.kei() || p.Description == Messages.kej())
                    {
                        double dot = p.Point.DotProduct(normal);
                        if (dot < minOpeningDot) minOpeningDot = dot;
                        if (dot > maxOpeningDot) maxOpeningDot = dot;
                    }
                }
            }

            Options opts = new Options()
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true
            };

            // The fallback options carry the active view, so that view's geometry is tried when
            // the view-independent pass leaves nothing found.
            Options fallbackOpts = activeView != null ? new Options() { ComputeReferences = true, IncludeNonVisibleObjects = true, View = activeView } : null;

            foreach (Element e in elements)
            {
                if (e == null) continue;

                // The insert list is rebuilt for each element. Only elements that are Wall collect
                // inserts; other element kinds are scanned without exclusion.
                var openingPts = new List<Tuple<XYZ, double>>();
                Wall wallHost = e as Wall;
                if (wallHost != null)
                {
                    try
                    {
                        var inserts = wallHost.FindInserts(true, false, true, true);
                        // doc must be non-null for insert ids to be resolved; with a null doc
                        // nothing is excluded.
                        if (inserts != null && doc != null)
                        {
                            foreach (var id in inserts)
                            {
                                var fi = doc.GetElement(id) as FamilyInstance;
                                if (fi != null)
                                {
                                    var lp = fi.Location as LocationPoint;
                                    if (lp != null)
                                    {
                                        double width = 3.0;
                                        try
                                        {
                                            var symbol = fi.Symbol;
                                            // The width lookup order matches
                                            // GetInsertAwareFaceReference: type parameters first,
                                            // then instance parameters only if the type gave none.
                                            var pWidth = symbol?.get_Parameter(BuiltInParameter.FURNITURE_WIDTH) ??
                                                         symbol?.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ??
                                                         symbol?.LookupParameter(Messages.hbp()) ??
                                                         symbol?.LookupParameter(Messages.keh());
                                            if (pWidth == null)
                                            {
                                                pWidth = fi.get_Parameter(BuiltInParameter.FURNITURE_WIDTH) ??
                                                         fi.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ??
                                                         fi.LookupParameter(Messages.hbp());
                                            }
                                            if (pWidth != null && pWidth.HasValue && pWidth.AsDouble() > 0.1)
                                            {
                                                width = pWidth.AsDouble();
                                            }
                                        }
                                        catch { }

                                        openingPts.Add(Tuple.Create(lp.Point, width));
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // The lambda is recreated per element so that it captures this element's
                // openingPts, while bestRef and bestMetric stay shared across elements.
                Action<Edge> ProcessEdge = edge =>
                {
                    if (edge == null || edge.Reference == null) return;
                    var c3d = edge.AsCurve();
                    if (c3d == null) return;

                    var pt0 = c3d.GetEndPoint(0);
                    var pt1 = c3d.GetEndPoint(1);

                    // Same 0.85 vertical-edge test as GetEdgeReference, about 31.8 degrees from
                    // vertical.
                    if (Math.Abs((pt1 - pt0).Normalize().Z) < 0.85) return;

                    var mid = (pt0 + pt1) / 2.0;
                    var flatMid = new XYZ(mid.X, mid.Y, origin.Z);

                    var distToLine = flatMid.DistanceTo(origin);
                    // Edges more than radius (default 3.5) from origin in plan are ignored.
                    if (distToLine > radius) return;

                    foreach (var w in openingPts)
                    {
                        // Insert exclusion reads only X and Y of the unflattened midpoint, so it
                        // is the same plan distance.
                        var distOpening = Math.Sqrt(Math.Pow(mid.X - w.Item1.X, 2) + Math.Pow(mid.Y - w.Item1.Y, 2));
                        if (distOpening <= (w.Item2 / 2.0) + 0.3) return;
                    }

                    // The side tests use a 0.1 tolerance. Example: a band from 10.0 to 14.0 with
                    // origin at 16.0, above the band: an edge at 14.05 is rejected (at most 14.1)
                    // and one at 14.2 is kept. With origin at 8.0, below the band, edges at 9.9 or
                    // more are rejected.
                    double dotMid = mid.DotProduct(normal);
                    // When origin lies inside the band, or when no band exists, no side test
                    // applies and edges on both sides compete.
                    if (useMaximum)
                    {
                        if (myDot > maxOpeningDot && maxOpeningDot > double.MinValue)
                        {
                            if (dotMid <= maxOpeningDot + 0.1) return;
                        }
                        else if (myDot < minOpeningDot && minOpeningDot < double.MaxValue && dotMid >= minOpeningDot - 0.1)
                        {
                            return;
                        }
                    }
                    else if (myDot < minOpeningDot && minOpeningDot < double.MaxValue)
                    {
                        if (dotMid >= minOpeningDot - 0.1) return;
                    }
                    else if (myDot > maxOpeningDot && maxOpeningDot > double.MinValue && dotMid <= maxOpeningDot + 0.1)
                    {
                        return;
                    }

                    double along = 0.0;
                    // Edges more than 0.25 behind origin along direction are dropped. A null
                    // direction disables the test and leaves along at 0.
                    if (direction != null)
                    {
                        along = (flatMid - origin).DotProduct(direction);
                        if (along < -0.25) return;
                    }

                    // Edges slightly behind origin carry a fivefold penalty. Example: distToLine
                    // 1.0 with along -0.2 scores 1.0 + 0.2 × 5 = 2.0, so an edge 1.8 away that
                    // lies ahead of origin beats it.
                    double edgeMetric = distToLine + Math.Max(0.0, -along) * 5.0;
                    // bestMetric is shared by all elements, so the result is the global minimum
                    // rather than a per-element best.
                    if (edgeMetric < bestMetric)
                    {
                        bestMetric = edgeMetric;
                        bestRef = edge.Reference;
                    }
                };

                // Walks top-level solids first, and the solids inside geometry instances only for
                // objects that are not solids with edges.
                Action<GeometryElement> ProcessGeomElement = gE =>
                {
                    if (gE == null) return;
                    foreach (GeometryObject obj in gE)
                    {
                        var solid = obj as Solid;
                        if (solid != null && solid.Edges.Size > 0)
                        {
                            foreach (Edge edge in solid.Edges) ProcessEdge(edge);
                            continue;
                        }

                        var gInst = obj as GeometryInstance;
                        if (gInst != null)
                        {
                            var instGeom = gInst.GetInstanceGeometry();
                            if (instGeom != null)
                            {
                                foreach (GeometryObject io in instGeom)
                                {
                                    var iSolid = io as Solid;
                                    if (iSolid != null && iSolid.Edges.Size > 0)
                                    {
                                        foreach (Edge edge in iSolid.Edges) ProcessEdge(edge);
                                    }
                                }
                            }
                        }
                    }
                };

                // Geometry failures for one element are swallowed so that the remaining elements
                // are still scanned.
                GeometryElement geomElement = null;
                try
                {
                    geomElement = e.get_Geometry(opts);
                }
                catch { }
                ProcessGeomElement(geomElement);
                // The view-specific pass runs only while nothing has been found across all earlier
                // elements. Once any element yields a reference, later elements get only the first
                // pass.
                if (bestRef == null && fallbackOpts != null)
                {
                    GeometryElement fallbackGE = null;
                    try
                    {
                        fallbackGE = e.get_Geometry(fallbackOpts);
                    }
                    catch { }
                    ProcessGeomElement(fallbackGE);
                }
            }

            return bestRef;
        }

        /// <summary>
        /// 依次尝试平面参照、竖直边参照、避开门窗的平面参照和最近平面参照。
        /// </summary>
        public static Reference FindWallReference(Wall wall, XYZ point, XYZ normal, Document doc = null)
        {
            // Tries four finders in turn and returns the first non-null result. The order is a
            // parallel face within 8.0 along normal, a vertical edge within 1.5, an insert-aware
            // face within 2.5, and finally the uncapped nearest vertical plane. A null normal
            // makes the first step return null, so the search then starts at the edge step.
            if (wall == null || point == null) return null;

            // Passing null as the document means this step collects no inserts and skips no faces
            // for openings.
            Reference faceRef = GetFaceReferenceAtOffset(wall, point, normal, 0.0, null);
            if (faceRef != null) return faceRef;

            // No outward point is given, so any vertical edge within 1.5 in plan may be returned.
            Reference edgeRef = GetEdgeReference(wall, point, null, 1.5);
            if (edgeRef != null) return edgeRef;

            Reference insertRef = GetInsertAwareFaceReference(wall, point, true);
            if (insertRef != null) return insertRef;

            return GetNearestFaceReference(wall, point, true);
        }

        /// <summary>
        /// 获取与给定法向平行、按朝向侧过滤、平面距离参考点最近的墙面参照。
        /// </summary>
        public static Reference GetFaceReferenceAtOffset(Wall wall, XYZ point, XYZ normal, double side = 0.0, Document doc = null)
        {
            // Returns the near-vertical planar face nearly parallel to normal (|dot| of at least
            // 0.95, about 18.2 degrees), optionally limited to one facing side. The face's plane
            // must lie within 8.0 of point in plan, and the nearest such face wins. Faces whose
            // origin sits at a hosted insert are skipped only when doc is given.
            if (wall == null || point == null || normal == null) return null;

            try
            {
                var openingPts = new List<Tuple<XYZ, double>>();

                try
                {
                    var inserts = wall.FindInserts(true, false, true, true);
                    // Without doc, no insert positions are collected.
                    if (inserts != null && doc != null)
                    {
                        foreach (var id in inserts)
                        {
                            var fi = doc.GetElement(id) as FamilyInstance;
                            if (fi != null)
                            {
                                var lp = fi.Location as LocationPoint;
                                if (lp != null)
                                {
                                    double width = 3.0;
                                    try
                                    {
                                        // Only instance parameters are tried here, not the type's,
                                        // and Messages.keh() is not used.
                                        var pWidth = fi.get_Parameter(BuiltInParameter.FURNITURE_WIDTH) ??
                                                     fi.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ??
                                                     fi.LookupParameter(Messages.hbp());
                                        if (pWidth != null && pWidth.HasValue && pWidth.AsDouble() > 0.1)
                                        {
                                            width = pWidth.AsDouble();
                                        }
                                    }
                                    catch { }
                                    openingPts.Add(Tuple.Create(lp.Point, width));
                                }
                            }
                        }
                    }
                }
                catch { }

                // Only top-level solids and solids inside geometry instances are read, both with
                // non-visible objects excluded.
                var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
                var geom = wall.get_Geometry(options);
                if (geom == null) return null;

                Reference bestRef = null;
                double bestDist = double.MaxValue;

                Action<Face> ProcessFace = f =>
                {
                    var pf = f as PlanarFace;
                    if (pf == null) return;
                    if (Math.Abs(pf.FaceNormal.Z) > 0.1) return;

                    // The dot compares the face normal with the caller's normal; both are
                    // unit-length in practice, so it is the cosine of the angle between them.
                    double dot = pf.FaceNormal.DotProduct(normal);
                    if (Math.Abs(dot) < 0.95) return;
                    // side chooses orientation: positive keeps faces whose normal agrees with
                    // normal (dot of at least 0.8), negative keeps opposite-facing ones (dot of at
                    // most -0.8), and zero keeps both. Together with the 0.95 test, a nonzero side
                    // in effect requires dot ≥ 0.95 or ≤ -0.95.
                    if (side > 0.0 && dot < 0.8) return;
                    if (side < 0.0 && dot > -0.8) return;

                    foreach (var w in openingPts)
                    {
                        // The exclusion test uses PlanarFace.Origin, a point on the face's plane,
                        // rather than the face centre.
                        var distOpening = Math.Sqrt(Math.Pow(pf.Origin.X - w.Item1.X, 2) + Math.Pow(pf.Origin.Y - w.Item1.Y, 2));
                        if (distOpening <= (w.Item2 / 2.0) + 0.3) return;
                    }

                    // Plan distance from point to the face's plane along its normal; the normal's
                    // Z term is left out. Example: face normal (0,1,0) with origin y=3.0 and point
                    // y=5.5 gives 2.5, while a face 9.0 away fails the 8.0 cap.
                    double dist = Math.Abs((point.X - pf.Origin.X) * pf.FaceNormal.X + (point.Y - pf.Origin.Y) * pf.FaceNormal.Y);
                    if (dist < 8.0 && dist < bestDist)
                    {
                        bestDist = dist;
                        bestRef = f.Reference;
                    }
                };

                foreach (GeometryObject obj in geom)
                {
                    var solid = obj as Solid;
                    if (solid != null && solid.Faces.Size > 0)
                    {
                        foreach (Face f in solid.Faces) ProcessFace(f);
                        continue;
                    }

                    var instance = obj as GeometryInstance;
                    if (instance != null)
                    {
                        var instGeom = instance.GetInstanceGeometry();
                        if (instGeom != null)
                        {
                            foreach (GeometryObject iObj in instGeom)
                            {
                                var iSolid = iObj as Solid;
                                if (iSolid != null && iSolid.Faces.Size > 0)
                                {
                                    foreach (Face f in iSolid.Faces) ProcessFace(f);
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

        public static Tuple<Reference, double> GetClosestWallFaceWithOffset(IEnumerable<Wall> walls, double primaryTarget, double secondaryTarget, bool useXAxis, XYZ normal, double side = 0.0, Document doc = null)
        {
            // Across all walls, finds the parallel vertical face whose face midpoint is near
            // primaryTarget on one axis and near secondaryTarget on the other. It returns that
            // face's reference with the face's own coordinate on the primary axis, or null when
            // nothing qualifies.
            if (walls == null || normal == null) return null;
            Reference bestRef = null;
            double bestDist = double.MaxValue;
            // bestVal starts at primaryTarget, but it is only returned together with a found
            // reference.
            double bestVal = primaryTarget;
            // One Options instance is shared by every wall's geometry request.
            var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };

            foreach (var w in walls)
            {
                if (w == null) continue;
                // Insert positions are collected per wall and need doc; with a null doc no face is
                // excluded.
                var openingPts = new List<Tuple<XYZ, double>>();
                try
                {
                    var inserts = w.FindInserts(true, false, true, true);
                    if (inserts != null && doc != null)
                    {
                        foreach (var id in inserts)
                        {
                            var fi = doc.GetElement(id) as FamilyInstance;
                            if (fi != null)
                            {
                                var lp = fi.Location as LocationPoint;
                                if (lp != null)
                                {
                                    double width = 3.0;
                                    try
                                    {
                                        var pWidth = fi.get_Parameter(BuiltInParameter.FURNITURE_WIDTH) ??
                                                     fi.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ??
                                                     fi.LookupParameter(Messages.hbp());
                                        if (pWidth != null && pWidth.HasValue && pWidth.AsDouble() > 0.1)
                                        {
                                            width = pWidth.AsDouble();
                                        }
                                    }
                                    catch { }
                                    openingPts.Add(Tuple.Create(lp.Point, width));
                                }
                            }
                        }
                    }
                }
                catch { }

                GeometryElement ge = null;
                // A wall whose geometry throws or is null is skipped instead of ending the search.
                try { ge = w.get_Geometry(options); } catch { }
                if (ge == null) continue;

                Action<Face> PF = f2 =>
                {
                    var pf = f2 as PlanarFace;
                    if (pf == null || Math.Abs(pf.FaceNormal.Z) > 0.1) return;
                    double dot = pf.FaceNormal.DotProduct(normal);
                    if (Math.Abs(dot) < 0.95) return;
                    // Multiplying by side makes its magnitude matter. With side 1 a face with dot
                    // 0.95 passes (0.95), but with side 0.5 the same face fails (0.475 < 0.8).
                    // With side -1, only faces with dot near -1 pass.
                    if (side != 0.0 && dot * side < 0.8) return;

                    foreach (var opening in openingPts)
                    {
                        // Exclusion is measured from the face's plane origin, as in
                        // GetFaceReferenceAtOffset.
                        var distCenter = Math.Sqrt(Math.Pow(pf.Origin.X - opening.Item1.X, 2) + Math.Pow(pf.Origin.Y - opening.Item1.Y, 2));
                        if (distCenter <= (opening.Item2 / 2.0) + 0.3) return;
                    }

                    XYZ facePoint;
                    try
                    {
                        // The face point is the UV-box midpoint evaluated on the face; if that
                        // throws, the plane origin is used instead.
                        var arr = pf.GetBoundingBox();
                        var mid = (arr.Min + arr.Max) / 2.0;
                        facePoint = pf.Evaluate(mid);
                    }
                    catch { facePoint = pf.Origin; }

                    // With useXAxis true the primary distance is measured in X and the secondary
                    // in Y; with false the axes swap.
                    double projX = useXAxis ? facePoint.X : facePoint.Y;
                    double projY = useXAxis ? facePoint.Y : facePoint.X;

                    var _xval = Math.Abs(projX - primaryTarget);
                    // The primary window is 2.5 and the secondary window is 3.0, and a face must
                    // fall within both.
                    if (_xval > 2.5) return;

                    var _yval = Math.Abs(projY - secondaryTarget);
                    if (_yval > 3.0) return;

                    // Primary error weighs three times the secondary. Example: primary 1.0 and
                    // secondary 2.0 score 5.0, while primary 0.5 and secondary 2.9 score 4.4 and
                    // win.
                    var metric = _xval * 3.0 + _yval;

                    if (metric < bestDist)
                    {
                        bestDist = metric;
                        bestRef = f2.Reference;
                        // bestVal records where the chosen face actually is on the primary axis,
                        // not the requested target.
                        bestVal = projX;
                    }
                };

                // Solids inside geometry instances are read only for objects that are not solids
                // with faces.
                Action<GeometryElement> ProcessGa = (gA) =>
                {
                    if (gA == null) return;
                    foreach (var sol in gA)
                    {
                        var s = sol as Solid;
                        if (s != null && s.Faces.Size > 0)
                        {
                            foreach (Face fz in s.Faces) PF(fz);
                        }
                        else
                        {
                            var gi = sol as GeometryInstance;
                            if (gi != null)
                            {
                                var gInst = gi.GetInstanceGeometry();
                                if (gInst != null)
                                {
                                    foreach (GeometryObject io in gInst)
                                    {
                                        var iSolid = io as Solid;
                                        if (iSolid != null && iSolid.Faces.Size > 0)
                                        {
                                            foreach (Face fz in iSolid.Faces) PF(fz);
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                ProcessGa(ge);
            }

            if (bestRef != null)
            {
                return Tuple.Create(bestRef, bestVal);
            }

            return null;
        }

        /// <summary>
        /// 查找立面外侧（开口范围以外）的竖直边参照，并返回其沿法向的坐标。
        /// </summary>
        public static Tuple<Reference, double> GetExteriorOpeningFaces(Document doc, IEnumerable<Wall> walls, XYZ origin, XYZ normal, XYZ side, bool useMaximum, List<FacadeOpeningInfo> openings)
        {
            // Looks for the near-vertical wall edge that lies beyond every given opening along
            // normal and within 3.5 of origin in plan. With useMaximum it must lie above the band,
            // otherwise below it, and the edge farthest out is preferred. It returns that edge's
            // reference with its coordinate along normal, or null.
            if (walls == null || origin == null || normal == null) return null;

            Reference bestRef = null;
            double bestScore = double.MinValue;
            // bestDot starts at origin's coordinate but is returned only together with a found
            // reference.
            double bestDot = origin.DotProduct(normal);

            double anchorMaxDot = double.MinValue;
            double anchorMinDot = double.MaxValue;
            if (openings != null && openings.Count > 0)
            {
                foreach (var o in openings)
                {
                    // The opening centre is the opening element's location point when it has one,
                    // otherwise CenterPoint. Openings with neither are ignored.
                    XYZ ocp = (o.OpeningElement?.Location as LocationPoint)?.Point ?? o.CenterPoint;
                    if (ocp != null)
                    {
                        double oDot = ocp.DotProduct(normal);
                        // Each opening widens the band by half its width, or by 1.5 when Width is
                        // not positive. Example: a centre at 20.0 with width 4.0 spans 18.0 to
                        // 22.0; a centre at 26.0 with width 0 spans 24.5 to 27.5. Together they
                        // give a band from 18.0 to 27.5.
                        double hw = o.Width > 0 ? o.Width / 2.0 : 1.5;
                        if (oDot + hw > anchorMaxDot) anchorMaxDot = oDot + hw;
                        if (oDot - hw < anchorMinDot) anchorMinDot = oDot - hw;
                    }
                }
            }

            var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };

            foreach (var wall in walls)
            {
                if (wall == null) continue;

                GeometryElement geom = null;
                try { geom = wall.get_Geometry(options); } catch { }
                // A wall whose geometry fails or is null contributes nothing and its inserts are
                // not read.
                if (geom == null) continue;

                var openingPts = new List<Tuple<XYZ, double>>();
                try
                {
                    // Hosted inserts are resolved only with a non-null doc, using instance width
                    // parameters and a 3.0 fallback.
                    var inserts = wall.FindInserts(true, false, true, true);
                    if (inserts != null && doc != null)
                    {
                        foreach (var id in inserts)
                        {
                            var fi = doc.GetElement(id) as FamilyInstance;
                            if (fi != null)
                            {
                                var lp = fi.Location as LocationPoint;
                                if (lp != null)
                                {
                                    double width = 3.0;
                                    try
                                    {
                                        var pWidth = fi.get_Parameter(BuiltInParameter.FURNITURE_WIDTH) ??
                                                     fi.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ??
                                                     fi.LookupParameter(Messages.hbp());
                                        if (pWidth != null && pWidth.HasValue && pWidth.AsDouble() > 0.1)
                                            width = pWidth.AsDouble();
                                    }
                                    catch { }
                                    openingPts.Add(Tuple.Create(lp.Point, width));
                                }
                            }
                        }
                    }
                }
                catch { }

                Action<Edge> ProcessEdge = edge =>
                {
                    var curve = edge.AsCurve();
                    if (curve == null) return;

                    var p1 = curve.GetEndPoint(0);
                    var p2 = curve.GetEndPoint(1);
                    // A stricter 0.9 vertical test is used here, about 25.8 degrees from vertical.
                    if (Math.Abs((p2 - p1).Normalize().Z) < 0.9) return;

                    var mid = (p1 + p2) / 2.0;
                    // Only edges whose midpoint lies within 3.5 of origin in plan are considered.
                    if (new XYZ(mid.X, mid.Y, origin.Z).DistanceTo(origin) > 3.5) return;

                    foreach (var w in openingPts)
                    {
                        var distOpening = Math.Sqrt(Math.Pow(mid.X - w.Item1.X, 2) + Math.Pow(mid.Y - w.Item1.Y, 2));
                        if (distOpening <= (w.Item2 / 2.0) + 0.3) return;
                    }

                    double dot = mid.DotProduct(normal);
                    // sideDot is the midpoint's coordinate along side, or 0 when side is null. It
                    // adds a weaker pull toward larger side coordinates.
                    double sideDot = side != null ? mid.DotProduct(side) : 0.0;

                    if (useMaximum)
                    {
                        // With useMaximum, edges at or below the band top plus 0.1 are rejected
                        // whenever a band exists; with no openings every edge passes.
                        if (anchorMaxDot > double.MinValue && dot <= anchorMaxDot + 0.1) return;
                        // The score favours the largest coordinate along normal, weighted three
                        // times over side. Example: edges at 28.0 and 27.8 with side coordinates
                        // 1.0 and 2.0 score 85.0 and 85.4, so the second wins.
                        double score = dot * 3.0 + sideDot;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestRef = edge.Reference;
                            bestDot = dot;
                        }
                    }
                    else
                    {
                        // This is the mirror case: edges at or above the band bottom minus 0.1 are
                        // rejected, and -dot × 3 favours the smallest coordinate along normal.
                        if (anchorMinDot < double.MaxValue && dot >= anchorMinDot - 0.1) return;
                        double score = -dot * 3.0 + sideDot;
                        if (score > bestScore)
                        {
                            // bestScore is shared across walls, so the winner is the best edge
                            // over the whole set.
                            bestScore = score;
                            bestRef = edge.Reference;
                            bestDot = dot;
                        }
                    }
                };

                foreach (GeometryObject obj in geom)
                {
                    var solid = obj as Solid;
                    if (solid != null && solid.Edges.Size > 0)
                    {
                        foreach (Edge edge in solid.Edges) ProcessEdge(edge);
                        continue;
                    }

                    var instance = obj as GeometryInstance;
                    if (instance != null)
                    {
                        var instGeom = instance.GetInstanceGeometry();
                        if (instGeom != null)
                        {
                            foreach (GeometryObject iObj in instGeom)
                            {
                                var iSolid = iObj as Solid;
                                if (iSolid != null && iSolid.Edges.Size > 0)
                                {
                                    foreach (Edge edge in iSolid.Edges) ProcessEdge(edge);
                                }
                            }
                        }
                    }
                }
            }

            if (bestRef != null)
            {
                return Tuple.Create(bestRef, bestDot);
            }

            return null;
        }

        public static Reference GetNearestWallReference(IEnumerable<Wall> walls, XYZ point, XYZ normal, double maxDistance = 3.5)
        {
            // Runs two passes over walls whose plan location line lies within maxDistance of the
            // point. The first picks the nearest wall that yields a parallel face from
            // GetFaceReferenceAtOffset. Only if no wall does, the second returns the first wall in
            // enumeration order that yields an insert-aware face.
            if (walls == null || point == null || normal == null) return null;
            // The point and each wall line are flattened to Z=0, so distances are purely in plan.
            XYZ _pt = new XYZ(point.X, point.Y, 0);

            Reference _best = null;
            double _bestDist = double.MaxValue;
            foreach (var _w in walls)
            {
                if (_w == null) continue;
                var _lc = _w.Location as LocationCurve;
                if (_lc == null || _lc.Curve == null || !_lc.Curve.IsBound) continue;
                XYZ _p1 = new XYZ(_lc.Curve.GetEndPoint(0).X, _lc.Curve.GetEndPoint(0).Y, 0);
                XYZ _p2 = new XYZ(_lc.Curve.GetEndPoint(1).X, _lc.Curve.GetEndPoint(1).Y, 0);
                // Walls shorter than 0.1 in plan are skipped before Line.CreateBound, which throws
                // for lines that are too short.
                if (_p1.DistanceTo(_p2) < 0.1) continue;
                var _ln = Line.CreateBound(_p1, _p2);
                // Line.Distance measures to the bounded segment, so a point beyond a wall's end
                // measures to that endpoint.
                var _dist = _ln.Distance(_pt);
                if (_dist <= maxDistance)
                {
                    // The document is null here, so no inserts are excluded in this pass.
                    var _ref = GetFaceReferenceAtOffset(_w, point, normal, 0.0, null);
                    // Walls are ranked by the distance of their location line, not by the distance
                    // of the face returned.
                    if (_ref != null && _dist < _bestDist)
                    {
                        _bestDist = _dist;
                        _best = _ref;
                    }
                }
            }

            // The insert-aware pass runs only when the parallel-face pass found nothing on any
            // wall.
            if (_best != null) return _best;

            foreach (var _w in walls)
            {
                if (_w == null) continue;
                var _lc = _w.Location as LocationCurve;
                if (_lc == null || _lc.Curve == null || !_lc.Curve.IsBound) continue;
                XYZ _p1 = new XYZ(_lc.Curve.GetEndPoint(0).X, _lc.Curve.GetEndPoint(0).Y, 0);
                XYZ _p2 = new XYZ(_lc.Curve.GetEndPoint(1).X, _lc.Curve.GetEndPoint(1).Y, 0);
                if (_p1.DistanceTo(_p2) < 0.1) continue;
                var _ln = Line.CreateBound(_p1, _p2);
                if (_ln.Distance(_pt) > maxDistance) continue;
                // The fallback returns at once, so among qualifying walls the enumeration order,
                // not distance, decides.
                var _ref = GetInsertAwareFaceReference(_w, point, true);
                if (_ref != null) return _ref;
            }
            return null;
        }

        public static Tuple<Reference, double> GetNearestPlanarFaceReference(IEnumerable<Wall> walls, XYZ target, XYZ direction, double targetDot = 0.0, double maxDistance = 6.0)
        {
            // Scans walls whose location line lies within maxDistance of target in plan. It picks
            // the near-vertical face nearly parallel to direction whose face midpoint best matches
            // target, and returns its reference with its coordinate on direction's dominant axis.
            if (walls == null || target == null || direction == null) return null;
            XYZ _pt = new XYZ(target.X, target.Y, 0);
            Reference _bestRef = null;
            double _bestDist = double.MaxValue;
            double _bestOffset = 0;
            // The dominant axis is X when |direction.X| > |direction.Y|; an exact 45-degree
            // direction picks Y.
            bool _isXAligned = Math.Abs(direction.X) > Math.Abs(direction.Y);

            foreach (var _w in walls)
            {
                if (_w == null) continue;
                var _lc = _w.Location as LocationCurve;
                if (_lc == null || _lc.Curve == null || !_lc.Curve.IsBound) continue;

                XYZ _p1 = new XYZ(_lc.Curve.GetEndPoint(0).X, _lc.Curve.GetEndPoint(0).Y, 0);
                XYZ _p2 = new XYZ(_lc.Curve.GetEndPoint(1).X, _lc.Curve.GetEndPoint(1).Y, 0);
                if (_p1.DistanceTo(_p2) < 0.1) continue;

                var _ln = Line.CreateBound(_p1, _p2);
                if (_ln.Distance(_pt) > maxDistance) continue;

                // A fresh Options object is built for each wall that passes the distance check.
                var _opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
                GeometryElement ge = null;
                try { ge = _w.get_Geometry(_opt); } catch { }
                if (ge == null) continue;

                var _proc = new Action<Face>(f =>
                {
                    var pf = f as PlanarFace;
                    if (pf == null || Math.Abs(pf.FaceNormal.Z) >= 0.1) return;

                    var _dot = pf.FaceNormal.DotProduct(direction);
                    if (Math.Abs(_dot) < 0.95) return;
                    // A nonzero targetDot limits orientation by sign and magnitude, as side does
                    // in GetClosestWallFaceWithOffset; 0 accepts both sides.
                    if (targetDot != 0.0 && _dot * targetDot < 0.8) return;

                    XYZ _fp;
                    try
                    {
                        var _bb = pf.GetBoundingBox();
                        _fp = pf.Evaluate((_bb.Min + _bb.Max) / 2.0);
                    }
                    catch { _fp = pf.Origin; }

                    double _primary = _isXAligned ? _fp.X : _fp.Y;
                    double _secondary = _isXAligned ? _fp.Y : _fp.X;
                    double _targetPrimary = _isXAligned ? target.X : target.Y;
                    double _targetSecondary = _isXAligned ? target.Y : target.X;

                    var _primaryDist = Math.Abs(_primary - _targetPrimary);
                    // Faces more than 3.0 off target on the dominant axis are dropped; the other
                    // axis has no cap.
                    if (_primaryDist > 3.0) return;

                    // Example: primary 0.5 with secondary 4.0 scores 5.0, and primary 2.0 with
                    // secondary 0.5 scores 4.5 and wins.
                    var _metric = _primaryDist * 2.0 + Math.Abs(_secondary - _targetSecondary);

                    if (_metric < _bestDist)
                    {
                        _bestDist = _metric;
                        _bestRef = f.Reference;
                        // _bestOffset holds the face's own dominant-axis coordinate, not the
                        // target's.
                        _bestOffset = _primary;
                    }
                });

                var _proc2 = new Action<GeometryElement>(g =>
                {
                    if (g == null) return;
                    foreach (GeometryObject obj in g)
                    {
                        var s = obj as Solid;
                        if (s != null && s.Faces.Size > 0)
                        {
                            foreach (Face f in s.Faces) _proc(f);
                        }
                        else
                        {
                            var gi = obj as GeometryInstance;
                            if (gi != null)
                            {
                                var gInst = gi.GetInstanceGeometry();
                                if (gInst != null)
                                {
                                    foreach (GeometryObject io in gInst)
                                    {
                                        var iSolid = io as Solid;
                                        if (iSolid != null && iSolid.Faces.Size > 0)
                                        {
                                            foreach (Face f in iSolid.Faces) _proc(f);
                                        }
                                    }
                                }
                            }
                        }
                    }
                });

                _proc2(ge);
            }

            if (_bestRef != null) return Tuple.Create(_bestRef, _bestOffset);
            return null;
        }

        public static Tuple<Reference, double> GetEdgeReferenceByAxis(IEnumerable<Wall> walls, XYZ point, bool useXAxis, double radius = 3.0)
        {
            // Picks, across all walls, the near-vertical edge (within about 25.8 degrees) whose
            // midpoint lies nearest point in plan within radius. It returns the edge's reference
            // with its X or Y coordinate according to useXAxis. There is no insert or side
            // filtering.
            if (walls == null || point == null) return null;
            Reference _bestRef = null;
            double _bestDist = double.MaxValue;
            // The initial offset is the point's own coordinate and is returned only if an edge is
            // found.
            double _bestOffset = useXAxis ? point.X : point.Y;
            var _opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };

            foreach (var _w in walls)
            {
                if (_w == null) continue;
                GeometryElement ge = null;
                // Geometry errors on one wall are swallowed and that wall is skipped.
                try { ge = _w.get_Geometry(_opt); } catch { }
                if (ge == null) continue;

                var _proc = new Action<Edge>(edge =>
                {
                    if (edge == null || edge.Reference == null) return;
                    var curve = edge.AsCurve(); if (curve == null) return;
                    var p1 = curve.GetEndPoint(0);
                    var p2 = curve.GetEndPoint(1);
                    if (Math.Abs((p2 - p1).Normalize().Z) < 0.9) return;
                    var mid = (p1 + p2) / 2.0;
                    // The midpoint is raised to point's Z, so the distance is in plan only.
                    var flatMid = new XYZ(mid.X, mid.Y, point.Z);
                    var dist = flatMid.DistanceTo(point);
                    if (dist > radius) return;
                    // The offset is taken from the edge's midpoint on the chosen axis and recorded
                    // alongside the winning reference.
                    var offset = useXAxis ? mid.X : mid.Y;
                    if (dist < _bestDist) { _bestDist = dist; _bestRef = edge.Reference; _bestOffset = offset; }
                });

                var _procGeo = new Action<GeometryElement>(g =>
                {
                    if (g == null) return;
                    foreach (GeometryObject obj in g)
                    {
                        var s = obj as Solid;
                        if (s != null && s.Edges.Size > 0)
                        {
                            foreach (Edge e in s.Edges) _proc(e);
                        }
                        else
                        {
                            var gi = obj as GeometryInstance;
                            if (gi != null)
                            {
                                var gInst = gi.GetInstanceGeometry();
                                if (gInst != null)
                                {
                                    foreach (GeometryObject io in gInst)
                                    {
                                        var iSolid = io as Solid;
                                        if (iSolid != null && iSolid.Edges.Size > 0)
                                        {
                                            foreach (Edge e in iSolid.Edges) _proc(e);
                                        }
                                    }
                                }
                            }
                        }
                    }
                });

                _procGeo(ge);
            }

            return _bestRef != null ? Tuple.Create(_bestRef, _bestOffset) : null;
        }

        /// <summary>
        /// 获取族实例两侧（沿给定方向的较小侧与较大侧）的面或边参照。
        /// 依次尝试：宿主及相关墙体的竖直面、竖直边、族实例左右参照、族实例自身几何面。
        /// </summary>
        public static Tuple<Reference, Reference> GetFamilyInstanceFacePair(FamilyInstance instance, Wall wall, XYZ direction, IEnumerable<Wall> relatedWalls = null)
        {
            // Finds the two references that bracket the instance along direction: the nearest
            // below its centre and the nearest above. Sources are tried in order, and the first to
            // give both sides is returned. The order is faces of host, given, related and joined
            // walls; vertical edges of those walls; the instance's Left/Right references; and
            // faces of the instance's own geometry.
            if (instance == null) return null;
            try
            {
                double masterPeriphery = 0.0;
                var _opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };

                var _lp = instance.Location as LocationPoint;
                XYZ center;
                if (_lp != null)
                {
                    // The centre comes from the location point, else the midpoint of a bound
                    // location curve, else the model bounding-box centre, else the origin.
                    center = _lp.Point;
                }
                else
                {
                    var _lc = instance.Location as LocationCurve;
                    if (_lc != null && _lc.Curve != null && _lc.Curve.IsBound)
                        center = _lc.Curve.Evaluate(0.5, true);
                    else
                    {
                        var bb = instance.get_BoundingBox(null);
                        center = bb != null ? (bb.Min + bb.Max) * 0.5 : XYZ.Zero;
                    }
                }
                // masterPeriphery is the centre's coordinate along direction. Candidates within
                // 0.05 of it on either side count as on-centre and are dropped.
                masterPeriphery = center.DotProduct(direction);

                var _allWalls = new List<Wall>();
                // The host wall goes first, then the given wall and relatedWalls, each added once
                // by Id.
                var _h = instance.Host as Wall;
                if (_h != null) _allWalls.Add(_h);
                if (wall != null && !_allWalls.Any(w => w.Id == wall.Id)) _allWalls.Add(wall);
                if (relatedWalls != null)
                {
                    foreach (var _ew in relatedWalls)
                    {
                        if (_ew != null && !_allWalls.Any(w => w.Id == _ew.Id))
                            _allWalls.Add(_ew);
                    }
                }

                var _jnd = new List<Wall>();
                foreach (var _w in _allWalls)
                {
                    try
                    {
                        // Walls joined to any collected wall are added once each. This covers one
                        // level only; walls joined to those joined walls are not followed.
                        var _jns = JoinGeometryUtils.GetJoinedElements(_w.Document, _w);
                        if (_jns != null)
                        {
                            foreach (var _jid in _jns)
                            {
                                var _jelem = _w.Document.GetElement(_jid);
                                var _nw = _jelem as Wall;
                                if (_nw != null && !_allWalls.Any(w => w.Id == _nw.Id) && !_jnd.Any(w => w.Id == _nw.Id))
                                {
                                    _jnd.Add(_nw);
                                }
                            }
                        }
                    }
                    catch { }
                }
                // Joined walls are appended after the loop because adding to a List while it is
                // being enumerated throws.
                _allWalls.AddRange(_jnd);

                var lowerFaces = new List<System.Tuple<Reference, double>>();
                var upperFaces = new List<System.Tuple<Reference, double>>();
                var lowerEdges = new List<System.Tuple<Reference, double>>();
                var upperEdges = new List<System.Tuple<Reference, double>>();

                foreach (var _w in _allWalls)
                {
                    // Only top-level solids of each wall are scanned here; solids inside geometry
                    // instances are not.
                    var _wGeom = _w.get_Geometry(_opt);
                    if (_wGeom == null) continue;

                    foreach (var _obj in _wGeom)
                    {
                        var _s = _obj as Solid;
                        if (_s != null && _s.Faces.Size > 0)
                        {
                            foreach (Face _f in _s.Faces)
                            {
                                var pf = _f as PlanarFace;
                                if (pf == null) continue;

                                if (Math.Abs(pf.FaceNormal.Z) >= 0.1) continue;

                                var _fn = pf.FaceNormal;

                                // Faces must lie within about 28.4 degrees (|dot| > 0.88) of
                                // direction, in either sense.
                                if (Math.Abs(_fn.DotProduct(direction)) <= 0.88)
                                    continue;

                                // The face position is the average of the midpoints of all its
                                // loop edges. If the loops cannot be read, the centre of the UV
                                // box evaluated on the face is used.
                                var localSum = XYZ.Zero;
                                var vertCount = 0;
                                try
                                {
                                    foreach (EdgeArray _loop in _f.EdgeLoops)
                                    {
                                        foreach (Edge _edge in _loop)
                                        {
                                            var p1 = _edge.Evaluate(0.5);
                                            localSum = localSum + p1;
                                            vertCount++;
                                        }
                                    }
                                }
                                catch { }

                                XYZ _pt;
                                if (vertCount > 0)
                                {
                                    _pt = localSum / (double)vertCount;
                                }
                                else
                                {
                                    var _bbUV = pf.GetBoundingBox();
                                    var _mid = (_bbUV.Min + _bbUV.Max) * 0.5;
                                    _pt = _f.Evaluate(_mid);
                                }

                                var _flatPt = new XYZ(_pt.X - center.X, _pt.Y - center.Y, 0);
                                // Faces 8.0 or more from the centre in plan are ignored, which
                                // keeps distant walls out.
                                if (_flatPt.GetLength() >= 8.0)
                                    continue;

                                var coord = _pt.DotProduct(direction);

                                // Example: with the centre at 10.0, a face at 9.97 falls within
                                // 0.05 and is dropped, a face at 9.0 goes to lowerFaces, and a
                                // face at 12.0 goes to upperFaces.
                                if (coord < masterPeriphery - 0.05)
                                {
                                    lowerFaces.Add(System.Tuple.Create(_f.Reference, coord));
                                }
                                else if (coord > masterPeriphery + 0.05)
                                {
                                    upperFaces.Add(System.Tuple.Create(_f.Reference, coord));
                                }
                            }

                            // Edges come from the same solids, use a 0.9 vertical test and are
                            // bucketed the same way; they are used only when faces cannot supply
                            // both sides.
                            foreach (Edge _edge in _s.Edges)
                            {
                                var _c3d = _edge.AsCurve();
                                if (_c3d == null)
                                    continue;

                                var p1 = _c3d.GetEndPoint(0);
                                var p2 = _c3d.GetEndPoint(1);

                                if (Math.Abs((p2 - p1).Normalize().Z) < 0.9)
                                    continue;

                                var mid = (p1 + p2) * 0.5;
                                var _flatMid = new XYZ(mid.X - center.X, mid.Y - center.Y, 0);
                                if (_flatMid.GetLength() >= 8.0)
                                    continue;
                                var coord = mid.DotProduct(direction);

                                if (coord < masterPeriphery - 0.05)
                                {
                                    lowerEdges.Add(System.Tuple.Create(_edge.Reference, coord));
                                }
                                else if (coord > masterPeriphery + 0.05)
                                {
                                    upperEdges.Add(System.Tuple.Create(_edge.Reference, coord));
                                }
                            }
                        }
                    }
                }

                if (lowerFaces.Count > 0 && upperFaces.Count > 0)
                {
                    // The lower pick is the largest coordinate below the centre and the upper pick
                    // is the smallest above it. Example: lower 7.5 and 9.0 give 9.0; upper 11.0
                    // and 12.0 give 11.0.
                    var _ref1 = lowerFaces.OrderByDescending(t => t.Item2).First().Item1;
                    var _ref2 = upperFaces.OrderBy(t => t.Item2).First().Item1;
                    return System.Tuple.Create(_ref1, _ref2);
                }
                else if (lowerEdges.Count > 0 && upperEdges.Count > 0)
                {
                    var _ref1 = lowerEdges.OrderByDescending(t => t.Item2).First().Item1;
                    var _ref2 = upperEdges.OrderBy(t => t.Item2).First().Item1;
                    return System.Tuple.Create(_ref1, _ref2);
                }

                // 退回使用族实例的左/右参照平面
                try
                {
                    var leftRefs = instance.GetReferences(FamilyInstanceReferenceType.Left);
                    var rightRefs = instance.GetReferences(FamilyInstanceReferenceType.Right);
                    // Both lists must be non-empty; only the first reference of each list is used.
                    if (leftRefs != null && leftRefs.Count > 0 && rightRefs != null && rightRefs.Count > 0)
                    {
                        bool alignWithWallNormal = false;
                        if (instance.HandOrientation != null)
                        {
                            // When HandOrientation points against direction (negative dot) the
                            // pair is returned as Right, Left; otherwise it is Left, Right.
                            alignWithWallNormal = instance.HandOrientation.DotProduct(direction) < 0.0;
                        }
                        else if (instance.FacingOrientation != null)
                        {
                            // FacingOrientation is consulted only when HandOrientation is null. It
                            // is compared with direction turned 90 degrees counter-clockwise in
                            // plan.
                            var wallNormal = new XYZ(-direction.Y, direction.X, 0.0);
                            alignWithWallNormal = instance.FacingOrientation.DotProduct(wallNormal) < 0.0;
                        }

                        if (!alignWithWallNormal)
                        {
                            return System.Tuple.Create(leftRefs[0], rightRefs[0]);
                        }
                        else
                        {
                            return System.Tuple.Create(rightRefs[0], leftRefs[0]);
                        }
                    }
                }
                catch { }

                // As a last resort the instance's own faces are gathered through
                // CollectFacePositions, which maps symbol geometry into model space.
                var _geo = instance.get_Geometry(_opt);
                if (_geo != null)
                {
                    var hostFaces = new List<System.Tuple<Reference, double>>();
                    CollectFacePositions(_geo, direction, hostFaces);

                    if (hostFaces.Count >= 2)
                    {
                        // The nearest face on each side of the centre is preferred, with the same
                        // 0.05 dead zone.
                        var _outerPicked = hostFaces
                            .Where(tup => tup.Item2 < masterPeriphery - 0.05)
                            .OrderByDescending(tup => tup.Item2)
                            .FirstOrDefault();

                        var _innerPicked = hostFaces
                            .Where(tup => tup.Item2 > masterPeriphery + 0.05)
                            .OrderBy(tup => tup.Item2)
                            .FirstOrDefault();

                        if (_outerPicked != null && _innerPicked != null)
                        {
                            return System.Tuple.Create(_outerPicked.Item1, _innerPicked.Item1);
                        }

                        // If one side is empty, the extreme faces are used instead: the smallest
                        // and largest coordinates overall. With fewer than two faces the method
                        // returns null.
                        hostFaces.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                        return System.Tuple.Create(hostFaces.First().Item1, hostFaces.Last().Item1);
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获取开口两侧（沿给定方向的较小侧与较大侧）的墙面参照。
        /// </summary>
        public static Tuple<Reference, Reference> GetOpeningFacePair(Document doc, Opening opening, Wall wall, XYZ direction, IEnumerable<Wall> relatedWalls = null)
        {
            // Returns the nearest wall faces on each side of the opening's bounding-box centre
            // along direction, taken from wall, the opening's host and relatedWalls. There is no
            // edge or joined-wall fallback, so null means at least one side had no face.
            if (opening == null || wall == null) return null;
            try
            {
                var _bbM = opening.get_BoundingBox(null);
                // The model bounding box is used; without one, the origin serves as the centre.
                var _openingCenter = _bbM != null ? (_bbM.Min + _bbM.Max) * 0.5 : XYZ.Zero;
                var _openingCenterOffset = _openingCenter.DotProduct(direction);

                var _opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };

                var _ws = new List<Wall> { wall };

                var _host = opening.Host;
                var _hw = _host as Wall;
                if (_hw != null && !_ws.Any(_w => _w.Id == _hw.Id))
                    _ws.Add(_hw);

                if (relatedWalls != null)
                {
                    foreach (var _rw in relatedWalls)
                    {
                        if (_rw != null && !_ws.Any(_w => _w.Id == _rw.Id))
                            _ws.Add(_rw);
                    }
                }

                var lowerFaces = new List<Tuple<Reference, double>>();
                var upperFaces = new List<Tuple<Reference, double>>();

                foreach (var _w in _ws)
                {
                    var _wGeom = _w.get_Geometry(_opt);
                    if (_wGeom == null) continue;

                    foreach (var _obj in _wGeom)
                    {
                        var _s = _obj as Solid;
                        // Only top-level solids are read; geometry instances are skipped.
                        if (_s == null || _s.Faces.Size <= 0)
                            continue;

                        foreach (Face _f in _s.Faces)
                        {
                            var pf = _f as PlanarFace;
                            if (pf == null) continue;
                            if (Math.Abs(pf.FaceNormal.Z) >= 0.1) continue;

                            if (Math.Abs(pf.FaceNormal.DotProduct(direction)) <= 0.88)
                                continue;

                            var localSum = XYZ.Zero;
                            var vertCount = 0;
                            try
                            {
                                foreach (EdgeArray _loop in _f.EdgeLoops)
                                {
                                    foreach (Edge _edge in _loop)
                                    {
                                        var p1 = _edge.Evaluate(0.5);
                                        localSum = localSum + p1;
                                        vertCount++;
                                    }
                                }
                            }
                            catch { }

                            XYZ _pt;
                            if (vertCount > 0)
                            {
                                _pt = localSum / (double)vertCount;
                            }
                            else
                            {
                                // If no edge loop could be read, the plane origin is used as the
                                // face position.
                                _pt = pf.Origin;
                            }

                            // Faces 8.0 or more from the opening centre in plan are ignored.
                            if (new XYZ(_pt.X - _openingCenter.X, _pt.Y - _openingCenter.Y, 0).GetLength() >= 8.0)
                                continue;

                            var coord = _pt.DotProduct(direction);
                            // The same 0.05 dead zone around the centre applies as in
                            // GetFamilyInstanceFacePair.
                            if (coord < _openingCenterOffset - 0.05)
                            {
                                lowerFaces.Add(Tuple.Create(_f.Reference, coord));
                            }
                            else if (coord > _openingCenterOffset + 0.05)
                            {
                                upperFaces.Add(Tuple.Create(_f.Reference, coord));
                            }
                        }
                    }
                }

                if (lowerFaces.Count > 0 && upperFaces.Count > 0)
                {
                    // Each side takes the face closest to the opening: the largest coordinate
                    // below the centre and the smallest above it.
                    var _bestOuter = lowerFaces.OrderByDescending(t => t.Item2).First().Item1;
                    var _bestInner = upperFaces.OrderBy(t => t.Item2).First().Item1;
                    return Tuple.Create(_bestOuter, _bestInner);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// 提取几何中的所有实体（含实例几何中的实体）。
        /// </summary>
        public static List<Solid> GetSolids(GeometryElement geometry)
        {
            // Never returns null. Top-level solids with faces are taken as they are, and solids
            // inside geometry instances come from GetInstanceGeometry in model coordinates. Only
            // one level of instance nesting is followed.
            var solids = new List<Solid>();
            if (geometry == null)
                return solids;

            foreach (GeometryObject obj in geometry)
            {
                var solid = obj as Solid;
                if (solid != null && solid.Faces.Size > 0)
                {
                    solids.Add(solid);
                }
                else
                {
                    var instance = obj as GeometryInstance;
                    if (instance != null)
                    {
                        var instGeom = instance.GetInstanceGeometry();
                        if (instGeom != null)
                        {
                            foreach (GeometryObject iObj in instGeom)
                            {
                                var iSolid = iObj as Solid;
                                if (iSolid != null && iSolid.Faces.Size > 0)
                                {
                                    solids.Add(iSolid);
                                }
                            }
                        }
                    }
                }
            }
            return solids;
        }

        /// <summary>
        /// 获取嵌入墙体（如幕墙）两端在宿主及相邻墙体上的面或边参照。
        /// 依次尝试：相邻墙体的面/边、墙面回退查找、幕墙竖梃、幕墙嵌板。
        /// </summary>
        public static Tuple<Reference, Reference> GetWallJoinFacePair(Wall wall, Wall hostWall, XYZ direction, IEnumerable<Wall> relatedWalls = null)
        {
            // Brackets an embedded wall along direction with references near its low and high
            // ends. It first looks for faces or edges on surrounding walls, then fills missing
            // sides from insert-aware faces or edges at the endpoints, then from mullions, then
            // from panels. If only one side is found, one item of the pair is null; if neither is
            // found, the result is null.
            if (wall == null || direction == null) return null;

            try
            {
                Document doc = wall.Document;
                if (doc == null) return null;

                var _lc = wall.Location as LocationCurve;
                XYZ _p0 = null;
                XYZ _p1 = null;
                // The end points come from the location curve, or from the bounding-box corners
                // when the wall has no bound location curve.
                if (_lc != null && _lc.Curve != null && _lc.Curve.IsBound)
                {
                    _p0 = _lc.Curve.GetEndPoint(0);
                    _p1 = _lc.Curve.GetEndPoint(1);
                }
                else
                {
                    var _bb = wall.get_BoundingBox(null);
                    if (_bb != null)
                    {
                        _p0 = _bb.Min;
                        _p1 = _bb.Max;
                    }
                }
                if (_p0 == null || _p1 == null) return null;

                // The low and high points are ordered by their coordinate along direction.
                // Example: direction (1,0,0) with ends at x=20 and x=12 gives low 12, high 20 and
                // mid 16.
                XYZ _lowPoint = _p0.DotProduct(direction) <= _p1.DotProduct(direction) ? _p0 : _p1;
                XYZ _highPoint = _p0.DotProduct(direction) <= _p1.DotProduct(direction) ? _p1 : _p0;
                double _lowCoord = _lowPoint.DotProduct(direction);
                double _highCoord = _highPoint.DotProduct(direction);
                double _midCoord = (_lowCoord + _highCoord) * 0.5;

                // When no host is given, one is searched for: first among relatedWalls, then among
                // all walls whose bounding box meets the wall's extent grown by 3.5 in plan and
                // 5.0 vertically. The first wall whose inserts include this wall becomes the host.
                if (hostWall == null)
                {
                    if (relatedWalls != null)
                    {
                        foreach (var _cand in relatedWalls)
                        {
                            if (_cand != null && _cand.Id != wall.Id)
                            {
                                try
                                {
                                    var _ins = _cand.FindInserts(true, false, true, true);
                                    if (_ins != null && _ins.Contains(wall.Id))
                                    {
                                        hostWall = _cand;
                                        break;
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    if (hostWall == null)
                    {
                        try
                        {
                            double _margin = 3.5;
                            var _outline = new Outline(
                                new XYZ(Math.Min(_p0.X, _p1.X) - _margin, Math.Min(_p0.Y, _p1.Y) - _margin, Math.Min(_p0.Z, _p1.Z) - 5.0),
                                new XYZ(Math.Max(_p0.X, _p1.X) + _margin, Math.Max(_p0.Y, _p1.Y) + _margin, Math.Max(_p0.Z, _p1.Z) + 5.0));
                            var _filter = new BoundingBoxIntersectsFilter(_outline);
                            foreach (var _cand in new FilteredElementCollector(doc).OfClass(typeof(Wall)).WherePasses(_filter).Cast<Wall>().Where(w => w.Id != wall.Id))
                            {
                                try
                                {
                                    var _ins = _cand.FindInserts(true, false, true, true);
                                    if (_ins != null && _ins.Contains(wall.Id))
                                    {
                                        hostWall = _cand;
                                        break;
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }

                var _opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
                Reference _bestOuter = null;
                Reference _bestInner = null;

                // The candidate walls are the host, relatedWalls, and every wall inside the same
                // grown box around the endpoints, each added once and never the wall itself.
                var _ws = new List<Wall>();
                if (hostWall != null) _ws.Add(hostWall);
                if (relatedWalls != null)
                {
                    foreach (var _rw in relatedWalls)
                    {
                        if (_rw != null && _rw.Id != wall.Id && !_ws.Any(_w => _w.Id == _rw.Id))
                            _ws.Add(_rw);
                    }
                }

                try
                {
                    double _margin = 3.5;
                    var _outline = new Outline(
                        new XYZ(Math.Min(_lowPoint.X, _highPoint.X) - _margin, Math.Min(_lowPoint.Y, _highPoint.Y) - _margin, Math.Min(_lowPoint.Z, _highPoint.Z) - 5.0),
                        new XYZ(Math.Max(_lowPoint.X, _highPoint.X) + _margin, Math.Max(_lowPoint.Y, _highPoint.Y) + _margin, Math.Max(_lowPoint.Z, _highPoint.Z) + 5.0));
                    foreach (var _near in new FilteredElementCollector(doc).OfClass(typeof(Wall)).WherePasses(new BoundingBoxIntersectsFilter(_outline)).Cast<Wall>().Where(w => w.Id != wall.Id))
                    {
                        if (!_ws.Any(_w => _w.Id == _near.Id))
                            _ws.Add(_near);
                    }
                }
                catch { }

                var lowerFaces = new List<Tuple<Reference, double>>();
                var upperFaces = new List<Tuple<Reference, double>>();
                var lowerEdges = new List<Tuple<Reference, double>>();
                var upperEdges = new List<Tuple<Reference, double>>();

                foreach (var _w in _ws)
                {
                    var _wGeom = _w.get_Geometry(_opt);
                    if (_wGeom == null) continue;

                    // GetSolids includes instance solids, unlike the scans in the other pair
                    // finders.
                    foreach (var _s in GetSolids(_wGeom))
                    {
                        foreach (Face _f in _s.Faces)
                        {
                            var pf = _f as PlanarFace;
                            if (pf == null) continue;
                            if (Math.Abs(pf.FaceNormal.Z) >= 0.1) continue;
                            if (_f.Reference == null) continue;

                            // A wider tolerance is used here: |dot| > 0.85, about 31.8 degrees.
                            if (Math.Abs(pf.FaceNormal.DotProduct(direction)) <= 0.85)
                                continue;

                            var localSum = XYZ.Zero;
                            var vertCount = 0;
                            try
                            {
                                foreach (EdgeArray _loop in _f.EdgeLoops)
                                {
                                    foreach (Edge _edge in _loop)
                                    {
                                        localSum = localSum + _edge.Evaluate(0.5);
                                        vertCount++;
                                    }
                                }
                            }
                            catch { }

                            XYZ _pt = vertCount > 0 ? localSum / (double)vertCount : pf.Origin;

                            var coord = _pt.DotProduct(direction);
                            // A face counts for the low end when it is within 3.0 of the low
                            // coordinate and on the low half, at or below mid minus 0.01; the high
                            // end works the same way. Example: with low 12, high 20 and mid 16, a
                            // face at 11.8 is lower, a face at 20.25 is upper, and a face at 15.0
                            // is exactly 3.0 from low and is dropped.
                            if (Math.Abs(coord - _lowCoord) < 3.0 && coord <= _midCoord - 0.01)
                            {
                                lowerFaces.Add(Tuple.Create(_f.Reference, coord));
                            }
                            else if (Math.Abs(coord - _highCoord) < 3.0 && coord >= _midCoord + 0.01)
                            {
                                upperFaces.Add(Tuple.Create(_f.Reference, coord));
                            }
                        }

                        foreach (Edge _edge in _s.Edges)
                        {
                            if (_edge.Reference == null) continue;
                            var _c3d = _edge.AsCurve();
                            if (_c3d == null) continue;

                            var p1 = _c3d.GetEndPoint(0);
                            var p2 = _c3d.GetEndPoint(1);

                            if (Math.Abs((p2 - p1).Normalize().Z) < 0.85)
                                continue;

                            // An edge's coordinate is its 3D midpoint projected on direction.
                            var coord = ((p1 + p2) * 0.5).DotProduct(direction);
                            if (Math.Abs(coord - _lowCoord) < 3.0 && coord <= _midCoord - 0.01)
                            {
                                lowerEdges.Add(Tuple.Create(_edge.Reference, coord));
                            }
                            else if (Math.Abs(coord - _highCoord) < 3.0 && coord >= _midCoord + 0.01)
                            {
                                upperEdges.Add(Tuple.Create(_edge.Reference, coord));
                            }
                        }
                    }
                }

                // Each side prefers the face nearest its end coordinate and falls back to the
                // nearest edge.
                if (lowerFaces.Count > 0)
                    _bestOuter = lowerFaces.OrderBy(t => Math.Abs(t.Item2 - _lowCoord)).First().Item1;
                else if (lowerEdges.Count > 0)
                    _bestOuter = lowerEdges.OrderBy(t => Math.Abs(t.Item2 - _lowCoord)).First().Item1;

                if (upperFaces.Count > 0)
                    _bestInner = upperFaces.OrderBy(t => Math.Abs(t.Item2 - _highCoord)).First().Item1;
                else if (upperEdges.Count > 0)
                    _bestInner = upperEdges.OrderBy(t => Math.Abs(t.Item2 - _highCoord)).First().Item1;

                if (_bestOuter != null && _bestInner != null)
                {
                    return Tuple.Create(_bestOuter, _bestInner);
                }

                // 缺失一侧时，在相关墙体上按端点回退查找
                if (_bestOuter == null)
                {
                    foreach (var _aw in _ws)
                    {
                        // For a missing low side, the first candidate wall that has an
                        // insert-aware face within 2.5 of the low point supplies it, or failing
                        // that an edge within 2.5. Inserts are not excluded in this call.
                        var _opts = GetInsertAwareFaceReference(_aw, _lowPoint, false) ?? GetEdgeReference(_aw, _lowPoint, null, 2.5);
                        if (_opts != null) { _bestOuter = _opts; break; }
                    }
                }
                if (_bestInner == null)
                {
                    foreach (var _aw in _ws)
                    {
                        var _opts = GetInsertAwareFaceReference(_aw, _highPoint, false) ?? GetEdgeReference(_aw, _highPoint, null, 2.5);
                        if (_opts != null) { _bestInner = _opts; break; }
                    }
                }

                if (_bestOuter != null && _bestInner != null)
                {
                    return Tuple.Create(_bestOuter, _bestInner);
                }

                // 幕墙竖梃
                if (wall.CurtainGrid != null)
                {
                    try
                    {
                        // Faces and edges of each mullion within 2.5 of either end coordinate
                        // compete. A single mullion can supply both ends if it is near both.
                        var _pIds = wall.CurtainGrid.GetMullionIds();
                        if (_pIds != null && _pIds.Count > 0)
                        {
                            Reference _cBestOuter = null;
                            double _cMinOuterDist = double.MaxValue;
                            Reference _cBestInner = null;
                            double _cMinInnerDist = double.MaxValue;

                            foreach (var _pid in _pIds)
                            {
                                var _m = doc.GetElement(_pid) as Mullion;
                                if (_m == null) continue;
                                var _mGeom = _m.get_Geometry(_opt);
                                if (_mGeom == null) continue;

                                foreach (var _s in GetSolids(_mGeom))
                                {
                                    foreach (Face _f in _s.Faces)
                                    {
                                        var pf = _f as PlanarFace;
                                        if (pf == null) continue;
                                        if (Math.Abs(pf.FaceNormal.Z) >= 0.1) continue;
                                        if (_f.Reference == null) continue;

                                        if (Math.Abs(pf.FaceNormal.DotProduct(direction)) <= 0.85)
                                            continue;

                                        var _bb = pf.GetBoundingBox();
                                        var _mid = (_bb.Min + _bb.Max) * 0.5;
                                        var coord = pf.Evaluate(_mid).DotProduct(direction);

                                        var _offLow = Math.Abs(coord - _lowCoord);
                                        // Faces and edges share one running minimum, so a nearer
                                        // edge can replace a face that is farther from the end.
                                        if (_offLow < 2.5 && _offLow < _cMinOuterDist)
                                        {
                                            _cMinOuterDist = _offLow;
                                            _cBestOuter = _f.Reference;
                                        }
                                        var _offHigh = Math.Abs(coord - _highCoord);
                                        if (_offHigh < 2.5 && _offHigh < _cMinInnerDist)
                                        {
                                            _cMinInnerDist = _offHigh;
                                            _cBestInner = _f.Reference;
                                        }
                                    }

                                    foreach (Edge _edge in _s.Edges)
                                    {
                                        if (_edge.Reference == null) continue;
                                        var _c3d = _edge.AsCurve();
                                        if (_c3d == null) continue;

                                        var p1 = _c3d.GetEndPoint(0);
                                        var p2 = _c3d.GetEndPoint(1);

                                        if (Math.Abs((p2 - p1).Normalize().Z) < 0.85)
                                            continue;

                                        var coord = ((p1 + p2) * 0.5).DotProduct(direction);

                                        var _offLow = Math.Abs(coord - _lowCoord);
                                        if (_offLow < 2.5 && _offLow < _cMinOuterDist)
                                        {
                                            _cMinOuterDist = _offLow;
                                            _cBestOuter = _edge.Reference;
                                        }
                                        var _offHigh = Math.Abs(coord - _highCoord);
                                        if (_offHigh < 2.5 && _offHigh < _cMinInnerDist)
                                        {
                                            _cMinInnerDist = _offHigh;
                                            _cBestInner = _edge.Reference;
                                        }
                                    }
                                }
                            }

                            // Mullion results fill only the sides that are still empty.
                            if (_bestOuter == null && _cBestOuter != null)
                                _bestOuter = _cBestOuter;
                            if (_bestInner == null && _cBestInner != null)
                                _bestInner = _cBestInner;
                        }
                    }
                    catch { }
                }

                if (_bestOuter != null && _bestInner != null)
                {
                    return Tuple.Create(_bestOuter, _bestInner);
                }

                // 幕墙嵌板
                if (wall.CurtainGrid != null)
                {
                    try
                    {
                        // Panels get the same treatment as mullions, again only for sides still
                        // empty.
                        var _pIds = wall.CurtainGrid.GetPanelIds();
                        if (_pIds != null && _pIds.Count > 0)
                        {
                            Reference _cBestOuter = null;
                            double _cMinOuterDist = double.MaxValue;
                            Reference _cBestInner = null;
                            double _cMinInnerDist = double.MaxValue;

                            foreach (var _pid in _pIds)
                            {
                                Element _panel = doc.GetElement(_pid);
                                if (_panel == null) continue;

                                var _pGeom = _panel.get_Geometry(_opt);
                                if (_pGeom == null) continue;

                                foreach (var _s in GetSolids(_pGeom))
                                {
                                    foreach (Face _f in _s.Faces)
                                    {
                                        var pf = _f as PlanarFace;
                                        if (pf == null) continue;
                                        if (Math.Abs(pf.FaceNormal.Z) >= 0.1) continue;
                                        if (_f.Reference == null) continue;

                                        if (Math.Abs(pf.FaceNormal.DotProduct(direction)) <= 0.85)
                                            continue;

                                        var _bb = pf.GetBoundingBox();
                                        var _mid = (_bb.Min + _bb.Max) * 0.5;
                                        var coord = pf.Evaluate(_mid).DotProduct(direction);

                                        var _offLow = Math.Abs(coord - _lowCoord);
                                        if (_offLow < 2.5 && _offLow < _cMinOuterDist)
                                        {
                                            _cMinOuterDist = _offLow;
                                            _cBestOuter = _f.Reference;
                                        }
                                        var _offHigh = Math.Abs(coord - _highCoord);
                                        if (_offHigh < 2.5 && _offHigh < _cMinInnerDist)
                                        {
                                            _cMinInnerDist = _offHigh;
                                            _cBestInner = _f.Reference;
                                        }
                                    }

                                    foreach (Edge _edge in _s.Edges)
                                    {
                                        if (_edge.Reference == null) continue;
                                        var _c3d = _edge.AsCurve();
                                        if (_c3d == null) continue;

                                        var p1 = _c3d.GetEndPoint(0);
                                        var p2 = _c3d.GetEndPoint(1);

                                        if (Math.Abs((p2 - p1).Normalize().Z) < 0.85)
                                            continue;

                                        var coord = ((p1 + p2) * 0.5).DotProduct(direction);

                                        var _offLow = Math.Abs(coord - _lowCoord);
                                        if (_offLow < 2.5 && _offLow < _cMinOuterDist)
                                        {
                                            _cMinOuterDist = _offLow;
                                            _cBestOuter = _edge.Reference;
                                        }
                                        var _offHigh = Math.Abs(coord - _highCoord);
                                        if (_offHigh < 2.5 && _offHigh < _cMinInnerDist)
                                        {
                                            _cMinInnerDist = _offHigh;
                                            _cBestInner = _edge.Reference;
                                        }
                                    }
                                }
                            }

                            if (_bestOuter == null && _cBestOuter != null)
                                _bestOuter = _cBestOuter;
                            if (_bestInner == null && _cBestInner != null)
                                _bestInner = _cBestInner;
                        }
                    }
                    catch { }
                }

                if (_bestOuter != null && _bestInner != null)
                {
                    return Tuple.Create(_bestOuter, _bestInner);
                }

                // A half-filled pair is returned rather than null, so callers must check each
                // item.
                if (_bestOuter != null || _bestInner != null)
                {
                    return Tuple.Create(_bestOuter, _bestInner);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        public static Tuple<Reference, Reference> GetElementFacePair(Element element, Wall wall, XYZ direction, IEnumerable<Wall> relatedWalls = null)
        {
            // Dispatches by element type: family instances, curtain walls (WallKind.Curtain), and
            // Opening elements. Any other element, including a basic wall, returns null.
            if (element == null) return null;

            FamilyInstance _fi = element as FamilyInstance;
            if (_fi != null)
            {
                return GetFamilyInstanceFacePair(_fi, wall, direction, relatedWalls);
            }

            Wall _wall = element as Wall;
            if (_wall != null && _wall.WallType != null && _wall.WallType.Kind == WallKind.Curtain)
            {
                return GetWallJoinFacePair(_wall, wall, direction, relatedWalls);
            }

            Opening _opening = element as Opening;
            if (_opening != null)
            {
                return GetOpeningFacePair(element.Document, _opening, wall, direction, relatedWalls);
            }

            return null;
        }

        /// <summary>
        /// Adds every near-vertical planar face within about 28.4 degrees of direction to results,
        /// with its UV-midpoint coordinate along direction. Top-level solids are used directly, and
        /// geometry instances are handed with their transform to the overload below. The caller
        /// checks geometry for null, because enumerating null would throw.
        /// </summary>
        private static void CollectFacePositions(GeometryElement geometry, XYZ direction, List<System.Tuple<Reference, double>> results)
        {
            foreach (GeometryObject _obj in geometry)
            {
                var _s = _obj as Solid;
                if (_s != null && _s.Faces.Size > 0)
                {
                    foreach (Face _f in _s.Faces)
                    {
                        var pf = _f as PlanarFace;
                        if (pf == null) continue;

                        if (Math.Abs(pf.FaceNormal.Z) > 0.1) continue;

                        var _fn = pf.FaceNormal;

                        if (Math.Abs(_fn.DotProduct(direction)) > 0.88)
                        {
                            var _bbUV = pf.GetBoundingBox();
                            var _midUV = (_bbUV.Min + _bbUV.Max) * 0.5;
                            var facePoint = pf.Evaluate(_midUV);

                            var coord = facePoint.DotProduct(direction);
                            results.Add(Tuple.Create(_f.Reference, coord));
                        }
                    }
                }
                else
                {
                    var gi = _obj as GeometryInstance;
                    if (gi != null)
                    {
                        // Symbol geometry is in the family's own coordinates, so the instance
                        // transform is passed on to map normals and points into model space.
                        var gInst = gi.GetSymbolGeometry();
                        if (gInst != null)
                        {
                            CollectFacePositions(gInst, direction, results, gi.Transform);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 按实例变换收集符号几何中与方向平行的竖直平面及其坐标。
        /// </summary>
        private static void CollectFacePositions(GeometryElement geometry, XYZ direction, List<System.Tuple<Reference, double>> results, Transform transform)
        {
            // Only solids at this level are read; instances nested inside symbol geometry are not
            // descended into.
            foreach (GeometryObject _obj in geometry)
            {
                var _s = _obj as Solid;
                if (_s != null && _s.Faces.Size > 0)
                {
                    foreach (Face _f in _s.Faces)
                    {
                        var pf = _f as PlanarFace;
                        if (pf == null) continue;

                        // Normals are mapped with OfVector, which applies rotation only, and
                        // points with OfPoint, which adds the translation, before testing and
                        // measuring.
                        var _fn = transform.OfVector(pf.FaceNormal);

                        if (Math.Abs(_fn.Z) > 0.1) continue;

                        if (Math.Abs(_fn.DotProduct(direction)) > 0.88)
                        {
                            var _bbUV = pf.GetBoundingBox();
                            var _midUV = (_bbUV.Min + _bbUV.Max) * 0.5;
                            var localPoint = pf.Evaluate(_midUV);
                            var facePoint = transform.OfPoint(localPoint);

                            var coord = facePoint.DotProduct(direction);
                            // Coordinates are in model space, while the references are those of
                            // the symbol geometry's faces.
                            results.Add(Tuple.Create(_f.Reference, coord));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取轴网参照；直接创建失败时改用稳定表示解析。
        /// </summary>
        public static Reference GetGridReference(Grid grid)
        {
            // new Reference(grid) refers to the grid element as a whole. If that constructor
            // throws, the reference is parsed from the grid's UniqueId as a stable representation.
            // The result is null if that also fails or if the document or UniqueId is missing.
            if (grid == null) return null;
            try
            {
                return new Reference(grid);
            }
            catch
            {
                try
                {
                    if (grid.Document != null && !string.IsNullOrEmpty(grid.UniqueId))
                    {
                        return Reference.ParseFromStableRepresentation(grid.Document, grid.UniqueId);
                    }
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// 在墙体两侧表面参照中选取平面距离参考点最近的一个。
        /// </summary>
        public static Reference GetWallReference(Wall wall, XYZ point)
        {
            // Chooses among the references from GetWallPlanarFaceReferences by the perpendicular
            // distance from point to each face's plane; faces not in that list are skipped.
            if (wall == null || point == null)
                return null;

            try
            {
                List<Reference> _cands = GetWallPlanarFaceReferences(wall);
                if (_cands.Count == 0)
                    return null;

                Options _opt = new Options() { ComputeReferences = true, IncludeNonVisibleObjects = false };
                GeometryElement _ge = wall.get_Geometry(_opt);
                // Without geometry, the first candidate is returned without any distance check.
                if (_ge == null)
                    return _cands.FirstOrDefault();

                Reference bestRef = null;
                double bestDist = double.MaxValue;

                foreach (GeometryObject _obj in _ge)
                {
                    Solid s = _obj as Solid;
                    if (s == null || s.Faces.Size == 0)
                        continue;

                    foreach (Face _f in s.Faces)
                    {
                        var pf = _f as PlanarFace;
                        if (pf == null)
                            continue;
                        if (Math.Abs(pf.FaceNormal.Z) > 0.1)
                            continue;
                        // Faces are matched to candidates by comparing stable representation
                        // strings, because references from separate geometry calls are separate
                        // objects.
                        if (!_cands.Any((Reference r) => r != null && _f.Reference != null &&
                                r.ConvertToStableRepresentation(wall.Document) == _f.Reference.ConvertToStableRepresentation(wall.Document)))
                            continue;

                        XYZ _origin = pf.Origin;
                        XYZ _normal = pf.FaceNormal;
                        // This is the same plane-distance measure as GetNearestFaceReference, so
                        // it is uncapped and ignores where on the plane the point lies.
                        double _dist = Math.Abs((point - _origin).DotProduct(_normal));

                        if (_dist < bestDist)
                        {
                            bestDist = _dist;
                            bestRef = _f.Reference;
                        }
                    }
                }

                // If no candidate face matched during the scan, the first candidate is returned.
                return bestRef ?? _cands.FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }
    }
}
