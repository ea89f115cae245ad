/*
 * Reads which material shows on an element face, paints faces, and picks the faces of an element
 * to paint by a batch strategy. BuildFaceMaterialInfo checks paint, then the face's own material,
 * then element material parameters. GetMatchingFaces gathers solids from the element's fine-detail
 * geometry, including solids inside instances. It keeps faces whose normal from GetFaceNormal
 * points near a reference direction. TryPaintFace applies a material but declines when the face
 * already shows it. Painting changes the document, so it needs an open transaction.
 */
using Autodesk.Revit.DB;
using RalroLix.Modify.SmartMatch.Models;
using System;
using System.Collections.Generic;

namespace ScheduleExport
{
    /// <summary>
    /// 材质识别与面枚举核心算法。
    /// </summary>
    public static class FaceMaterialHelpers
    {
        /// <summary>
        /// 识别指定面上的材质并返回 <see cref="MaterialInfo"/>。
        /// </summary>
        public static MaterialInfo BuildFaceMaterialInfo(Document doc, Element el, Face face)
        {
            MaterialInfo model = new MaterialInfo();

            // With missing input the default MaterialInfo is returned, with no source element or
            // normal set.
            if (doc == null || el == null || face == null) return model;

            model.SourceElementId = el.Id;
            model.SourceFaceNormal = GetFaceNormal(face);

            // 优先级 1: 面上涂装的材质
            ElementId matId = ElementId.InvalidElementId;
            // Paint overrides what the face would otherwise show, so it is checked first. An
            // exception leaves matId invalid and falls through to the next source.
            try
            {
                if (doc.IsPainted(el.Id, face))
                {
                    matId = doc.GetPaintedMaterial(el.Id, face);
                }
            }
            catch { }

            // 优先级 2: 面上的直接材质
            if (matId == null || matId == ElementId.InvalidElementId)
            {
                try
                {
                    matId = face.MaterialElementId;
                }
                catch { }
            }

            // 优先级 3: 构件材质参数
            if (matId == null || matId == ElementId.InvalidElementId)
            {
                try
                {
                    // The element-level fallback is the wall material parameter or, failing that,
                    // the structural material parameter; a parameter of any other storage type is
                    // ignored.
                    Parameter wallMatParam = el.get_Parameter(BuiltInParameter.WALL_MATERIAL_PARAM) ??
                                             el.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                    if (wallMatParam != null && wallMatParam.StorageType == StorageType.ElementId)
                    {
                        matId = wallMatParam.AsElementId();
                    }
                }
                catch { }
            }

            if (matId != null && matId != ElementId.InvalidElementId)
            {
                model.MaterialId = matId;
                // An id that does not resolve to a Material is still recorded, but the default
                // name and colour stay.
                Material matElement = doc.GetElement(matId) as Material;
                if (matElement != null)
                {
                    model.MaterialName = matElement.Name;
                    // Colour is copied only when it is valid; otherwise the grey default remains.
                    if (matElement.Color != null && matElement.Color.IsValid)
                    {
                        model.Red = matElement.Color.Red;
                        model.Green = matElement.Color.Green;
                        model.Blue = matElement.Color.Blue;
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// 安全覆盖特定表面的材质。
        /// </summary>
        public static bool TryPaintFace(Document doc, Element el, Face face, ElementId targetMatId, out string error)
        {
            // Returns true only when Paint ran without throwing. The two same-material skips also
            // return false, so callers must read error to tell a skip from a failure.
            error = string.Empty;
            if (doc == null || el == null || face == null || targetMatId == null || targetMatId == ElementId.InvalidElementId)
            {
                error = "参数涂覆失败: 缺少有效元素、面或目标材质。";
                return false;
            }

            // 若目标材质已经与表面材质一致，跳过非必要涂装
            try
            {
                // The painted material is compared when the face is painted, otherwise the face's
                // own material. If this check throws, painting still goes ahead.
                bool isPainted = doc.IsPainted(el.Id, face);
                if (isPainted)
                {
                    ElementId pMat = doc.GetPaintedMaterial(el.Id, face);
                    if (pMat == targetMatId)
                    {
                        error = "材质相同，已自动跳过。";
                        return false;
                    }
                }
                else
                {
                    // 检查是否本来就是这个材质（由于是构件直接材质）
                    if (face.MaterialElementId == targetMatId)
                    {
                        error = "材质相同，跳过重复赋值。";
                        return false;
                    }
                }
            }
            catch { }

            try
            {
                // 执行 API 级的真实涂覆
                doc.Paint(el.Id, face, targetMatId);
                return true;
            }
            catch (Exception ex)
            {
                error = "调用 Revit API 写入材质失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 获取面的单位法线，曲面取参数域中心点处的法线。
        /// </summary>
        public static XYZ GetFaceNormal(Face face)
        {
            // A null or failing face falls back to +Z, so callers always get a vector. Curved
            // faces are sampled at the middle of their UV box: U 0..2 and V 0..6 gives (1, 3).
            if (face == null) return XYZ.BasisZ;

            PlanarFace planar = face as PlanarFace;
            if (planar != null)
            {
                return planar.FaceNormal.Normalize();
            }

            // 曲面取中心点法线
            try
            {
                BoundingBoxUV bbox = face.GetBoundingBox();
                UV center = new UV((bbox.Min.U + bbox.Max.U) / 2.0, (bbox.Min.V + bbox.Max.V) / 2.0);
                return face.ComputeNormal(center).Normalize();
            }
            catch
            {
                return XYZ.BasisZ;
            }
        }

        /// <summary>
        /// 按批量策略获取构件上需要操作的面。
        /// </summary>
        public static List<Face> GetMatchingFaces(Document doc, Element el, BatchFaceStrategy strategy, XYZ refNormal)
        {
            List<Face> resultFaces = new List<Face>();
            if (el == null) return resultFaces;

            // Fine detail gives the fullest geometry, and ComputeReferences makes the returned
            // faces carry references back to the element.
            Options opt = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
            GeometryElement ge = el.get_Geometry(opt);
            if (ge == null) return resultFaces;

            List<Solid> solids = GatherSolidsRecursive(ge);
            if (solids.Count == 0) return resultFaces;

            // 若是墙体，提取所属坐标系的 Orientation 法线
            XYZ walInteriorNormal = null;
            // Only the Exterior strategy on a Wall uses the wall's Orientation; for other
            // elements, Exterior filters by refNormal the same way Orientation does.
            if (strategy == BatchFaceStrategy.Exterior && el is Wall wall)
            {
                walInteriorNormal = wall.Orientation.Normalize();
            }

            foreach (Solid solid in solids)
            {
                if (solid.Faces == null || solid.Faces.Size == 0) continue;

                foreach (Face face in solid.Faces)
                {
                    // Faces under 0.0001 square feet (Revit internal units) are dropped as
                    // slivers.
                    if (face.Area < 0.0001) continue;

                    XYZ normal = GetFaceNormal(face);

                    switch (strategy)
                    {
                        // Face normals are unit length, so when refNormal is too the test compares
                        // a cosine. A face 30 degrees off gives about 0.87 and is kept; one 60
                        // degrees off gives 0.5 and is not.
                        case BatchFaceStrategy.Orientation:
                            // 参考面匹配模式：比对法线点积大于 0.7 (夹角 < 45度) 作为匹配对象
                            if (refNormal != null && normal.DotProduct(refNormal) > 0.7)
                            {
                                resultFaces.Add(face);
                            }
                            break;
                        case BatchFaceStrategy.Exterior:
                            // 墙体按 Orientation 定向，非墙体按参考面几何方位过滤外表面。
                            if (walInteriorNormal != null)
                            {
                                if (normal.DotProduct(walInteriorNormal) > 0.7)
                                {
                                    resultFaces.Add(face);
                                }
                            }
                            else if (refNormal != null && normal.DotProduct(refNormal) > 0.7)
                            {
                                resultFaces.Add(face);
                            }
                            break;
                        case BatchFaceStrategy.AllFaces:
                            // Every face above the area floor is kept, whatever its direction.
                            resultFaces.Add(face);
                            break;
                    }
                }
            }

            return resultFaces;
        }

        /// <summary>
        /// Descends one level: solids directly in the element geometry, and solids directly inside
        /// each instance's geometry. Deeper nested instances are not opened. Solids of 0.00001
        /// cubic feet or less, such as surface-only solids, are skipped.
        /// </summary>
        private static List<Solid> GatherSolidsRecursive(GeometryElement ge)
        {
            List<Solid> collected = new List<Solid>();
            if (ge == null) return collected;

            foreach (GeometryObject obj in ge)
            {
                if (obj is Solid sol && sol.Volume > 0.00001)
                {
                    collected.Add(sol);
                }
                else if (obj is GeometryInstance inst)
                {
                    // GetInstanceGeometry returns the geometry with the instance transform
                    // applied, so these normals compare directly with the reference direction.
                    GeometryElement subGe = inst.GetInstanceGeometry();
                    if (subGe != null)
                    {
                        foreach (GeometryObject subObj in subGe)
                        {
                            if (subObj is Solid s2 && s2.Volume > 0.00001)
                            {
                                collected.Add(s2);
                            }
                        }
                    }
                }
            }
            return collected;
        }
    }
}
