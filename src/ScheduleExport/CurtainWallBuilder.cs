/*
 * Answers read-only questions about an open Revit model and packs each answer into an Mcp* result
 * object. Every public method checks its document first and returns an empty list or a failure
 * object instead of throwing. The API reports lengths in feet and areas in square feet, so values
 * are multiplied by FeetToMeters, or by its square for areas, and then rounded. GetRooms and
 * GetFloors pick a view the same way: an explicit id first, otherwise the active view. Sheets and
 * 3D views widen that search to the whole model. Single parameter lookups try a built-in parameter
 * first and then a localized parameter name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.MCP.Models;

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        /// <summary>
        /// This is the exact international foot in metres. Its square, 0.09290304, is the area
        /// factor used below, so 100 square feet becomes 9.290304 and rounds to 9.29 square metres.
        /// </summary>
        private const double FeetToMeters = 0.3048;

        // ==========================================
        // 1. 项目基本信息获取
        // ==========================================
        public static McpProjectInfo GetProjectInfo(Document doc, UIDocument uiDoc)
        {
            // The failure text is carried in ProjectTitle and Success is false, so callers must
            // check Success before treating the title as a real project title.
            if (doc == null) return new McpProjectInfo { Success = false, ProjectTitle = "当前没有打开任何项目" };

            // Every ProjectInformation read is null-conditional, so a document without project
            // information still yields empty strings. ProjectName falls back to the title. The
            // active view name and type prefer the UI document's view over the document's own. The
            // version prefers VersionName and falls back to VersionNumber.
            var info = new McpProjectInfo
            {
                Success = true,
                ProjectTitle = doc.Title,
                ProjectName = doc.ProjectInformation?.Name ?? doc.Title,
                ProjectNumber = doc.ProjectInformation?.Number ?? "",
                FilePath = string.IsNullOrEmpty(doc.PathName) ? "未保存" : doc.PathName,
                ActiveViewName = uiDoc?.ActiveView?.Name ?? doc.ActiveView?.Name ?? "未知",
                ActiveViewType = uiDoc?.ActiveView?.ViewType.ToString() ?? doc.ActiveView?.ViewType.ToString() ?? "未知",
                RevitVersion = doc.Application?.VersionName ?? doc.Application?.VersionNumber ?? "Unknown",
                IsWorkshared = doc.IsWorkshared,
                BuildingName = doc.ProjectInformation?.BuildingName ?? "",
                OrganizationName = doc.ProjectInformation?.OrganizationName ?? "",
                ClientName = doc.ProjectInformation?.ClientName ?? "",
                ProjectAddress = doc.ProjectInformation?.Address ?? "",
                IssueDate = doc.ProjectInformation?.IssueDate ?? "",
                ProjectStatus = doc.ProjectInformation?.Status ?? "",
                UnitSystem = doc.DisplayUnitSystem.ToString()
            };

            // Phases and levels are read in separate try blocks, so an error in one leaves the
            // other list and every field already set intact. Errors are swallowed, and the list
            // concerned is simply left partly or wholly empty.
            try
            {
                foreach (Phase phase in doc.Phases)
                {
                    if (phase != null && !string.IsNullOrEmpty(phase.Name))
                        info.Phases.Add(phase.Name);
                }
            }
            catch { /* ignore */ }

            try
            {
                // The sort uses the raw elevation in feet, so levels run from lowest to highest
                // whatever their names are.
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                foreach (var lvl in levels)
                {
                    // For example, a level at 12.5 ft gives 12.5 × 0.3048 = 3.81 m. That is stored
                    // as 3.81 and formatted to three decimals as "3.810" with the unit suffix. The
                    // feet value is kept too, rounded to three places.
                    double elevM = Math.Round(lvl.Elevation * FeetToMeters, 3);
                    info.Levels.Add(new McpLevelInfo
                    {
                        Id = lvl.Id.AsLong(),
                        Name = lvl.Name,
                        ElevationFeet = Math.Round(lvl.Elevation, 3),
                        ElevationMeters = elevM,
                        ElevationFormatted = $"{elevM:F3} 米"
                    });
                }
            }
            catch { /* ignore */ }

            return info;
        }

        // ==========================================
        // 2. 工程图元分类统计
        // ==========================================
        public static Dictionary<string, int> CountElementsByCategory(Document doc, List<string> categories = null)
        {
            // Keys compare case-insensitively, so "walls" and "Walls" in one request share an
            // entry and the later count overwrites the earlier one.
            var stats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (doc == null) return stats;

            // A non-empty list replaces the default set completely, so only the requested names
            // are reported.
            if (categories != null && categories.Count > 0)
            {
                foreach (var catName in categories)
                {
                    // Blank or whitespace entries are skipped and leave no key in the result.
                    if (string.IsNullOrWhiteSpace(catName)) continue;

                    // A name that ParseBuiltInCategory turns into a value is counted by that
                    // built-in category. A null result sends the name to the category-name search
                    // below instead.
                    var builtInCat = ParseBuiltInCategory(catName);
                    if (builtInCat != null)
                    {
                        try
                        {
                            // WhereElementIsNotElementType drops types, so only instances are
                            // counted. GetElementCount counts the matches without building a list
                            // of elements.
                            int count = new FilteredElementCollector(doc)
                                .OfCategory(builtInCat.Value)
                                .WhereElementIsNotElementType()
                                .GetElementCount();
                            stats[catName] = count;
                        }
                        catch
                        {
                            // A collector error is reported as zero rather than dropped, so every
                            // non-blank requested name still appears in the result.
                            stats[catName] = 0;
                        }
                    }
                    else
                    {
                        // 按类别名称匹配（忽略大小写）
                        try
                        {
                            bool matched = false;
                            // Only the document's top-level categories are walked here, so a
                            // subcategory name never matches.
                            foreach (Category cat in doc.Settings.Categories)
                            {
                                if (string.Equals(cat.Name, catName, StringComparison.OrdinalIgnoreCase))
                                {
                                    int count = new FilteredElementCollector(doc)
                                        .OfCategoryId(cat.Id)
                                        .WhereElementIsNotElementType()
                                        .GetElementCount();
                                    // The key stored is the category's own name, not the caller's
                                    // spelling of it. The search stops at the first match.
                                    stats[cat.Name] = count;
                                    matched = true;
                                    break;
                                }
                            }
                            // A name that matches no category is still reported, with a count of
                            // zero. That looks the same as a category that exists but has no
                            // instances.
                            if (!matched) stats[catName] = 0;
                        }
                        catch { stats[catName] = 0; }
                    }
                }
                return stats;
            }

            // 默认统计常用建筑构件
            var defaultCats = new Dictionary<string, BuiltInCategory>
            {
                { "墙体", BuiltInCategory.OST_Walls },
                { "门", BuiltInCategory.OST_Doors },
                { "窗", BuiltInCategory.OST_Windows },
                { "楼板", BuiltInCategory.OST_Floors },
                { "柱子", BuiltInCategory.OST_Columns },
                { "结构柱", BuiltInCategory.OST_StructuralColumns },
                { "结构梁", BuiltInCategory.OST_StructuralFraming },
                { "天花板", BuiltInCategory.OST_Ceilings },
                { "屋顶", BuiltInCategory.OST_Roofs },
                { "房间", BuiltInCategory.OST_Rooms },
                { "图纸", BuiltInCategory.OST_Sheets },
                { "视图", BuiltInCategory.OST_Views },
                { "家具", BuiltInCategory.OST_Furniture },
                { "卫浴设备", BuiltInCategory.OST_PlumbingFixtures },
                { "风管", BuiltInCategory.OST_DuctCurves },
                { "管道", BuiltInCategory.OST_PipeCurves }
            };

            // Each default label is counted the same way as a built-in request. A failing category
            // reads as zero, so for any open document all sixteen labels are always present.
            foreach (var kvp in defaultCats)
            {
                try
                {
                    int count = new FilteredElementCollector(doc)
                        .OfCategory(kvp.Value)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                    stats[kvp.Key] = count;
                }
                catch
                {
                    stats[kvp.Key] = 0;
                }
            }

            return stats;
        }

        // ==========================================
        // 3. 选中图元清单获取
        // ==========================================
        public static List<McpElementSummary> GetSelectedElements(UIDocument uiDoc)
        {
            var summaries = new List<McpElementSummary>();
            // A missing UI document or document gives the same empty list as an empty selection.
            if (uiDoc == null || uiDoc.Document == null) return summaries;

            var doc = uiDoc.Document;
            ICollection<ElementId> selectedIds;

            try
            {
                // An error while reading the selection is treated as if nothing were selected.
                selectedIds = uiDoc.Selection.GetElementIds();
            }
            catch
            {
                return summaries;
            }

            if (selectedIds == null || selectedIds.Count == 0) return summaries;

            foreach (var elemId in selectedIds)
            {
                var el = doc.GetElement(elemId);
                // Ids that no longer resolve to an element are skipped, so the result can be
                // shorter than the selection.
                if (el == null) continue;

                var summary = new McpElementSummary
                {
                    Id = el.Id.AsLong(),
                    Name = el.Name ?? "",
                    Category = el.Category?.Name ?? "无",
                    LevelName = GetElementLevelName(doc, el)
                };

                // 获取类型信息
                var typeId = el.GetTypeId();
                // Elements with no valid type id keep the summary's default FamilyName and
                // TypeName.
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    var type = doc.GetElement(typeId) as ElementType;
                    if (type != null)
                    {
                        summary.FamilyName = type.FamilyName ?? "";
                        summary.TypeName = type.Name ?? "";
                    }
                }

                // 获取常用参数
                AddParameterToDictionary(summary.KeyParameters, el, "AK_注释");
                // Key parameters are looked up by fixed names, in English and localized forms, in
                // this fixed order, starting with the AK_注释 call above. What
                // AddParameterToDictionary stores for a name the element lacks is decided inside
                // that method.
                AddParameterToDictionary(summary.KeyParameters, el, "Comments");
                AddParameterToDictionary(summary.KeyParameters, el, "材质");
                AddParameterToDictionary(summary.KeyParameters, el, "围合面类型");
                AddParameterToDictionary(summary.KeyParameters, el, "Mark");
                AddParameterToDictionary(summary.KeyParameters, el, "体积");
                AddParameterToDictionary(summary.KeyParameters, el, "面积");
                AddParameterToDictionary(summary.KeyParameters, el, "长度");
                AddParameterToDictionary(summary.KeyParameters, el, "宽度");
                AddParameterToDictionary(summary.KeyParameters, el, "高度");

                // Each resolved element adds exactly one summary, in the order the selection
                // returned the ids.
                summaries.Add(summary);
            }

            return summaries;
        }

        // ==========================================
        // 4. 指定图元属性详情获取
        // ==========================================
        public static McpElementDetails GetElementDetails(Document doc, long elementId)
        {
            // As in GetProjectInfo, the failure reason is carried in Name, with Success set to
            // false.
            if (doc == null) return new McpElementDetails { Success = false, Name = "文档为空" };

            // The id is not range-checked. An id that matches nothing produces the not-found
            // failure, with the id quoted in Name.
            var elemId = new ElementId(elementId);
            var el = doc.GetElement(elemId);
            if (el == null) return new McpElementDetails { Success = false, Name = $"未找到 ID 为 {elementId} 的图元" };

            var details = new McpElementDetails
            {
                Success = true,
                Id = el.Id.AsLong(),
                Name = el.Name ?? "",
                Category = el.Category?.Name ?? "无",
                LevelName = GetElementLevelName(doc, el)
            };

            // 获取类型信息和类型参数
            var typeId = el.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                // TypeId is recorded as soon as the type id is valid. If the type element then
                // fails to resolve, FamilyName, TypeName and TypeParameters stay at their
                // defaults.
                details.TypeId = typeId.AsLong();
                var type = doc.GetElement(typeId) as ElementType;
                if (type != null)
                {
                    details.FamilyName = type.FamilyName ?? "";
                    details.TypeName = type.Name ?? "";

                    // 提取类型参数
                    foreach (Parameter p in type.Parameters)
                    {
                        // A parameter without a definition has no name to report, so it is
                        // skipped.
                        if (p.Definition == null) continue;
                        string val = GetParameterDisplayValue(p);
                        // Parameters whose display value is null or empty are left out. An empty
                        // TypeParameters list therefore means no type parameter had a displayable
                        // value, not that the type has none.
                        if (!string.IsNullOrEmpty(val))
                        {
                            details.TypeParameters.Add(new McpParameterInfo
                            {
                                Name = p.Definition.Name,
                                Value = val,
                                StorageType = p.StorageType.ToString(),
                                IsReadOnly = p.IsReadOnly,
                                Group = GetParameterGroupId(p)
                            });
                        }
                    }
                }
            }

            // 提取所有实例参数
            foreach (Parameter p in el.Parameters)
            {
                // Instance parameters pass the same filter into the separate Parameters list. A
                // name defined on both the element and its type therefore appears in both lists.
                if (p.Definition == null) continue;
                string val = GetParameterDisplayValue(p);
                if (!string.IsNullOrEmpty(val))
                {
                    details.Parameters.Add(new McpParameterInfo
                    {
                        Name = p.Definition.Name,
                        Value = val,
                        StorageType = p.StorageType.ToString(),
                        IsReadOnly = p.IsReadOnly,
                        Group = GetParameterGroupId(p)
                    });
                }
            }

            return details;
        }

        // ==========================================
        // 5. 数值 ID 转换为 ElementId
        // ==========================================
        public static ElementId ToElementId(long elementId)
        {
            // No check is made on the value; any long, including zero or a negative number,
            // becomes an ElementId.
            return new ElementId(elementId);
        }

        // ==========================================
        // 6. 视图列表查询
        // ==========================================
        public static List<McpViewInfo> GetViews(Document doc)
        {
            var results = new List<McpViewInfo>();
            if (doc == null) return results;

            // Templates are filtered out here, so IsTemplate in each result is always false. The
            // sort compares the ViewType names as strings, so the order is alphabetical rather
            // than the enum's numeric order, with view names breaking ties.
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate) // 排除样板视图
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .ToList();

            foreach (var v in views)
            {
                // 检查视图是否在图纸上
                string sheetNum = v.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER)?.AsString() ??
                                  v.LookupParameter("图纸编号")?.AsString() ?? "";
                // For both the sheet number and the sheet name, the localized-name lookup runs
                // only when the built-in parameter is missing or its AsString returns null. An
                // empty string from the built-in parameter ends the chain.
                string sheetName = v.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NAME)?.AsString() ??
                                   v.LookupParameter("图纸名称")?.AsString() ?? "";

                // IsOnSheet depends only on a non-empty sheet number. GenLevel is null for views
                // not tied to a level, which gives an empty LevelName.
                results.Add(new McpViewInfo
                {
                    Id = v.Id.AsLong(),
                    Name = v.Name,
                    ViewType = v.ViewType.ToString(),
                    Scale = v.Scale,
                    IsTemplate = v.IsTemplate,
                    LevelName = v.GenLevel?.Name ?? "",
                    IsOnSheet = !string.IsNullOrEmpty(sheetNum),
                    SheetNumber = sheetNum,
                    SheetName = sheetName,
                    CropBoxActive = v.CropBoxActive
                });
            }

            return results;
        }

        // ==========================================
        // 7. 房间详细信息查询
        // ==========================================
        public static List<McpRoomInfo> GetRooms(Document doc, UIDocument uiDoc, long? viewId = null)
        {
            var results = new List<McpRoomInfo>();
            if (doc == null) return results;

            View targetView = null;
            // Only a positive viewId is tried. An id that is not a View falls through to the
            // active view instead of failing the call.
            if (viewId.HasValue && viewId.Value > 0)
            {
                targetView = doc.GetElement(new ElementId(viewId.Value)) as View;
            }

            if (targetView == null)
            {
                // The UI document's active view is preferred, then the document's own. Both may be
                // null, and that case is handled by the collector choice below.
                targetView = uiDoc?.ActiveView ?? doc.ActiveView;
            }

            FilteredElementCollector collector;
            // A collector given a view id returns only the elements visible in that view, so a
            // floor plan yields the rooms shown on it. Sheets, 3D views and a missing view all
            // search the whole model instead.
            if (targetView != null && targetView.ViewType != ViewType.DrawingSheet && targetView.ViewType != ViewType.ThreeD)
            {
                collector = new FilteredElementCollector(doc, targetView.Id);
            }
            else
            {
                collector = new FilteredElementCollector(doc);
            }

            var rooms = collector.OfCategory(BuiltInCategory.OST_Rooms)
                                 .WhereElementIsNotElementType()
                                 .Cast<Room>()
                                 .Where(r => r.Area > 0) // 仅获取有效放置的房间（面积大于0）
                                 .ToList();

            foreach (var room in rooms)
            {
                // For example, 215.28 sq ft × 0.09290304 = 20.0002, which rounds to 20.00 square
                // metres. The perimeter uses the linear factor and is also rounded to two places.
                double areaSqm = Math.Round(room.Area * 0.09290304, 2); // 平方英尺转平方米

                double perimeterM = Math.Round(room.Perimeter * FeetToMeters, 2); // 周长英尺转米

                // 计算房间中心坐标
                XYZ center = XYZ.Zero;
                // The location point is the room's placement point, which need not be the
                // geometric middle. Without one, the middle of the bounding box in targetView is
                // used. A room with neither reports coordinates 0, 0, 0.
                var locPoint = room.Location as LocationPoint;
                if (locPoint != null)
                {
                    center = locPoint.Point;
                }
                else
                {
                    var bbox = room.get_BoundingBox(targetView);
                    if (bbox != null)
                    {
                        center = (bbox.Min + bbox.Max) * 0.5;
                    }
                }

                // The name prefers the ROOM_NAME parameter and falls back to Room.Name. A negative
                // unbounded height is clamped to zero before conversion. Centre coordinates round
                // to three places, other lengths to two. Phase uses AsValueString, so it yields
                // display text rather than the stored value. Comments reads only the parameter
                // named AK_注释 and has no built-in fallback.
                results.Add(new McpRoomInfo
                {
                    Id = room.Id.AsLong(),
                    Number = room.Number ?? "",
                    Name = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? room.Name ?? "",
                    AreaSqm = areaSqm,
                    PerimeterM = perimeterM,
                    LevelName = room.Level?.Name ?? "",
                    Department = room.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString()
                                 ?? room.LookupParameter("部门")?.AsString() ?? "",
                    Occupancy = room.get_Parameter(BuiltInParameter.ROOM_OCCUPANCY)?.AsString()
                                ?? room.LookupParameter("占用系数")?.AsString() ?? "",
                    Phase = room.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsValueString() ?? "",
                    UnboundedHeightMeters = Math.Round((room.UnboundedHeight > 0 ? room.UnboundedHeight : 0) * FeetToMeters, 2),
                    CenterX = Math.Round(center.X * FeetToMeters, 3),
                    CenterY = Math.Round(center.Y * FeetToMeters, 3),
                    CenterZ = Math.Round(center.Z * FeetToMeters, 3),
                    FloorFinish = room.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR)?.AsString()
                                  ?? room.LookupParameter("地面做法")?.AsString() ?? "",
                    BaseFinish = room.get_Parameter(BuiltInParameter.ROOM_FINISH_BASE)?.AsString()
                                 ?? room.LookupParameter("踢脚做法")?.AsString() ?? "",
                    CeilingFinish = room.get_Parameter(BuiltInParameter.ROOM_FINISH_CEILING)?.AsString()
                                    ?? room.LookupParameter("顶棚做法")?.AsString() ?? "",
                    WallFinish = room.get_Parameter(BuiltInParameter.ROOM_FINISH_WALL)?.AsString()
                                 ?? room.LookupParameter("墙面做法")?.AsString() ?? "",
                    Comments = room.LookupParameter("AK_注释")?.AsString() ?? ""
                });
            }

            return results;
        }

        // ==========================================
        // 8. 楼板详细信息查询
        // ==========================================
        public static List<McpFloorInfo> GetFloors(Document doc, UIDocument uiDoc, long? viewId = null)
        {
            var results = new List<McpFloorInfo>();
            if (doc == null) return results;

            // The view choice and the collector scope below repeat GetRooms exactly, so the same
            // rules decide which floors are returned.
            View targetView = null;
            if (viewId.HasValue && viewId.Value > 0)
            {
                targetView = doc.GetElement(new ElementId(viewId.Value)) as View;
            }

            if (targetView == null)
            {
                targetView = uiDoc?.ActiveView ?? doc.ActiveView;
            }

            FilteredElementCollector collector;
            if (targetView != null && targetView.ViewType != ViewType.DrawingSheet && targetView.ViewType != ViewType.ThreeD)
            {
                collector = new FilteredElementCollector(doc, targetView.Id);
            }
            else
            {
                collector = new FilteredElementCollector(doc);
            }

            // Floors are not filtered by area the way rooms are. A floor without a computed area
            // is kept and reports 0.
            var floors = collector.OfCategory(BuiltInCategory.OST_Floors)
                                  .WhereElementIsNotElementType()
                                  .OfType<Floor>()
                                  .ToList();

            foreach (var floor in floors)
            {
                // floorType can be null. In that case TypeName falls back to floor.Name and the
                // compound-structure fallback for thickness is skipped.
                var floorType = doc.GetElement(floor.GetTypeId()) as FloorType;

                // 获取面积
                double areaSqm = 0;
                // HOST_AREA_COMPUTED is in square feet, so it gets the squared factor. A missing
                // parameter, or one without a value, leaves the area at 0.
                var areaParam = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                if (areaParam != null && areaParam.HasValue)
                {
                    areaSqm = Math.Round(areaParam.AsDouble() * 0.09290304, 2);
                }

                // 获取标高偏移
                double elevOffsetM = 0;
                // This is the floor's height offset from its level, in feet, converted to metres
                // and rounded to three places. Without a value it stays 0.
                var offsetParam = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                if (offsetParam != null && offsetParam.HasValue)
                {
                    elevOffsetM = Math.Round(offsetParam.AsDouble() * FeetToMeters, 3);
                }

                // 获取厚度
                double thicknessM = 0;
                // Thickness comes from the instance parameter first. Otherwise it is the total
                // width of the type's compound structure. For example, 0.5 ft gives 0.1524, which
                // rounds to 0.152 m. If the structure is missing or its lookup throws, thickness
                // stays 0.
                var structParam = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                if (structParam != null && structParam.HasValue)
                {
                    thicknessM = Math.Round(structParam.AsDouble() * FeetToMeters, 3);
                }
                else if (floorType != null)
                {
                    try
                    {
                        var structure = floorType.GetCompoundStructure();
                        if (structure != null)
                        {
                            thicknessM = Math.Round(structure.GetWidth() * FeetToMeters, 3);
                        }
                    }
                    catch { }
                }

                // 是否是结构楼板
                bool isStructural = false;
                var structParamBool = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                if (structParamBool != null && structParamBool.HasValue)
                {
                    // The yes/no value is stored as an integer, and only exactly 1 counts as
                    // structural. A missing parameter leaves the floor non-structural.
                    isStructural = (structParamBool.AsInteger() == 1);
                }

                // 获取材质
                var materials = new List<string>();
                // Passing false excludes paint materials. Ids that do not resolve to a Material
                // are skipped, and the names keep the order the ids were returned in.
                var matIds = floor.GetMaterialIds(false);
                foreach (var matId in matIds)
                {
                    var mat = doc.GetElement(matId) as Material;
                    if (mat != null) materials.Add(mat.Name);
                }

                // 计算楼板中心坐标
                XYZ center = XYZ.Zero;
                // The bounding box in the chosen view is tried first, then the model bounding box.
                // Only X and Y are reported, and with no box the centre is the origin.
                var bbox = floor.get_BoundingBox(targetView) ?? floor.get_BoundingBox(null);
                if (bbox != null)
                {
                    center = (bbox.Min + bbox.Max) * 0.5;
                }

                // LevelName comes from GetElementLevelName, as in the selection and detail
                // queries, so all three report levels the same way.
                results.Add(new McpFloorInfo
                {
                    Id = floor.Id.AsLong(),
                    TypeName = floorType?.Name ?? floor.Name,
                    AreaSqm = areaSqm,
                    LevelName = GetElementLevelName(doc, floor),
                    ElevationOffsetM = elevOffsetM,
                    ThicknessMeters = thicknessM,
                    IsStructural = isStructural,
                    Materials = materials,
                    CenterX = Math.Round(center.X * FeetToMeters, 3),
                    CenterY = Math.Round(center.Y * FeetToMeters, 3)
                });
            }

            return results;
        }
    }
}
