// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Each view keeps one crop-region shape manager: the sketched crop loop (if any), whether the view
// may take a sketch or an annotation crop, and the four annotation-crop offsets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private ViewCropRegionShapeManager _cropRegionShapeManager;

        public ViewCropRegionShapeManager GetCropRegionShapeManager() =>
            _cropRegionShapeManager ??= new ViewCropRegionShapeManager(this);
    }

    public partial class ViewCropRegionShapeManager
    {
        private readonly View _view;
        private CurveLoop _shape;

        public ViewCropRegionShapeManager(View view) { _view = view; }

        /// <summary>Whether the view may take a sketched crop (set by whoever builds the model).</summary>
        public bool CanHaveShape { get; set; } = true;
        public bool CanHaveAnnotationCrop { get; set; } = true;
        public bool ShapeSet => _shape != null;

        public double LeftAnnotationCropOffset { get; set; }
        public double RightAnnotationCropOffset { get; set; }
        public double TopAnnotationCropOffset { get; set; }
        public double BottomAnnotationCropOffset { get; set; }

        public IList<CurveLoop> GetCropShape() =>
            _shape == null ? new List<CurveLoop>() : new List<CurveLoop> { CurveLoop.CreateViaCopy(_shape) };

        /// <summary>As in Revit: one closed loop of straight lines in a plane parallel to the view plane.</summary>
        public bool IsCropRegionShapeValid(CurveLoop boundary)
        {
            if (boundary == null || boundary.IsOpen() || !boundary.Any() || boundary.Any(c => !(c is Line))) return false;
            XYZ normal = _view.ViewDirection;
            double level = boundary.First().GetEndPoint(0).DotProduct(normal);
            return boundary.All(c => Math.Abs(c.GetEndPoint(0).DotProduct(normal) - level) < 1e-9
                                  && Math.Abs(c.GetEndPoint(1).DotProduct(normal) - level) < 1e-9);
        }

        public void SetCropShape(CurveLoop boundary)
        {
            if (!CanHaveShape || !IsCropRegionShapeValid(boundary))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundary is not a valid crop region shape for this view.");
            _shape = CurveLoop.CreateViaCopy(boundary);
        }

        public void RemoveCropRegionShape() => _shape = null;
    }
}
