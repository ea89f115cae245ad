/*
 * Exercises the editing tools through McpTestModel.Tool. Each test builds a fresh model, calls a
 * tool by its Messages key with named arguments, and then checks both the returned result and the
 * document. Lengths and coordinates go in as metres and are checked in feet, so 3.048 m appears as
 * 10 ft and 6.096 m as 20 ft. The tests also cover partial success: unknown ids and missing
 * parameters are named in the message, while the valid part of the request is still applied.
 */
using Autodesk.Revit.DB;
using RalroLix.MCP.Models;
using Xunit;
using Messages = Resources2.Messages;

namespace RalroLix.Tests.Mcp
{
    /// <summary>The tools that add, change, select or delete elements.</summary>
    public class McpEditToolTests
    {
        /// <summary>
        /// One real wall id and one id absent from the model are sent. Only the wall ends up in
        /// AffectedIds, and the absent id is named in the message instead of failing the call.
        /// </summary>
        [Fact]
        public void Set_parameters_writes_by_storage_type_and_reports_what_it_skipped()
        {
            var m = new McpTestModel();
            // Fire Rating is first created with an integer value, so writing 2 must keep integer
            // storage and is read back with AsInteger.
            m.Walls[0].SetParameter("Fire Rating", 0);
            var result = (McpActionResult)m.Tool(Messages.ifb(), (Messages.ifd(), new[] { m.Walls[0].Id.Value, 999999L }),
                (Messages.iff(), new Dictionary<string, object> { ["Mark"] = "X1", ["Fire Rating"] = 2, ["Missing"] = "x" }));
            Assert.True(result.Success);
            Assert.Equal(new[] { m.Walls[0].Id.Value }, result.AffectedIds);
            Assert.Equal(("X1", 2), (m.Walls[0].LookupParameter("Mark").AsString(), m.Walls[0].LookupParameter("Fire Rating").AsInteger()));
            Assert.Contains("999999 not found", result.Message);
            Assert.Contains("no parameter 'Missing'", result.Message);
        }

        /// <summary>
        /// Four keys are each called with an empty id array and must all refuse with the same
        /// message. A missing element id is then reported in the Name of the details result, and a
        /// text argument of a single space is refused.
        /// </summary>
        [Fact]
        public void Tools_refuse_what_they_check_for()
        {
            var m = new McpTestModel();
            foreach (var key in new[] { Messages.ifb(), Messages.ifh(), Messages.igk(), Messages.igr() })
            {
                var empty = (McpActionResult)m.Tool(key, (Messages.ifd(), new long[0]));
                Assert.False(empty.Success);
                Assert.Equal("No element ids given.", empty.Message);
            }
            var missing = (McpElementDetails)m.Tool(Messages.iek(), (Messages.gon(), 424242L));
            Assert.False(missing.Success);
            Assert.Contains("424242", missing.Name);
            Assert.False(((McpActionResult)m.Tool(Messages.ifu(), (Messages.ifw(), " "))).Success);
        }

        [Fact]
        public void Tag_text_note_and_level_are_created()
        {
            var m = new McpTestModel();
            // 0.6096 m equals 2 ft; the door stands at (5, 0, 0) and the tag head is expected at
            // (7, 0, 0).
            var tagged = (McpActionResult)m.Tool(Messages.ifh(), (Messages.ifd(), new[] { m.Door.Id.Value }), (Messages.ifp(), 0.6096), (Messages.ifm(), true));
            var tag = m.Get<IndependentTag>(Assert.Single(tagged.AffectedIds));
            // One tuple compares the tagged door, the owning plan, the door tag type and the
            // leader flag together.
            Assert.Equal((m.Door.Id, m.Plan.Id, m.DoorTag.Id, true), (tag.TaggedLocalElementId, tag.OwnerViewId, tag.GetTypeId(), tag.HasLeader));
            Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(new XYZ(7, 0, 0)));

            // 3.048 m and 1.524 m convert to 10 ft and 5 ft, which gives the expected note
            // position (10, 5, 0).
            var noted = (McpActionResult)m.Tool(Messages.ifu(), (Messages.ifw(), "Entrance"), (Messages.gnb(), 3.048), (Messages.ifz(), 1.524));
            var note = m.Get<TextNote>(Assert.Single(noted.AffectedIds));
            Assert.Equal(("Entrance", m.Plan.Id, m.TextType.Id), (note.Text, note.OwnerViewId, note.GetTypeId()));
            Assert.True(note.Coord.IsAlmostEqualTo(new XYZ(10, 5, 0)));

