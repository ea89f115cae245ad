/*
 * Plain data holders for exterior (facade) dimensioning: the settings passed in, the footprint,
 * facade segment and opening geometry built during analysis, and the result sent back. They mirror
 * the interior models: collection properties start as empty lists so code can add to them without
 * a null check, and the defaults are those of the exterior window.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace RalroLix.Dimensions.Exterior.Models
{
    /// <summary>
    /// Which walls an exterior run looks at: the walls shown in the active view, or the walls in
    /// the current selection.
    /// </summary>
    public enum ExteriorDimensionScope
    {
        ActiveView,
        SelectedElements
    }

    /// <summary>
    /// The four sides of a building footprint that dimension chains are placed on.
    /// </summary>
    public enum FacadeSide
    {
        North,
        South,
        East,
        West
    }

    /// <summary>
    /// DimensionSpacing is in the user's unit, like FirstOffsetValue, and goes through
    /// ConvertToFeet before use.
    /// </summary>
    public class ExteriorDimensionSettings : DimensionTools.DimensionUnitSettings
    {
        public ExteriorDimensionScope Scope { get; set; } = ExteriorDimensionScope.ActiveView;

        public bool OpeningDimensionsEnabled { get; set; } = true;

        public bool SegmentDimensionsEnabled { get; set; } = true;

        public bool GridDimensionsEnabled { get; set; } = true;

        public bool OverallDimensionsEnabled { get; set; } = true;

        public double DimensionSpacing { get; set; } = 500d;

        public bool IgnoreFinishLayers { get; set; } = true;

        public bool IncludeWallBreaksInOpeningsDimensions { get; set; }
    }

    /// <summary>
    /// Counts of an exterior analysis; the warnings, errors and log come from OperationResult.
    /// </summary>
    public class ExteriorAnalysisResult : DimensionTools.OperationResult
    {
        public int BuildingFootprints { get; set; }
        public int ExteriorSegments { get; set; }
        public int Openings { get; set; }
        public int RelevantGrids { get; set; }
        public int OpeningDimensionsPlanned { get; set; }
        public int GridDimensionsPlanned { get; set; }
        public int SegmentDimensionsPlanned { get; set; }
        public int OverallDimensionsPlanned { get; set; }
    }

    /// <summary>
    /// One group of connected exterior walls with its plan extents, its facade segments and the
    /// grids that cross it.
    /// </summary>
    public class BuildingFootprint
    {
        public int Index { get; set; }
        public List<Wall> AllWalls { get; set; } = new List<Wall>();
        public XYZ Center { get; set; }
        public XYZ MinExtent { get; set; }
        public XYZ MaxExtent { get; set; }
        public List<FacadeSegmentInfo> Segments { get; set; } = new List<FacadeSegmentInfo>();
        public List<Grid> RelevantGrids { get; set; } = new List<Grid>();
    }

    /// <summary>
    /// One straight facade edge of a footprint, from StartPoint to EndPoint along Direction,
    /// together with the walls that form it and the openings and grids found on it.
    /// </summary>
    public class FacadeSegmentInfo
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        public XYZ Direction { get; set; }
        public double Length { get; set; }
        public bool IsHorizontal { get; set; }
        public int FootprintIndex { get; set; }
        public List<Wall> AssociatedWalls { get; set; } = new List<Wall>();
        public List<FacadeOpeningInfo> Openings { get; set; } = new List<FacadeOpeningInfo>();
        public List<Grid> RelevantGrids { get; set; } = new List<Grid>();

        /// <summary>
        /// False for an empty list and also for a null one, because the setter allows null.
        /// </summary>
        public bool HasOpenings
        {
            get { return Openings != null && Openings.Count > 0; }
        }
    }

    /// <summary>
    /// One opening on a facade segment: its element, its host wall, its centre and its position,
    /// width and offsets measured along the segment from the segment start, in feet.
    /// </summary>
    public class FacadeOpeningInfo
    {
        public Element OpeningElement { get; set; }
        public ElementId OpeningId { get; set; }
        public string OpeningCategory { get; set; }
        public XYZ CenterPoint { get; set; }
        public double ProjectedPosition { get; set; }
        public double Width { get; set; }
        public double StartOffset { get; set; }
        public double EndOffset { get; set; }
        public Wall HostWall { get; set; }
    }
}
