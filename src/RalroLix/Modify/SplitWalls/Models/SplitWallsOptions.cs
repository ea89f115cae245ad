/*
 * Options of the split-walls-under-beams run. Lengths are in feet, Revit's internal unit.
 */
namespace RalroLix.Modify.SplitWalls.Models
{
    public class SplitWallsOptions
    {
        /// <summary>Spans and beam ranges shorter than this are not cut off (about 300 mm).</summary>
        public double MinSegmentLengthFeet { get; set; } = 1.0;
        /// <summary>Gap left between a beam's underside and the wall top below it.</summary>
        public double ClearanceFeet { get; set; } = 0.0;
        public bool AutoJoinGeometry { get; set; } = true;
        public bool OnlyUnderOverheadElements { get; set; } = true;
        public bool IncludeLinkedModels { get; set; } = true;
        public bool IncludeBeams { get; set; } = true;
        public bool IncludeFloors { get; set; }
        public bool IncludeRoofs { get; set; }
        public bool IncludeColumns { get; set; }
    }
}
