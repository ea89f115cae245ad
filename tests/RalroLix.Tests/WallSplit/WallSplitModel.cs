/*
 * Builds a fresh in-memory document for each wall-split test. The constructor adds two levels 10
 * ft apart, makes the floor plan the active view and wraps the document in a UIApplication, so
 * UiDoc and scope-by-view work. It then adds four materials, the four-layer Ext 235 type built
 * through AddWallType, and an active door symbol. AddWall places walls on Level 0 and sets each
 * bounding box from the type's width, and Walls lists every wall in the document, including walls
 * created later.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RalroLix.Tests.WallSplit
{
    /// <summary>
    /// A small model for the wall-split tests: two levels, a floor plan as active view and a compound
    /// wall type "Ext 235" whose layers run plaster 20 mm (finish), vapour membrane 0, brick 200 mm
    /// (structure, the core) and gypsum 15 mm (finish), exterior first.
    /// </summary>
    internal sealed class WallSplitModel
    {
        /// <summary>
        /// Feet per millimetre: multiply millimetres by it to get the API's feet, or divide feet by
        /// it to get millimetres. For example, 200 * Mm ≈ 0.656 ft.
        /// </summary>
        public const double Mm = 1 / 304.8;

        public Document Doc { get; } = new Document();
        public UIApplication UiApp { get; }
        public UIDocument UiDoc => UiApp.ActiveUIDocument;
        public Level Level0 { get; }
        public Level Level1 { get; }
        public ViewPlan View { get; }
        public Material Brick { get; }
        public WallType ExtType { get; }
        public FamilySymbol DoorSymbol { get; }

        public WallSplitModel()
        {
            Level0 = Doc.AddElement(new Level { Name = "Level 0", Elevation = 0 });
            Level1 = Doc.AddElement(new Level { Name = "Level 1", Elevation = 10 });
            View = Doc.AddElement(new ViewPlan { Name = "Plan 0" });
            // The plan becomes the active view, which the ActiveView-scope test hides elements in.
            Doc.ActiveView = View;
            UiApp = new UIApplication(Doc);

            Material plaster = Doc.AddElement(new Material { Name = "Plaster" });
            Material vapour = Doc.AddElement(new Material { Name = "Vapour" });
            Brick = Doc.AddElement(new Material { Name = "Brick" });
            Material gypsum = Doc.AddElement(new Material { Name = "Gypsum" });

            // The layers run exterior first and total 20 + 0 + 200 + 15 = 235 mm. The 0 mm
            // membrane is kept on purpose, since presets treat it differently.
            ExtType = AddWallType("Ext 235",
                new CompoundStructureLayer(20 * Mm, MaterialFunctionAssignment.Finish1, plaster.Id),
                new CompoundStructureLayer(0, MaterialFunctionAssignment.Membrane, vapour.Id),
                new CompoundStructureLayer(200 * Mm, MaterialFunctionAssignment.Structure, Brick.Id),
                new CompoundStructureLayer(15 * Mm, MaterialFunctionAssignment.Finish2, gypsum.Id));

            var doorFamily = Doc.AddElement(new Family { Name = "Door" });
            DoorSymbol = Doc.AddElement(new FamilySymbol { Name = "900x2100", Family = doorFamily, IsActive = true });
            DoorSymbol.SetCategory(BuiltInCategory.OST_Doors);
        }

        public WallType AddWallType(string name, params CompoundStructureLayer[] layers)
        {
            var type = Doc.AddElement(new WallType { Name = name, Kind = WallKind.Basic });
            // The layers keep the order they were passed in, so the first layer is the exterior
            // one.
            type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(layers));
            return type;
        }

        /// <summary>A straight wall on Level 0, 10 ft high, its model box set from curve, width and height.</summary>
        public Wall AddWall(WallType type, XYZ start, XYZ end, double height = 10)
        {
            // The wall is built with no base offset, not flipped and not structural, and its base
            // is on Level 0.
            Wall wall = Wall.Create(Doc, Line.CreateBound(start, end), type.Id, Level0.Id, height, 0, false, false);
            // Half the type width pads the box on both x and y. For Ext 235 that is about 0.385 ft
            // each side, and the box runs from z = 0 to the height.
            double half = type.Width / 2;
            wall.BoundingBox = new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(start.X, end.X) - half, Math.Min(start.Y, end.Y) - half, 0),
                Max = new XYZ(Math.Max(start.X, end.X) + half, Math.Max(start.Y, end.Y) + half, height)
            };
            return wall;
        }

        /// <summary>
        /// The door is hosted on the given wall at the point, on Level 0, and is not structural.
        /// </summary>
        public FamilyInstance AddDoor(Wall host, XYZ point) =>
            Doc.Create.NewFamilyInstance(point, DoorSymbol, host, Level0, StructuralType.NonStructural);

        public List<Wall> Walls() => new FilteredElementCollector(Doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
    }
}
