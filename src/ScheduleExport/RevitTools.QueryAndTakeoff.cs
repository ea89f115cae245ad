/*
 * Finds model elements by category and parameter conditions, totals material area, volume and cost
 * per material, and places a family instance at metric coordinates. QueryElements and
 * TakeoffMaterials build their element sets the same way. A positive id is passed to the collector
 * constructor, which in the Revit API limits collection to what is visible in the view with that
 * id. ParseBuiltInCategory then narrows the set by category, and element types are excluded.
 * Quantities are converted from Revit's internal feet-based units to metres, square metres and
 * cubic metres. Only PlaceFamilyInstance changes the model, inside a transaction it opens and
 * commits itself.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RalroLix.MCP.Models;

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        /// <summary>
        /// Trims and lowercases the name, then compares it with alias strings from
        /// Resources2.Messages and returns the first category whose aliases match. The comparison
        /// is exact and ordinal, so an alias containing uppercase letters could never match. Null,
        /// blank or unrecognised names return null, which callers treat as having no built-in
        /// category filter.
        /// </summary>
        private static BuiltInCategory? ParseBuiltInCategory(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim().ToLowerInvariant();

            if (name == Resources2.Messages.hrp() || name == Resources2.Messages.hrz()) return BuiltInCategory.OST_Walls;
            if (name == Resources2.Messages.hrq() || name == Resources2.Messages.hsa()) return BuiltInCategory.OST_Doors;
            if (name == Resources2.Messages.hse() || name == Resources2.Messages.hsj()) return BuiltInCategory.OST_Windows;
            if (name == Resources2.Messages.hrr() || name == Resources2.Messages.hsk()) return BuiltInCategory.OST_Floors;
            if (name == Resources2.Messages.hrs() || name == Resources2.Messages.hsb()) return BuiltInCategory.OST_Rooms;
            if (name == Resources2.Messages.hsf() || name == Resources2.Messages.hsl()) return BuiltInCategory.OST_Columns;
            if (name == Resources2.Messages.hso()) return BuiltInCategory.OST_StructuralColumns;
            if (name == Resources2.Messages.hrt() || name == Resources2.Messages.hsd() || name == Resources2.Messages.hsp()) return BuiltInCategory.OST_StructuralFraming;
            if (name == Resources2.Messages.hsg() || name == Resources2.Messages.hsr()) return BuiltInCategory.OST_Ceilings;
            if (name == Resources2.Messages.hru() || name == Resources2.Messages.hsc()) return BuiltInCategory.OST_Roofs;
            if (name == Resources2.Messages.hsw()) return BuiltInCategory.OST_Furniture;
            if (name == Resources2.Messages.hsy()) return BuiltInCategory.OST_FurnitureSystems;
            if (name == Resources2.Messages.hss()) return BuiltInCategory.OST_Casework;
            if (name == Resources2.Messages.hsz()) return BuiltInCategory.OST_PlumbingFixtures;
            if (name == Resources2.Messages.hsq()) return (BuiltInCategory)(-2008234);
            if (name == Resources2.Messages.hrv() || name == Resources2.Messages.hsm()) return BuiltInCategory.OST_Stairs;
            if (name == Resources2.Messages.hsh() || name == Resources2.Messages.hst()) return BuiltInCategory.OST_StairsRailing;
            if (name == Resources2.Messages.htb()) return BuiltInCategory.OST_CurtainWallPanels;
            if (name == Resources2.Messages.htd()) return BuiltInCategory.OST_CurtainWallMullions;
            if (name == Resources2.Messages.hsn() || name == Resources2.Messages.hsu() || name == Resources2.Messages.hta()) return BuiltInCategory.OST_LightingFixtures;
            if (name == Resources2.Messages.hte()) return BuiltInCategory.OST_ElectricalEquipment;
            if (name == Resources2.Messages.htg()) return BuiltInCategory.OST_ElectricalFixtures;
            if (name == Resources2.Messages.htf()) return BuiltInCategory.OST_MechanicalEquipment;
            if (name == Resources2.Messages.hti() || name == Resources2.Messages.htm()) return BuiltInCategory.OST_DuctTerminal;
            if (name == Resources2.Messages.hrw()) return BuiltInCategory.OST_DuctCurves;
            if (name == Resources2.Messages.htj()) return BuiltInCategory.OST_DuctFitting;
            if (name == Resources2.Messages.hrx()) return BuiltInCategory.OST_PipeCurves;
            if (name == Resources2.Messages.htk()) return BuiltInCategory.OST_PipeFitting;
            if (name == Resources2.Messages.htn() || name == Resources2.Messages.hto() || name == Resources2.Messages.htp()) return BuiltInCategory.OST_StructuralFoundation;
            if (name == Resources2.Messages.htc() || name == Resources2.Messages.htl()) return BuiltInCategory.OST_GenericModel;
            if (name == Resources2.Messages.hth()) return BuiltInCategory.OST_SpecialityEquipment;
            if (name == Resources2.Messages.hsv() || name == Resources2.Messages.hsx()) return BuiltInCategory.OST_Planting;
            if (name == Resources2.Messages.hsi()) return BuiltInCategory.OST_Parking;
            if (name == Resources2.Messages.gjk() || name == Resources2.Messages.gnm()) return BuiltInCategory.OST_Sheets;
            if (name == Resources2.Messages.hry() || name == Resources2.Messages.gjj()) return BuiltInCategory.OST_Views;

            return null;
        }

        /// <summary>
        /// 对齐 Revit Schedule 过滤，按类别+参数组合筛选模型构件，支持数值运算 (gt, lt, ge, le)
        /// </summary>
        public static McpQueryResult QueryElements(Document doc, UIDocument uidoc, string categoryName, long? categoryId, List<McpParameterFilter> parameters, int maxCount = 100)
        {
            var result = new McpQueryResult();
            if (doc == null) return result;

            FilteredElementCollector collector;
            // Zero or negative ids are ignored and the whole document is collected.
            if (categoryId.HasValue && categoryId.Value > 0)
                collector = new FilteredElementCollector(doc, ToElementId(categoryId.Value));
            else
                collector = new FilteredElementCollector(doc);

            // 按名字识别常用类别
            BuiltInCategory? targetCat = ParseBuiltInCategory(categoryName);
            // A resolved category is filtered inside Revit; an unresolved name is instead matched
            // as a substring against each element's category name in the loop below.
            if (targetCat.HasValue)
            {
                collector = collector.OfCategory(targetCat.Value);
            }

            // Only instances remain. The full list is built before the maxCount cap is applied.
            var elements = collector.WhereElementIsNotElementType().ToElements();
            var matchedItems = new List<McpQueryResultItem>();

            foreach (var e in elements)
            {
                // The cap is checked before an element is evaluated, so at most maxCount items are
                // returned; a maxCount of zero or less returns an empty list.
                if (matchedItems.Count >= maxCount) break;

                // 若指定了类别名称但不匹配对应的 BuiltInCategory，则再作字符串名字匹配
                if (!targetCat.HasValue && !string.IsNullOrWhiteSpace(categoryName))
                {
                    // Example: "pipe acc", if it is not an alias, keeps elements whose category
                    // name contains it, such as "Pipe Accessories". Elements without a category
                    // get "" and are always skipped here.
                    var elName = e.Category?.Name ?? "";
                    if (elName.IndexOf(categoryName, StringComparison.OrdinalIgnoreCase) < 0) continue;
                }

                // Filters are combined with AND, and the first failing filter stops the checks for
                // this element.
                bool isMatch = true;
                var matchedParams = new Dictionary<string, string>();

                // 逐项校验参数过滤器
                if (parameters != null && parameters.Count > 0)
                {
                    foreach (var pFilter in parameters)
                    {
                        // Filters with a blank name are skipped, so a list holding only such
                        // filters passes every element.
                        if (string.IsNullOrWhiteSpace(pFilter.Name)) continue;

                        // 优先查找实例参数，回退查找类型参数
                        var param = e.LookupParameter(pFilter.Name);
                        // The instance parameter takes priority; the same name is then looked up
                        // on the element's type.
                        if (param == null)
                        {
                            var type = doc.GetElement(e.GetTypeId());
                            param = type?.LookupParameter(pFilter.Name);
                        }

                        // A missing or unset parameter rejects the element for every operator,
                        // including not_equals.
                        if (param == null || !param.HasValue)
                        {
                            isMatch = false;
                            break;
                        }

                        // String operators compare against this display text. Every checked
                        // filter's value is recorded and returned with the item.
                        string actualVal = GetParameterDisplayValue(param);
                        matchedParams[pFilter.Name] = actualVal;

                        // A null operator means equals. An operator outside the branches below
                        // adds no condition, so the element passes that filter.
                        string op = (pFilter.Operator ?? "equals").ToLowerInvariant();
                        // A null value becomes "", so contains with a null value matches any
                        // element that reached this point, because IndexOf of an empty string is
                        // 0.
                        string expected = pFilter.Value?.ToString() ?? "";

                        if (op == "equals")
                        {
                            if (!string.Equals(actualVal, expected, StringComparison.OrdinalIgnoreCase))
                            {
                                isMatch = false;
                                break;
                            }
                        }
                        else if (op == "contains")
                        {
                            if (actualVal.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                isMatch = false;
                                break;
                            }
                        }
                        else if (op == "not_equals")
                        {
                            if (string.Equals(actualVal, expected, StringComparison.OrdinalIgnoreCase))
                            {
                                isMatch = false;
                                break;
                            }
                        }
                        else if (op == "gt" || op == "lt" || op == "ge" || op == "le")
                        {
                            // 数值解析与比较
                            double actualNum = 0;
                            bool elNumOk = false;
                            // Double-stored lengths are multiplied by 0.3048 so they are compared
                            // in metres rather than feet; areas, volumes and angles are converted to
                            // square metres, cubic metres and degrees, and other doubles are used as
                            // stored. Example: an internal length 10.0 becomes 3.048, so "gt 3" matches.
                            if (param.StorageType == StorageType.Double)
                            {
                                var spec = param.Definition.GetDataType();
                                actualNum = SpecTypeId.Length.Equals(spec) ? param.AsDouble() * FeetToMeters // 默认存储转米，方便工程师直接输入米数
                                    : SpecTypeId.Area.Equals(spec) ? UnitUtils.ConvertFromInternalUnits(param.AsDouble(), UnitTypeId.SquareMeters)
                                    : SpecTypeId.Volume.Equals(spec) ? UnitUtils.ConvertFromInternalUnits(param.AsDouble(), UnitTypeId.CubicMeters)
                                    : SpecTypeId.Angle.Equals(spec) ? UnitUtils.ConvertFromInternalUnits(param.AsDouble(), UnitTypeId.Degrees)
                                    : param.AsDouble();
                                elNumOk = true;
                            }
                            else if (param.StorageType == StorageType.Integer)
                            {
                                // Integer values, including Yes/No parameters stored as 0 or 1,
                                // are compared without scaling.
                                actualNum = param.AsInteger();
                                elNumOk = true;
                            }
                            else
                            {
                                // 兜底从字符串里抓取
                                var matchNum = Regex.Match(actualVal, @"-?\d+(\.\d+)?");
                                elNumOk = double.TryParse(matchNum.Value, out actualNum);
                            }

                            // The expected value is parsed the same way, so "3 m" or ">= 3" both
                            // give 3.
                            var matchExpNum = Regex.Match(expected, @"-?\d+(\.\d+)?");
                            bool expNumOk = double.TryParse(matchExpNum.Value, out double expectedNum);

                            // Both sides must parse; otherwise the element is rejected.
                            if (elNumOk && expNumOk)
                            {
                                if (op == "gt" && !(actualNum > expectedNum)) { isMatch = false; break; }
                                if (op == "lt" && !(actualNum < expectedNum)) { isMatch = false; break; }
                                if (op == "ge" && !(actualNum >= expectedNum)) { isMatch = false; break; }
                                if (op == "le" && !(actualNum <= expectedNum)) { isMatch = false; break; }
                            }
                            else
                            {
                                isMatch = false;
                                break;
                            }
                        }
                    }
                }

                if (isMatch)
                {
                    // The type is looked up again only to report its name. If GetElement returns
                    // no ElementType, the name is empty.
                    var elType = doc.GetElement(e.GetTypeId()) as ElementType;
                    matchedItems.Add(new McpQueryResultItem
                    {
                        Id = (long)e.Id.Value,
                        Name = e.Name ?? "",
                        Category = e.Category?.Name ?? "(无)",
                        TypeName = elType?.Name ?? "",
                        LevelName = GetElementLevelName(doc, e),
                        MatchedParameters = matchedParams
                    });
                }
            }

            // Because of the cap, this equals the number of items returned, not the number of all
            // matching elements.
            result.TotalMatches = matchedItems.Count;
            result.Elements = matchedItems;
            return result;
        }

        /// <summary>
        /// 扫描模型构件的材质，精确计算工程量及材质造价
        /// </summary>
        public static McpMaterialTakeoffResult TakeoffMaterials(Document doc, UIDocument uidoc, string categoryName = null, long? categoryId = null)
        {
            var result = new McpMaterialTakeoffResult();
            if (doc == null) return result;

            // The scoping matches QueryElements, but there is no substring fallback: an unresolved
            // category name scans every non-type element.
            FilteredElementCollector collector;
            if (categoryId.HasValue && categoryId.Value > 0)
                collector = new FilteredElementCollector(doc, ToElementId(categoryId.Value));
            else
                collector = new FilteredElementCollector(doc);

            BuiltInCategory? targetCat = ParseBuiltInCategory(categoryName);
            if (targetCat.HasValue) collector = collector.OfCategory(targetCat.Value);

            var elements = collector.WhereElementIsNotElementType().ToElements();
            // There is one entry per distinct material id, and every element that uses that
            // material adds to it.
            var materialMap = new Dictionary<long, McpMaterialTakeoffItem>();

            foreach (var e in elements)
            {
                // Any exception while processing an element skips the rest of that element.
                // Contributions already added for its earlier materials stay in the totals.
                try
                {
                    // 获取构件引用的所有材质
                    var materialIds = e.GetMaterialIds(false);
                    if (materialIds == null || materialIds.Count == 0) continue;

                    foreach (var matId in materialIds)
                    {
                        long mId = (long)matId.Value;
                        if (!materialMap.TryGetValue(mId, out var item))
                        {
                            // The price is read only when a material is first seen and is cached
                            // in its entry.
                            var mat = doc.GetElement(matId) as Autodesk.Revit.DB.Material;
                            
                            // 尝试读取单价参数
                            double price = 0;
                            // The parameter named "Cost per Volume" is tried first, then a
                            // built-in parameter; the value is rounded to two decimals and used
                            // without unit conversion.
                            var costParam = mat?.LookupParameter("Cost per Volume") ?? mat?.get_Parameter((BuiltInParameter)(-1001205));
                            if (costParam != null && costParam.HasValue)
                            {
                                price = costParam.AsDouble();
                            }

                            item = new McpMaterialTakeoffItem
                            {
                                MaterialId = mId,
                                MaterialName = mat != null ? mat.Name : "(未命名材质)",
                                Category = mat?.MaterialClass ?? (e.Category != null ? e.Category.Name : "(无类别)"),
                                TotalAreaSqm = 0,
                                TotalVolumeCum = 0,
                                UnitCost = Math.Round(price, 2),
                                ElementCount = 0
                            };
                            materialMap[mId] = item;
                        }

                        // Both values are in Revit's internal square feet and cubic feet.
                        double rawArea = e.GetMaterialArea(matId, false);
                        double rawVol = e.GetMaterialVolume(matId);

                        // 1 ft² is 0.09290304 m² and 1 ft³ is 0.02831685 m³; for example, 100 ft²
                        // becomes 9.290 m².
                        double m2 = rawArea * 0.092903040;
                        double m3 = rawVol * 0.028316850;

                        // Each element's share is rounded to three decimals before it is added, so
                        // the totals are sums of rounded values.
                        item.TotalAreaSqm += Math.Round(m2, 3);
                        item.TotalVolumeCum += Math.Round(m3, 3);
                        // The count goes up once per element and material pair, so an element made
                        // of two materials is counted in both entries.
                        item.ElementCount++;
                        
                        // The first five elements found in collector order are kept as samples.
                        if (item.SampleElementIds.Count < 5)
                        {
                            item.SampleElementIds.Add((long)e.Id.Value);
                        }
                    }
                }
                catch { }
            }

            foreach (var item in materialMap.Values)
            {
                // Cost is set only when the unit cost is positive, and volume takes priority over
                // area. Example: 2.5 m³ at 120 gives 300.00; 0 m³ and 40 m² at 15 gives 600.00. In
                // all other cases TotalEstimatedCost keeps its default.
                if (item.UnitCost > 0)
                {
                    // 混合单位换算为估价
                    if (item.TotalVolumeCum > 0)
                        item.TotalEstimatedCost = Math.Round(item.TotalVolumeCum * item.UnitCost, 2);
                    else
                        item.TotalEstimatedCost = Math.Round(item.TotalAreaSqm * item.UnitCost, 2);
                }
            }

            result.TotalMaterialsCount = materialMap.Count;
            // Results are sorted by volume, largest first, with area breaking ties.
            result.Materials = materialMap.Values
                .OrderByDescending(m => m.TotalVolumeCum)
                .ThenByDescending(m => m.TotalAreaSqm)
                .ToList();

            return result;
        }

        /// <summary>
        /// 在 BIM 模型指定坐标实例化族构件（放置构件），并直接将其宿主至楼层及目标主体
        /// </summary>
        public static McpActionResult PlaceFamilyInstance(Document doc, UIDocument uidoc, string familySymbolNameOrId, long? symbolIdLong, double pointX_Meters, double pointY_Meters, double? zOffset, long? levelIdLong, long? hostWallIdLong)
        {
            var result = new McpActionResult();
            if (doc == null) { result.Success = false; result.Message = "无有效 Revit 文档"; return result; }

            // 查找并匹配族类型 (Symbol)
            FamilySymbol symbol = null;
            // An explicit id is tried first. If it does not resolve to a FamilySymbol, the search
            // falls back to the name.
            if (symbolIdLong.HasValue && symbolIdLong.Value > 0)
            {
                symbol = doc.GetElement(ToElementId(symbolIdLong.Value)) as FamilySymbol;
            }
            if (symbol == null && !string.IsNullOrWhiteSpace(familySymbolNameOrId))
            {
                // A symbol matches when its type name or family name contains the text, ignoring
                // case. The first one in collector order wins, so a short text can pick any of
                // several types.
                symbol = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .FirstOrDefault(s => 
                        (s.Name ?? "").IndexOf(familySymbolNameOrId, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (s.Family?.Name ?? "").IndexOf(familySymbolNameOrId, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (symbol == null)
            {
                result.Success = false;
                // The message shows the name text, or the id when the name is null.
                result.Message = $"在项目中未找到匹配的族类型 '{familySymbolNameOrId ?? symbolIdLong?.ToString()}'，请检查族是否已加载。";
                return result;
            }

            // 查找所在标高
            Level level = null;
            // The level comes from the explicit id, then the active view's GenLevel (null for
            // views without a level), then the first Level in the document. It stays null if the
            // document has no levels.
            if (levelIdLong.HasValue && levelIdLong.Value > 0)
            {
                level = doc.GetElement(ToElementId(levelIdLong.Value)) as Level;
            }
            if (level == null)
            {
                // 尝试获取当前视图的关联标高，降级取文档首项标高
                level = uidoc?.ActiveView?.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
            }

            // 查找宿主构件
            Element hostWall = null;
            // Any element type is accepted as the host; the id is not checked here, and an unknown
            // id leaves it null.
            if (hostWallIdLong.HasValue && hostWallIdLong.Value > 0)
            {
                hostWall = doc.GetElement(ToElementId(hostWallIdLong.Value));
            }

            // All changes happen in this transaction. If placement throws, the uncommitted
            // transaction is rolled back on dispose and the exception leaves the method.
            using (Transaction tx = new Transaction(doc, "Vibe Coding 参数化放置构件"))
            {
                tx.Start();

                // An inactive symbol must be activated before it can be placed. This changes the
                // document, so it happens inside the transaction.
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                }

                // 单位换算：输入参数为米，API 原生单位为英尺 (1 m = 3.28084 ft)
                double elevationFeet = (level?.Elevation ?? 0.0) + (zOffset.HasValue ? zOffset.Value / FeetToMeters : 0.0);
                // Metres are divided by 0.3048, so 3 m becomes 9.843 ft.
                XYZ insertPoint = new XYZ(pointX_Meters / FeetToMeters, pointY_Meters / FeetToMeters, elevationFeet);

                FamilyInstance instance;
                // For a wall host, the point is moved in plan to the closest point on the wall's
                // location curve while keeping its Z. If the projection fails, the point is left
                // unchanged.
                if (hostWall is Wall wallWall)
                {
                    // 对齐墙基准线曲线投影
                    var locCurve = wallWall.Location as LocationCurve;
                    if (locCurve != null && locCurve.Curve != null)
                    {
                        try
                        {
                            var projection = locCurve.Curve.Project(insertPoint);
                            if (projection != null)
                            {
                                insertPoint = new XYZ(projection.XYZPoint.X, projection.XYZPoint.Y, insertPoint.Z);
                            }
                        }
                        catch { }
                    }
                }

                // The overload depends on what was found: host with level, level only, or neither.
                if (hostWall != null)
                {
                    instance = doc.Create.NewFamilyInstance(insertPoint, symbol, hostWall, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                }
                else
                {
                    if (level != null)
                    {
                        instance = doc.Create.NewFamilyInstance(insertPoint, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    }
                    else
                    {
                        instance = doc.Create.NewFamilyInstance(insertPoint, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    }
                }

                // The instance id is read after commit, and the message still reports the input
                // coordinates rather than any projected point.
                tx.Commit();

                result.Success = true;
                result.UpdatedCount = 1;
                result.AffectedIds.Add((long)instance.Id.Value);
                result.Message = $"成功放置构件: [{symbol.FamilyName}] {symbol.Name} 于坐标 ({pointX_Meters}m, {pointY_Meters}m) ID: {(long)instance.Id.Value}";
            }

            return result;
        }
    }
}
