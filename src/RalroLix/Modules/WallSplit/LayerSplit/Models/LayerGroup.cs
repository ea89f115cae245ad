/*
 * A run of layers that becomes one new wall. Thickness totals and the core flag are read from the
 * layers; TargetWallType is set once a wall type has been resolved for the group.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalroLix.Modules.WallSplit.LayerSplit.Models
{
    public class LayerGroup
    {
        public string GroupName { get; set; }
        public List<LayerInfo> Layers { get; set; } = new List<LayerInfo>();

        public double TotalThicknessFeet => Layers.Sum(layer => layer.ThicknessFeet);
        public double TotalThicknessMm => Layers.Sum(layer => layer.ThicknessMm);
        public bool ContainsCore => Layers.Any(layer => layer.IsCoreLayer);

        public WallType TargetWallType { get; set; }
    }
}
