using Autodesk.Revit.DB;
using DimensionTools;
using RalroLix.Dimensions.Exterior.Models;
using Xunit;

namespace RalroLix.Tests.Dimensions
{
    /// <summary>
    /// Exterior (facade) dimensions, run at the services the licence-gated handler calls. The model:
    /// a 20 x 12 ft rectangle of 0.5 ft walls with a door in the south wall, a window in the north
    /// wall, and two grids crossing the building (x = 10 and y = 6).
    /// </summary>
    public class ExteriorDimensionTests
    {
        private static (DimensionModel Model, Wall[] Walls, FamilyInstance Door) Building()
        {
            var m = new DimensionModel();
            Wall[] walls = m.Rectangle(0, 0, 20, 12);
            FamilyInstance door = m.Door(walls[0], 6);
            m.Window(walls[2], 10);
            Grid.Create(m.Doc, Line.CreateBound(new XYZ(10, -5, 0), new XYZ(10, 17, 0)));
            Grid.Create(m.Doc, Line.CreateBound(new XYZ(-5, 6, 0), new XYZ(25, 6, 0)));
            return (m, walls, door);
        }

        private static List<Line> DimensionLines(DimensionModel m) =>
            new FilteredElementCollector(m.Doc, m.View.Id).OfClass(typeof(Dimension)).Cast<Dimension>().Select(d => (Line)d.Curve).ToList();

        [Fact]
        public void AnalysisFindsFootprintFacadesOpeningsAndGridsWithoutChangingTheModel()
        {
            var (m, _, _) = Building();

            ExteriorAnalysisResult result = ExteriorDimensionService.AnalyzeExterior(m.Doc, null, new ExteriorDimensionSettings());

            Assert.True(result.Success);
            Assert.Equal(1, result.BuildingFootprints);
            Assert.Equal(4, result.ExteriorSegments);
            Assert.Equal(2, result.Openings);
            Assert.Equal(2, result.RelevantGrids);
            Assert.Equal(2, result.OpeningDimensionsPlanned);   // south and north facades
            Assert.Equal(4, result.GridDimensionsPlanned);
            Assert.Equal(4, result.OverallDimensionsPlanned);
            Assert.Empty(DimensionLines(m));
        }

        [Fact]
        public void TwoBuildingsSideBySideKeepTheFacadesThatFaceEachOther()
        {
            var m = new DimensionModel();
            m.Rectangle(0, 0, 20, 12);
            m.Rectangle(30, 0, 50, 12);

            ExteriorAnalysisResult result = ExteriorDimensionService.AnalyzeExterior(m.Doc, null, new ExteriorDimensionSettings());

            Assert.Equal((2, 8), (result.BuildingFootprints, result.ExteriorSegments));
        }

        [Fact]
        public void CreateStacksFacadeChainsOutsideTheWallsAndShiftsOverlappingOnes()
        {
            var (m, walls, door) = Building();
            var settings = new ExteriorDimensionSettings();

            ExteriorAnalysisResult result = ExteriorDimensionService.CreateDimensions(m.Doc, null, settings);

            Assert.Empty(result.Errors);
            var dims = new FilteredElementCollector(m.Doc, m.View.Id).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
            Assert.Equal(10, dims.Count);

            // South facade: openings chain (wall faces and both door jambs), grid chain, overall,
            // stacked outward from the wall face at the first offset and then one spacing apart.
            Dimension openings = dims.Single(d => d.References.Cast<Reference>().Any(r => r.ElementId == door.Id));
            Assert.Equal(new[] { walls[3].Id, door.Id, door.Id, walls[1].Id }, openings.References.Cast<Reference>().Select(r => r.ElementId));
            double first = settings.ConvertToFeet(settings.FirstOffsetValue), spacing = settings.ConvertToFeet(settings.DimensionSpacing);
            var south = DimensionLines(m).Where(l => Math.Abs(l.Direction.Y) < 1e-9 && l.GetEndPoint(0).Y < 0).Select(l => l.GetEndPoint(0).Y).OrderByDescending(y => y);
            Assert.Equal(new[] { -0.25 - first, -0.25 - first - spacing, -0.25 - first - 2 * spacing }.Select(y => Math.Round(y, 6)), south.Select(y => Math.Round(y, 6)));

            // Run again without the duplicate check: the new strings are moved off the old ones.
            settings.AvoidDuplicateDimensions = false;
            ExteriorDimensionService.CreateDimensions(m.Doc, null, settings);
            List<Line> lines = DimensionLines(m);
            Assert.Equal(20, lines.Count);
            DimensionModel.AssertNoneOverlap(lines);
            Assert.All(lines, l => Assert.True(l.GetEndPoint(0).Y < -0.25 || l.GetEndPoint(0).Y > 12.25 || l.GetEndPoint(0).X < -0.25 || l.GetEndPoint(0).X > 20.25));
        }
    }
}
