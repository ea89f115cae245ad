using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace RalroLix.Tests.Skirting
{
    /// <summary>
    /// Room A (20 x 12 ft, walls drawn clockwise so they face out) whose boundary runs on the wall
    /// centrelines: bottom wall in two segments, right wall, a 12 ft room-separation gap at the top
    /// right (no wall within 3 ft of its middle), the short top wall, and the left wall given as a
    /// segment without element id (it lies on the left wall). Its second loop runs around a
    /// free-standing pier wall. Room B is placed but has no boundary; room C is unplaced (area 0).
    /// A wall sweep type "Skirting 100" carries profile "Base : 100x15" and material "Paint".
    /// </summary>
    internal sealed class SkirtingModel
    {
        public Document Doc { get; } = new Document();
        public UIApplication UiApp { get; }
        public UIDocument UiDoc => UiApp.ActiveUIDocument;
        public Level Level0 { get; }
        public WallType WallType { get; }
        public Wall Bottom { get; }
        public Wall Right { get; }
        public Wall Top { get; }
        public Wall Left { get; }
        public Wall Pier { get; }
        public Room RoomA { get; }
        public Room RoomB { get; }
        public ElementType SweepType { get; }
        public FamilySymbol Profile100 { get; }
        public FamilySymbol Profile80 { get; }
        public Material Paint { get; }
        public Material Oak { get; }

        public SkirtingModel()
        {
            Level0 = Doc.AddElement(new Level { Name = "Level 0", Elevation = 0 });
            Doc.ActiveView = Doc.AddElement(new ViewPlan { Name = "Plan 0" });
            UiApp = new UIApplication(Doc);

            WallType = Doc.AddElement(new WallType { Name = "Wall 150", Kind = WallKind.Basic, Width = 0.5 });
            Bottom = AddWall(20, 0, 0, 0);
            Right = AddWall(20, 12, 20, 0);
            Top = AddWall(0, 12, 8, 12);
            Left = AddWall(0, 0, 0, 12);
            Pier = AddWall(9, 6, 11, 6);

            RoomA = AddRoom("Living", "101", 240);
            RoomA.SetBoundarySegments(new List<IList<BoundarySegment>>
            {
                new List<BoundarySegment>
                {
                    Seg(Bottom, 0, 0, 10, 0), Seg(Bottom, 10, 0, 20, 0), Seg(Right, 20, 0, 20, 12),
                    Seg(null, 20, 12, 8, 12), Seg(Top, 8, 12, 0, 12), Seg(null, 0, 12, 0, 0)
                },
                new List<BoundarySegment>
                {
                    Seg(Pier, 9, 5.75, 11, 5.75), Seg(Pier, 11, 5.75, 11, 6.25), Seg(Pier, 11, 6.25, 9, 6.25), Seg(Pier, 9, 6.25, 9, 5.75)
                }
            });
            RoomB = AddRoom("Store", "102", 50);
            AddRoom("Unplaced", "103", 0);

            var profileFamily = Doc.AddElement(new Family { Name = "Base" });
            Profile100 = AddProfile(profileFamily, "100x15");
            Profile80 = AddProfile(profileFamily, "80x12");
            Paint = Doc.AddElement(new Material { Name = "Paint" });
            Oak = Doc.AddElement(new Material { Name = "Oak" });

            SweepType = Doc.AddElement(new ElementType { Name = "Skirting 100" });
            SweepType.SetCategory(BuiltInCategory.OST_Cornices);
            SweepType.SetParameter(BuiltInParameter.SWEEP_PROFILE, Profile100.Id);
            SweepType.SetParameter(BuiltInParameter.MATERIAL_ID_PARAM, Paint.Id);
        }

        private Wall AddWall(double x0, double y0, double x1, double y1) =>
            Wall.Create(Doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), WallType.Id, Level0.Id, 10, 0, false, false);

        private Room AddRoom(string name, string number, double area)
        {
            var room = Doc.AddElement(new Room { LevelId = Level0.Id, Area = area });
            room.Name = name;
            room.Number = number;
            return room;
        }

        private FamilySymbol AddProfile(Family family, string name)
        {
            var symbol = Doc.AddElement(new FamilySymbol { Name = name, Family = family });
            symbol.SetCategory(BuiltInCategory.OST_ProfileFamilies);
            return symbol;
        }

        private static BoundarySegment Seg(Wall wall, double x0, double y0, double x1, double y1) =>
            new BoundarySegment(wall?.Id ?? ElementId.InvalidElementId, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)));

        public List<WallSweep> Sweeps() => new FilteredElementCollector(Doc).OfClass(typeof(WallSweep)).Cast<WallSweep>().ToList();
    }
}
