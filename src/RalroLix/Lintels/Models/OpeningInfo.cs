/*
 * What OpeningInfoBuilder learns about one door, window or wall opening: its host wall, the wall's
 * direction, normal and thickness, the level, the opening centre, width and head elevation (feet).
 */
using Autodesk.Revit.DB;

namespace RalroLix.Lintels.Models
{
    public class OpeningInfo
    {
        public Element OpeningElement { get; set; }
        /// <summary>The opening as a family instance (doors and windows); null for native wall openings.</summary>
        public FamilyInstance OpeningInstance => OpeningElement as FamilyInstance;
        public ElementId OpeningId { get; set; } = ElementId.InvalidElementId;
        public BuiltInCategory Category { get; set; } = BuiltInCategory.INVALID;
        public bool IsValid { get; set; }
        public string StatusMessage { get; set; } = string.Empty;

        public Wall HostWall { get; set; }
        public ElementId HostWallId { get; set; } = ElementId.InvalidElementId;
        public double WallThicknessFeet { get; set; }
        public XYZ WallDirection { get; set; }
        public XYZ WallNormal { get; set; }
        public Level Level { get; set; }

        public XYZ OpeningCenter { get; set; }
        public double OpeningWidthFeet { get; set; }
        public double HeadElevationFeet { get; set; }
    }
}
