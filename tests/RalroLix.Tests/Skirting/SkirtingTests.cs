/*
 * Tests skirting through the external event handler that the window's view model drives, and
 * through the two analyzers it calls. A shared settings helper picks the model's sweep type,
 * leaves inner loops off and sets small offsets. One test runs refresh, analysis and a refused
 * create through the handler. Another checks how the room scan counts walls, gaps, inner loops and
 * rooms without a boundary. The last calls the creating analyzer directly and checks where sweeps
 * and placeholder walls end up.
 */
using Autodesk.Revit.DB;
using RalroLix.Skirting.Helpers;
using RalroLix.Skirting.Models;
using RalroLix.Skirting.ViewModels;
using Resources2;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Skirting
{
    /// <summary>
    /// Skirting runs through SkirtingExternalEventHandler, whose create step refuses here (no
    /// licence): the window's requests are handed to the handler as the view model sets them, and
    /// creation is tested through the analyzers the create step calls.
    /// </summary>
    public class SkirtingTests
    {
        /// <summary>
        /// The offsets are in feet. VerticalOffsetFeet becomes each sweep's Distance and
        /// HorizontalOffsetFeet becomes its WallOffset.
        /// </summary>
        private static SkirtingSettingsModel Settings(SkirtingModel m, RoomSelectionMode mode = RoomSelectionMode.AllProjectRooms) => new SkirtingSettingsModel
        {
            SelectionMode = mode,
            SelectedSweepTypeId = m.SweepType.Id,
            IncludeInnerLoops = false,
            HorizontalOffsetFeet = 0.05,
            VerticalOffsetFeet = 0.1
        };

        [Fact]
        public void HandlerRefreshesListsAnalyzesAndRefusesCreationWithoutLicence()
        {
            var m = new SkirtingModel();
            var handler = new SkirtingExternalEventHandler();
            // The view model links itself to the handler, so results from Execute show up on the
            // view model.
            var vm = new SkirtingViewModel(null, handler);

            handler.Action = ExternalRequestKind.RefreshData;
            handler.Execute(m.UiApp);
            Assert.Equal("Skirting 100", Assert.Single(vm.SkirtingTypes).Name);
            // The selected profile and material are read from the sweep type's profile and
            // material parameters.
            Assert.Equal(m.Profile100.Id, vm.SelectedProfile.Id);
            Assert.Equal("Paint", vm.SelectedMaterial.Name);
            Assert.Equal(2, vm.Profiles.Count);

            vm.IsAllProjectRooms = true;
            handler.Action = ExternalRequestKind.Analyze;
            handler.Execute(m.UiApp);
            // Room C is unplaced (area 0), so only rooms A and B are found.
            Assert.Contains("Rooms found: 2", vm.AnalysisReportText);
            Assert.Contains("Skirting to create: 5", vm.AnalysisReportText);

            // The window's Create button sets Create; the handler runs it as CreateSkirting.
            handler.Action = ExternalRequestKind.Create;
            handler.Execute(m.UiApp);
            Assert.StartsWith(Messages.ftv(), vm.StatusMessage);
            Assert.Empty(m.Sweeps());
            // The handler resets Action to None after it runs a request.
            Assert.Equal(ExternalRequestKind.None, handler.Action);
        }

        [Fact]
        public void ScanCountsBoundaryWallsOnceSkipsGapsAndInnerLoopsAndWarnsForRoomsWithoutBoundary()
        {
            var m = new SkirtingModel();
            var settings = Settings(m);
            var analyzer = new RoomSkirtingAnalyzer();

            SkirtingAnalysisResult result = analyzer.AnalyzeSkirting(m.UiDoc, settings);
            Assert.Equal(2, result.RoomsFound);
            // With inner loops off, the outer loop gives 4: Bottom once for both of its segments,
            // Right, Top, and the left segment without an id. The top-right gap is the one skipped
            // segment.
            Assert.Equal(4, result.WillBeCreated);
            Assert.Equal(0, result.WillBeReplaced);
            Assert.Equal("Skirting 100", result.SelectedTypeName);
            Assert.Contains("1" + Messages.StrScanWarnSkippedSegments(), result.Warnings);
            // Room B is placed but has no boundary, so it produces a warning naming it.
            Assert.Contains(result.Warnings, w => w.StartsWith(Messages.StrScanRoomWarnNoBoundary() + "Store"));
            Assert.Empty(m.Sweeps());

            settings.IncludeInnerLoops = true;
            // The pier loop adds one more wall, giving 5.
            Assert.Equal(5, analyzer.AnalyzeSkirting(m.UiDoc, settings).WillBeCreated);

            var selected = Settings(m, RoomSelectionMode.SelectedRooms);
            // A wall id among the selected ids is ignored, leaving room A as the only target.
            selected.SelectedRoomIds = new List<ElementId> { m.RoomA.Id, m.Bottom.Id };
            Assert.Equal(1, analyzer.AnalyzeSkirting(m.UiDoc, selected).RoomsFound);
            Assert.Same(m.RoomA, Assert.Single(analyzer.TargetRooms));
        }

        [Fact]
        public void CreatePlacesOneSweepPerWallOnTheRoomSideAndPlaceholderWallsElsewhere()
        {
            var m = new SkirtingModel();
            // Retyping the sweep to the 80 profile with Oak is read back as the profile and
            // material names reported below.
            Assert.True(SkirtingDataService.ApplyTypeParameters(m.Doc, m.SweepType.Id, m.Profile80.Id, m.Oak.Id));
            var settings = Settings(m);
            var scan = new RoomSkirtingAnalyzer();
            scan.AnalyzeSkirting(m.UiDoc, settings);

            SkirtingAnalysisResult result = new SkirtingAnalyzer(m.Doc).Analyze(scan.TargetRooms, settings);

            Assert.Equal("80x12", result.ProfileName);
            Assert.Equal("Oak", result.MaterialName);
            Assert.Contains(result.Warnings, w => w.Contains("Store"));
            List<WallSweep> sweeps = m.Sweeps();
            // Sweeps go only on walls that have their own boundary segments: Bottom once, Right
            // and Top.
            Assert.Equal(new[] { m.Bottom.Id, m.Right.Id, m.Top.Id }, sweeps.Select(s => s.GetHostIds().Single()));
            foreach (WallSweep sweep in sweeps)
            {
                Assert.Equal(m.SweepType.Id, sweep.GetTypeId());
                WallSweepInfo info = sweep.GetWallSweepInfo();
                // The walls run clockwise and face out, so the room lies on their interior side.
                Assert.Equal(WallSide.Interior, info.WallSide);
                Assert.False(info.IsVertical);
                Assert.Equal(0.1, info.Distance);
                Assert.Equal(0.05, info.WallOffset);
            }

            // The gap and the segment without element id get room-neutral placeholder walls.
            List<Wall> placeholders = new FilteredElementCollector(m.Doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Where(w => w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).AsInteger() == 0).ToList();
            // The two placeholder walls are the only walls that do not bound rooms. They fill the
            // gap and the left segment without an id.
            Assert.Equal(2, placeholders.Count);
            Assert.Equal(5, result.WillBeCreated);
        }
    }
}