            var created = (McpActionResult)m.Tool(Messages.igd(), (Messages.gol(), "L3"), (Messages.igg(), 6.096));
            var level = m.Get<Level>(created.AffectedIds[0]);
            // 6.096 m is 20 ft; rounding to six places absorbs the error left by dividing by
            // 0.3048.
            Assert.Equal(("L3", 20.0), (level.Name, Math.Round(level.Elevation, 6)));
            // The second affected id must be a plan view generated for the new level, so the level
            // comes first in the list and its view second.
            Assert.Equal(level, m.Get<ViewPlan>(created.AffectedIds[1]).GenLevel);
        }

        [Fact]
        public void Select_and_delete_elements()
        {
            var m = new McpTestModel();
            // The door is selected beforehand. With true passed under Messages.ign(), the walls
            // are added to that selection rather than replacing it, and ShownElementIds holds only
            // the ids passed in.
            m.UiDoc.Selection.SetElementIds(new[] { m.Door.Id });
            var selected = (McpActionResult)m.Tool(Messages.igk(), (Messages.ifd(), new[] { m.Walls[0].Id.Value, m.Walls[1].Id.Value }), (Messages.ign(), true));
            Assert.True(selected.Success);
            Assert.Equal(new[] { m.Door.Id, m.Walls[0].Id, m.Walls[1].Id }, m.UiDoc.Selection.GetElementIds());
            Assert.Equal(new[] { m.Walls[0].Id, m.Walls[1].Id }, m.UiDoc.ShownElementIds);

            var deleted = (McpActionResult)m.Tool(Messages.igr(), (Messages.ifd(), new[] { m.Walls[2].Id.Value }));
            Assert.True(deleted.Success);
            Assert.Contains(m.Walls[2].Id.Value, deleted.AffectedIds);
            // Deletion is checked in the document as well: GetElement returns null and only three
            // of the four walls remain.
            Assert.Null(m.Doc.GetElement(m.Walls[2].Id));
            Assert.Equal(3, m.All<Wall>().Count());
        }

        [Fact]
        public void Family_instance_wall_and_grid_are_placed_in_metres()
        {
            var m = new McpTestModel();
            // The lowercase text "desk" must resolve to the Desk 1600 symbol on L1, and 3.048 m
            // and 1.524 m place it at (10, 5, 0) ft.
            var placed = (McpActionResult)m.Tool(Messages.ihf(), (Messages.ihh(), "desk"), (Messages.gnb(), 3.048), (Messages.ifz(), 1.524));
            var desk = m.Get<FamilyInstance>(Assert.Single(placed.AffectedIds));
            Assert.Equal((m.Desk.Id, m.L1.Id), (desk.Symbol.Id, desk.LevelId));
            Assert.True(((LocationPoint)desk.Location).Point.IsAlmostEqualTo(new XYZ(10, 5, 0)));
            // The symbol must be active after placement.
            Assert.True(m.Desk.IsActive);

            // 3.048 m and 6.096 m are 10 ft and 20 ft. The wall is expected to be 10 ft long and
            // 10 ft high, on L2, with the basic type.
            var walled = (McpActionResult)m.Tool(Messages.ihr(), (Messages.iht(), 0), (Messages.ihv(), 6.096), (Messages.ihx(), 3.048), (Messages.ihz(), 6.096),
                (Messages.iib(), 3.048), (Messages.ihn(), m.L2.Id.Value));
            var wall = m.Get<Wall>(Assert.Single(walled.AffectedIds));
            Assert.Equal((m.L2.Id, m.Basic.Id), (wall.LevelId, wall.GetTypeId()));
            Assert.Equal(10.0, ((LocationCurve)wall.Location).Curve.Length, 6);
            Assert.Equal(10.0, wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 6);

            // Only one coordinate and a name are passed, yet the grid must come out 10 ft long.
            var grid = (McpGridResult)m.Tool(Messages.ijm(), (Messages.ihx(), 3.048), (Messages.gol(), "A"));
            Assert.Equal("A", m.Get<Grid>(grid.GridId).Name);
            Assert.Equal(10.0, m.Get<Grid>(grid.GridId).Curve.Length, 6);
        }

