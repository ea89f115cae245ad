// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Geometry objects hold the data given by whoever built the model; planar faces, edges and extrusions
// do their real math (projection, curve intersection, areas).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class GeometryObject
    {
        public int Id { get; set; } = -1;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Copy moved by <paramref name="t"/> (for instance geometry); objects without coordinates return themselves.</summary>
        internal virtual GeometryObject TransformedBy(Transform t) => this;
        internal virtual void AssignReferences(Element owner, ref int index) { }
    }

    public partial class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public View View { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects = new List<GeometryObject>();
        public GeometryElement() { }
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects.AddRange(objects); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _objects.GetEnumerator();
        public GeometryElement GetTransformed(Transform t) => new GeometryElement(_objects.Select(o => o.TransformedBy(t)));
        internal override GeometryObject TransformedBy(Transform t) => GetTransformed(t);
        internal override void AssignReferences(Element owner, ref int index) { foreach (var o in _objects) o.AssignReferences(owner, ref index); }
    }

    public partial class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { SymbolGeometry = symbolGeometry; Transform = transform; }
        /// <summary>The symbol's geometry in symbol coordinates.</summary>
        public GeometryElement SymbolGeometry { get; set; } = new GeometryElement();
        public Transform Transform { get; set; } = Transform.Identity;
        public Element Symbol { get; set; }
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
        public GeometryElement GetInstanceGeometry() => SymbolGeometry.GetTransformed(Transform);
        internal override GeometryObject TransformedBy(Transform t) => new GeometryInstance(SymbolGeometry, t.Multiply(Transform)) { Symbol = Symbol };
        internal override void AssignReferences(Element owner, ref int index) => SymbolGeometry.AssignReferences(owner, ref index);
    }

    public partial class Solid : GeometryObject
    {
        public Solid() { }
        public FaceArray Faces { get; set; } = new FaceArray();
        public EdgeArray Edges { get; set; } = new EdgeArray();
        /// <summary>Stored volume (set by whoever built the solid; extrusions compute it).</summary>
        public double Volume { get; set; }
        public XYZ Centroid { get; set; }

        internal override GeometryObject TransformedBy(Transform t)
        {
            var s = new Solid { Volume = Volume * Math.Abs(t.Determinant), Centroid = Centroid == null ? null : t.OfPoint(Centroid), GraphicsStyleId = GraphicsStyleId };
            foreach (var f in Faces) s.Faces.Append((Face)f.TransformedBy(t));
            foreach (var e in Edges) s.Edges.Append((Edge)e.TransformedBy(t));
            return s;
        }

        internal override void AssignReferences(Element owner, ref int index)
        {
            foreach (var f in Faces) f.AssignReferences(owner, ref index);
            foreach (var e in Edges) e.AssignReferences(owner, ref index);
        }
    }

    public static partial class GeometryCreationUtilities
    {
        /// <summary>Extrudes planar closed loops along a direction: a bottom, a top and one side face per curve.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            // The profile loops are not checked for closure, planarity or orientation, unlike
            // Revit, which throws ArgumentException for such profiles; the edges made below also
            // keep Face0 and Face1 null.
            XYZ dir = extrusionDir.Normalize();
            XYZ move = dir * extrusionDist;
            var solid = new Solid();
            var top = profileLoops.Select(l => CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(move))).ToList();
            var bottomFace = PlanarFace.Create(profileLoops, dir.Negate());
            var topFace = PlanarFace.Create(top, dir);
            solid.Faces.Append(bottomFace);
            solid.Faces.Append(topFace);
            foreach (var loop in profileLoops)
                foreach (var c in loop)
                {
                    solid.Edges.Append(new Edge(c));
                    solid.Edges.Append(new Edge(c.CreateTransformed(Transform.CreateTranslation(move))));
                    solid.Edges.Append(new Edge(Line.Segment(c.GetEndPoint(0), c.GetEndPoint(0) + move)));
                    // Only straight profile curves get a real PlanarFace side; any other curve
                    // gets a bare Face that carries only its area (length times distance) with no
                    // loops and a BasisZ normal, unlike Revit, which builds a real curved face.
                    if (c is Line line)
                    {
                        XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
                        var side = CurveLoop.Create(new List<Curve> { Line.Segment(a, b), Line.Segment(b, b + move), Line.Segment(b + move, a + move), Line.Segment(a + move, a) });
                        XYZ n = line.Direction.CrossProduct(dir).Normalize();
                        solid.Faces.Append(PlanarFace.Create(new List<CurveLoop> { side }, n));
                    }
                    else solid.Faces.Append(new Face { Area = c.Length * extrusionDist });
                }
            solid.Volume = bottomFace.Area * extrusionDist * Math.Abs(bottomFace.FaceNormal.DotProduct(dir));
            return solid;
        }
    }

    public partial class Face : GeometryObject
    {
        private double _area;
        public Face() { }
        public Reference Reference { get; set; }
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Boundary loops in model coordinates (outer loop first).</summary>
        public IList<CurveLoop> Loops { get; set; } = new List<CurveLoop>();
        /// <summary>Stored normal used by faces that are not planar.</summary>
        public XYZ StoredNormal { get; set; } = XYZ.BasisZ;

        public virtual double Area { get => _area; set => _area = value; }
        public virtual XYZ ComputeNormal(UV point) => StoredNormal;
        /// <summary>
        /// A face that is not planar gives fixed results here (origin point, null projection, empty
        /// box, never inside, always disjoint), unlike Revit, which computes them from the real
        /// surface.
        /// </summary>
        public virtual XYZ Evaluate(UV params_) => XYZ.Zero;
        public virtual IntersectionResult Project(XYZ point) => null;
        public virtual BoundingBoxUV GetBoundingBox() => new BoundingBoxUV();
        public virtual bool IsInside(UV point) => false;
        public virtual SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results) { results = new IntersectionResultArray(); return SetComparisonResult.Disjoint; }

        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var arr = new EdgeArrayArray();
                foreach (var loop in Loops)
                {
                    var ea = new EdgeArray();
                    // Each call builds new Edge objects that carry the face's surface reference,
                    // unlike Revit, whose edges have their own linear references.
                    foreach (var c in loop) ea.Append(new Edge(c) { Reference = Reference });
                    arr.Append(ea);
                }
                return arr;
            }
        }

        internal override GeometryObject TransformedBy(Transform t) =>
            new Face { Area = Area, StoredNormal = t.OfVector(StoredNormal), Reference = Reference, MaterialElementId = MaterialElementId, Loops = Loops.Select(l => CurveLoop.CreateViaTransform(l, t)).ToList() };

        internal override void AssignReferences(Element owner, ref int index)
        {
            if (Reference == null && owner != null) Reference = new Reference(owner) { StableIndex = ++index, ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_SURFACE };
        }
    }

    public partial class PlanarFace : Face
    {
        public PlanarFace() { }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ XVector { get; set; } = XYZ.BasisX;
        public XYZ YVector { get; set; } = XYZ.BasisY;
        public XYZ FaceNormal { get; set; } = XYZ.BasisZ;

        /// <summary>Planar face bounded by <paramref name="loops"/> (outer first) facing <paramref name="normal"/>.</summary>
        public static PlanarFace Create(IList<CurveLoop> loops, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ origin = loops.Count > 0 && loops[0].Any() ? loops[0].First().GetEndPoint(0) : XYZ.Zero;
            Plane p = Plane.CreateByNormalAndOrigin(n, origin);
            return new PlanarFace { Origin = origin, FaceNormal = n, XVector = p.XVec, YVector = p.YVec, Loops = loops.ToList(), StoredNormal = n };
        }

        private UV ToUV(XYZ p) { XYZ d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }
        private List<List<UV>> Polygons() => Loops.Select(l => l.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).Select(ToUV).ToList()).ToList();

        private static double SignedArea(List<UV> poly)
        {
            double a = 0;
            for (int i = 0; i < poly.Count; i++) { UV p = poly[i], q = poly[(i + 1) % poly.Count]; a += p.U * q.V - q.U * p.V; }
            return a / 2;
        }

        private static bool InPolygon(List<UV> poly, UV pt)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if ((poly[i].V > pt.V) != (poly[j].V > pt.V) &&
                    pt.U < (poly[j].U - poly[i].U) * (pt.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Curves are measured on their tessellation chords (arcs in 2-degree steps), so faces with
        /// curved boundaries get an approximate area rather than Revit's exact one.
        /// </summary>
        public override double Area
        {
            get
            {
                var polys = Polygons();
                if (polys.Count == 0) return base.Area;
                return Math.Abs(SignedArea(polys[0])) - polys.Skip(1).Sum(p => Math.Abs(SignedArea(p)));
            }
            set => base.Area = value;
        }

        public override XYZ ComputeNormal(UV point) => FaceNormal;
        public override XYZ Evaluate(UV uv) => Origin + XVector * uv.U + YVector * uv.V;

        public override bool IsInside(UV point)
        {
            var polys = Polygons();
            if (polys.Count == 0) return true;
            if (!InPolygon(polys[0], point)) return false;
            return !polys.Skip(1).Any(p => InPolygon(p, point));
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            var pts = Polygons().SelectMany(p => p).ToList();
            if (pts.Count == 0) return new BoundingBoxUV();
            return new BoundingBoxUV(pts.Min(p => p.U), pts.Min(p => p.V), pts.Max(p => p.U), pts.Max(p => p.V));
        }

        /// <summary>Foot of the perpendicular on the plane; null when it falls outside the face, as in Revit.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            UV uv = ToUV(point);
            if (!IsInside(uv)) return null;
            XYZ q = Evaluate(uv);
            return new IntersectionResult { XYZPoint = q, UVPoint = uv, Distance = q.DistanceTo(point) };
        }

        /// <summary>
        /// Segments lying in the plane are skipped, so a curve lying in the face gives Disjoint
        /// where Revit returns Subset; curved input is tested on its chords, so the hit points are
        /// approximate.
        /// </summary>
        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            var pts = curve.Tessellate();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double d0 = (pts[i] - Origin).DotProduct(FaceNormal), d1 = (pts[i + 1] - Origin).DotProduct(FaceNormal);
                if (Math.Abs(d0 - d1) < 1e-12) continue; // parallel segment
                if (d0 * d1 > 0) continue;
                XYZ hit = pts[i] + (pts[i + 1] - pts[i]) * (d0 / (d0 - d1));
                UV uv = ToUV(hit);
                if (!IsInside(uv) || results.Any(r => r.XYZPoint.IsAlmostEqualTo(hit, 1e-9))) continue;
                results.Append(new IntersectionResult { XYZPoint = hit, UVPoint = uv, Parameter = curve.Project(hit).Parameter });
            }
            return results.Size > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        internal override GeometryObject TransformedBy(Transform t) => new PlanarFace
        {
            Origin = t.OfPoint(Origin), XVector = t.OfVector(XVector), YVector = t.OfVector(YVector), FaceNormal = t.OfVector(FaceNormal),
            StoredNormal = t.OfVector(FaceNormal), Reference = Reference, MaterialElementId = MaterialElementId,
            Loops = Loops.Select(l => CurveLoop.CreateViaTransform(l, t)).ToList()
        };
    }

    public partial class Edge : GeometryObject
    {
        private readonly Curve _curve;
        public Edge(Curve curve) { _curve = curve; }
        public Reference Reference { get; set; }
        public Curve AsCurve() => _curve;
        public XYZ Evaluate(double param) => _curve.Evaluate(param, true);
        /// <summary>
        /// Face0 and Face1 stay null unless the caller sets them, unlike Revit, which returns the
        /// faces that meet at the edge.
        /// </summary>
        public Face GetFace(int index) => index == 0 ? Face0 : Face1;
        public Face Face0 { get; set; }
        public Face Face1 { get; set; }
        internal override GeometryObject TransformedBy(Transform t) => new Edge(_curve?.CreateTransformed(t)) { Reference = Reference };
        internal override void AssignReferences(Element owner, ref int index)
        {
            if (Reference == null && owner != null) Reference = new Reference(owner) { StableIndex = ++index, ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_LINEAR };
        }
    }

    public partial class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Edge this[int i] => _items[i];
        public void Append(Edge e) => _items.Add(e);
        public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _items = new List<EdgeArray>();
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public EdgeArray this[int i] => _items[i];
        public void Append(EdgeArray e) => _items.Add(e);
        public IEnumerator<EdgeArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Face this[int i] => _items[i];
        public void Append(Face f) => _items.Add(f);
        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>A pointer to an element or to a face/edge of its geometry (StableIndex &gt; 0).</summary>
    public partial class Reference
    {
        public Reference(Element element)
        {
            ElementId = element?.Id ?? ElementId.InvalidElementId;
            UniqueId = element?.UniqueId;
        }

        internal Reference() { }
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public ElementReferenceType ElementReferenceType { get; set; } = ElementReferenceType.REFERENCE_TYPE_NONE;
        public XYZ GlobalPoint { get; set; }
        /// <summary>Index of the referenced geometry object within the element (0 = the element itself).</summary>
        public int StableIndex { get; set; }
        internal string UniqueId { get; set; }

        public string ConvertToStableRepresentation(Document document)
        {
            string uid = UniqueId ?? document?.GetElement(ElementId)?.UniqueId ?? ElementId.Value.ToString();
            return StableIndex == 0 ? uid : uid + ":" + StableIndex + ":" + (ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_LINEAR ? "LINEAR" : "SURFACE");
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            if (string.IsNullOrEmpty(representation)) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(representation));
            string[] parts = representation.Split(':');
            Element e = document.GetElement(parts[0]);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The representation does not name an element of this document.");
            var r = new Reference(e);
            if (parts.Length >= 3 && int.TryParse(parts[1], out int idx))
            {
                r.StableIndex = idx;
                r.ElementReferenceType = parts[2] == "LINEAR" ? ElementReferenceType.REFERENCE_TYPE_LINEAR : ElementReferenceType.REFERENCE_TYPE_SURFACE;
            }
            return r;
        }
    }

    public partial class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> _items = new List<Reference>();
        public ReferenceArray() { }
        public int Size => _items.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Reference this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Append(Reference r) => _items.Add(r);
        public void Insert(Reference r, int index) => _items.Insert(index, r);
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
