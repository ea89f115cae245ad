using Autodesk.Revit.DB;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    /// <summary>
    /// Represents a grouped wall line segment with its layer configuration
    /// Used during group-by-group splitting to track which source contributes to this group
    /// </summary>
    public class WallSplitPlacement
    {
        /// <summary>
        /// LayerGroup this line belongs to
        /// </summary>
        public LayerGroup Group { get; set; }

        /// <summary>
        /// Original curve offset for this group
        /// </summary>
        public Curve OffsetCurve { get; set; }

        /// <summary>
        /// Distance from reference curve to this group in feet
        /// </summary>
        public double OffsetDistanceFeet { get; set; }

        /// <summary>
        /// LocationLine used for wall creation
        /// </summary>
        public WallLocationLine LocationLine { get; set; }

        /// <summary>
        /// Source wall ID this group was derived from
        /// </summary>
        public ElementId SourceWallId { get; set; }

        /// <summary>
        /// Which side of the wall (for outward offset) this group is on
        /// </summary>
        public LayerSide Side { get; set; }
    }
}
