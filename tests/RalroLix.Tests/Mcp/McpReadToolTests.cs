/*
 * Exercises the read-only tools against the shared office model. Results are compared directly, or
 * as JSON through ToolJson when they are anonymous, against values derived from the model's feet.
 * Lengths are reported in metres and areas in square metres: 10 ft becomes 3.048 m, and the 300
 * ft² room and floor become 27.87 m². Some tests first add their own elements, such as a
 * quantified material, a schedule, a column and a linked model.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RalroLix.MCP.Models;
using Xunit;
using Messages = Resources2.Messages;

namespace RalroLix.Tests.Mcp
{
    /// <summary>The tools that read the model.</summary>
    public class McpReadToolTests
    {
        [Fact]
        public void Project_info_levels_and_model_summary()
        {
            var m = new McpTestModel();
            // The project number is set here, so the result must take it from the document.
            m.Doc.ProjectInformation.Number = "P-42";

            var info = (McpProjectInfo)m.Tool(Messages.iea());
            Assert.True(info.Success);
            // The title comes from the document title "Tower" and the view name from the plan
            // McpTestModel makes active.
            Assert.Equal(("Tower", "P-42", "L1 Plan"), (info.ProjectTitle, info.ProjectNumber, info.ActiveViewName));
            Assert.Equal(new[] { "L1", "L2" }, info.Levels.Select(l => l.Name));
            // L2 is at 10 ft, reported as 3.048 m.
            Assert.Equal(3.048, info.Levels[1].ElevationMeters);
            Assert.Contains("New Construction", info.Phases);

            var levels = (List<McpLevelInfo>)m.Tool(Messages.ill());
            Assert.Equal(new[] { (m.L1.Id.Value, 0.0), (m.L2.Id.Value, 3.048) }, levels.Select(l => (l.Id, l.ElevationMeters)));

            // The summary is an anonymous object, so it is read as JSON with snake_case keys.
            var summary = m.ToolJson(Messages.iqg());
            Assert.True((bool)summary["success"]);
            Assert.Equal(2, ((JArray)summary["levels"]).Count);
            // The four walls are counted under the category key shown, and view_count is 1 even
            // though the model also holds a template view.
            Assert.Equal(4, (int)summary["category_counts"]["墙体"]);
            Assert.Equal(1, (int)summary["view_count"]);
            Assert.Equal("L1 Plan", (string)summary["active_view"]);
        }

        [Fact]
        public void Count_selection_and_element_details()
        {
            var m = new McpTestModel();
            // Category names are echoed back as keys, and an unknown name gives 0 rather than an
            // error.
            var counts = (Dictionary<string, int>)m.Tool(Messages.ied(), (Messages.ief(), new[] { Messages.hrp(), "Rooms", "Nothing" }));
            Assert.Equal(4, counts[Messages.hrp()]);
            Assert.Equal(1, counts["Rooms"]);
            Assert.Equal(0, counts["Nothing"]);

            m.UiDoc.Selection.SetElementIds(new[] { m.Walls[1].Id });
            var selected = Assert.Single((List<McpElementSummary>)m.Tool(Messages.iei()));
            // KeyParameters must carry Mark, here W2 for the second wall, and the level and type
            // are reported by name.
            Assert.Equal((m.Walls[1].Id.Value, "L1", "Generic 200", "W2"), (selected.Id, selected.LevelName, selected.TypeName, selected.KeyParameters["Mark"]));

            var details = (McpElementDetails)m.Tool(Messages.iek(), (Messages.gon(), m.Walls[0].Id.Value));
            Assert.True(details.Success);
            Assert.Equal(m.Basic.Id.Value, details.TypeId);
            Assert.Contains(details.Parameters, p => p.Name == "Mark" && p.Value == "W1");
        }

        [Fact]
        public void Views_rooms_and_floors()
        {
            var m = new McpTestModel();
            var view = Assert.Single((List<McpViewInfo>)m.Tool(Messages.ieo()));
            // The template view is left out, so only the plan is listed, and it is not on a sheet.
            Assert.Equal(("L1 Plan", "FloorPlan", "L1", false), (view.Name, view.ViewType, view.LevelName, view.IsOnSheet));

            // Rooms are filtered by the view passed in; CenterX comes from the room's location
            // point at x = 10 ft, reported as 3.048 m.
            var room = Assert.Single((List<McpRoomInfo>)m.Tool(Messages.ieq(), (Messages.ies(), m.Plan.Id.Value)));
            Assert.Equal(("101", "Office", "L1", 27.87, 3.048), (room.Number, room.Name, room.LevelName, room.AreaSqm, room.CenterX));

            var floor = Assert.Single((List<McpFloorInfo>)m.Tool(Messages.ieu()));
            // A thickness of 0.5 ft is 0.1524 m, expected as 0.152; the floor box spans 0 to 20 ft
            // in x, so its centre is 10 ft.
            Assert.Equal(("Slab 150", 27.87, 0.152, 3.048), (floor.TypeName, floor.AreaSqm, floor.ThicknessMeters, floor.CenterX));
        }

        [Fact]
        public void Tag_types_and_family_types_by_category()
        {
            var m = new McpTestModel();
            // Filtered by category, only the door tag comes back; unfiltered, both tag types are
            // listed and no other family symbols.
            var tags = (List<McpFamilyTypeInfo>)m.Tool(Messages.iew(), (Messages.iey(), Messages.hrq()));
            Assert.Equal(new[] { m.DoorTag.Id.Value }, tags.Select(t => t.Id));
            Assert.Equal(2, ((List<McpFamilyTypeInfo>)m.Tool(Messages.iew())).Count);

            var furniture = (List<McpFamilyTypeInfo>)m.Tool(Messages.iij(), (Messages.iey(), Messages.hsw()));
            // Furniture yields the single family and type pair made by McpTestModel.
            Assert.Equal(new[] { ("Furniture", "Desk 1600") }, furniture.Select(f => (f.FamilyName, f.TypeName)));
        }

        [Fact]
        public void Query_filters_by_parameter_with_metric_comparison()
        {
            var m = new McpTestModel();
            // Lengths: 20, 15, 20, 15 ft; "gt 5" compares metres, so only the 20 ft (6.096 m) walls pass.
            var result = (McpQueryResult)m.Tool(Messages.igu(), (Messages.iey(), Messages.hrp()),
                (Messages.igy(), new[] { new { Name = "Length", Operator = "gt", Value = "5" }, new { Name = "Mark", Operator = "not_equals", Value = "W1" } }));
            var item = Assert.Single(result.Elements);
            // MatchedParameters holds the values of the parameters that were tested, here Mark.
            Assert.Equal((m.Walls[2].Id.Value, "W3"), (item.Id, item.MatchedParameters["Mark"]));
            Assert.Equal(1, result.TotalMatches);
        }

        [Fact]
        public void Material_takeoff_totals_quantities_and_cost()
        {
            var m = new McpTestModel();
            var concrete = m.Doc.AddElement(new Material { Name = "Concrete", MaterialClass = "Concrete" });
            concrete.SetParameter("Cost per Volume", 120.0);
            var columns = Enumerable.Range(0, 2).Select(i => m.Doc.AddElement(new QuantifiedElement())).ToList();
            // Each column reports 100 ft² and 50 ft³ of concrete, and as GenericModel elements
            // both are counted.
            foreach (var c in columns) { c.SetCategory(BuiltInCategory.OST_GenericModel); c.SetMaterialQuantity(concrete.Id, 100, 50); }

            var result = (McpMaterialTakeoffResult)m.Tool(Messages.ihc());
            var item = Assert.Single(result.Materials);
            // 50 ft³ = 1.416 m³ each; 2.832 m³ at 120 = 339.84.
            Assert.Equal(("Concrete", 2, 2.832, 18.58, 339.84), (item.MaterialName, item.ElementCount, item.TotalVolumeCum, item.TotalAreaSqm, item.TotalEstimatedCost));
        }

        [Fact]
        public void Schedulable_fields_and_schedule_data()
        {
            var m = new McpTestModel();
            var fields = (McpSchedulableFieldsResult)m.Tool(Messages.ija(), (Messages.iey(), Messages.hrp()));
            Assert.True(fields.Success);
            Assert.Contains(fields.Fields, f => f.Name == "Mark");
            // TotalFields must equal the length of the returned list.
            Assert.Equal(fields.Fields.Count, fields.TotalFields);

            var schedule = ViewSchedule.CreateSchedule(m.Doc, new ElementId(BuiltInCategory.OST_Walls));
            schedule.Name = "Wall Schedule";
            // The Mark field is added through the API directly, not through a tool.
            schedule.Definition.AddField(schedule.Definition.GetSchedulableFields().First(f => f.GetName(m.Doc) == "Mark"));
            // The schedule is found by the lowercase partial name "wall sched".
            var data = (McpScheduleDataResult)m.Tool(Messages.ije(), (Messages.ijg(), "wall sched"));
            Assert.True(data.Success);
            Assert.Equal(new[] { "Mark" }, data.Headers);
            // Rows include the header row, so Mark comes before W1 to W4.
            Assert.Equal(new[] { "Mark", "W1", "W2", "W3", "W4" }, data.Rows.Select(r => r.Single()));
            // Looked up by id this time, passing 2 under Messages.ijk() must give two rows.
            Assert.Equal(2, ((McpScheduleDataResult)m.Tool(Messages.ije(), (Messages.iji(), schedule.Id.Value), (Messages.ijk(), 2))).Rows.Count);
        }

        [Fact]
        public void Clashes_in_the_model_and_with_linked_models()
        {
            var m = new McpTestModel();
            var column = m.Doc.AddElement(new FamilyInstance { Name = "Column" });
            column.SetCategory(BuiltInCategory.OST_StructuralColumns);
            // The column spans x 9 to 11 across y = 0, overlapping only the first wall's box (x
            // −0.5 to 20.5, y −0.5 to 0.5).
            column.BoundingBox = new BoundingBoxXYZ(new XYZ(9, -1, 0), new XYZ(11, 1, 10));

            var clashes = (McpClashDetectionResult)m.Tool(Messages.iln(), (Messages.ilp(), Messages.hrp()), (Messages.ilr(), Messages.hso()));
            var clash = Assert.Single(clashes.Clashes);
            // Element A comes from the first category given and B from the second.
            Assert.Equal((m.Walls[0].Id.Value, column.Id.Value), (clash.ElementAId, clash.ElementBId));

            // The same column in a linked model moved 30 ft east overlaps nothing until moved back.
            var linkDoc = new Document { Title = "Structure" };
            var linked = linkDoc.AddElement(new FamilyInstance { Name = "Linked column" });
            linked.SetCategory(BuiltInCategory.OST_StructuralColumns);
            // The link's 30 ft translation moves this box from x −21..−19 to x 9..11, onto the
            // first wall.
            linked.BoundingBox = new BoundingBoxXYZ(new XYZ(-21, -1, 0), new XYZ(-19, 1, 10));
            m.Doc.AddElement(new RevitLinkInstance { Name = "Structure.rvt", LinkDocument = linkDoc, Transform = Transform.CreateTranslation(new XYZ(30, 0, 0)) });

            var pairs = m.ToolJson(Messages.iqi(), (Messages.iqk(), "walls"), (Messages.iqo(), "columns"));
            Assert.Equal(1, (int)pairs["clash_count"]);
            // The host wall is reported as prefab_element_id and the linked column as
            // structure_element_id.
            Assert.Equal(m.Walls[0].Id.Value, (long)pairs["clashes"][0]["prefab_element_id"]);
            Assert.Equal(linked.Id.Value, (long)pairs["clashes"][0]["structure_element_id"]);
        }

        /// <summary>An element whose materials are those given quantities (Revit computes them from geometry).</summary>
        private sealed class QuantifiedElement : Element
        {
            /// <summary>
            /// The quantified ids are returned whatever returnPaintMaterials is, so the takeoff
            /// finds the concrete without any geometry.
            /// </summary>
            public override ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => GetQuantifiedMaterialIds();
        }
    }
}
