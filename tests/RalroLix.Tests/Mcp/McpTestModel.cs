/*
 * Builds a small office model in feet and lets tests call a tool the way the server does: the tool
 * key and a JObject of arguments go to CurtainWallBuilder.BindArguments with the document and UI
 * document. Each test creates its own instance, so it can change the model freely. The constructor
 * order matters: types and levels are made before walls, walls before the room and floor built
 * from the same lines, and the door symbol is activated before the door is hosted on the first
 * wall. The UI document comes last.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ScheduleExport;

namespace RalroLix.Tests.Mcp
{
    /// <summary>
    /// A small office model in the Revit stand-in (feet): levels L1 (0) and L2 (10), a floor plan of
    /// L1, four walls around a 20 x 15 room "Office" 101 with its floor, a door, furniture types,
    /// tag, text, title-block, view and mullion types. Tools are called as the server calls them:
    /// CurtainWallBuilder.BindArguments with the tool's key and JSON arguments.
    /// </summary>
    internal sealed class McpTestModel
    {
        public Document Doc { get; } = new Document { Title = "Tower" };
        public UIDocument UiDoc { get; }
        public Level L1, L2;
        public ViewFamilyType PlanType;
        public ViewPlan Plan;
        public WallType Basic, CurtainType;
        public FloorType Slab;
        public Wall[] Walls;
        public Room Office;
        public Floor Floor;
        public FamilySymbol Desk, DoorSymbol, DoorTag, WindowTag, TitleBlock;
        public FamilyInstance Door;
        public TextNoteType TextType;

        public McpTestModel()
        {
            var d = Doc;
            d.AddElement(new Phase { Name = "New Construction" });
            L1 = d.AddElement(new Level { Name = "L1", Elevation = 0 });
            L2 = d.AddElement(new Level { Name = "L2", Elevation = 10 });
            PlanType = d.AddElement(new ViewFamilyType { Name = "Floor Plan", ViewFamily = ViewFamily.FloorPlan });
            Plan = ViewPlan.Create(d, PlanType.Id, L1.Id);
            Plan.Name = "L1 Plan";
            // A template view is added as well, which the view-listing tools are expected to skip.
            d.AddElement(new ViewPlan { Name = "Template", IsTemplate = true });
            // The document's active view is set here, and the UI document's at the end of the
            // constructor.
            d.ActiveView = Plan;

            Basic = d.AddElement(new WallType { Name = "Generic 200", Kind = WallKind.Basic });
            CurtainType = d.AddElement(new WallType { Name = "Curtain Wall 1", Kind = WallKind.Curtain });
            Slab = d.AddElement(new FloorType { Name = "Slab 150" });
            TextType = d.AddElement(new TextNoteType { Name = "2.5mm" });

            // The corners run counter-clockwise around a 20 x 15 ft rectangle; (i + 1) % 4 closes
            // the loop, so the fourth line runs from (0, 15) back to (0, 0).
            var corners = new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0), new XYZ(20, 15, 0), new XYZ(0, 15, 0) };
            var lines = Enumerable.Range(0, 4).Select(i => Line.CreateBound(corners[i], corners[(i + 1) % 4])).ToList();
            Walls = lines.Select((l, i) =>
            {
                // Each wall is 10 ft high with zero offset, on L1, with the basic type.
                var w = Wall.Create(d, l, Basic.Id, L1.Id, 10, 0, false, false);
                // Marks follow the line order, so Walls[0] is the wall along y = 0 with mark W1.
                w.SetParameter("Mark", "W" + (i + 1));
                // Length is given the length spec so tools convert it to metres, turning 20 ft
                // into 6.096 m.
                w.SetParameter("Length", l.Length).Definition.TypeId = SpecTypeId.Length;
                XYZ a = l.GetEndPoint(0), b = l.GetEndPoint(1);
                // Each box pads its line by 0.5 ft on every side and spans 0 to 10 ft in height;
                // the first wall's box is x −0.5 to 20.5, y −0.5 to 0.5.
                w.BoundingBox = new BoundingBoxXYZ(new XYZ(Math.Min(a.X, b.X) - 0.5, Math.Min(a.Y, b.Y) - 0.5, 0), new XYZ(Math.Max(a.X, b.X) + 0.5, Math.Max(a.Y, b.Y) + 0.5, 10));
                return w;
            }).ToArray();

            // 300 ft² is 20 x 15, about 27.87 m², and the location point sits at the rectangle's
            // centre.
            Office = d.AddElement(new Room { LevelId = L1.Id, Location = new LocationPoint(new XYZ(10, 7.5, 0)), Area = 300 });
            Office.Name = "Office";
            Office.Number = "101";
            Office.BoundingBox = new BoundingBoxXYZ(XYZ.Zero, new XYZ(20, 15, 10));
            // A single boundary loop pairs each wall's id with the line it was built on.
            Office.SetBoundarySegments(new List<IList<BoundarySegment>> { lines.Select((l, i) => new BoundarySegment(Walls[i].Id, l)).ToList<BoundarySegment>() });

            var loop = new CurveLoop();
            foreach (var l in lines) loop.Append(l);
            Floor = Floor.Create(d, new List<CurveLoop> { loop }, Slab.Id, L1.Id);
            // Area and thickness are set as parameters directly, at 300 ft² and 0.5 ft.
            Floor.SetParameter(BuiltInParameter.HOST_AREA_COMPUTED, 300.0);
            Floor.SetParameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, 0.5);
            Floor.BoundingBox = new BoundingBoxXYZ(new XYZ(0, 0, -0.5), new XYZ(20, 15, 0));

            Desk = Symbol("Furniture", "Desk 1600", BuiltInCategory.OST_Furniture);
            DoorSymbol = Symbol("Single Door", "900 x 2100", BuiltInCategory.OST_Doors);
            DoorTag = Symbol("Door Tag", "Standard", BuiltInCategory.OST_DoorTags);
            WindowTag = Symbol("Window Tag", "Standard", BuiltInCategory.OST_WindowTags);
            TitleBlock = Symbol("A1 metric", "A1", BuiltInCategory.OST_TitleBlocks);
            DoorSymbol.Activate();
            // The door is hosted on the first wall at (5, 0, 0), on L1.
            Door = d.Create.NewFamilyInstance(new XYZ(5, 0, 0), DoorSymbol, Walls[0], L1, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            d.AddElement(new MullionType { Name = "Rectangular Mullion" });

            // The UI application is built on the finished document, its active UI document is
            // kept, and that UI document's view is set to the plan.
            var app = new UIApplication(d);
            UiDoc = app.ActiveUIDocument;
            UiDoc.ActiveView = Plan;
        }

        public FamilySymbol Symbol(string family, string name, BuiltInCategory category)
        {
            // Each symbol gets its own family, and both the family and the symbol carry the
            // category, so category filters find them.
            var fam = Doc.AddElement(new Family { Name = family, FamilyCategory = Category.GetCategory(Doc, category) });
            var sym = Doc.AddElement(new FamilySymbol { Name = name, Family = fam });
            sym.SetCategory(category);
            return sym;
        }

        /// <summary>Calls a tool as the server does, with (key, value) argument pairs.</summary>
        public object Tool(string key, params (string Key, object Value)[] args)
        {
            var json = new JObject();
            // Null values become explicit JSON nulls; everything else goes through
            // JToken.FromObject, so arrays, dictionaries and anonymous objects become JSON arrays
            // and objects.
            foreach (var (k, v) in args) json[k] = v == null ? JValue.CreateNull() : JToken.FromObject(v);
            // The tool's result is returned as object, and callers cast it to the model type they
            // expect.
            return CurtainWallBuilder.BindArguments(Doc, UiDoc, key, json);
        }

        /// <summary>A tool's anonymous result read as JSON.</summary>
        public JObject ToolJson(string key, params (string Key, object Value)[] args) => JObject.FromObject(Tool(key, args));

        public static long Id(Element e) => e.Id.Value;
        /// <summary>
        /// Get returns null when the id is missing or the element is of another type.
        /// </summary>
        public T Get<T>(long id) where T : Element => Doc.GetElement(new ElementId(id)) as T;
        /// <summary>
        /// All returns every element in the document that is of type T.
        /// </summary>
        public IEnumerable<T> All<T>() => Doc.Elements.OfType<T>();
    }
}
