/*
 * One overhead element over a wall: the stretch of the wall it covers, as distances in feet from
 * the wall curve's first end, and the height of its underside there.
 */
using Autodesk.Revit.DB;

namespace RalroLix.Modify.SplitWalls.Models
{
    public class BeamIntersectionInfo
    {
        public Element Element { get; set; }
        public bool IsFromLink { get; set; }
        public string SourceDocName { get; set; }
        public string CategoryName { get; set; }
        public double StartDistance { get; set; }
        public double EndDistance { get; set; }
        public double SoffitZ { get; set; }
    }
}
