/*
 * Pairs a Revit Reference with a numeric coordinate and a text description, as a plain data holder
 * with no logic.
 */
using Autodesk.Revit.DB;

namespace DimensionTools
{
    /// <summary>
    /// Info container tracking Reference elements with their coordinates and descriptions for dimension generation.
    /// </summary>
    public class DimensionAnchor
    {
        public double Coord { get; set; }
        public Reference Reference { get; set; }
        public string Description { get; set; }
    }
}
