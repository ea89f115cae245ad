/*
 * These are plain data holders for interior dimensioning: the settings passed in, the boundary and
 * side geometry built during analysis, and the result sent back. Collection properties start as
 * empty lists so code can add to them without a null check. The computed flags also accept a
 * collection that was set to null. InteriorAnalysisResult adds counters to OperationResult, whose
 * AddError, AddWarning, Warnings, LogMessages and WarningCount are used by the analyzer.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace RalroLix.Dimensions.Interior.Models {
    /// <summary>
    /// Which rooms an interior run dimensions: the selected rooms, or the rooms of the active
    /// view.
    /// </summary>
    public enum InteriorDimensionScope {
        SelectedRooms,
        ActiveViewRooms,
        AllRoomsInView
    }

    /// <summary>
    /// These counters default to zero, and nothing in DimensionAnalyzer assigns them.
    /// </summary>
    public class InteriorAnalysisResult : DimensionTools.OperationResult {
        public int RoomsFound {
            get;
            set;
        }
        public int BoundariesFound {
            get;
            set;
        }
        public int OpeningsFound {
            get;
            set;
        }
        public int TotalDimensionsPlanned {
            get;
            set;
        }
        public int DetailedDimensionsPlanned {
            get;
            set;
        }

        public InteriorAnalysisResult() {
        }
    }

    /// <summary>
    /// By default the settings use the rooms of the active view, enable both total and detailed
    /// strings, and ignore finish layers. Scope drives CollectRooms. IgnoreFinishLayers set to true
    /// makes CreateDimensions hide qualifying walls while the analysis runs.
    /// </summary>
    public class InteriorDimensionSettings : DimensionTools.DimensionUnitSettings {
        public InteriorDimensionScope Scope {
            get;
            set;
        } = InteriorDimensionScope.ActiveViewRooms;

        public bool TotalDimensionsEnabled {
            get;
            set;
        } = true;

        public bool DetailedDimensionsEnabled {
            get;
            set;
        } = true;

        /// <summary>
        /// TotalDetailedSpacing and MaxColumnProtrusion are plain numbers with defaults of 150 and
        /// 1200, and this class attaches no unit to them.
        /// </summary>
        public double TotalDetailedSpacing {
            get;
            set;
        } = 150d;

        public bool IgnoreFinishLayers {
            get;
            set;
        } = true;

        public bool IncludeColumnProtrusions {
            get;
            set;
        } = true;

        public double MaxColumnProtrusion {
            get;
            set;
        } = 1200d;
    }

    /// <summary>
    /// Describes one straight boundary segment of a room, from StartPoint to EndPoint along
    /// Direction, together with the walls and openings found on it. RoomId and RoomCenter link the
    /// segment back to its room.
    /// </summary>
    public class RoomBoundaryInfo {
        public List<Wall> BoundaryWalls {
            get;
            set;
        } = new List<Wall>();
        public List<BoundaryOpeningInfo> Openings {
            get;
            set;
        } = new List<BoundaryOpeningInfo>();
        public XYZ StartPoint {
            get;
            set;
        }
        public XYZ EndPoint {
            get;
            set;
        }
        public XYZ Direction {
            get;
            set;
        }
        public double Length {
            get;
            set;
        }
        public int BoundaryLoopIndex {
            get;
            set;
        }
        public bool IsHorizontal {
            get;
            set;
        }
        public Wall BoundaryWall {
            get;
            set;
        }
        public XYZ RoomCenter {
            get;
            set;
        }
        public ElementId RoomId {
            get;
            set;
        }
        /// <summary>
        /// HasOpenings is false for an empty list and also for a null one, because the setter
        /// allows null.
        /// </summary>
        public bool HasOpenings {
            get { return Openings != null && Openings.Count > 0; }
        }
    }

    /// <summary>
    /// Describes one opening element found on a boundary: its host wall, its position projected
    /// onto the boundary, and its width and offsets.
    /// </summary>
    public class BoundaryOpeningInfo {
        public Element OpeningElement {
            get;
            set;
        }
        public ElementId OpeningId {
            get;
            set;
        }
        public string OpeningCategory {
            get;
            set;
        }
        public double ProjectedPosition {
            get;
            set;
        }
        public double Width {
            get;
            set;
        }
        public double StartOffset {
            get;
            set;
        }
        public double EndOffset {
            get;
            set;
        }
        public Wall HostWall {
            get;
            set;
        }
    }

    /// <summary>
    /// Describes one side of a room, with the points along it and the walls and elements linked to
    /// it.
    /// </summary>
    public class RoomSideInfo {
        public ElementId RoomId {
            get;
            set;
        }
        public XYZ RoomCenter {
            get;
            set;
        }
        public string SideName {
            get;
            set;
        }
        public XYZ Direction {
            get;
            set;
        }
        public XYZ Normal {
            get;
            set;
        }
        public XYZ StartPoint {
            get;
            set;
        }
        public XYZ EndPoint {
            get;
            set;
        }
        public double Length {
            get;
            set;
        }
        public List<RoomSidePointInfo> Points {
            get;
            set;
        } = new List<RoomSidePointInfo>();
        public List<Wall> AssociatedWalls {
            get;
            set;
        } = new List<Wall>();
        public List<Element> AssociatedElements {
            get;
            set;
        } = new List<Element>();
        /// <summary>
        /// True when the side has more than its two end points, or when any point is marked
        /// "OpeningStart" or "OpeningEnd". For example, [start, end] gives false, while two points
        /// where one is marked OpeningEnd give true through the second test.
        /// </summary>
        public bool HasBreaksOrOpenings {
            get { return Points != null && (Points.Count > 2 || Points.Exists(p => p.Description == "OpeningStart" || p.Description == "OpeningEnd")); }
        }
    }

    /// <summary>
    /// Describes one point on a side: the Revit reference it resolved to and its distance projected
    /// along the side. RoomSideInfo checks Description against "OpeningStart" and "OpeningEnd".
    /// </summary>
    public class RoomSidePointInfo {
        public XYZ Point {
            get;
            set;
        }
        public Reference ResolvedReference {
            get;
            set;
        }
        public double ProjectedDistance {
            get;
            set;
        }
        public Element AssociatedElement {
            get;
            set;
        }
        public Wall HostWall {
            get;
            set;
        }
        public string Description {
            get;
            set;
        }
    }
}
