/*
 * Picks the wall type that a layer group will be built with and records the choice on the group's
 * TargetWallType. Choices are tried in a fixed order. First comes an existing basic wall type with
 * the same layers, when preferExistingMatch is set. Next comes a new type from WallTypeFactory,
 * when createComposite is set. Otherwise the original wall's type is used. A null or empty group
 * returns null and records nothing.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    public static class WallTypeResolver
    {
        public static WallType ResolveWallType(
            Document doc,
            WallType originalWallType,
            LayerGroup group,
            bool preferExistingMatch,
            bool createComposite,
            string prefix = "Split_")
        {
            if (group == null || group.Layers.Count == 0)
            {
                return null;
            }

            if (preferExistingMatch)
            {
                var match = FindMatchingWallType(doc, group);
                if (match != null)
                {
                    group.TargetWallType = match;
                    return match;
                }
            }

            if (createComposite)
            {
                var custom = WallTypeFactory.CreateWallType(doc, originalWallType, group, prefix);
                group.TargetWallType = custom;
                return custom;
            }

            group.TargetWallType = originalWallType;
            return originalWallType;
        }

        /// <summary>
        /// Returns the first basic wall type, in collector order, whose compound structure matches
        /// the group layer by layer, or null if none does.
        /// </summary>
        private static WallType FindMatchingWallType(Document doc, LayerGroup group)
        {
            var wallTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(wt => wt.Kind == WallKind.Basic)
                .ToList();

            foreach (var wt in wallTypes)
            {
                var cs = wt.GetCompoundStructure();
                if (cs == null) continue;

                var layers = cs.GetLayers();
                if (layers.Count != group.Layers.Count) continue;

                bool match = true;
                for (int i = 0; i < layers.Count; i++)
                {
                    var layer = layers[i];
                    var target = group.Layers[i];
                    
                    // Widths may differ by up to 0.001 ft (about 0.3 mm), but function and
                    // material must be equal. Layers are compared by position, so the same layers
                    // in reverse order do not match.
                    if (Math.Abs(layer.Width - target.ThicknessFeet) > 0.001 ||
                        layer.Function != target.Function ||
                        layer.MaterialId != target.MaterialId)
                    {
                        match = false;
                        break;
                    }
                }

                if (match) return wt;
            }

            return null;
        }
    }
}
