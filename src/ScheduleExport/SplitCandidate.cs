/*
 * Holds one candidate element together with the transform from its document to host coordinates,
 * and answers geometric questions in host space: its solid edges, its location curve, the Z of its
 * lowest surface under a plan point, and whether a plan point lies over it. Edges are read once
 * and cached, while surface heights read the geometry again on each call. Nested family geometry
 * is walked recursively, and each instance transform is combined with the link transform.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ScheduleExport
{
    /// <summary>
    /// Phần tử ứng viên (dầm/sàn/mái/cột) kèm Transform và BoundingBox theo tọa độ host.
    /// </summary>
    public class SplitCandidate
    {
        // Cache các cạnh hình học đã chuyển sang tọa độ host
        private List<Curve> _edgeCurves;

        public Element Element { get; set; }
        public bool IsFromLink { get; set; }
        public string DocTitle { get; set; }
        /// <summary>
        /// Compared by string in BeamIntersectionFinder, for example "StructuralFraming" for beams.
        /// </summary>
        public string CategoryName { get; set; }
        /// <summary>
        /// Maps the element's document coordinates to host coordinates; identity for host elements.
        /// Every point and curve this class returns has already been mapped by it.
        /// </summary>
        public Transform Transform { get; set; }
        /// <summary>
        /// Already in host coordinates; used by IsInsideBounds and as the fallback height in
        /// GetSurfaceHeight.
        /// </summary>
        public BoundingBoxXYZ WorldBoundingBox { get; set; }

        public List<Curve> GetEdgeCurves()
        {
            // Filled on the first call and reused for every wall, so later changes to Element or
            // Transform are not seen.
            if (_edgeCurves != null) return _edgeCurves;

            _edgeCurves = new List<Curve>();
            // An exception keeps the curves gathered so far, and that partial list stays cached.
            try
            {
                var options = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
                GeometryElement geom = Element.get_Geometry(options);
                if (geom == null)
                {
                    // If Fine detail gives no geometry, it tries again at Medium detail.
                    options.DetailLevel = ViewDetailLevel.Medium;
                    geom = Element.get_Geometry(options);
                }

                if (geom != null)
                    CollectEdgeCurves(geom, Transform, _edgeCurves);
            }
            catch { }

            return _edgeCurves;
        }

        /// <summary>
        /// Adds every edge of each non-empty solid, mapped by tf. For a family instance it recurses
        /// into the symbol geometry with tf times the instance transform, so symbol-space edges
        /// land in host space. Only when the symbol geometry is null or throws does it use the
        /// instance geometry with tf alone.
        /// </summary>
        private static void CollectEdgeCurves(GeometryElement geom, Transform tf, List<Curve> curves)
        {
            if (geom == null) return;

            foreach (GeometryObject obj in geom)
            {
                if (obj is Solid solid && solid.Volume > 1e-6 && !solid.Faces.IsEmpty)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        try
                        {
                            Curve c = edge.AsCurve();
                            if (c == null) continue;

                            if (tf != null && !tf.IsIdentity)
                                curves.Add(c.CreateTransformed(tf));
                            else
                                curves.Add(c);
                        }
                        catch { }
                    }
                    // Skips the instance check for objects already handled as solids.
                    continue;
                }

                if (obj is GeometryInstance inst)
                {
                    try
                    {
                        Transform instTf = tf != null ? tf.Multiply(inst.Transform) : inst.Transform;
                        GeometryElement symbolGeom = inst.GetSymbolGeometry();
                        if (symbolGeom != null)
                        {
                            CollectEdgeCurves(symbolGeom, instTf, curves);
                            continue;
                        }
                    }
                    catch { }

                    try
                    {
                        GeometryElement instGeom = inst.GetInstanceGeometry();
                        if (instGeom != null)
                            CollectEdgeCurves(instGeom, tf, curves);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns the location curve in host coordinates, or null when Location is not a curve or
        /// reading it throws.
        /// </summary>
        public Curve GetLocationCurve()
        {
            try
            {
                var loc = Element.Location as LocationCurve;
                if (loc != null && loc.Curve != null)
                {
                    if (Transform != null && !Transform.IsIdentity)
                        return loc.Curve.CreateTransformed(Transform);
                    return loc.Curve;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Cao độ mặt dưới của phần tử tại điểm (X, Y) cho trước, bắn tia thẳng đứng qua hình học.
        /// </summary>
        public double? GetSurfaceHeight(XYZ point, double zBottom, double zTop)
        {
            try
            {
                // The point is moved into the element's own document coordinates so the ray can be
                // cast against the geometry there; hits are mapped back to host coordinates.
                XYZ localPt = (Transform != null && !Transform.IsIdentity) ? Transform.Inverse.OfPoint(point) : point;

                var options = new Options { DetailLevel = ViewDetailLevel.Medium };
                GeometryElement geom = Element.get_Geometry(options);
                if (geom == null)
                    return WorldBoundingBox?.Min.Z;

                var hits = new List<double>();
                // A bounded vertical line from Z -10000 to 10000 ft through the point's X and Y.
                XYZ rayStart = new XYZ(localPt.X, localPt.Y, -10000.0);
                XYZ rayEnd = new XYZ(localPt.X, localPt.Y, 10000.0);
                Line ray = Line.CreateBound(rayStart, rayEnd);
                CollectHitHeights(geom, ray, Transform, hits);

                // The lowest hit is the underside at that point; for example, faces hit at Z 9 and
                // 10 give 9.
                if (hits.Count > 0)
                    return hits.Min();
            }
            catch { }

            // No hits, or an exception, falls back to the box bottom; the result is null only when
            // WorldBoundingBox is null.
            return WorldBoundingBox?.Min.Z;
        }

        /// <summary>
        /// Walks the geometry the same way as CollectEdgeCurves but intersects faces with the ray.
        /// For a symbol, the ray is moved into symbol space with the inverse instance transform,
        /// and hit points are mapped back with the combined transform.
        /// </summary>
        private static void CollectHitHeights(GeometryElement geom, Line ray, Transform tf, List<double> heights)
        {
            if (geom == null) return;

            foreach (GeometryObject obj in geom)
            {
                if (obj is Solid solid && solid.Volume > 1e-6 && !solid.Faces.IsEmpty)
                {
                    foreach (Face face in solid.Faces)
                    {
                        try
                        {
                            // Only an Overlap result with a hit array adds heights.
                            if (face.Intersect(ray, out IntersectionResultArray hitResults) == SetComparisonResult.Overlap && hitResults != null)
                            {
                                foreach (IntersectionResult hit in hitResults)
                                {
                                    if (hit == null || hit.XYZPoint == null) continue;

                                    XYZ p = (tf != null && !tf.IsIdentity) ? tf.OfPoint(hit.XYZPoint) : hit.XYZPoint;
                                    heights.Add(p.Z);
                                }
                            }
                        }
                        catch { }
                    }
                    continue;
                }

                if (obj is GeometryInstance inst)
                {
                    try
                    {
                        Transform inverse = inst.Transform.Inverse;
                        Line localRay = Line.CreateBound(inverse.OfPoint(ray.GetEndPoint(0)), inverse.OfPoint(ray.GetEndPoint(1)));
                        Transform instTf = tf != null ? tf.Multiply(inst.Transform) : inst.Transform;
                        GeometryElement symbolGeom = inst.GetSymbolGeometry();
                        if (symbolGeom != null)
                        {
                            CollectHitHeights(symbolGeom, localRay, instTf, heights);
                            continue;
                        }
                    }
                    catch { }

                    try
                    {
                        GeometryElement instGeom = inst.GetInstanceGeometry();
                        if (instGeom != null)
                            CollectHitHeights(instGeom, ray, tf, heights);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Tests X and Y against the world box widened by 0.05 ft, ignoring Z. Because the box is
        /// known to exist at that point, GetSurfaceHeight always returns a value, so the plan test
        /// decides the result.
        /// </summary>
        public bool IsInsideBounds(XYZ point)
        {
            if (WorldBoundingBox == null) return false;

            if (point.X < WorldBoundingBox.Min.X - 0.05 || point.X > WorldBoundingBox.Max.X + 0.05) return false;
            if (point.Y < WorldBoundingBox.Min.Y - 0.05 || point.Y > WorldBoundingBox.Max.Y + 0.05) return false;

            return GetSurfaceHeight(point, 0.0, 0.0).HasValue;
        }
    }
}
