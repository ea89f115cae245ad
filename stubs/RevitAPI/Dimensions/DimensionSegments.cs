// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Dimension
    {
        /// <summary>The segments of a multi-segment dimension, as stored by whoever built the model.</summary>
        public DimensionSegmentArray Segments { get; set; } = new DimensionSegmentArray();
    }

    public partial class DimensionSegment
    {
        public XYZ Origin { get; set; }
        public double? Value { get; set; }
    }

    public partial class DimensionSegmentArray : IEnumerable<DimensionSegment>
    {
        private readonly List<DimensionSegment> _items = new List<DimensionSegment>();
        public IEnumerator<DimensionSegment> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
