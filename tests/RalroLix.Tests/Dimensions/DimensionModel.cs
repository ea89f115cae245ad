/*
 * Builds a small floor-plan model in feet for the dimension tests. The constructor sets up a level
 * and makes its plan the active view, then adds a linear dimension type, a single-layer wall type,
 * and door and window symbols. The order of use matters: call Rectangle or Wall first, then Door,
 * Window and Room on those walls. Every face, jamb and room boundary is derived from the wall
 * centre lines and WallWidth. AssertNoneOverlap checks the finished dimension lines against one
 * another, each pair once.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace RalroLix.Tests.Dimensions
{
    /// <summary>
    /// Builds a plan model for the dimension tests: a level, an active floor plan, a linear
    /// dimension type, walls with box geometry, hosted doors and windows, rooms with boundaries.
    /// All lengths in feet.
    /// </summary>
    internal sealed class DimensionModel
    {
        /// <summary>
        /// WallWidth sets three things: the wall outline, the depth of each opening's box, and the
        /// room inset (half of it, 0.25 ft). The tests therefore find the outer faces of a 0 to 20
        /// by 0 to 12 rectangle at -0.25, 20.25 and 12.25.
        /// </summary>
        public const double WallWidth = 0.5;
        public const double WallHeight = 10.0;

        public Document Doc { get; } = new Document();
        public Level Level { get; }
        public ViewPlan View { get; }
        public DimensionType DimensionType { get; }
        public WallType WallType { get; }
        private readonly FamilySymbol _door;
        private readonly FamilySymbol _window;

        public DimensionModel()
        {
            Level = Level.Create(Doc, 0);
            View = ViewPlan.Create(Doc, ElementId.InvalidElementId, Level.Id);
            Doc.ActiveView = View;
            DimensionType = Doc.AddElement(new DimensionType { Name = "Linear 2.5" });
            WallType = Doc.AddElement(new WallType { Name = "Generic 150", Kind = WallKind.Basic });
            // The single structural layer is WallWidth thick, so the type's compound-structure
            // width agrees with the box solid that Wall builds.
            WallType.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(
                MaterialFunctionAssignment.Structure, WallWidth, ElementId.InvalidElementId));
            // These widths, 3 ft for the door and 4 ft for the window, are read back in Insert as
            // the distance between the jambs.
            _door = Symbol("Door 900", BuiltInCategory.OST_Doors, 3.0);
            _window = Symbol("Window 1200", BuiltInCategory.OST_Windows, 4.0);
        }

        private FamilySymbol Symbol(string name, BuiltInCategory category, double width)
        {
            var family = Doc.AddElement(new Family { Name = name, FamilyCategory = Category.GetCategory(Doc, category) });
            var symbol = Doc.AddElement(new FamilySymbol { Name = name, Family = family, IsActive = true });
            symbol.SetCategory(category);
            // Insert reads this width back through get_Parameter, so changing it moves both the
            // jamb spacing and the opening's bounding box.
            symbol.SetParameter(BuiltInParameter.FAMILY_WIDTH_PARAM, width);
            return symbol;
        }

        /// <summary>A straight wall on its centre line, with a box solid and bounding box.</summary>
        public Wall Wall(double x0, double y0, double x1, double y1)
        {
            XYZ a = new XYZ(x0, y0, 0), b = new XYZ(x1, y1, 0);
            var wall = Autodesk.Revit.DB.Wall.Create(Doc, Line.CreateBound(a, b), WallType.Id, Level.Id, WallHeight, 0, false, false);
            // The side offset is the left-hand normal of the wall direction times half the width.
            // For a wall from (0,0) to (20,0), dir is (1,0,0) and side is (0,0.25,0), giving
            // corners (0,-0.25), (20,-0.25), (20,0.25) and (0,0.25).
            XYZ dir = (b - a).Normalize();
            XYZ side = new XYZ(-dir.Y, dir.X, 0) * (WallWidth / 2);
            var outline = new List<XYZ> { a - side, b - side, b + side, a + side };
            // The index (i + 1) % 4 joins the fourth corner back to the first, so the four lines
            // form a closed loop that can be extruded.
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(outline[i], outline[(i + 1) % 4])).ToList());
            wall.Geometry = new GeometryElement(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, WallHeight) });
            // The bounding box covers the outline's plan extent and runs from the floor to
            // WallHeight.
            wall.BoundingBox = Box(outline, 0, WallHeight);
            return wall;
        }

        /// <summary>
        /// A door runs from 0 to 7 ft in height.
        /// </summary>
        public FamilyInstance Door(Wall host, double along) => Insert(host, _door, along, 0, 7);

        /// <summary>
        /// A window runs from 3 to 7 ft, so it sits above the floor, unlike the door.
        /// </summary>
        public FamilyInstance Window(Wall host, double along) => Insert(host, _window, along, 3, 7);

        /// <summary>A hosted instance centred <paramref name="along"/> ft from the wall start, with its
        /// bounding box and its left/right references on the planes of its jambs.</summary>
        private FamilyInstance Insert(Wall host, FamilySymbol symbol, double along, double bottom, double top)
        {
            var curve = (Line)((LocationCurve)host.Location).Curve;
            XYZ dir = curve.Direction;
            // The position is measured from the wall's start point along its direction. For
            // example, a door at along = 6 on the south wall from (0,0) to (20,0) is centred at
            // (6,0,0).
            XYZ centre = curve.GetEndPoint(0) + dir * along;
            var fi = Doc.Create.NewFamilyInstance(centre, symbol, dir, host, StructuralType.NonStructural);
            // The facing is the same left normal that Wall uses for its side. On a wall from
            // Rectangle, which runs anticlockwise, it points into the building.
            fi.FacingOrientation = new XYZ(-dir.Y, dir.X, 0);
            double half = symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM).AsDouble() / 2;
            XYZ side = fi.FacingOrientation * (WallWidth / 2);
            // For a door of width 3 centred at (6,0), the corners are (4.5,-0.25) and (7.5,0.25).
            // Box takes the minimum and maximum of each coordinate, so walls that run in the
            // negative direction, such as the north wall, still give a valid box.
            fi.BoundingBox = Box(new List<XYZ> { centre - dir * half - side, centre + dir * half + side }, bottom, top);
            // Both jamb references name the instance itself, with indices 1 and 2 telling them
            // apart. This is why an openings chain holds the door's id twice.
            fi.SetReferences(FamilyInstanceReferenceType.Left, new List<Reference> { new Reference(fi) { StableIndex = 1, ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_SURFACE } });
            fi.SetReferences(FamilyInstanceReferenceType.Right, new List<Reference> { new Reference(fi) { StableIndex = 2, ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_SURFACE } });
            return fi;
        }

        /// <summary>A room on the rectangle inside four walls; its core and finish boundary run on the
        /// walls' inner faces, each segment naming its wall.</summary>
        public Room Room(double x0, double y0, double x1, double y1, params Wall[] walls)
        {
            double h = WallWidth / 2;
            // The corners are inset by half the wall width onto the inner faces. Room(0,0,20,12)
            // gives (0.25,0.25), (19.75,0.25), (19.75,11.75) and (0.25,11.75).
            XYZ[] c = { new XYZ(x0 + h, y0 + h, 0), new XYZ(x1 - h, y0 + h, 0), new XYZ(x1 - h, y1 - h, 0), new XYZ(x0 + h, y1 - h, 0) };
            var room = Doc.AddElement(new Room { Name = "Room", LevelId = Level.Id, Location = new LocationPoint((c[0] + c[2]) / 2) });
            // The area is the inner rectangle only: 19.5 × 11.5 = 224.25 sq ft in that example.
            room.Area = (c[1].X - c[0].X) * (c[2].Y - c[1].Y);
            // Segment i runs from c[i] to c[i+1] and is tagged with walls[i]. The walls must
            // therefore come in Rectangle's order (bottom, right, top, left), and fewer than four
            // throws an index exception.
            var loop = Enumerable.Range(0, 4).Select(i => new BoundarySegment(walls[i].Id, Line.CreateBound(c[i], c[(i + 1) % 4]))).ToList();
            // The same loop is stored for both Finish and CoreBoundary, so either boundary
            // location gives identical segments.
            foreach (var location in new[] { SpatialElementBoundaryLocation.Finish, SpatialElementBoundaryLocation.CoreBoundary })
                room.SetBoundarySegments(new List<IList<BoundarySegment>> { loop }, location);
            return room;
        }

        /// <summary>Four walls on the rectangle's centre lines, anticlockwise from the bottom one.</summary>
        public Wall[] Rectangle(double x0, double y0, double x1, double y1) => new[]
        {
            Wall(x0, y0, x1, y0), Wall(x1, y0, x1, y1), Wall(x1, y1, x0, y1), Wall(x0, y1, x0, y0)
        };

        /// <summary>No two lines lie on one line and share more than 0.05 ft of length.</summary>
        public static void AssertNoneOverlap(IList<Line> lines)
        {
            // Each unordered pair is compared once, with j starting after i, and the failure
            // message names both indices.
            for (int i = 0; i < lines.Count; i++)
                for (int j = i + 1; j < lines.Count; j++)
                    Xunit.Assert.False(Overlapping(lines[i], lines[j]), $"dimension lines {i} and {j} overlap");
        }

        private static bool Overlapping(Line a, Line b)
        {
            XYZ d = a.Direction;
            // Lines whose directions differ by more than about 2.6° (where the absolute cosine
            // falls below 0.999) are treated as not collinear and cannot overlap.
            if (Math.Abs(d.DotProduct(b.Direction)) < 0.999) return false;
            XYZ n = new XYZ(-d.Y, d.X, 0);
            // The offset of b's start across a's line, measured along the plan normal, must be
            // within 0.05 ft for the two lines to count as lying on one line.
            if (Math.Abs((b.GetEndPoint(0) - a.GetEndPoint(0)).DotProduct(n)) > 0.05) return false;
            double a0 = a.GetEndPoint(0).DotProduct(d), a1 = a.GetEndPoint(1).DotProduct(d);
            double b0 = b.GetEndPoint(0).DotProduct(d), b1 = b.GetEndPoint(1).DotProduct(d);
            // The overlap is the smaller of the two maximum projections minus the larger of the
            // two minimums. For a spanning 0 to 10 and b spanning 8 to 15, this is 10 - 8 = 2, so
            // they overlap. Lines that only touch at one end give 0 and pass.
            return Math.Min(Math.Max(a0, a1), Math.Max(b0, b1)) - Math.Max(Math.Min(a0, a1), Math.Min(b0, b1)) > 0.05;
        }

        /// <summary>
        /// The box is axis-aligned in plan, built from the minimum and maximum of the points' X and
        /// Y, while the Z range comes from the caller.
        /// </summary>
        private static BoundingBoxXYZ Box(IEnumerable<XYZ> points, double z0, double z1) => new BoundingBoxXYZ(
            new XYZ(points.Min(p => p.X), points.Min(p => p.Y), z0), new XYZ(points.Max(p => p.X), points.Max(p => p.Y), z1));
    }
}
