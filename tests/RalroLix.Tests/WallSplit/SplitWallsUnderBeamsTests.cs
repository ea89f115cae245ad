/*
 * Splits one wall under a crossing beam and checks the result. A 20 ft long, 10 ft high wall with
 * a door at x = 3 is cut at the beam's plan extent into three spans. The middle span is lowered
 * below the beam's underside by the clearance and joined to the beam, while the door moves to the
 * first span.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalroLix.Modify.SplitWalls.Models;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.WallSplit
{
    public class SplitWallsUnderBeamsTests
    {
        [Fact]
        public void WallIsCutAtTheBeamAndTheSpanUnderItLoweredToTheSoffitMinusClearance()
        {
            var m = new WallSplitModel();
            Wall wall = m.AddWall(m.ExtType, new XYZ(0, 0, 0), new XYZ(20, 0, 0));
            FamilyInstance door = m.AddDoor(wall, new XYZ(3, 0, 0));
            // A 1 ft deep beam crossing the wall at x = 10, underside at 8 ft.
            var beam = m.Doc.AddElement(new FamilyInstance
            {
                Location = new LocationCurve(Line.CreateBound(new XYZ(10, -5, 8.5), new XYZ(10, 5, 8.5))),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(9.5, -5, 8), Max = new XYZ(10.5, 5, 9) },
                StructuralType = StructuralType.Beam
            });
            // The category marks the instance as structural framing alongside its Beam structural
            // type.
            beam.SetCategory(BuiltInCategory.OST_StructuralFraming);
            // Parameter "h" is set to 1.0, the same as the box's height from 8 to 9 ft.
            beam.SetParameter("h", 1.0);
            // Segments shorter than 0.5 ft are not kept; the clearance of 0.1 ft is taken off the
            // beam underside.
            var options = new SplitWallsOptions { MinSegmentLengthFeet = 0.5, ClearanceFeet = 0.1 };

            // The processor works on the given list only.
            SplitWallsResult result = new SplitWallsProcessor(m.Doc, options).SplitWalls(new List<Wall> { wall });

            Assert.True(result.Success);
            Assert.Equal(1, result.WallsSplit);
            Assert.Equal(3, result.TotalSegmentsCreated);
            Assert.False(wall.IsValidObject);
            Assert.False(door.IsValidObject);
            List<Wall> spans = m.Walls().OrderBy(w => ((LocationCurve)w.Location).Curve.GetEndPoint(0).X).ToList();
            // The cuts fall at the beam box's x limits of 9.5 and 10.5, so the spans start at 0,
            // 9.5 and 10.5.
            Assert.Equal(new[] { 0.0, 9.5, 10.5 }, spans.Select(w => Math.Round(((LocationCurve)w.Location).Curve.GetEndPoint(0).X, 6)));
            // The middle span is 8 − 0.1 = 7.9 ft high; the outer spans keep the original 10 ft.
            Assert.Equal(new[] { 10.0, 7.9, 10.0 }, spans.Select(w => Math.Round(w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 6)));
            Assert.True(JoinGeometryUtils.AreElementsJoined(m.Doc, spans[1], beam));
            // The door at x = 3 falls within the first span and is the only insert found there.
            Assert.Single(spans[0].FindInserts(true, false, false, true));
        }
    }
}
