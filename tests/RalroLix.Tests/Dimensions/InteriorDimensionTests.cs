using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DimensionTools;
using RalroLix.Dimensions.Interior.Models;
using Resources2;
using Xunit;

namespace RalroLix.Tests.Dimensions
{
    /// <summary>
    /// Interior (room) dimensions, run at the services the licence-gated handler calls. The model:
    /// a 20 x 12 ft rectangle of 0.5 ft walls, a door in the bottom wall, a window (sill 3 ft, head
    /// 7 ft) in the top wall, and the room inside them.
    /// </summary>
    public class InteriorDimensionTests
    {
        private static (DimensionModel Model, Wall[] Walls, FamilyInstance Door) RoomWithDoorAndWindow()
        {
            var m = new DimensionModel();
            Wall[] walls = m.Rectangle(0, 0, 20, 12);
            FamilyInstance door = m.Door(walls[0], 6);
            m.Window(walls[2], 10);
            m.Room(0, 0, 20, 12, walls);
            return (m, walls, door);
        }

        private static List<Dimension> Dimensions(DimensionModel m) =>
            new FilteredElementCollector(m.Doc, m.View.Id).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();

        [Fact]
        public void AnalysisCountsRoomBoundariesOpeningsAndPlannedDimensionsWithoutChangingTheModel()
        {
            var (m, _, _) = RoomWithDoorAndWindow();
            // A placed but unenclosed room has no boundary and no area: it is left out.
            m.Doc.AddElement(new Room { Name = "Unplaced", LevelId = m.Level.Id, Location = new LocationPoint(new XYZ(40, 40, 0)) });

            InteriorAnalysisResult result = DimensionAnalyzer.AnalyzeInterior(m.Doc, null, new InteriorDimensionSettings());

            Assert.True(result.Success);
            Assert.Equal(1, result.RoomsFound);
            Assert.Equal(4, result.BoundariesFound);
            // The window counts too: openings are filtered by the view's cut plane (4 ft), which
            // cuts a window from 3 to 7 ft.
            Assert.Equal(2, result.OpeningsFound);
            Assert.Equal(4, result.TotalDimensionsPlanned);     // one overall string per side
            Assert.Equal(2, result.DetailedDimensionsPlanned);  // the two sides with an opening
            Assert.Empty(Dimensions(m));
        }

        [Fact]
        public void AnalysisWithOnlyAnUnenclosedRoomWarnsAndFindsNothing()
        {
            var m = new DimensionModel();
            m.Doc.AddElement(new Room { Name = "Unplaced", LevelId = m.Level.Id, Location = new LocationPoint(XYZ.Zero) });

            InteriorAnalysisResult result = DimensionAnalyzer.AnalyzeInterior(m.Doc, null, new InteriorDimensionSettings());

            Assert.Equal(0, result.RoomsFound);
            Assert.Contains(Messages.kgr(), result.Warnings);
        }

        [Fact]
        public void CreatePlacesDimensionsInsideTheRoomOnThePlannedReferencesSkippingOrShiftingRepeats()
        {
            var (m, walls, door) = RoomWithDoorAndWindow();
            var settings = new InteriorDimensionSettings();

            InteriorAnalysisResult result = DimensionAnalyzer.CreateDimensions(m.Doc, null, settings);

            Assert.Empty(result.Errors);
            List<Dimension> dims = Dimensions(m);
            Assert.Equal(6, dims.Count);
            Assert.All(dims, d => Assert.Equal(m.DimensionType.Id, d.GetTypeId()));

            // The bottom side's chain runs from the left wall's room face over the door's jamb
            // reference(s) to the right wall's room face, one first offset (300 mm) inside the room.
            Dimension chain = dims.Single(d => d.References.Cast<Reference>().Any(r => r.ElementId == door.Id));
            List<Reference> refs = chain.References.Cast<Reference>().ToList();
            Assert.Equal(walls[3].Id, refs.First().ElementId);
            Assert.Equal(walls[1].Id, refs.Last().ElementId);
            Assert.True(refs.Count >= 3);
            Assert.All(refs.Skip(1).Take(refs.Count - 2), r => Assert.Equal(door.Id, r.ElementId));
            var faceX = new[] { refs.First(), refs.Last() }
                .Select(r => ((PlanarFace)m.Doc.GetElement(r).GetGeometryObjectFromReference(r)).Origin.X);
            Assert.Equal(new[] { 0.25, 19.75 }, faceX.Select(x => Math.Round(x, 6)));
            Assert.Equal(0.25 + settings.ConvertToFeet(settings.FirstOffsetValue), chain.Curve.GetEndPoint(0).Y, 6);

            // A second run finds every string already there and changes nothing.
            InteriorAnalysisResult again = DimensionAnalyzer.CreateDimensions(m.Doc, null, settings);
            Assert.Contains(Messages.kgw(), again.Warnings);
            Assert.Equal(6, Dimensions(m).Count);

            // Without the duplicate check the new strings are moved off the old ones, into the room.
            settings.AvoidDuplicateDimensions = false;
            DimensionAnalyzer.CreateDimensions(m.Doc, null, settings);
            dims = Dimensions(m);
            Assert.Equal(12, dims.Count);
            DimensionModel.AssertNoneOverlap(dims.Select(d => (Line)d.Curve).ToList());

            // Every line runs along its side, inside the room.
            foreach (Dimension d in dims)
            {
                XYZ a = d.Curve.GetEndPoint(0), b = d.Curve.GetEndPoint(1);
                bool horizontal = Math.Abs(a.Y - b.Y) < 1e-9;
                Assert.True(horizontal || Math.Abs(a.X - b.X) < 1e-9);
                double across = horizontal ? a.Y : a.X;
                Assert.InRange(across, 0.25, horizontal ? 11.75 : 19.75);
            }
        }
    }
}
