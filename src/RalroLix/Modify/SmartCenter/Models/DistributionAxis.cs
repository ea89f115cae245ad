/*
 * Holds the line that centers are spaced along. ComputeDistributionAxis fills the origin,
 * direction, type and angle, and DistributeEvenly later writes TotalSpan, which the service reads
 * to decide whether to move anything.
 */
using Autodesk.Revit.DB;

namespace RalroLix.Modify.SmartCenter.Models
{
    /// <summary>
    /// Mô hình trục phân bố được tính từ tập hợp tâm orginal.
    /// Thuộc tính được giữ trong một đối tượng để tái sử dụng giữa các bước analyze/distribute.
    /// </summary>
    public class DistributionAxis
    {
        public DistributionAxisType AxisType { get; set; } = DistributionAxisType.Undetermined;

        public double AngleDegrees { get; set; }

        public XYZ Origin { get; set; } = XYZ.Zero;

        public XYZ Direction { get; set; } = XYZ.BasisX;

        public double TotalSpan { get; set; }
    }
}
