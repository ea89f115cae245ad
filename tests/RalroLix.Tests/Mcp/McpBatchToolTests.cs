/*
 * Runs the batch tools through McpTestModel. Each tool is called by the name a Messages key
 * returns, with name/value argument pairs, and gives back either a typed result or a JSON object.
 * Each test builds a fresh model, adds any elements it needs, and checks counts, ids, geometry and
 * parameters. Several tests run a tool once to report and then again with a flag set, so it
 * actually makes the change. Rect supplies the closed rectangular loops used as room boundaries.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalroLix.MCP.Models;
using ScheduleExport;
using Xunit;
using Messages = Resources2.Messages;

namespace RalroLix.Tests.Mcp
{
    /// <summary>The tools that dimension, build, furnish, clean up or renumber in bulk.</summary>
    public class McpBatchToolTests
    {
        [Fact]
        public void Grid_and_wall_dimensions()
        {
            var m = new McpTestModel();
            // Three parallel grids at x 0, 10 and 25 ft, each 30 ft long in Y.
            foreach (double x in new[] { 0.0, 10, 25 }) Grid.Create(m.Doc, Line.CreateBound(new XYZ(x, 0, 0), new XYZ(x, 30, 0)));
            var grids = (McpDimensionResult)m.Tool(Messages.iku());
            Assert.True(grids.Success, grids.Message);
            // Two dimensions result, one holding three references and the other two.
            Assert.Equal(2, grids.DimensionsCreated);
            Assert.Equal(new[] { 3, 2 }, grids.DimensionIds.Select(id => m.Get<Dimension>(id).References.Size));

            var wall = m.Walls[0];
            // Each side of the wall is given a face reference before the wall dimension tool runs.
            wall.SetSideFaces(ShellLayerType.Exterior, new List<Reference> { new Reference(wall) });
            wall.SetSideFaces(ShellLayerType.Interior, new List<Reference> { new Reference(wall) });
            // Two wall ids are passed, but a single dimension comes back, owned by the plan view.
            var walls = (McpDimensionResult)m.Tool(Messages.iky(), (Messages.ila(), new[] { wall.Id.Value, m.Walls[1].Id.Value }));
            var dim = m.Get<Dimension>(Assert.Single(walls.DimensionIds));
            Assert.Equal(m.Plan.Id, dim.OwnerViewId);
            // Starts 0.8 m off the wall's middle (10, 0), across it.
            Assert.True(((Line)dim.Curve).GetEndPoint(0).IsAlmostEqualTo(new XYZ(10, 0.8 / 0.3048, 0)));
        }

        [Fact]
        public void Room_floors_and_rooms_on_level()
        {
            var m = new McpTestModel();
            // The offset is passed as 0.3048 m and stored as a height of 1.0 ft above the level.
            var floors = (McpRoomFloorsResult)m.Tool(Messages.ild(), (Messages.ilf(), new[] { m.Office.Id.Value }), (Messages.ikw(), 0.3048));
            var floor = m.Get<Floor>(Assert.Single(floors.CreatedFloorIds));
            // Each processed room is reported as its number and name joined into one label.
            Assert.Equal(new[] { "101室-Office" }, floors.ProcessedRooms);
            // The floor sits on L1 with a single boundary loop of four curves.
            Assert.Equal((m.L1.Id, 4), (floor.LevelId, floor.Profile.Single().Count()));
            Assert.Equal(1.0, floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 6);

            // Two closed wall loops on L1: the office's, which holds a room, and an empty one.
            m.Doc.AddPlanCircuit(m.L1, Rect(0, 0, 20, 15), 300);
            m.Doc.AddPlanCircuit(m.L1, Rect(30, 0, 40, 10), 100);
            // Only the empty loop receives a new room, named from the argument.
            var rooms = m.ToolJson(Messages.iqa(), (Messages.ihn(), m.L1.Id.Value), (Messages.iqd(), "Flat"));
            Assert.Equal(1, (int)rooms["created_count"]);
            var room = m.Get<Room>((long)rooms["rooms"][0]["id"]);
            // The loop is 10 × 10 ft, which is 100 sq ft ≈ 9.29 m², reported in square metres. The
            // room point is the loop's centre, (35, 5).
            Assert.Equal(("Flat", "101", 9.29), (room.Name, room.Number, (double)rooms["rooms"][0]["area_sqm"]));
            Assert.True(((LocationPoint)room.Location).Point.IsAlmostEqualTo(new XYZ(35, 5, 0)));
        }

        [Fact]
        public void Curtain_wall_gets_grid_lines_mullions_and_panels()
        {
            var m = new McpTestModel();
            var result = (McpCurtainWallResult)m.Tool(Messages.ilw(), (Messages.iht(), 0), (Messages.ihv(), 10), (Messages.ihx(), 6), (Messages.ihz(), 10), (Messages.ihn(), m.L1.Id.Value));
            Assert.True(result.Success, result.Message);
            var wall = m.Get<Wall>(result.WallId);
            Assert.Equal(m.CurtainType.Id, wall.GetTypeId());
            // 6 m wall: vertical lines every 1.2 m short of the end (4); 4 m high: lines at 0.9, 2.7, 3.6 m (3).
            Assert.Equal((6.0, 4.0, 4, 3, 7), (result.WallLengthMeters, result.WallHeightMeters, result.VerticalGridsCount, result.HorizontalGridsCount, result.MullionsCreatedCount));
            // Horizontal lines are U lines, vertical lines V lines.
            Assert.Equal((3, 4), (wall.CurtainGrid.GetUGridLineIds().Count, wall.CurtainGrid.GetVGridLineIds().Count));
            // The model holds seven mullions in total, matching the 4 + 3 grid lines.
            Assert.Equal(7, m.All<Mullion>().Count());

            // On L2 (10 ft) the lowest horizontal line is 0.9 m above that level.
            var upper = (McpCurtainWallResult)m.Tool(Messages.ilw(), (Messages.iht(), 0), (Messages.ihv(), 20), (Messages.ihx(), 6), (Messages.ihz(), 20), (Messages.ihn(), m.L2.Id.Value));
            double lowest = m.Get<Wall>(upper.WallId).CurtainGrid.GetUGridLineIds().Select(id => ((CurtainGridLine)m.Doc.GetElement(id)).FullCurve.GetEndPoint(0).Z).Min();
            // 0.9 m is about 2.953 ft, so the lowest horizontal line sits at about 12.953 ft.
            Assert.Equal(10 + 0.9 / 0.3048, lowest, 6);
        }

        [Fact]
        public void Furnishing_a_restroom_places_one_fixture_at_its_centre()
        {
            var m = new McpTestModel();
            // The room is the office, and the type argument comes from another Messages key. A
            // single item is placed.
            var result = (McpRoomFurnishResult)m.Tool(Messages.imn(), (Messages.imp(), m.Office.Id.Value), (Messages.imt(), Messages.ibe()));
            Assert.True(result.Success, result.Message);
            var item = Assert.Single(result.PlacedItems);
            Assert.Equal((m.Office.Id.Value, 1, m.Desk.Name, 3.05, 2.29), (result.RoomId, result.FurnitureCount, item.TypeName, item.X, item.Y));
            // The placed instance uses the desk symbol, checked by id.
            Assert.Equal(m.Desk.Id, m.Get<FamilyInstance>(item.ElementId).Symbol.Id);
        }

        [Fact]
        public void Run_script_records_the_script_and_restores_the_console()
        {
            // The script is wrapped and compiled with names held in hidden strings (key text here), so
            // it does not run: the result reports the failure.
            var m = new McpTestModel();
            // Console.Out is captured first, to check that the tool puts back the same writer even
            // though the script fails.
            var before = Console.Out;
            // The history is static and may already hold entries from other runs, so only entries
            // added after this count are searched.
            int history = ScriptRunner.ExecutionHistory.Count;
            var result = (McpScriptExecutionResult)m.Tool(Messages.ink(), (Messages.inm(), "return 1;"), (Messages.ino(), "probe"));
            Assert.False(result.Success);
            Assert.Same(before, Console.Out);
            Assert.Contains(ScriptRunner.ExecutionHistory.Skip(history), h => h.Contains("probe") && h.Contains("return 1;"));
            // Calling the tool with no script argument returns the empty-script message.
            Assert.Equal(Messages.ScriptEmpty(), ((McpScriptExecutionResult)m.Tool(Messages.ink())).Message);
        }

        [Fact]
        public void Duplicates_are_grouped_then_deleted()
        {
            var m = new McpTestModel();
            // The desk symbol is activated before instances are placed directly.
            m.Desk.Activate();
            var a = m.Doc.Create.NewFamilyInstance(new XYZ(3, 3, 0), m.Desk, m.L1, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            // Desks a and b share the point (3, 3, 0) and form a duplicate pair; the third desk,
            // at (8, 3, 0), stands alone.
            var b = m.Doc.Create.NewFamilyInstance(new XYZ(3, 3, 0), m.Desk, m.L1, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            m.Doc.Create.NewFamilyInstance(new XYZ(8, 3, 0), m.Desk, m.L1, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

            var report = m.ToolJson(Messages.inq());
            // Without the delete flag the tool only reports: one group, one duplicate and nothing
            // deleted. The first-created instance, a, is the one kept.
            Assert.Equal((1, 1, 0), ((int)report["group_count"], (int)report["duplicate_count"], (int)report["deleted_count"]));
            Assert.Equal(a.Id.Value, (long)report["groups"][0]["kept_element_id"]);

            // With the category filter and the delete flag set, b is removed and a survives.
            var fixedUp = m.ToolJson(Messages.inq(), (Messages.iey(), "Furniture"), (Messages.inu(), true));
            Assert.Equal(1, (int)fixedUp["deleted_count"]);
            Assert.Null(m.Doc.GetElement(b.Id));
            Assert.NotNull(m.Doc.GetElement(a.Id));
        }

        [Fact]
        public void Walls_without_top_constraint_are_tied_to_the_next_level()
        {
            var m = new McpTestModel();
            // The dry run over the model's four walls names L2, the next level up, as the target
            // and updates nothing.
            var dry = m.ToolJson(Messages.inw(), (Messages.iey(), "Walls"));
            Assert.Equal((4, 0), ((int)dry["total_walls"], (int)dry["updated_count"]));
            Assert.Equal("L2", (string)dry["walls"][0]["target_level_name"]);

            var done = m.ToolJson(Messages.inw(), (Messages.iny(), true));
            Assert.Equal(4, (int)done["updated_count"]);
            // After applying, every wall's top constraint points at L2.
            Assert.All(m.Walls, w => Assert.Equal(m.L2.Id, w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId()));
        }

        [Fact]
        public void Unplaced_rooms_and_views_off_sheets_are_purged()
        {
            var m = new McpTestModel();
            // A room with only a level and no location counts as unplaced.
            var unplaced = m.Doc.AddElement(new Room { LevelId = m.L1.Id });
            var report = m.ToolJson(Messages.iob());
            Assert.Equal(unplaced.Id.Value, (long)report["rooms"].Single()["id"]);
            // Deleting with the flag removes only the unplaced room; the placed office stays.
            Assert.Equal(1, (int)m.ToolJson(Messages.iob(), (Messages.iod(), true))["deletedCount"]);
            Assert.Null(m.Doc.GetElement(unplaced.Id));
            Assert.NotNull(m.Doc.GetElement(m.Office.Id));

            var sheet = ViewSheet.Create(m.Doc, ElementId.InvalidElementId);
            // Placing the plan on a sheet keeps it out of the off-sheet purge, which leaves the
            // new section as the only view listed and deleted.
            Viewport.Create(m.Doc, sheet.Id, m.Plan.Id, XYZ.Zero);
            var section = m.Doc.AddElement(new ViewSection { Name = "Section 1", ViewType = ViewType.Section });
            var views = m.ToolJson(Messages.iof(), (Messages.ioj(), true));
            Assert.Equal(section.Id.Value, (long)views["views"].Single()["id"]);
            Assert.Null(m.Doc.GetElement(section.Id));
            Assert.NotNull(m.Doc.GetElement(m.Plan.Id));
        }

        [Fact]
        public void Numbering_fails_on_its_hidden_guid_format()
        {
            // The placeholder numbers use a GUID format held in a hidden string (key text here),
            // which Guid.ToString refuses.
            var m = new McpTestModel();
            // The failed numbering run leaves the office number unchanged. An unknown category
            // reports failure instead of throwing.
            Assert.Throws<FormatException>(() => m.Tool(Messages.iol(), (Messages.iey(), Messages.hrs())));
            Assert.Equal("101", m.Office.Number);
            Assert.False((bool)m.ToolJson(Messages.iol(), (Messages.iey(), "nothing"))["success"]);
        }

        [Fact]
        public void Views_are_renamed()
        {
            var m = new McpTestModel();
            // Exactly one view is modified, and its new name carries the A- prefix and Layout.
            var result = m.ToolJson(Messages.ioz(), (Messages.ipd(), "Plan"), (Messages.ipf(), "Plan"), (Messages.iph(), "Layout"),
                (Messages.ipj(), "A-"), (Messages.ipl(), ""));
            Assert.Equal(1, (int)result["modifiedCount"]);
            Assert.Equal("A-L1 Layout", m.Plan.Name);
        }

        [Fact]
        public void Sheets_are_created_and_viewports_aligned()
        {
            var m = new McpTestModel();
            // The blank third number counts as requested but is not created. The given name
            // applies to the first sheet.
            var created = m.ToolJson(Messages.ipn(), (Messages.ipp(), new[] { "A201", "A202", " " }), (Messages.ipr(), new[] { "Ground" }));
            Assert.Equal((3, 2), ((int)created["requested"], (int)created["created"]));
            var first = m.Get<ViewSheet>((long)created["sheets"][0]["id"]);
            var second = m.Get<ViewSheet>((long)created["sheets"][1]["id"]);
            Assert.Equal(("A201", "Ground", "A202"), (first.SheetNumber, first.Name, second.SheetNumber));
            // The first sheet holds exactly one title block instance of the model's title block
            // type.
            Assert.Single(m.All<FamilyInstance>(), fi => fi.OwnerViewId == first.Id && fi.Symbol == m.TitleBlock);

            var other = m.Doc.AddElement(new ViewPlan { Name = "L2 Plan", GenLevel = m.L2 });
            Viewport.Create(m.Doc, first.Id, m.Plan.Id, new XYZ(1, 1, 0));
            // The viewport on the second sheet starts at (2, 3, 0) and is aligned to the first
            // sheet's viewport at (1, 1, 0).
            var moved = Viewport.Create(m.Doc, second.Id, other.Id, new XYZ(2, 3, 0));
            var aligned = m.ToolJson(Messages.ipu(), (Messages.ipw(), first.Id.Value), (Messages.ipy(), new[] { second.Id.Value }));
            Assert.Equal(1, (int)aligned["updatedCount"]);
            Assert.True(moved.GetBoxCenter().IsAlmostEqualTo(new XYZ(1, 1, 0)));
            // A source sheet id of 0 makes the tool report failure.
            Assert.False((bool)m.ToolJson(Messages.ipu(), (Messages.ipw(), 0))["success"]);
        }

        /// <summary>
        /// Builds a closed rectangle as four lines in order; the index (i + 1) % 4 wraps the last
        /// edge back to the first corner.
        /// </summary>
        private static List<Curve> Rect(double x0, double y0, double x1, double y1)
        {
            var p = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
            return Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList();
        }
    }
}
