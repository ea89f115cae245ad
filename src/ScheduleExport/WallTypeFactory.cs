/*
 * Builds or reuses a wall type whose compound structure holds only the layers of one layer group.
 * The type name comes from the group name and its rounded total thickness, and an existing type
 * with that name is returned as is. Otherwise the base type is duplicated, its layer list is
 * rebuilt with width rules applied, and the new structure is assigned. Invalid input yields null,
 * and any exception from the API removes the duplicate and yields the base type unchanged.
 */
using Autodesk.Revit.DB;
using Resources2;
using RalroLix.Modules.WallSplit.LayerSplit.Models;
using System.Linq;

namespace ScheduleExport
{
    /// <summary>
    /// Service สำหรับการจัดการ WallType และ Layer
    /// ประกอบด้วย:
    /// - หา/สร้าง WallType ที่เหมาะสม (CreateWallType)
    /// - สร้าง CompoundStructure จาก LayerGroup
    /// </summary>
    public static class WallTypeFactory
    {
        /// <summary>
        /// สร้าง WallType ใหม่หรือหา WallType ที่มีอยู่สำหรับ LayerGroup
        /// Duplicate WallType เดิม แล้ว SetCompoundStructure
        /// </summary>
        public static WallType CreateWallType(Document doc, WallType baseWallType, LayerGroup group, string prefix = "Split_")
        {
            // Callers must handle null, which covers missing arguments and a group with no layers.
            if (doc == null || baseWallType == null || group == null || group.Layers.Count == 0) return null;

            // ชื่อ WallType ต้องเป็นเอกลักษณ์ เพื่อไม่ให้ Revit รวม Group ที่มี Layer ต่างกัน เข้าเป็น WallType เดียว
            string cleanGroupName = group.GroupName.Replace(Messages.fko(), Messages.fkk());
            // Math.Round uses banker's rounding, so 152.6 mm becomes 153 and 152.5 mm becomes 152.
            // Groups whose names and rounded thicknesses match therefore share one type name.
            string typeName = $"{prefix}{cleanGroupName}{Messages.fkk()}{System.Math.Round(group.TotalThicknessMm, 0)}{Messages.gnc()}";

            // Search for existing WallType
            var collector = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>();
            // The match ignores case, so repeated calls for the same group reuse the type created
            // first instead of duplicating again.
            var existing = collector.FirstOrDefault(wt => wt.Name.Equals(typeName, System.StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;

            // Duplicate WallType เดิม แทนการสร้าง Basic ใหม่
            WallType newWT = null;
            try
            {
                newWT = baseWallType.Duplicate(typeName) as WallType;
                if (newWT == null) return null;

                var layers = new System.Collections.Generic.List<CompoundStructureLayer>();
                foreach (var layer in group.Layers)
                {
                    double width = layer.ThicknessFeet;
                    // Membrane layers are written with width 0. Any other layer thinner than
                    // 0.0001 ft gets 0.005 ft. For example, a 0.00005 ft finish becomes 0.005 ft,
                    // while a 0.05 ft finish is kept.
                    if (layer.Function == MaterialFunctionAssignment.Membrane)
                    {
                        width = 0.0;
                    }
                    else if (width < 0.0001)
                    {
                        width = 0.005; // Fallback minimum thickness (1.5mm)
                    }

                    var newLayer = new CompoundStructureLayer(
                        width,
                        layer.Function,
                        layer.MaterialId != ElementId.InvalidElementId ? layer.MaterialId : ElementId.InvalidElementId
                    );
                    layers.Add(newLayer);
                }

                // จุดที่ 5: หา layer แรกที่ไม่ใช่ Structure และมีความหนา เป็น baseLayerIndex สำหรับ CreateSingleLayerCompoundStructure
                int baseLayerIndex = 0;
                // This picks the first non-Structure layer thicker than 0.0001 ft. For [Structure
                // 0.5, Finish 0.05] the index is 1. If no layer qualifies, it stays 0.
                for (int i = 0; i < group.Layers.Count; i++)
                {
                    if (group.Layers[i].Function != MaterialFunctionAssignment.Structure &&
                        group.Layers[i].ThicknessFeet > 0.0001)
                    {
                        baseLayerIndex = i;
                        break;
                    }
                }

                // The single-layer structure only seeds a valid CompoundStructure. When there is
                // more than one layer, SetLayers replaces its list with every built layer, in
                // group order.
                var compound = CompoundStructure.CreateSingleLayerCompoundStructure(
                    layers[baseLayerIndex].Function,
                    layers[baseLayerIndex].Width,
                    layers[baseLayerIndex].MaterialId
                );

                // Add remaining layers via SetLayers
                if (layers.Count > 1)
                {
                    compound.SetLayers(layers);
                }

                newWT.SetCompoundStructure(compound);

                return newWT;
            }
            catch
            {
                // Final fallback: drop the half-built duplicate, so a later call cannot reuse it by
                // name, and return original type
                if (newWT != null) doc.Delete(newWT.Id);
                return baseWallType;
            }
        }
    }
}
