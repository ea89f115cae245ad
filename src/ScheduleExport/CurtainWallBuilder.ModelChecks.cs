/*
 * Runs three model checks and returns each result as an anonymous object with a success flag,
 * counts, per-item details and a Chinese summary message. The overlap check pairs host elements of
 * one category with elements of another category in each loaded link, comparing world-space
 * bounding boxes. The duplicate check groups instances by type and rounded location, and can
 * delete all but the first of each group in one transaction. The wall check lists walls whose top
 * constraint is unset and, when asked, sets each one's top to the next level above its base. The
 * helpers near the top turn levels and parameters into display strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ScheduleExport
{
    /// <summary>
    /// 模型检查扩展：
    ///   - 链接模型构件重叠检查（包围盒）
    ///   - 同位置重复构件查找 / 删除
    ///   - 顶部未约束墙体连接到上层标高
    /// </summary>
    public static partial class CurtainWallBuilder
    {
        #region Helpers

        /// <summary>
        /// Tries the element's own LevelId first, then the family level, level and wall base
        /// constraint parameters in that order; returns an empty string when none gives text.
        /// </summary>
        private static string GetElementLevelName(Document doc, Element elem)
        {
            if (elem.LevelId != null && elem.LevelId != ElementId.InvalidElementId)
            {
                var lvl = doc.GetElement(elem.LevelId) as Level;
                if (lvl != null) return lvl.Name;
            }
            var p = elem.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                 ?? elem.get_Parameter(BuiltInParameter.LEVEL_PARAM)
                 ?? elem.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
            // The formatted value is preferred; the raw string is the fallback for text-only
            // parameters.
            var s = p?.AsValueString();
            if (s == null) s = p?.AsString() ?? "";
            return s;
        }

        /// <summary>
        /// Only non-empty display values are stored, and an existing entry under the same name is
        /// overwritten.
        /// </summary>
        private static void AddParameterToDictionary(Dictionary<string, string> dict, Element elem, string paramName)
        {
            var p = elem.LookupParameter(paramName);
            if (p != null && p.HasValue)
            {
                var val = GetParameterDisplayValue(p);
                if (!string.IsNullOrEmpty(val)) dict[paramName] = val;
            }
        }

        /// <summary>
        /// Returns the formatted, unit-aware text when Revit gives one, otherwise a raw value by
        /// storage type; any exception yields an empty string.
        /// </summary>
        private static string GetParameterDisplayValue(Parameter param)
        {
            if (param == null || !param.HasValue) return "";
            try
            {
                string v = param.AsValueString();
                if (!string.IsNullOrEmpty(v)) return v;
                switch (param.StorageType)
                {
                    case StorageType.String:  return param.AsString();
                    case StorageType.Integer: return param.AsInteger().ToString();
                    // Doubles are in Revit internal units and rounded to four places, e.g.
                    // 3.28083989 becomes "3.2808".
                    case StorageType.Double:  return Math.Round(param.AsDouble(), 4).ToString();
                    // Gives the numeric id rather than the referenced element's name.
                    case StorageType.ElementId: return param.AsElementId()?.Value.ToString() ?? "";
                    default: return "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Falls back to "other" both when the definition or group is absent and when the lookup
        /// throws.
        /// </summary>
        private static string GetParameterGroupId(Parameter param)
        {
            try
            {
                return param.Definition?.GetGroupTypeId()?.TypeId ?? "other";
            }
            catch { return "other"; }
        }

        #endregion

        #region 协调 / 碰撞检查 (coordination_check)

        /// <summary>
        /// 按包围盒重叠检查本模型构件与链接模型构件之间的碰撞。
        /// </summary>
        public static object FindLinkedElementPairs(Document doc, UIDocument uidoc,
            string categoryA = "Walls", string linkType = null,
            string categoryB = "Structural Columns", int maxClashes = 50)
        {
            // Returns early as a failure object rather than throwing, the same contract the other
            // checks use.
            if (doc == null)
                return new { success = false, message = "No active document." };

            // Unknown or blank names quietly become walls, so a typo checks walls instead of
            // failing.
            var srcCat = ParseBuiltInCategoryOrWalls(categoryA);
            var tgtCat = ParseBuiltInCategoryOrWalls(categoryB);

            var docElems = new FilteredElementCollector(doc)
                .OfCategory(srcCat)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            // Links that are not loaded have no document and are dropped, so they cannot add
            // clashes.
            var links = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Where(x => x.GetLinkDocument() != null)
                .ToList();

            // Case-insensitive substring match on the instance name; a null or empty filter keeps
            // every loaded link.
            if (!string.IsNullOrEmpty(linkType))
                links = links.Where(l => l.Name.IndexOf(linkType, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            if (links.Count == 0)
                return new { success = false, message = "No linked documents found." };

            var clashes = new List<object>();
            foreach (var linkInst in links)
            {
                // The cap is checked at every loop level so the nested scan stops as soon as
                // maxClashes entries exist; with maxClashes of 0 or less no pair is ever tested.
                if (clashes.Count >= maxClashes) break;
                var linkDoc = linkInst.GetLinkDocument();
                // Maps link coordinates into host coordinates so both boxes are compared in one
                // space.
                var xf = linkInst.GetTotalTransform();
                var linkElems = new FilteredElementCollector(linkDoc)
                    .OfCategory(tgtCat)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .ToList();

                foreach (var src in docElems)
                {
                    if (clashes.Count >= maxClashes) break;
                    // A null view gives the model-space box; elements without geometry return null
                    // and are skipped.
                    var srcBB = src.get_BoundingBox(null);
                    if (srcBB == null) continue;
                    foreach (var tgt in linkElems)
                    {
                        if (clashes.Count >= maxClashes) break;
                        var tgtBB = tgt.get_BoundingBox(null);
                        if (tgtBB == null) continue;

                        // All eight corners are transformed, so the result is a box in host
                        // coordinates that encloses them.
                        var corners = new List<XYZ>();
                        foreach (var cx in new[] { tgtBB.Min.X, tgtBB.Max.X })
                            foreach (var cy in new[] { tgtBB.Min.Y, tgtBB.Max.Y })
                                foreach (var cz in new[] { tgtBB.Min.Z, tgtBB.Max.Z })
                                    corners.Add(xf.OfPoint(new XYZ(cx, cy, cz)));
                        // A rotation or mirror can move any corner to an extreme on an axis, so
                        // min and max are taken per axis over all corners before comparing.
                        var tNormMin = new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z));
                        var tNormMax = new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z));

                        // Inclusive comparisons mean boxes that only touch count as a clash: a
                        // source with Max.X 10 and a target with Min.X 10 overlap on X.
                        bool overlap = srcBB.Min.X <= tNormMax.X && srcBB.Max.X >= tNormMin.X &&
                                       srcBB.Min.Y <= tNormMax.Y && srcBB.Max.Y >= tNormMin.Y &&
                                       srcBB.Min.Z <= tNormMax.Z && srcBB.Max.Z >= tNormMin.Z;
                        if (!overlap) continue;

                        // Averaging the four corners gives the midpoint between the two box
                        // centers; e.g. source 0..2 and target 1..5 on X give (0+2+1+5)/4 = 2.
                        var center = (XYZ.Zero + srcBB.Min + srcBB.Max + tNormMin + tNormMax) * 0.25;
                        clashes.Add(new
                        {
                            prefab_element_id = src.Id.Value,
                            prefab_element_name = src.Name,
                            prefab_category = categoryA,
                            structure_element_id = tgt.Id.Value,
                            structure_element_name = tgt.Name,
                            structure_category = categoryB,
                            link_name = linkInst.Name,
                            clash_point = new
                            {
                                x = Math.Round(center.X * FeetToMeters, 3),
                                y = Math.Round(center.Y * FeetToMeters, 3),
                                z = Math.Round(center.Z * FeetToMeters, 3)
                            }
                        });
                    }
                }
            }

            // The limit flag is also true when exactly maxClashes clashes were found with nothing
            // left unchecked.
            return new
            {
                success = true,
                clash_count = clashes.Count,
                detection_stopped_by_count_limit = clashes.Count >= maxClashes,
                category_a = categoryA,
                category_b = categoryB,
                clashes = clashes,
                message = clashes.Count > 0
                    ? string.Format("发现 {0} 个 {1} 与 {2} 之间的碰撞。", clashes.Count, categoryA, categoryB)
                    : string.Format("未发现 {0} 与 {1} 之间的碰撞。", categoryA, categoryB)
            };
        }

        private static BuiltInCategory ParseBuiltInCategoryOrWalls(string cat)
        {
            // Matching is case-insensitive after trimming, and "columns" and "structural columns"
            // both map to structural columns.
            if (string.IsNullOrWhiteSpace(cat)) return BuiltInCategory.OST_Walls;
            switch (cat.Trim().ToLowerInvariant())
            {
                case "walls":   return BuiltInCategory.OST_Walls;
                case "doors":   return BuiltInCategory.OST_Doors;
                case "windows": return BuiltInCategory.OST_Windows;
                case "ceilings": return BuiltInCategory.OST_Ceilings;
                case "floors":  return BuiltInCategory.OST_Floors;
                case "columns": return BuiltInCategory.OST_StructuralColumns;
                case "structural columns": return BuiltInCategory.OST_StructuralColumns;
                case "ducts":   return BuiltInCategory.OST_DuctCurves;
                case "pipes":   return BuiltInCategory.OST_PipeCurves;
                default:        return BuiltInCategory.OST_Walls;
            }
        }

        /// <summary>
        /// 查找同一位置、同一类型的重复构件（点定位构件与直线定位墙体），
        /// 可选删除每组中除第一个以外的构件。
        /// </summary>
        public static object GroupElementsByType(Document doc, UIDocument uidoc,
            string category = null, bool deleteDuplicates = false)
        {
            // Either reports duplicates only or also deletes them, depending on deleteDuplicates.
            if (doc == null)
                return new { success = false, message = "No active document." };

            var groups = new List<object>();
            var toDelete = new List<ElementId>();
            // Only these point-placed categories are scanned; walls are handled separately below
            // by their location curve.
            var cats = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Doors,
                BuiltInCategory.OST_Windows,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Furniture,
                BuiltInCategory.OST_GenericModel
            };

            foreach (var cat in cats)
            {
                // The filter compares against the enum name without its prefix, so structural
                // columns must be given as "StructuralColumns", with no space.
                string catName = cat.ToString().Replace("OST_", "");
                if (!string.IsNullOrEmpty(category) &&
                    !catName.Equals(category, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Elements group together only when type id and all three coordinates match after
                // formatting to three decimals in internal units; points closer than about 0.0005
                // ft usually share a key.
                var dupGroups = new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e.Location is LocationPoint)
                    .GroupBy(e =>
                    {
                        var pt = ((LocationPoint)e.Location).Point;
                        return string.Format("{0}|{1:F3},{2:F3},{3:F3}", e.GetTypeId().Value, pt.X, pt.Y, pt.Z);
                    })
                    .Where(g => g.Count() > 1);

                foreach (var grp in dupGroups)
                {
                    var items = grp.ToList();
                    // The first element in collector order is kept; the rest of the group are the
                    // duplicates.
                    var keep = items[0];
                    var dups = items.Skip(1).ToList();
                    groups.Add(new
                    {
                        category = catName,
                        kept_element_id = keep.Id.Value,
                        kept_element_name = keep.Name,
                        duplicate_ids = dups.Select(e => e.Id.Value).ToList(),
                        duplicate_count = dups.Count
                    });
                    // Ids are only collected here; deletion happens once, after every category has
                    // been grouped.
                    if (deleteDuplicates)
                        toDelete.AddRange(dups.Select(e => e.Id));
                }
            }

            // Walls run when no filter is given or the filter is "Walls"; a "Walls" filter also
            // skips every point category above.
            if (string.IsNullOrEmpty(category) || category.Equals("Walls", StringComparison.OrdinalIgnoreCase))
            {
                var wallGroups = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .Cast<Wall>()
                    .Where(w => w.Location is LocationCurve)
                    .ToList()
                    .GroupBy(w =>
                    {
                        var curve = ((LocationCurve)w.Location).Curve;
                        var p0 = curve.GetEndPoint(0);
                        var p1 = curve.GetEndPoint(1);
                        return string.Format("{0}|{1:F3},{2:F3},{3:F3}|{4:F3},{5:F3},{6:F3}",
                            w.GetTypeId().Value, p0.X, p0.Y, p0.Z, p1.X, p1.Y, p1.Z);
                    })
                    .Where(g => g.Count() > 1);

                foreach (var grp in wallGroups)
                {
                    var items = grp.ToList();
                    var keep = items[0];
                    var dups = items.Skip(1).ToList();
                    groups.Add(new
                    {
                        category = "Walls",
                        kept_element_id = keep.Id.Value,
                        kept_element_name = keep.Name,
                        duplicate_ids = dups.Select(w => w.Id.Value).ToList(),
                        duplicate_count = dups.Count
                    });
                    if (deleteDuplicates)
                        toDelete.AddRange(dups.Select(w => w.Id));
                }
            }

            int deleted = 0;
            if (deleteDuplicates && toDelete.Count > 0)
            {
                // All collected duplicates are deleted in a single transaction, so the model
                // changes once for the whole run.
                using (var t = new Transaction(doc, "G-ZALLENOR - Auto-fix Cross-Link Clash"))
                {
                    t.Start();
                    // Delete returns every removed id, including dependent elements such as hosted
                    // openings, so deleted_count can exceed the reported duplicate count.
                    deleted = doc.Delete(toDelete).Count;
                    t.Commit();
                }
            }

            // Each group's duplicate_count is read back from its anonymous object through dynamic
            // to build the total.
            return new
            {
                success = true,
                group_count = groups.Count,
                duplicate_count = groups.Sum(r => (int)((dynamic)r).duplicate_count),
                deleted_count = deleted,
                groups = groups,
                message = deleteDuplicates
                    ? string.Format("找到 {0} 个重复组，已删除 {1} 个元素。", groups.Count, deleted)
                    : string.Format("找到 {0} 个重复组，共 {1} 个重复元素（未删除）。", groups.Count,
                        groups.Sum(r => (int)((dynamic)r).duplicate_count))
            };
        }

        #endregion

        #region 墙顶约束连接 (wall_level_param_sync)

        /// <summary>
        /// 查找顶部未约束（无顶部标高）的墙，
        /// 可选将其顶部约束设为底标高之上的第一个标高，并把顶部偏移归零。
        /// </summary>
        public static object AssignWallBaseLevels(Document doc, UIDocument uidoc,
            bool autoSave = false, string category = "Walls")
        {
            // Without autoSave this only reports; with it, writes happen inside one transaction
            // opened below.
            if (doc == null)
                return new { success = false, message = "No active document." };

            // Sorting by elevation lets the first level above a base be found with a single
            // forward search.
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            var results = new List<object>();
            int updated = 0;

            var walls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .WhereElementIsNotElementType()
                .Cast<Wall>()
                .ToList();

            // When autoSave is false the transaction is null; the null-conditional calls and using
            // both tolerate that, and no parameter is written in that case.
            using (var t = autoSave ? new Transaction(doc, "G-ZALLENOR - Sync Wall Levels") : null)
            {
                t?.Start();
                foreach (var wall in walls)
                {
                    var topParam = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    if (topParam == null) continue;
                    var topId = topParam.AsElementId();
                    // Walls that already have a top level are skipped, so only those with an unset
                    // top constraint are reported.
                    if (topId != null && topId != ElementId.InvalidElementId) continue;

                    var baseLevel = doc.GetElement(wall.LevelId) as Level;
                    // Unconnected height in internal feet converted to metres; a missing parameter
                    // counts as 0.
                    double heightM = (wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0) * FeetToMeters;
                    Level toLevel = null;
                    if (baseLevel != null)
                        toLevel = levels.FirstOrDefault(l => l.Elevation > baseLevel.Elevation);

                    results.Add(new
                    {
                        wall_id = wall.Id.Value,
                        wall_type = wall.WallType.Name,
                        base_level_name = baseLevel?.Name ?? "(none)",
                        unconnected_height_m = Math.Round(heightM, 2),
                        target_level_name = toLevel?.Name ?? "(none)"
                    });

                    // Walls with no level above are listed but never changed.
                    if (autoSave && toLevel != null)
                    {
                        try
                        {
                            // A failed write is swallowed, so updated counts only walls whose new
                            // top and offset were both set without an exception, while every wall
                            // remains in the results.
                            topParam.Set(toLevel.Id);
                            var topOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                            // Zeroing the offset makes the wall top sit exactly at the new level;
                            // a read-only offset is left as is.
                            if (topOffset != null && !topOffset.IsReadOnly) topOffset.Set(0.0);
                            updated++;
                        }
                        catch { }
                    }
                }
                // One commit covers every wall changed in this run.
                t?.Commit();
            }

            return new
            {
                success = true,
                total_walls = results.Count,
                updated_count = updated,
                walls = results,
                message = autoSave
                    ? string.Format("找到 {0} 面顶部未约束的墙，已连接 {1} 面到上层标高。", results.Count, updated)
                    : string.Format("找到 {0} 面顶部未约束的墙（未写入）。", results.Count)
            };
        }

        #endregion
    }
}
