/*
 * One span of a wall between breakpoints, with the top it will get: the soffit minus clearance
 * under a beam, the original top elsewhere.
 */
using Autodesk.Revit.DB;

namespace RalroLix.Modify.SplitWalls.Models
{
    public class WallSegmentPlan
    {
        public double StartDistance { get; set; }
        public double EndDistance { get; set; }
        public double TargetSoffitZ { get; set; }
        /// <summary>Top offset from the top level, or unconnected height when the wall has none.</summary>
        public double TargetTopOffset { get; set; }
        public bool IsUnderBeam { get; set; }
        public bool IsFromLink { get; set; }
        public Element OverheadElement { get; set; }
    }
}
