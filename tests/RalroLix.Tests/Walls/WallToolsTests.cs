/*
 * Exercises four wall tools by calling each handler's or dispatcher's Execute directly with the
 * model's UIApplication after setting its action. The type-group join handler must refuse.
 * WallHeightAdjuster must raise wall tops to the lowest target above, including linked floors
 * moved into host coordinates, and colour walls by outcome. WallJobDispatcher must refresh,
 * analyse, generate and undo or redo for the finish view model. The Smart Join handler must
 * analyse, list types, filter, join by priority and unjoin. Refusal and error paths are checked to
 * clear the busy state.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.SmartJoin.Models;
using RalroLix.SmartJoin.ViewModels;
using RalroLix.WallFinish.ViewModels;
using Resources2;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Walls
{
    // The handlers are run the way their external events run them (Execute on the host's
    // UIApplication); no test raises an event, since the stand-in's pending queue is shared.
    public class WallToolsTests
    {
        // ---- Join walls by type groups (WallJobHandler -> WallJoinReporter) ----

        [Fact]
        public void JoinWallsIsRefusedWithoutLicenceAndLeavesWallsUnjoined()
        {
            // Fresh model per test, with levels at 0 and 10 ft and the plan active.
            var m = new WallModel();
            WallType brick = m.Type("Brick", 0.5);
            Wall a = m.Wall(brick, 0, 0, 10, 0);
            // The two walls meet at (10, 0), so a working join would have joined them.
            Wall b = m.Wall(brick, 10, 0, 10, 10);
            var handler = new WallJobHandler { JoinAll = true, TypeA = "Brick", TypeB = "Brick", Tolerance = 1 };

            // Execute refuses, so Result starts with the error prefix and the model is left
            // unchanged.
            handler.Execute(m.App);

            Assert.StartsWith(Messages.ErrorPrefix(), handler.Result);
            Assert.False(JoinGeometryUtils.AreElementsJoined(m.Doc, a, b));
        }

        // ---- Raise walls to the next ceiling / floor / roof / beam (WallHeightAdjuster) ----

        private static WallHeightAdjuster Height(WallModel m, string link, bool reset, bool beams, bool floors, bool ceilings, bool roofs) =>
            new WallHeightAdjuster(m.Doc, m.UiDoc, new System.Collections.Generic.List<string>(), link, 5.0, 0.1, 0.0,
                false, false, true, reset, beams, floors, ceilings, roofs);

        [Fact]
        public void WallHeightRaisesTopToLowestTargetAboveAndColoursByOutcome()
        {
            // The first wall's top is constrained to L1 at 10 ft; the second wall has nothing
            // above it.
            var m = new WallModel();
            WallType t = m.Type("Block", 0.5);
            Wall under = m.Wall(t, 0, 0, 10, 0);
            under.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(m.L1.Id);
            Wall alone = m.Wall(t, 30, 0, 40, 0);
            // Over the first wall: a beam at 11 ft, a floor at 12.5 ft; a ceiling at 10.5 ft lies elsewhere in plan.
            m.Instance(BuiltInCategory.OST_StructuralFraming, "Beam", new XYZ(-1, -1, 11), new XYZ(11, 1, 12));
            // The floor's underside at 12.5 is higher than the beam's 11, so the beam is the
            // lowest target.
            m.Boxed(new Floor { LevelId = m.L1.Id }, new XYZ(-5, -5, 12.5), new XYZ(15, 5, 13));
            m.Boxed(new Ceiling { LevelId = m.L0.Id }, new XYZ(50, 50, 10.5), new XYZ(60, 60, 10.6));

            // The link argument here is a resource string, where the linked-floor test passes a
            // link name; all four target kinds are on.
            string result = Height(m, Messages.ftd(), false, true, true, true, true).AdjustWallHeights();

            // Top offset from L1: beam underside 11 - 10 + 0.1 offset.
            Assert.Equal(1.1, under.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble(), 9);
            // The result text carries the counts after resource prefixes: one wall raised and one
            // without a target.
            Assert.Contains(Messages.fui() + "1", result);
            Assert.Contains(Messages.fuj() + "1", result);
            // The raised wall gets a surface colour with green 200; the wall with nothing above
            // gets red 255 lines.
            Assert.Equal(200, m.View.GetElementOverrides(under.Id).SurfaceForegroundPatternColor.Green);
            Assert.Equal(255, m.View.GetElementOverrides(alone.Id).ProjectionLineColor.Red);

            // Beams only: the beam is still found (it is structural framing, not a roof).
            under.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(0.0);
            // With only beams on, the result is the same 11 − 10 + 0.1 = 1.1.
            Height(m, Messages.ftd(), false, true, false, false, false).AdjustWallHeights();
            Assert.Equal(1.1, under.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble(), 9);

            // Reset clears the colours of the walls in scope.
            Assert.Equal(Messages.fue() + "2", Height(m, Messages.ftd(), true, false, false, false, false).AdjustWallHeights());
            // An invalid colour means the override was removed.
            Assert.False(m.View.GetElementOverrides(under.Id).SurfaceForegroundPatternColor.IsValid);
        }

        /// <summary>
        /// A wall with no top level keeps no offset; its unconnected height is set instead.
        /// </summary>
        [Fact]
        public void WallHeightWithoutTopLevelSetsUnconnectedHeightAndKeepsTheBase()
        {
            var m = new WallModel();
            Wall wall = m.Wall(m.Type("Block", 0.5), 0, 0, 10, 0);
            m.Boxed(new Floor { LevelId = m.L1.Id }, new XYZ(-5, -5, 12.5), new XYZ(15, 5, 13));

            Height(m, Messages.ftd(), false, false, true, false, false).AdjustWallHeights();

            // Floor underside 12.5 above the wall's bottom at 0, plus the 0.1 offset.
            Assert.Equal(12.6, wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 9);
            // The base offset stays at 0.
            Assert.Equal(0.0, wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble());
        }

        [Fact]
        public void WallHeightReadsLinkedFloorsInHostCoordinates()
        {
            var m = new WallModel();
            Wall wall = m.Wall(m.Type("Block", 0.5), 0, 0, 10, 0);
            wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(m.L1.Id);
            // The floor sits at z 2 to 3 in the link's own coordinates.
            var linkDoc = new Document { Title = "Structure", IsLinked = true };
            linkDoc.AddElement(new Floor { BoundingBox = new BoundingBoxXYZ(new XYZ(-5, -5, 2), new XYZ(15, 5, 3)) });
            // The instance name is what the adjuster matches against the link argument. The +10 ft
            // translation places the floor at 12 to 13 in the host.
            m.Doc.AddElement(new RevitLinkInstance { Name = "Structure.rvt", LinkDocument = linkDoc, Transform = Transform.CreateTranslation(new XYZ(0, 0, 10)) });

            Height(m, "Structure.rvt", false, false, true, false, false).AdjustWallHeights();

            // The floor's underside is at 12 in host coordinates, so the offset from L1 is 12 − 10
            // + 0.1 = 2.1.
            Assert.Equal(2.1, wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble(), 9);
        }

        // ---- Finish walls per room (WallJobDispatcher -> WallFinishService) ----

        private static (WallModel m, WallJobDispatcher d, WallFinishViewModel vm) Finish()
        {
            // The view model takes a null first argument and the dispatcher, which it uses to
            // queue jobs.
            var m = new WallModel();
            var d = new WallJobDispatcher();
            return (m, d, new WallFinishViewModel(null, d));
        }

        private static void Run(WallJobDispatcher d, WallFinishViewModel vm, WallJobAction action, UIApplication app)
        {
            // Action and ViewModel must both be set before Execute, which reads them; the
            // dispatcher returns Action to None afterwards.
            d.Action = action;
            d.ViewModel = vm;
            d.Execute(app);
        }

        [Fact]
        public void FinishRefreshListsBasicWallTypesAndLevels()
        {
            var (m, d, vm) = Finish();
            m.Type("Plaster 15", 15 / 304.8);
            m.Type("Gypsum 12", 12 / 304.8);
            // A curtain type, which must not appear among the finish layers.
            m.Doc.AddElement(new WallType { Name = "Curtain", Kind = WallKind.Curtain });

            Run(d, vm, WallJobAction.RefreshData, m.App);

            // Only the basic types are listed, in name order, so Gypsum comes before Plaster.
            Assert.Equal(new[] { "Gypsum 12", "Plaster 15" }, vm.FinishLayers.Select(l => l.WallType));
            // The example width comes from the type width: 15 / 304.8 ft gives 15 followed by the
            // unit suffix.
            Assert.Equal("15" + Messages.fwu(), vm.FinishLayers[1].Example);
            Assert.Equal(new[] { "L0", "L1" }, vm.AvailableLevels.Select(l => l.Name));
            // Level ids are exposed as int.
            Assert.Equal((int)m.L1.Id.Value, vm.AvailableLevels[1].Id);
            Assert.Equal(Messages.fwv(), vm.ResultText);
            Assert.Equal(WallJobAction.None, d.Action);
        }

        [Fact]
        public void FinishAnalyzeAndGenerateReportErrorsAndEndTheBusyState()
        {
            var (m, d, vm) = Finish();
            WallType host = m.Type("Block", 0.5);
            // Four walls forming a closed 10 × 10 loop bound the room in this order.
            m.Room(m.Wall(host, 0, 0, 10, 0), m.Wall(host, 10, 0, 10, 10), m.Wall(host, 10, 10, 0, 10), m.Wall(host, 0, 10, 0, 0));
            Run(d, vm, WallJobAction.RefreshData, m.App);
            // The first finish layer, Gypsum 12 after sorting, is enabled.
            vm.FinishLayers[0].Enabled = true;
            int walls = m.Doc.Elements.OfType<Wall>().Count();

            // Analyze reads the finish-data schema of each bounding wall; its GUID is a hidden
            // string, which holds its key here, so the scan stops there and says so.
            vm.IsProcessing = true;
            Run(d, vm, WallJobAction.Analyze, m.App);
            Assert.StartsWith(Messages.ErrorPrefix(), vm.ResultText);
            Assert.Contains("WallFinishStorage", vm.ResultText);
            Assert.False(vm.IsProcessing);

            // Generate is refused by the licence before the model is touched.
            vm.IsProcessing = true;
            Run(d, vm, WallJobAction.Generate, m.App);
            Assert.StartsWith(Messages.ErrorPrefix(), vm.ResultText);
            Assert.False(vm.IsProcessing);
            // The wall count is unchanged, so Generate created nothing.
            Assert.Equal(walls, m.Doc.Elements.OfType<Wall>().Count());
        }

        [Fact]
        public void FinishUndoAndRedoPostRevitCommands()
        {
            var (m, d, vm) = Finish();
            Run(d, vm, WallJobAction.RevitUndo, m.App);
            // Commands are compared by id, since each lookup may return a new object.
            Assert.Equal(RevitCommandId.LookupPostableCommandId(PostableCommand.Undo).Id, m.App.LastPostedCommand.Id);
            Run(d, vm, WallJobAction.RevitRedo, m.App);
            Assert.Equal(RevitCommandId.LookupPostableCommandId(PostableCommand.Redo).Id, m.App.LastPostedCommand.Id);
        }

        // ---- Smart Join (SmartJoinEventHandler -> JoinCalculator) ----

        private sealed class JoinModel
        {
            /// <summary>
            /// Fresh model per join test.
            /// </summary>
            public WallModel M = new WallModel();
            public Wall W1, W2;
            public FamilyInstance Column;
            public SmartJoinEventHandler Handler = new SmartJoinEventHandler();
            public SmartJoinViewModel Vm;

            public JoinModel()
            {
                WallType t = M.Type("Block", 0.5);
                W1 = M.Wall(t, 0, 0, 10, 0);
                // W2 starts at W1's end (10, 0), so the two walls form a corner pair.
                W2 = M.Wall(M.Type("Brick", 0.5), 10, 0, 10, 10);
                // This column's box straddles W1 (the wall box spans y −0.25 to 0.25 there). The
                // second column is far from everything.
                Column = M.Instance(BuiltInCategory.OST_StructuralColumns, "C 400", new XYZ(4.5, -0.5, 0), new XYZ(5.5, 0.5, 10));
                M.Instance(BuiltInCategory.OST_StructuralColumns, "C 400", new XYZ(50, 50, 0), new XYZ(51, 51, 10));
                // The scope is the whole project, and only the wall and structural column
                // categories are ticked below.
                Vm = new SmartJoinViewModel(null, Handler) { IsScopeEntireProject = true };
                foreach (var c in Vm.Categories.Where(c => c.Category == BuiltInCategory.OST_Walls || c.Category == BuiltInCategory.OST_StructuralColumns))
                    c.IsSelected = true;
            }

            public void Run(SmartJoinAction action)
            {
                // Execute reads Action and returns it to None afterwards, as the Analyze test
                // asserts.
                Handler.Action = action;
                Handler.Execute(M.App);
            }
        }

        [Fact]
        public void SmartJoinAnalyzeCountsPairsAndLoadTypesFiltersByType()
        {
            var j = new JoinModel();

            j.Run(SmartJoinAction.Analyze);
            // Four candidates (two walls and two columns) form two touching pairs: W1 with W2, and
            // W1 with the column. One pair already counts as joined, which leaves one join.
            Assert.Contains("Total Candidate Elements:  4", j.Vm.ResultText);
            Assert.Contains("Total Candidate Pairs:     2", j.Vm.ResultText);
            Assert.Contains("Already Joined Pairs:      1", j.Vm.ResultText);
            Assert.Contains("Estimated Join Operations: 1", j.Vm.ResultText);
            Assert.Equal(SmartJoinAction.None, j.Handler.Action);

            // RefreshTypes fills each category's types, sorted by name, and its element count.
            j.Run(SmartJoinAction.RefreshTypes);
            CategoryItemModel walls = j.Vm.Categories.First(c => c.Category == BuiltInCategory.OST_Walls);
            Assert.Equal(new[] { "Block", "Brick" }, walls.ElementTypes.Select(t => t.Name));
            Assert.Equal(2, walls.ElementCount);
            Assert.Equal(2, j.Vm.Categories.First(c => c.Category == BuiltInCategory.OST_StructuralColumns).ElementCount);

            // Untick Brick: only the Block wall and the columns take part.
            walls.ElementTypes.First(t => t.Name == "Brick").IsSelected = false;
            // The unticked type only drops out once FilterByTypes is on; three elements remain,
            // the Block wall and both columns.
            j.Vm.FilterByTypes = true;
            var elements = JoinCalculator.GetCandidateElements(j.M.Doc, j.M.UiDoc, j.Vm.BuildSettings());
            Assert.DoesNotContain(elements, e => e.Id == j.W2.Id);
            Assert.Equal(3, elements.Count);
        }

        [Fact]
        public void SmartJoinJoinsWithCutOrderByPriorityAndUnjoins()
        {
            var j = new JoinModel();

            // Columns moved above walls cut them.
            var columns = j.Vm.Categories.First(c => c.Category == BuiltInCategory.OST_StructuralColumns);
            // Two moves up place columns above walls in the priority list, and the cutting check
            // below depends on that order.
            j.Vm.MoveCategoryUp(columns);
            j.Vm.MoveCategoryUp(columns);
            j.Run(SmartJoinAction.Join);
            // ResultText is the failure message, so the handler's report shows when the join is
            // missing.
            Assert.True(JoinGeometryUtils.AreElementsJoined(j.M.Doc, j.W1, j.Column), j.Vm.ResultText);
            Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(j.M.Doc, j.Column, j.W1));

            j.Run(SmartJoinAction.Unjoin);
            Assert.False(JoinGeometryUtils.AreElementsJoined(j.M.Doc, j.W1, j.Column));
            // Unjoin also disallows wall joins at the shared corner, which is W1's end 1 and W2's
            // end 0.
            Assert.False(WallUtils.IsWallJoinAllowedAtEnd(j.W1, 1));
            Assert.False(WallUtils.IsWallJoinAllowedAtEnd(j.W2, 0));
        }
    }
}
