// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Rooms keep the boundary loops given by whoever built the model; IsPointInRoom tests them for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class SpatialElement : Element
    {
        /// <summary>
        /// Boundary loops are kept here as the model builder stored them, keyed by boundary
        /// location. Revit instead computes room boundaries from the bounding walls and separation
        /// lines.
        /// </summary>
        private readonly Dictionary<SpatialElementBoundaryLocation, IList<IList<BoundarySegment>>> _boundaries =
            new Dictionary<SpatialElementBoundaryLocation, IList<IList<BoundarySegment>>>();

        /// <summary>
        /// Area and Perimeter are plain settable values here, unlike Revit, where both are
        /// read-only and computed from the boundary.
        /// </summary>
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public string Number
        {
            get => get_Parameter(NumberParameter)?.AsString() ?? string.Empty;
            set => SetParameter(NumberParameter, value ?? string.Empty);
        }
        protected virtual BuiltInParameter NumberParameter => BuiltInParameter.ROOM_NUMBER;
        public Level Level => Document?.GetElement(LevelId) as Level;
        public SpatialElement Room => this;

        /// <summary>Model-building helper: the boundary loops for one boundary location (Finish is also the fallback).</summary>
        public void SetBoundarySegments(IList<IList<BoundarySegment>> loops, SpatialElementBoundaryLocation location = SpatialElementBoundaryLocation.Finish)
        {
            _boundaries[location] = loops;
            // Perimeter is filled in from the summed curve lengths only while it is still 0, so a
            // value set earlier is kept.
            if (Perimeter == 0) Perimeter = loops.SelectMany(l => l).Sum(s => s.GetCurve().Length);
        }

        /// <summary>Model-building helper: one loop per curve list; element ids per segment optional.</summary>
        public void SetBoundary(IEnumerable<IEnumerable<Curve>> loops, SpatialElementBoundaryLocation location = SpatialElementBoundaryLocation.Finish) =>
            SetBoundarySegments(loops.Select(l => (IList<BoundarySegment>)l.Select(c => new BoundarySegment(ElementId.InvalidElementId, c)).ToList()).ToList(), location);

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var loc = options?.SpatialElementBoundaryLocation ?? SpatialElementBoundaryLocation.Finish;
            if (_boundaries.TryGetValue(loc, out var b)) return Copy(b);
            if (_boundaries.TryGetValue(SpatialElementBoundaryLocation.Finish, out b)) return Copy(b);
            return _boundaries.Values.Select(Copy).FirstOrDefault() ?? new List<IList<BoundarySegment>>();
        }

        private static IList<IList<BoundarySegment>> Copy(IList<IList<BoundarySegment>> b) =>
            b.Select(l => (IList<BoundarySegment>)l.ToList()).ToList();
    }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }

    public partial class BoundarySegment
    {
        private readonly Curve _curve;
        public BoundarySegment(ElementId elementId, Curve curve) : this(elementId, ElementId.InvalidElementId, curve) { }
        public BoundarySegment(ElementId elementId, ElementId linkElementId, Curve curve)
        {
            ElementId = elementId ?? ElementId.InvalidElementId; LinkElementId = linkElementId ?? ElementId.InvalidElementId; _curve = curve;
        }
        /// <summary>The bounding element (InvalidElementId for room separation lines or none).</summary>
        public ElementId ElementId { get; }
        public ElementId LinkElementId { get; }
        public Curve GetCurve() => _curve;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        public Room() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Rooms;

        /// <summary>Backed by ROOM_NAME, as in Revit.</summary>
        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? base.Name;
            set => SetParameter(BuiltInParameter.ROOM_NAME, value ?? string.Empty);
        }

        /// <summary>
        /// Volume is settable and never computed here, whereas Revit derives it from the room's
        /// geometry and keeps it read-only.
        /// </summary>
        public double Volume { get; set; }
        public double UnboundedHeight { get; set; } = 10.0;
        public double BaseOffset { get; set; }

        /// <summary>Point-in-polygon on the finish boundary loops (even-odd), in plan, with the height range
        /// from the level elevation + BaseOffset up UnboundedHeight when the level is known.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            var loops = GetBoundarySegments(new SpatialElementBoundaryOptions());
            if (loops.Count == 0) return false;
            if (Level != null)
            {
                double z0 = Level.Elevation + BaseOffset;
                if (point.Z < z0 - 1e-9 || point.Z > z0 + UnboundedHeight + 1e-9) return false;
            }
            bool inside = false;
            foreach (var loop in loops)
            {
                var pts = loop.SelectMany(s => { var t = s.GetCurve().Tessellate(); return t.Take(t.Count - 1); }).ToList();
                for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                {
                    if ((pts[i].Y > point.Y) != (pts[j].Y > point.Y) &&
                        point.X < (pts[j].X - pts[i].X) * (point.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                        inside = !inside;
                }
            }
            return inside;
        }

    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement
    {
        public Space() { }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : Element
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_PipeCurves;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class Wire : Element
    {
    }
}
