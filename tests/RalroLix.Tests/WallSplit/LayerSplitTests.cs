/*
 * Tests the layer-split tool against WallSplitModel's 235 mm wall type. Each test builds a
 * LayerSplitViewModel, then passes its BuildSettings and GetPreviewLayers straight to a
 * WallSplitHelper method, so the dialog's settings drive the helpers without the external event.
 * The checks cover planned against created wall counts per preset, new widths, types and offsets,
 * hiding or deleting the original, hosting the door on the core, view scope, join order and custom
 * groups. The last test instead runs the handler and checks that it refuses and resets the dialog.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Modules.WallSplit.LayerSplit.Models;
using RalroLix.Modules.WallSplit.LayerSplit.ViewModels;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.WallSplit
{
    /// <summary>
    /// The layer-split jobs run through LayerSplitExternalHandler, which refuses here (no licence):
    /// the tests call the helpers it calls, with the settings the dialog's view model builds.
    /// </summary>
    public class LayerSplitTests
    {
        /// <summary>
        /// The handler and ExternalEvent exist only because the view model's constructor needs
        /// them; no test raises the event. Scope defaults to the whole project.
        /// </summary>
        private static LayerSplitViewModel NewViewModel(WallSplitModel m, LayerPresetOption preset, SourceScope scope = SourceScope.EntireProject)
        {
            var handler = new LayerSplitExternalHandler();
            return new LayerSplitViewModel(ExternalEvent.Create(handler), handler, m.Doc) { Preset = preset, Scope = scope };
        }

        /// <summary>
        /// Converts feet back to millimetres, rounded to 0.1 mm so float error from the 1/304.8
        /// factor does not break equality; 200 * WallSplitModel.Mm gives back 200.0.
        /// </summary>
        private static double Mm(double feet) => Math.Round(feet / WallSplitModel.Mm, 1);

        /// <summary>
        /// Groups per preset for Ext 235 are 4 with every layer separate, 3 for finish/core/finish,
        /// 1 for the brick core and 2 for the two finish sides. Analysis counts the zero-thickness
        /// membrane as a planned wall, whereas the split below creates no wall for it.
        /// </summary>
        [Theory]
        [InlineData(LayerPresetOption.SplitEveryLayer, 4)]
        [InlineData(LayerPresetOption.FinishCoreFinish, 3)]
        [InlineData(LayerPresetOption.CoreOnly, 1)]
        [InlineData(LayerPresetOption.FinishOnly, 2)]
        public void AnalyzePlansOneWallPerGroupAndChangesNothing(LayerPresetOption preset, int groups)
        {
            var m = new WallSplitModel();
            m.AddWall(m.ExtType, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
            m.AddWall(m.ExtType, new XYZ(0, 10, 0), new XYZ(20, 10, 0));
            // The element count is taken first to prove that analysis adds or removes nothing.
            int elements = m.Doc.Elements.Count();
            var vm = NewViewModel(m, preset);

            LayerSplitResult result = WallSplitHelper.SplitCandidateWalls(m.Doc, m.UiDoc, vm.BuildSettings(), vm.GetPreviewLayers());
            // DisplayAnalyzeResult fills ResultText, which is checked at the end.
            vm.DisplayAnalyzeResult(result);

            Assert.Equal(2, result.TotalCandidateWalls);
            // Two walls times the group count, for example 2 × 3 = 6 for finish/core/finish.
            Assert.Equal(2 * groups, result.TotalGeneratedWalls);
            Assert.Equal(groups, result.TotalCreatedTypes);
            Assert.Equal(elements, m.Doc.Elements.Count());
            Assert.Contains($"planned walls: {2 * groups}", vm.ResultText);
        }

        /// <summary>
        /// Widths are in ascending order to match the sort at the comparison. Finish/core/finish
        /// gives the same widths as every-layer because the 0 mm membrane adds no thickness to the
        /// 20 mm plaster group.
        /// </summary>
        [Theory]
        [InlineData(LayerPresetOption.SplitEveryLayer, new double[] { 15, 20, 200 })]
        [InlineData(LayerPresetOption.FinishCoreFinish, new double[] { 15, 20, 200 })]
        [InlineData(LayerPresetOption.CoreOnly, new double[] { 200 })]
        [InlineData(LayerPresetOption.FinishOnly, new double[] { 15, 20 })]
        public void SplitMakesOneWallPerGroupWithItsOwnTypeAndHidesOriginal(LayerPresetOption preset, double[] widthsMm)
        {
            var m = new WallSplitModel();
            Wall original = m.AddWall(m.ExtType, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
            var vm = NewViewModel(m, preset);
            vm.OriginalWallAction = OriginalWallOption.HideOriginal;

            LayerSplitResult result = WallSplitHelper.SplitWallsInTransaction(m.Doc, m.UiDoc, vm.BuildSettings(), vm.GetPreviewLayers());

            Assert.Empty(result.Errors);
            // The original is excluded because hiding keeps it in the document.
            List<Wall> created = m.Walls().Where(w => w.Id != original.Id).ToList();
            Assert.Equal(widthsMm, created.Select(w => Mm(w.Width)).OrderBy(w => w));
            // Each new wall gets a type of its own, never the original's.
            Assert.All(created, w => Assert.NotEqual(m.ExtType.Id, w.WallType.Id));
            Assert.Equal(widthsMm.Length, result.TotalGeneratedWalls);
            Assert.True(original.IsValidObject);
            // Hiding acts only on m.View; the element stays valid.
            Assert.True(original.IsHidden(m.View));
            // Every layer on its own: the zero-thickness membrane gets no wall, and a warning says so.
            Assert.Equal(preset == LayerPresetOption.SplitEveryLayer ? 1 : 0, result.Warnings.Count);
        }

        /// <summary>
        /// Here the original is deleted. Its door goes with it and a new door with the same symbol
        /// is hosted on the brick core.
        /// </summary>
        [Fact]
        public void SplitDeletesOriginalPlacesLayersAtTheirOffsetsAndMovesTheDoorToTheCore()
        {
            var m = new WallSplitModel();
            Wall original = m.AddWall(m.ExtType, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
            // The original's top is constrained to Level 1, and every new wall must carry that
            // constraint over.
            original.SetParameter(BuiltInParameter.WALL_HEIGHT_TYPE, m.Level1.Id);
            FamilyInstance door = m.AddDoor(original, new XYZ(5, 0, 0));
            var vm = NewViewModel(m, LayerPresetOption.FinishCoreFinish);
            vm.OriginalWallAction = OriginalWallOption.DeleteOriginal;

            LayerSplitResult result = WallSplitHelper.SplitWallsInTransaction(m.Doc, m.UiDoc, vm.BuildSettings(), vm.GetPreviewLayers());

            Assert.Empty(result.Errors);
            Assert.False(original.IsValidObject);
            Assert.False(door.IsValidObject);
            List<Wall> created = m.Walls();
            Assert.Equal(3, created.Count);
            // Centreline wall 235 mm wide, exterior (+Y) first: plaster + membrane, brick, gypsum.
            var yByWidth = created.ToDictionary(w => Mm(w.Width), w => Mm(((LocationCurve)w.Location).Curve.GetEndPoint(0).Y));
            // The half width is 235 / 2 = 117.5 mm. The exterior group (20 + 0) is centred at
            // 117.5 − 10 = 107.5. The brick is centred at 117.5 − 20 − 100 = −2.5. The gypsum is
            // centred at −117.5 + 7.5 = −110.
            Assert.Equal(107.5, yByWidth[20]);
            Assert.Equal(-2.5, yByWidth[200]);
            Assert.Equal(-110, yByWidth[15]);
            Assert.All(created, w => Assert.Equal(m.Level1.Id, w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId()));

            Wall core = created.Single(w => Mm(w.Width) == 200);
            // FindInserts returns openings and shared embedded inserts but not shadows or embedded
            // walls; exactly one door must be hosted on the core.
            FamilyInstance moved = core.FindInserts(true, false, false, true).Select(id => m.Doc.GetElement(id)).OfType<FamilyInstance>().Single();
            Assert.Same(m.DoorSymbol, moved.Symbol);
            // The door keeps its x = 5 ft position along the wall, to six decimal places.
            Assert.Equal(5, ((LocationPoint)moved.Location).Point.X, 6);
            // The core is left joined to the 20 mm exterior layer wall.
            Assert.True(JoinGeometryUtils.AreElementsJoined(m.Doc, core, created.Single(w => Mm(w.Width) == 20)));
        }

        [Fact]
        public void ActiveViewScopeSplitsOnlyWallsShownInTheView()
        {
            var m = new WallSplitModel();
            Wall shown = m.AddWall(m.ExtType, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
            Wall hidden = m.AddWall(m.ExtType, new XYZ(0, 10, 0), new XYZ(20, 10, 0));
            // Hiding the second wall in the active view is what keeps it out of the ActiveView
            // scope.
            m.View.HideElements(new List<ElementId> { hidden.Id });
            var vm = NewViewModel(m, LayerPresetOption.CoreOnly, SourceScope.ActiveView);

            LayerSplitResult result = WallSplitHelper.SplitWallsInTransaction(m.Doc, m.UiDoc, vm.BuildSettings(), vm.GetPreviewLayers());

            Assert.Equal(1, result.TotalCandidateWalls);
            // The default original-wall action is not set here; with it, the shown wall is removed
            // and the hidden one is untouched.
            Assert.False(shown.IsValidObject);
            Assert.True(hidden.IsValidObject);
        }

        [Fact]
        public void JoinByPriorityJoinsTouchingWallsWithTheStructuralOneCutting()
        {
            var m = new WallSplitModel();
            // A single-layer 15 mm Finish2 type, so the finish wall holds no structural layer.
            WallType lining = m.AddWallType("Lining 15", new CompoundStructureLayer(15 * WallSplitModel.Mm, MaterialFunctionAssignment.Finish2, ElementId.InvalidElementId));
            Wall structural = m.AddWall(m.ExtType, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
            // This wall starts where the structural wall ends at (20, 0), so the two touch. The
            // far wall lies well away from both.
            Wall finish = m.AddWall(lining, new XYZ(20, 0, 0), new XYZ(20, 15, 0));
            Wall far = m.AddWall(lining, new XYZ(100, 100, 0), new XYZ(120, 100, 0));
            // The walls are already joined beforehand; after the call, the structural wall must be
            // the cutting one.
            JoinGeometryUtils.JoinGeometry(m.Doc, finish, structural);
            var vm = NewViewModel(m, LayerPresetOption.FinishCoreFinish);

            // Joining uses only the settings, not the preview layers.
            LayerSplitResult result = WallSplitHelper.JoinIntersectingWalls(m.Doc, m.UiDoc, vm.BuildSettings());

            Assert.Empty(result.Errors);
            Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(m.Doc, structural, finish));
            // No join is created for a wall that touches neither of the others.
            Assert.False(JoinGeometryUtils.AreElementsJoined(m.Doc, far, structural));
            Assert.False(JoinGeometryUtils.AreElementsJoined(m.Doc, far, finish));
        }

        [Fact]
        public void GroupsFromTheEditorMakeOneWallTypePerGroupWithTheCustomPreset()
        {
            var m = new WallSplitModel();
            Wall original = m.AddWall(m.ExtType, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
            var vm = NewViewModel(m, LayerPresetOption.Custom);
            // The editor starts from the same preview layers that the split reads.
            var editor = new LayerGroupEditorViewModel(vm.GetPreviewLayers());

            editor.AutoGroupCommand.Execute(null);
            // CustomGroups must be set before BuildSettings so the editor's groups travel in the
            // settings.
            vm.CustomGroups = editor.GetResultGroups();
            LayerSplitResult result = WallSplitHelper.SplitWallsInTransaction(m.Doc, m.UiDoc, vm.BuildSettings(), vm.GetPreviewLayers());

            Assert.Contains("Wall 3: Interior Finish", editor.LivePreviewText);
            Assert.Equal(3, result.TotalCreatedTypes);
            // Types are named "Split_" followed by the group name; Single fails if a prefix
            // matches zero types or more than one.
            WallType TypeFor(string group) => new FilteredElementCollector(m.Doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Single(t => t.Name.StartsWith("Split_" + group));
            // Renders each layer as Function:width in mm, in structure order.
            string Layers(WallType t) => string.Join(" ", t.GetCompoundStructure().GetLayers().Select(l => $"{l.Function}:{Mm(l.Width)}"));
            // The membrane stays in the exterior group with the plaster.
            Assert.Equal("Finish1:20 Membrane:0", Layers(TypeFor("Exterior Finish")));
            Assert.Equal("Structure:200", Layers(TypeFor("Core Structure")));
            Assert.Equal("Finish2:15", Layers(TypeFor("Interior Finish")));
            // The custom preset only makes the types: the wall stays as it was.
            Assert.Equal(0, result.TotalGeneratedWalls);
            Assert.Equal(new[] { original.Id }, m.Walls().Select(w => w.Id));
        }

        [Fact]
        public void HandlerRefusesWithoutLicenceAndReleasesTheDialog()
        {
            var m = new WallSplitModel();
            Wall original = m.AddWall(m.ExtType, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
            var handler = new LayerSplitExternalHandler();
            // The preset is left at its default, because the handler refuses before any preset
            // matters.
            var vm = new LayerSplitViewModel(ExternalEvent.Create(handler), handler, m.Doc) { Scope = SourceScope.EntireProject };

            // The command prepares the handler; Execute is then called directly on the model's
            // UIApplication, as the event would do.
            vm.SplitCommand.Execute(null);
            handler.Execute(m.UiApp);

            // After refusing, the handler returns its action to Non and clears the view model's
            // busy flag, so the dialog can be used again.
            Assert.Equal(HandlerAction.Non, handler.Action);
            Assert.False(vm.IsProcessing);
            // Only the original wall remains, unchanged.
            Assert.Equal(new[] { original.Id }, m.Walls().Select(w => w.Id));
        }
    }
}
