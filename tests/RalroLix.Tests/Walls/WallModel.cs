using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace RalroLix.Tests.Walls
{
    /// <summary>
    /// A small stand-in model: two levels (0 and 10 ft), a plan view made active, and helpers that
    /// place walls, boxes above them and family instances with the bounding boxes Revit would
    /// compute.
    /// </summary>
    internal sealed class WallModel
    {
        public Document Doc { get; } = new Document();
        public Level L0 { get; }
        public Level L1 { get; }
        public ViewPlan View { get; }
        public UIApplication App { get; }
        public UIDocument UiDoc => App.ActiveUIDocument;

        public WallModel()
        {
            L0 = Doc.AddElement(new Level { Name = "L0", Elevation = 0 });
            L1 = Doc.AddElement(new Level { Name = "L1", Elevation = 10 });
            View = Doc.AddElement(new ViewPlan { Name = "Plan L0", GenLevel = L0 });
            Doc.ActiveView = View;
            App = new UIApplication(Doc);
        }

        public WallType Type(string name, double width) => Doc.AddElement(new WallType { Name = name, Width = width });

        /// <summary>A straight wall on L0, 10 ft high, with its box around the location line.</summary>
        public Wall Wall(WallType type, double x0, double y0, double x1, double y1)
        {
            Wall wall = Autodesk.Revit.DB.Wall.Create(Doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), type.Id, L0.Id, 10, 0, false, false);
            double h = type.Width / 2;
            wall.BoundingBox = new BoundingBoxXYZ(new XYZ(System.Math.Min(x0, x1) - h, System.Math.Min(y0, y1) - h, 0),
                                                  new XYZ(System.Math.Max(x0, x1) + h, System.Math.Max(y0, y1) + h, 10));
            wall.Geometry = new GeometryElement();
            return wall;
        }

        public T Boxed<T>(T element, XYZ min, XYZ max) where T : Element
        {
            element.BoundingBox = new BoundingBoxXYZ(min, max);
            element.Geometry = new GeometryElement();
            return Doc.AddElement(element);
        }

        public FamilyInstance Instance(BuiltInCategory category, string typeName, XYZ min, XYZ max)
        {
            var symbol = Doc.AddElement(new FamilySymbol { Name = typeName });
            symbol.SetCategory(category);
            var instance = Boxed(new FamilyInstance { LevelId = L0.Id }, min, max);
            instance.Symbol = symbol;
            instance.SetCategory(category);
            return instance;
        }

        /// <summary>A room on L0 bounded by the given walls' location lines (a closed loop, in order).</summary>
        public Room Room(params Wall[] walls)
        {
            var room = Doc.AddElement(new Room { Name = "Room", LevelId = L0.Id, Area = 100 });
            room.Number = "1";
            var loop = new System.Collections.Generic.List<BoundarySegment>();
            foreach (Wall w in walls)
                loop.Add(new BoundarySegment(w.Id, ((LocationCurve)w.Location).Curve));
            room.SetBoundarySegments(new System.Collections.Generic.List<System.Collections.Generic.IList<BoundarySegment>> { loop });
            return room;
        }
    }
}
