/*
 * Reads wall types from a Revit document. One method collects basic wall types that have at least
 * one compound layer. The other turns one type's compound structure into a list of LayerInfo
 * records, one per layer in structure order. Each record comes out with IsEnabled set, ready for
 * the grouping code to filter and group.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Modules.WallSplit.LayerSplit.Helpers;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    public static class WallLayerReader
    {
        public static List<LayerInfo> BuildLayerInfos(WallType wallType, Document document)
        {
            List<LayerInfo> layers = new List<LayerInfo>();
            // A null type, or a type with no compound structure, yields an empty list instead of
            // an exception.
            if (wallType == null)
            {
                return layers;
            }
            CompoundStructure structure = wallType.GetCompoundStructure();
            if (structure == null)
            {
                return layers;
            }
            IList<CompoundStructureLayer> structureLayers = structure.GetLayers();
            // A layer is core when its index falls inside this inclusive range; for example, with
            // first 1 and last 2, layers 1 and 2 are core and layers 0 and 3 are not.
            int firstCoreIndex = structure.GetFirstCoreLayerIndex();
            int lastCoreIndex = structure.GetLastCoreLayerIndex();
            for (int i = 0; i < structureLayers.Count; i++)
            {
                CompoundStructureLayer structureLayer = structureLayers[i];
                // The text from Resources2.Messages.fzb() is kept when the layer has no material
                // id, or when the id does not resolve to a Material.
                string materialName = Resources2.Messages.fzb();
                bool isCore;
                if (structureLayer.MaterialId != ElementId.InvalidElementId)
                {
                    Material material = document.GetElement(structureLayer.MaterialId) as Material;
                    if (material != null)
                    {
                        materialName = material.Name;
                    }
                }
                isCore = i >= firstCoreIndex && i <= lastCoreIndex;
                LayerInfo info = new LayerInfo();
                info.LayerIndex = i;
                info.Function = structureLayer.Function;
                info.FunctionName = structureLayer.Function.ToString();
                info.MaterialId = structureLayer.MaterialId;
                info.MaterialName = materialName;
                info.ThicknessFeet = structureLayer.Width;
                info.ThicknessMm = RevitUnitUtils.FeetToMm(structureLayer.Width);
                info.IsCoreLayer = isCore;
                // Every layer starts enabled; the grouping code only uses layers whose flag is
                // still set.
                info.IsEnabled = true;
                layers.Add(info);
            }
            return layers;
        }
        
        public static List<WallType> FindLayeredWallTypes(Document document)
        {
            List<WallType> wallTypes = new List<WallType>();
            FilteredElementCollector collector = new FilteredElementCollector(document).OfClass(typeof(WallType));
            foreach (WallType wallType in collector.Cast<WallType>())
            {
                // Only Basic walls pass, so stacked and curtain types are excluded; a basic type
                // with no layers is also skipped.
                if (wallType.Kind == WallKind.Basic)
                {
                    CompoundStructure structure = wallType.GetCompoundStructure();
                    if (structure != null && structure.GetLayers().Count > 0)
                    {
                        wallTypes.Add(wallType);
                    }
                }
            }
            return wallTypes;
        }
    }
}
