/*
 * Tests SmartCenter's distribution maths and its service. DistributionMath.GetElementCenter gives
 * each element a centre. ComputeDistributionAxis fits an axis through those centres.
 * DistributeEvenly sorts the items along that axis, keeps the two outer items fixed, and gives
 * each inner item a target centre spaced evenly between them. A last test checks that
 * SmartCenterService throws without a licence and moves nothing.
 */
using Autodesk.Revit.DB;
using RalroLix.Modify.SmartCenter.Models;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Modify
{
    public class SmartCenterTests
    {
        /// <summary>
        /// Fills in the original centre once, in the given view, so axis fitting and spacing both
        /// work from the same point.
        /// </summary>
        private static SmartCenterItem Item(Element e, View view) =>
            new SmartCenterItem { Id = e.Id, Element = e, OriginalCenter = DistributionMath.GetElementCenter(e, view) };

        [Fact]
        public void SpacesInnerCentersEvenlyAlongFittedAxis_EndsStay()
        {
            var doc = new Document();
            View view = doc.AddElement(new View());
            // Centres from a bounding box, a location point and a location curve's midpoint.
            var boxed = doc.AddElement(new Element { BoundingBox = new BoundingBoxXYZ(new XYZ(0, 0, 0), new XYZ(2, 2, 2)) });
            // The location point gives (3, 1, 1), the bounding box gives (1, 1, 1), and the
            // curve's midpoint gives (10, 1, 1).
            var pointed = doc.AddElement(new Element { Location = new LocationPoint(new XYZ(3, 1, 1)) });
            var curved = doc.AddElement(new Element { Location = new LocationCurve(Line.CreateBound(new XYZ(8, 1, 1), new XYZ(12, 1, 1))) });
            // The items are given out of order, curve first, so the assertions also prove that
            // DistributeEvenly sorts them along the axis.
            var items = new[] { curved, boxed, pointed }.Select(e => Item(e, view)).ToList();

            DistributionAxis axis = DistributionMath.ComputeDistributionAxis(items.Select(i => i.OriginalCenter).ToList(), view);
            var sorted = DistributionMath.DistributeEvenly(items, axis);

            Assert.Equal(DistributionAxisType.Horizontal, axis.AxisType);
            // The span runs from the boxed centre at x 1 to the curve midpoint at x 10, which is
            // 9.
            Assert.Equal(9, axis.TotalSpan, 6);
            Assert.Equal(new[] { boxed.Id, pointed.Id, curved.Id }, sorted.Select(i => i.Id));
            Assert.True(sorted[0].IsFixed && sorted[2].IsFixed && !sorted[1].IsFixed);
            // The single inner item moves halfway between the fixed ends: (1 + 10) / 2 = 5.5, with
            // y and z left at 1.
            Assert.True(sorted[1].TargetCenter.IsAlmostEqualTo(new XYZ(5.5, 1, 1)));

            // A diagonal row keeps its fitted direction and moves the middle element along it.
            var diagonal = new[] { new XYZ(0, 0, 0), new XYZ(1, 1, 0), new XYZ(4, 4, 0) }
                .Select(p => new SmartCenterItem { OriginalCenter = p }).ToList();
            // The points lie on y = x, so the axis is 45 degrees. The ends (0, 0, 0) and (4, 4, 0)
            // stay put, and the middle goes halfway, to (2, 2, 0).
            DistributionAxis diagonalAxis = DistributionMath.ComputeDistributionAxis(diagonal.Select(i => i.OriginalCenter).ToList(), view);
            var spaced = DistributionMath.DistributeEvenly(diagonal, diagonalAxis);
            Assert.Equal(DistributionAxisType.Diagonal, diagonalAxis.AxisType);
            Assert.Equal(45, diagonalAxis.AngleDegrees, 6);
            Assert.True(spaced[1].TargetCenter.IsAlmostEqualTo(new XYZ(2, 2, 0)));

            // A row that falls as it runs (x up, z down) is fitted in 3D along its own slope.
            var sloped = new[] { new XYZ(0, 0, 4), new XYZ(1, 0, 3), new XYZ(4, 0, 0) }
                .Select(p => new SmartCenterItem { OriginalCenter = p }).ToList();
            // The ends (0, 0, 4) and (4, 0, 0) fix the slope. The middle point (1, 0, 3) is moved
            // to their midpoint, (2, 0, 2), changing z as well as x.
            DistributionAxis slopedAxis = DistributionMath.ComputeDistributionAxis(sloped.Select(i => i.OriginalCenter).ToList(), view);
            Assert.True(DistributionMath.DistributeEvenly(sloped, slopedAxis)[1].TargetCenter.IsAlmostEqualTo(new XYZ(2, 0, 2)));
        }

        [Fact]
        public void ServiceRefusesWithoutLicenceAndMovesNothing()
        {
            var doc = new Document();
            View view = doc.AddElement(new View());
            // The elements sit at x 0, 1 and 10, so the middle one is off-centre and any move
            // would show in its X.
            var ids = new[] { 0.0, 1.0, 10.0 }.Select(x => doc.AddElement(new Element { Location = new LocationPoint(new XYZ(x, 0, 0)) }).Id).ToList();
            var service = new SmartCenterService(doc, view);

            // Refusal comes as UnauthorizedAccessException, and the middle element is still at x 1
            // afterwards.
            Assert.Throws<UnauthorizedAccessException>(() => service.CenterElements(ids));
            Assert.Equal(1.0, ((LocationPoint)doc.GetElement(ids[1]).Location).Point.X);
        }
    }
}
