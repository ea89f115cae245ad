/*
 * Tests copying one view's crop settings onto other views, using an in-memory Document that each
 * test builds itself. CropHelpers.CollectViewCropItems chooses which views are offered as targets.
 * CopyCropCommand.ApplyCrop then writes the crop to each chosen target and counts successes,
 * failures and warnings. The first test covers the crop box, its flags and the annotation crop,
 * and a section whose scope box blocks the copy. The second covers a sketched crop shape and a
 * target that cannot take a shape.
 */
using Autodesk.Revit.DB;
using RalroLix.Modify.CopyCrop.Commands;
using RalroLix.Modify.CopyCrop.Models;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Modify
{
    public class CopyCropTests
    {
        /// <summary>
        /// Builds a view whose crop box active and visible flags both follow cropActive. It also
        /// registers the three parameters the crop code reads: region visibility as 1 or 0, the
        /// scope box id starting as the invalid id, and the annotation crop flag. This lets
        /// get_Parameter find them on every test view.
        /// </summary>
        private static View AddView(Document doc, string name, ViewType type, XYZ origin, bool cropActive = false, int annotationCrop = 0)
        {
            View view = doc.AddElement(new View { Name = name, ViewType = type, Origin = origin, CropBoxActive = cropActive, CropBoxVisible = cropActive });
            view.AddParameter(BuiltInParameter.VIEWER_CROP_REGION_VISIBLE, StorageType.Integer, cropActive ? 1 : 0);
            view.AddParameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP, StorageType.ElementId, ElementId.InvalidElementId);
            view.AddParameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, StorageType.Integer, annotationCrop);
            return view;
        }

        [Fact]
        public void CopiesCropBoxFlagsAndAnnotationCropToTargets_ReportsScopeBoxTarget()
        {
            var doc = new Document();
            View source = AddView(doc, "Level 1", ViewType.FloorPlan, XYZ.Zero, cropActive: true, annotationCrop: 1);
            // In its own frame the box spans 0..40 by 0..30, and it is shifted by (10, 5, 0). In
            // model terms it covers x 10..50 and y 5..35, which is what the target plan's Min and
            // Max must match below.
            source.CropBox = new BoundingBoxXYZ(new XYZ(0, 0, -1), new XYZ(40, 30, 1)) { Transform = Transform.CreateTranslation(new XYZ(10, 5, 0)) };
            source.GetCropRegionShapeManager().LeftAnnotationCropOffset = 0.5;
            View plan = AddView(doc, "Level 2", ViewType.FloorPlan, new XYZ(0, 0, 12));
            View section = AddView(doc, "Section A", ViewType.Section, XYZ.Zero);
            Parameter scopeBox = section.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
            // Gives the section a scope box and locks the parameter, so CollectViewCropItems marks
            // the section HasScopeBox and ApplyCrop fails on it.
            scopeBox.RawValue = doc.AddElement(new Element { Name = "Box 1" }).Id;
            scopeBox.IsReadOnly = true;
            // The template and the 3D view are left out of the collected items, which hold only
            // the three named views.
            doc.AddElement(new View { Name = "Template", ViewType = ViewType.FloorPlan, IsTemplate = true });
            doc.AddElement(new View { Name = "3D", ViewType = ViewType.ThreeD });

            var items = CropHelpers.CollectViewCropItems(doc, source);
            Assert.Equal(new[] { "Level 1", "Level 2", "Section A" }, items.Select(i => i.ViewName));
            Assert.True(items.Single(i => i.ViewName == "Section A").HasScopeBox);

            // The section is reported as the one failure with a single warning naming it, and the
            // plan is the one success.
            CopyCropResult result = CopyCropCommand.ApplyCrop(doc, source.Id, new[] { plan.Id, section.Id }, new CopyCropOptions());

            Assert.Equal(1, result.SuccessCount);
            Assert.Equal(1, result.FailureCount);
            Assert.Contains("Section A", Assert.Single(result.Warnings));
            Assert.True(plan.CropBoxActive);
            Assert.True(plan.CropBoxVisible);
            // The source box's z range of -1..1 arrives on the target as -100..100, while x and y
            // keep the translated extents.
            Assert.True(plan.CropBox.Min.IsAlmostEqualTo(new XYZ(10, 5, -100)));
            Assert.True(plan.CropBox.Max.IsAlmostEqualTo(new XYZ(50, 35, 100)));
            Assert.Equal(1, plan.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE).AsInteger());
            Assert.Equal(0.5, plan.GetCropRegionShapeManager().LeftAnnotationCropOffset);
            // The failed section keeps its crop inactive.
            Assert.False(section.CropBoxActive);
        }

        [Fact]
        public void CopiesSketchedShapeOntoParallelPlan_FitsRectangleWhereNoShapeAllowed()
        {
            var doc = new Document();
            View source = AddView(doc, "Level 1", ViewType.FloorPlan, XYZ.Zero, cropActive: true);
            source.CropBox = new BoundingBoxXYZ(new XYZ(0, 0, -1), new XYZ(20, 10, 1));
            // Five corners make an L-like outline. Each corner joins the next, and the modulo
            // wraps the last corner back to the first, so the loop closes with five lines.
            var corners = new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0), new XYZ(20, 10, 0), new XYZ(10, 10, 0), new XYZ(0, 5, 0) };
            source.GetCropRegionShapeManager().SetCropShape(CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % corners.Length])).ToList()));
            View upper = AddView(doc, "Level 2", ViewType.FloorPlan, new XYZ(0, 0, 12));
            View noShape = AddView(doc, "Level 3", ViewType.FloorPlan, new XYZ(0, 0, 24));
            // This target refuses shapes, so it must fall back to a plain rectangle.
            noShape.GetCropRegionShapeManager().CanHaveShape = false;

            CopyCropResult result = CopyCropCommand.ApplyCrop(doc, source.Id, new[] { upper.Id, noShape.Id }, new CopyCropOptions());

            Assert.Equal(2, result.SuccessCount);
            CurveLoop copied = Assert.Single(upper.GetCropRegionShapeManager().GetCropShape());
            Assert.Equal(5, copied.Count());
            // Every copied edge starts at z 12, the upper plan's origin height, rather than at the
            // source's z 0.
            Assert.All(copied, c => Assert.Equal(12, c.GetEndPoint(0).Z, 6));
            Assert.False(noShape.GetCropRegionShapeManager().ShapeSet);
            // With no shape set, the box still takes the source's 20 by 10 rectangle, and its top
            // reaches z 100.
            Assert.True(noShape.CropBox.Max.IsAlmostEqualTo(new XYZ(20, 10, 100)));
        }
    }
}
