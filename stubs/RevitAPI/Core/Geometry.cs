// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Vectors, transforms, curves and boxes with real vector math (lengths in feet, angles in radians).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double v) => new XYZ(X * v, Y * v, Z * v);
        public XYZ Divide(double v) => new XYZ(X / v, Y / v, Z / v);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;

        /// <summary>Unit vector; a zero vector stays zero (as in Revit).</summary>
        public XYZ Normalize()
        {
            double l = GetLength();
            return l < 1e-12 ? new XYZ(0, 0, 0) : Divide(l);
        }

        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) =>
            Math.Abs(X - o.X) <= tolerance && Math.Abs(Y - o.Y) <= tolerance && Math.Abs(Z - o.Z) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double v) => a.Multiply(v);
        public static XYZ operator *(double v, XYZ a) => a.Multiply(v);
        public static XYZ operator /(XYZ a, double v) => a.Divide(v);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public partial class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV Zero => new UV(0, 0);
        public UV Add(UV o) => new UV(U + o.U, V + o.V);
        public UV Subtract(UV o) => new UV(U - o.U, V - o.V);
        public UV Multiply(double d) => new UV(U * d, V * d);
        public UV Divide(double d) => new UV(U / d, V / d);
        public UV Negate() => new UV(-U, -V);
        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator -(UV a) => a.Negate();
        public static UV operator *(UV a, double d) => a.Multiply(d);
        public static UV operator *(double d, UV a) => a.Multiply(d);
        public static UV operator /(UV a, double d) => a.Divide(d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
    }

    public partial class Transform
    {
        public Transform() { }

        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };

        /// <summary>Rotation about an axis through the origin (right-hand rule).</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Rot(XYZ v) => v.Multiply(c).Add(k.CrossProduct(v).Multiply(s)).Add(k.Multiply(k.DotProduct(v) * (1 - c)));
            var t = new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
            t.Origin = origin.Subtract(t.OfVector(origin));
            return t;
        }

        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));

        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ)
        };

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public double Scale => BasisX.GetLength();
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsIdentity => IsTranslation && Origin.IsAlmostEqualTo(XYZ.Zero);

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                // rows of the inverse 3x3 = cross products of the columns / det
                XYZ r0 = BasisY.CrossProduct(BasisZ).Divide(det);
                XYZ r1 = BasisZ.CrossProduct(BasisX).Divide(det);
                XYZ r2 = BasisX.CrossProduct(BasisY).Divide(det);
                var inv = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z)
                };
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }
    }

    public partial class Plane : GeometryObject
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ Normal { get; set; } = XYZ.BasisZ;
        public XYZ XVec { get; set; } = XYZ.BasisX;
        public XYZ YVec { get; set; } = XYZ.BasisY;

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ helper = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            XYZ x = helper.CrossProduct(n).Normalize();
            if (Math.Abs(n.Z) >= 0.9) x = n.CrossProduct(XYZ.BasisY).Normalize().Negate();
            if (n.IsAlmostEqualTo(XYZ.BasisZ)) x = XYZ.BasisX;
            return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x).Normalize() };
        }

        /// <summary>Projected point in plane coordinates and its signed distance along the normal.</summary>
        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = d.DotProduct(Normal);
        }
    }

    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public partial class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public int Size => _items.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public IntersectionResult this[int index] => _items[index];
        public void Append(IntersectionResult r) => _items.Add(r);
        public IEnumerator<IntersectionResult> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public abstract partial class Curve : GeometryObject
    {
        protected double _p0, _p1;
        public bool IsBound { get; protected set; } = true;
        public virtual bool IsCyclic => false;
        public virtual double Period => 0;
        /// <summary>
        /// Settable here, unlike Revit, where Curve.Reference is read-only and comes from the
        /// element's geometry.
        /// </summary>
        public Reference Reference { get; set; }

        /// <summary>Raw parameter to point.</summary>
        protected abstract XYZ PointAt(double rawParam);
        /// <summary>Unit tangent at a raw parameter.</summary>
        protected abstract XYZ TangentAt(double rawParam);
        protected abstract Curve Copy();
        /// <summary>Raw parameter of the point of the (unbounded) curve closest to <paramref name="p"/>, near the bound range.</summary>
        protected abstract double ClosestParam(XYZ p);
        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateOffset(double offsetDist, XYZ referenceVector);
        public abstract double Length { get; }

        public XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
            return PointAt(index == 0 ? _p0 : _p1);
        }

        public double ComputeRawParameter(double normalized) => _p0 + normalized * (_p1 - _p0);

        public XYZ Evaluate(double parameter, bool normalized) => PointAt(normalized ? ComputeRawParameter(parameter) : parameter);

        /// <summary>Origin = point, BasisX = first derivative (unit tangent times the parameter speed), BasisY/BasisZ left simple.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double raw = normalized ? ComputeRawParameter(parameter) : parameter;
            double speed = normalized ? Length : (IsBound && Math.Abs(_p1 - _p0) > 1e-15 ? Length / (_p1 - _p0) : 1);
            XYZ t = TangentAt(raw);
            // BasisY and BasisZ are always zero in this stub, unlike Revit, which puts the second
            // derivative in BasisY, so code that reads curvature from the result gets zero here.
            return new Transform { Origin = PointAt(raw), BasisX = t * speed, BasisY = XYZ.Zero, BasisZ = XYZ.Zero };
        }

        public IntersectionResult Project(XYZ point)
        {
            double t = ClosestParam(point);
            if (IsBound) t = Math.Max(_p0, Math.Min(_p1, t));
            XYZ q = PointAt(t);
            if (IsBound)
            {
                // the end points may be closer than the clamped foot (arcs)
                foreach (double e in new[] { _p0, _p1 })
                    if (PointAt(e).DistanceTo(point) < q.DistanceTo(point) - 1e-12) { t = e; q = PointAt(e); }
            }
            return new IntersectionResult { XYZPoint = q, Parameter = t, Distance = q.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public Curve Clone() => Copy();

        public Curve CreateReversed()
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return ReversedCopy();
        }

        protected abstract Curve ReversedCopy();

        public IList<XYZ> Tessellate()
        {
            int n = TessellationCount();
            var pts = new List<XYZ>(n + 1);
            for (int i = 0; i <= n; i++) pts.Add(PointAt(_p0 + (_p1 - _p0) * i / n));
            return pts;
        }

        protected virtual int TessellationCount() => 1;
    }

    public partial class Line : Curve
    {
        public Line() { }
        public XYZ Origin { get; private set; } = XYZ.Zero;
        /// <summary>Unit direction.</summary>
        public XYZ Direction { get; private set; } = XYZ.BasisX;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double len = endpoint1.DistanceTo(endpoint2);
            if (len < ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return Segment(endpoint1, endpoint2);
        }

        /// <summary>Revit's short-curve tolerance in feet (Application.ShortCurveTolerance).</summary>
        internal const double ShortCurveTolerance = 0.00256026455729167;

        internal static Line Segment(XYZ endpoint1, XYZ endpoint2)
        {
            double len = endpoint1.DistanceTo(endpoint2);
            return new Line { Origin = endpoint1, Direction = (endpoint2 - endpoint1).Normalize(), _p0 = 0, _p1 = len, IsBound = true };
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) =>
            new Line { Origin = origin, Direction = direction.Normalize(), _p0 = 0, _p1 = 0, IsBound = false };

        protected override XYZ PointAt(double t) => Origin + Direction * t;
        protected override XYZ TangentAt(double t) => Direction;
        protected override double ClosestParam(XYZ p) => (p - Origin).DotProduct(Direction);
        protected override Curve Copy() => new Line { Origin = Origin, Direction = Direction, _p0 = _p0, _p1 = _p1, IsBound = IsBound, Reference = Reference };
        protected override Curve ReversedCopy() => CreateBound(GetEndPoint(1), GetEndPoint(0));
        public override double Length => IsBound ? _p1 - _p0 : double.PositiveInfinity;

        public override Curve CreateTransformed(Transform t)
        {
            if (IsBound) return CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1)));
            return CreateUnbound(t.OfPoint(Origin), t.OfVector(Direction));
        }

        public override Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            XYZ shift = Direction.CrossProduct(referenceVector).Normalize() * offsetDist;
            if (!IsBound) return CreateUnbound(Origin + shift, Direction);
            return CreateBound(GetEndPoint(0) + shift, GetEndPoint(1) + shift);
        }
    }

    public partial class Arc : Curve
    {
        public Arc() { }
        public XYZ Center { get; private set; } = XYZ.Zero;
        public double Radius { get; private set; }
        public XYZ Normal { get; private set; } = XYZ.BasisZ;
        public XYZ XDirection { get; private set; } = XYZ.BasisX;
        public XYZ YDirection { get; private set; } = XYZ.BasisY;
        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;

        /// <summary>Arc through three points, from end0 to end1 passing pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0, b = pointOnArc, c = end1;
            XYZ ab = b - a, ac = c - a;
            XYZ n = ab.CrossProduct(ac);
            double n2 = n.DotProduct(n);
            if (n2 < 1e-18) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            XYZ center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n2);
            double r = center.DistanceTo(a);
            XYZ normal = n.Normalize();
            XYZ x = (a - center).Normalize();
            XYZ y = normal.CrossProduct(x);
            double Ang(XYZ p) { XYZ d = p - center; double t = Math.Atan2(d.DotProduct(y), d.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            double endAng = Ang(c);
            return new Arc { Center = center, Radius = r, Normal = normal, XDirection = x, YDirection = y, _p0 = 0, _p1 = endAng, IsBound = true };
        }

        /// <summary>
        /// The axes are normalized here and the radius and angles go unchecked, unlike Revit, which
        /// throws ArgumentException when the axes are not unit length or not orthogonal.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            XYZ x = xAxis.Normalize(), y = yAxis.Normalize();
            return new Arc { Center = center, Radius = radius, XDirection = x, YDirection = y, Normal = x.CrossProduct(y).Normalize(), _p0 = startAngle, _p1 = endAngle, IsBound = true };
        }

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        protected override XYZ PointAt(double t) => Center + XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t));
        protected override XYZ TangentAt(double t) => (YDirection * Math.Cos(t) - XDirection * Math.Sin(t)).Normalize();
        protected override int TessellationCount() => Math.Max(8, (int)Math.Ceiling((_p1 - _p0) / (Math.PI / 90)));

        protected override double ClosestParam(XYZ p)
        {
            XYZ d = p - Center;
            double t = Math.Atan2(d.DotProduct(YDirection), d.DotProduct(XDirection));
            while (t < _p0 - 1e-12) t += 2 * Math.PI;
            while (t > _p0 + 2 * Math.PI) t -= 2 * Math.PI;
            if (IsBound && t > _p1)
            {
                // outside the span: pick the nearer end
                double toEnd = t - _p1, toStart = _p0 + 2 * Math.PI - t;
                t = toEnd <= toStart ? _p1 : _p0;
            }
            return t;
        }

        protected override Curve Copy() => new Arc { Center = Center, Radius = Radius, Normal = Normal, XDirection = XDirection, YDirection = YDirection, _p0 = _p0, _p1 = _p1, IsBound = IsBound, Reference = Reference };
        protected override Curve ReversedCopy() => Create(GetEndPoint(1), GetEndPoint(0), Evaluate(0.5, true));
        public override double Length => Radius * (IsBound ? _p1 - _p0 : 2 * Math.PI);

        public override Curve CreateTransformed(Transform t)
        {
            XYZ x = t.OfVector(XDirection), y = t.OfVector(YDirection);
            double s = x.GetLength();
            return new Arc { Center = t.OfPoint(Center), Radius = Radius * s, XDirection = x.Normalize(), YDirection = y.Normalize(), Normal = x.CrossProduct(y).Normalize(), _p0 = _p0, _p1 = _p1, IsBound = IsBound };
        }

        /// <summary>Right of the tangent relative to the arc axis (axis flipped when the reference vector points against it).</summary>
        public override Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            double dot = referenceVector.DotProduct(Normal);
            if (Math.Abs(dot) < 1e-12) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The reference vector is perpendicular to the arc axis.");
            // tangent x axis points outward for a counter-clockwise arc about its normal
            double r = Radius + (dot > 0 ? offsetDist : -offsetDist);
            if (r <= 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to create the offset.");
            return new Arc { Center = Center, Radius = r, Normal = Normal, XDirection = XDirection, YDirection = YDirection, _p0 = _p0, _p1 = _p1, IsBound = IsBound };
        }
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original._curves.Select(c => c.Clone()).ToList());
        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform t) => Create(loop._curves.Select(c => c.CreateTransformed(t)).ToList());

        /// <summary>
        /// No continuity check here, unlike Revit's CurveLoop.Append and CurveLoop.Create, which
        /// throw when a curve does not start where the loop ends, so this stub accepts broken loops
        /// that Revit would reject.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);

        public bool IsOpen()
        {
            if (_curves.Count == 0) return true;
            return !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _curves.GetEnumerator();
    }

    public partial class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new List<Curve>();
        public int Size => _items.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Curve this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Insert(Curve c, int index) => _items.Insert(index, c);
        public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }

        public bool Intersects(Outline other, double tolerance) =>
            MinimumPoint.X <= other.MaximumPoint.X + tolerance && MaximumPoint.X >= other.MinimumPoint.X - tolerance &&
            MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && MaximumPoint.Y >= other.MinimumPoint.Y - tolerance &&
            MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && MaximumPoint.Z >= other.MinimumPoint.Z - tolerance;
    }
}