        [Fact]
        public void Views_sheets_viewports_and_image_export()
        {
            var m = new McpTestModel();
            var copy = (McpDuplicateViewResult)m.Tool(Messages.ijx(), (Messages.ies(), m.Plan.Id.Value), (Messages.gol(), "L1 Furniture"));
            Assert.Equal("L1 Furniture", m.Get<View>(copy.NewViewId).Name);
            // Duplicating the plan also makes the copy the active view.
            Assert.Equal(copy.NewViewId, m.UiDoc.ActiveView.Id.Value);

            // The title block is asked for as "a1" and matched to the A1 metric type, reported as
            // family name and type name joined by ": ".
            var sheet = (McpSheetResult)m.Tool(Messages.ikf(), (Messages.ikh(), "A101"), (Messages.ikj(), "Plans"), (Messages.ikl(), "a1"));
            Assert.Equal(("A101", "Plans", "A1 metric: A1"), (sheet.SheetNumber, sheet.SheetName, sheet.TitleBlockName));

            // 0.3048 m and 0.6096 m are 1 ft and 2 ft, so the viewport centre lands at (1, 2, 0)
            // on the sheet.
            var placed = (McpPlaceViewportResult)m.Tool(Messages.ikn(), (Messages.ikp(), sheet.SheetId), (Messages.ies(), m.Plan.Id.Value), (Messages.gnb(), 0.3048), (Messages.ifz(), 0.6096));
            var vp = m.Get<Viewport>(placed.ViewportId);
            Assert.Equal((m.Plan.Id.Value, sheet.SheetId), (vp.ViewId.Value, vp.SheetId.Value));
            Assert.True(vp.GetBoxCenter().IsAlmostEqualTo(new XYZ(1, 2, 0)));

            var image = (McpImageExportResult)m.Tool(Messages.ijt(), (Messages.ies(), m.Plan.Id.Value), (Messages.ijv(), 100));
            // The image is written to disk, so finally deletes it even when an assertion fails;
            // the null guard covers an export that left no path.
            try
            {
                Assert.True(image.Success, image.Message);
                // The value 100 passed in is not the pixel size; the result must report 512.
                Assert.Equal((m.Plan.Id.Value, 512), (image.ViewId, image.PixelSize));
                // Base64Data must decode to exactly the bytes of the saved file.
                Assert.Equal(File.ReadAllBytes(image.FilePath), Convert.FromBase64String(image.Base64Data));
            }
            finally { if (image.FilePath != null) File.Delete(image.FilePath); }
        }

        [Fact]
        public void Schedule_is_created_then_formatted()
        {
            var m = new McpTestModel();
            // Every wall gets a Comments value before the schedule is built.
            foreach (var w in m.Walls) w.SetParameter("Comments", "ok");
            // "mark" must resolve to the Mark field in its stored case, Comments matches as given,
            // and Nope is returned in MissingFields rather than failing the call.
            var created = (McpScheduleResult)m.Tool(Messages.iim(), (Messages.iey(), Messages.hrp()), (Messages.gol(), "Walls list"),
                (Messages.iiq(), new[] { "mark", "Comments", "Nope" }));
            Assert.True(created.Success, created.Message);
            Assert.Equal(new[] { "Mark", "Comments" }, created.AddedFields);
            Assert.Equal(new[] { "Nope" }, created.MissingFields);
            var schedule = m.Get<ViewSchedule>(created.ScheduleId);
            Assert.Equal("Walls list", schedule.Name);
            // Creating the schedule also makes it the active view.
            Assert.Equal(schedule, m.UiDoc.ActiveView);

            // Field names match ignoring case and punctuation.
            var formatted = (McpFormatScheduleResult)m.Tool(Messages.imz(), (Messages.iji(), created.ScheduleId),
                (Messages.inc(), new Dictionary<string, string> { ["MARK"] = "Wall mark" }), (Messages.ine(), new[] { "comments" }));
            Assert.True(formatted.Success, formatted.Message);
            // One heading is renamed and two fields count as reordered, although only comments was
            // listed; the unlisted Mark follows it.
            Assert.Equal((1, 2), (formatted.FieldsRenamed, formatted.FieldsReordered));
            var def = schedule.Definition;
            Assert.Equal(new[] { "Comments", "Mark" }, Enumerable.Range(0, def.GetFieldCount()).Select(i => def.GetField(i).GetName()));
            // After reordering Mark sits at index 1, so the renamed heading is read from there.
            Assert.Equal("Wall mark", def.GetField(1).ColumnHeading);
        }
    }
}
