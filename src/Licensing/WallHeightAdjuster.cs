/*
 * Raises each chosen wall so it reaches the lowest ceiling, floor, roof or beam (structural
 * framing instance) found above it, then colours every processed wall in the active view by
 * outcome and returns a text summary. AdjustWallHeights drives the run: GetWallsToProcess picks the walls,
 * GetLinkedDoc and GetLinkTransform resolve the named link, GetNextPossibleHeight finds a target
 * height per wall, and NeedsAdjustment writes the wall's offset parameter. The constructor fixes
 * all options as fields, and every method reads them rather than taking them as arguments. All
 * model edits and view overrides happen inside transactions opened by AdjustWallHeights, so the
 * helpers must only be called while one is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Licensing
{
    /// <summary>
    /// 夯实墙体
    /// </summary>
    public class WallHeightAdjuster
    {
        /// <summary>
        /// Active document: walls, ceilings and roofs are read only from here, and all parameter
        /// writes and overrides go here.
        /// </summary>
        private Document doc;
        private UIDocument uidoc;
        /// <summary>
        /// Type names used to filter walls; null or empty means no type filter.
        /// </summary>
        private List<string> selectedWallTypes;
        private string linkModelName;
        /// <summary>
        /// Vertical search range above the wall's bounding-box top, in the document's internal
        /// length units.
        /// </summary>
        private double safetyMargin;
        /// <summary>
        /// Added both to the height gap and to the new offset written to the wall, so it shifts the
        /// final wall top up or down.
        /// </summary>
        private double safetyMargin2;
        /// <summary>
        /// Extra plan tolerance added to half the wall width; negative values are clamped to zero
        /// where it is used.
        /// </summary>
        private double safetyData3;
        private bool targetActiveViewWall;
        private bool targetSelect;
        private bool onlyFindfixal;
        private bool reset;
        private bool enableIgnore;
        private bool findFloorsLink;
        private bool findLooveLink;
        private bool findLooveNow;

        /// <summary>
        /// Stores the options one-to-one: option1 restricts walls to the active view, option2 to
        /// the selection, option4 only clears colours, and option8 to option11 switch the
        /// beam, floor, ceiling and roof searches on.
        /// </summary>
        public WallHeightAdjuster(Document document, UIDocument activeDocument, List<string> selectedTypes, string linkName, double margin, double margin2, double safetyMargin3,
            bool option1, bool option2, bool option3, bool option4, bool option8, bool option9, bool option10, bool option11)
        {
            doc = document;
            uidoc = activeDocument;
            selectedWallTypes = selectedTypes;
            linkModelName = linkName;
            safetyMargin = margin;
            safetyMargin2 = margin2;
            safetyData3 = safetyMargin3;
            targetActiveViewWall = option1;
            targetSelect = option2;
            onlyFindfixal = option3;
            reset = option4;
            enableIgnore = option8;
            findFloorsLink = option9;
            findLooveLink = option10;
            findLooveNow = option11;
        }

        // 获取墙类型名称
        private string GetWallTypeName(Wall wall)
        {
            try
            {
                // Any failure to read the type yields an empty name, which then only matches an
                // empty entry in the type filter.
                ElementType wallType = doc.GetElement(wall.GetTypeId()) as WallType;
                return wallType?.Name ?? "";
            }
            catch
            {
                return "";
            }
        }

        // 获取墙厚度的一半
        private double GetHalfWallWidth(Wall wall)
        {
            try
            {
                // Falls back to zero half-width on failure, so the plan tolerance then comes only
                // from safetyData3.
                return wall.Width / 2;
            }
            catch
            {
                return 0;
            }
        }

        // 设置元素颜色
        private void SetModifiedColor(Element element, byte r, byte g, byte b)
        {
            try
            {
                // Overrides are applied to whichever view is active when this runs, not to a view
                // chosen per wall.
                View activeView = uidoc.ActiveView;

                // 创建颜色覆盖
                Autodesk.Revit.DB.Color redColor = new Autodesk.Revit.DB.Color(r, g, b);
                OverrideGraphicSettings overrideSettings = new OverrideGraphicSettings();
                overrideSettings.SetSurfaceForegroundPatternColor(redColor);
                overrideSettings.SetSurfaceForegroundPatternVisible(true);

                // 使用实体填充样式
                FillPatternElement solidFill = FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Drafting, Resources2.Messages.fty());
                // If no drafting fill pattern has the name returned by Resources2.Messages.fty(),
                // only the colour and visibility are set and the default pattern id remains.
                if (solidFill != null)
                {
                    overrideSettings.SetSurfaceForegroundPatternId(solidFill.Id);
                }

                // 设置线条颜色
                overrideSettings.SetProjectionLineColor(redColor);

                // 应用覆盖到元素
                activeView.SetElementOverrides(element.Id, overrideSettings);
            }
            catch
            {
                // 如果设置颜色失败，继续执行
            }
        }

        // 重置颜色
        private void ResetColor(Element element)
        {
            try
            {
                // An empty OverrideGraphicSettings replaces any earlier override on the element,
                // clearing the colours this class applied.
                View activeView = uidoc.ActiveView;

                // 创建空的覆盖设置（清除所有覆盖）
                OverrideGraphicSettings overrideSettings = new OverrideGraphicSettings();

                // 应用覆盖到元素
                activeView.SetElementOverrides(element.Id, overrideSettings);
            }
            catch
            {
                // 如果重置颜色失败，继续执行
            }
        }

        // 获取要处理的墙体（根据选项）
        private List<Wall> GetWallsToProcess()
        {
            List<Wall> walls;

            // Selection wins over the active-view option, and the whole model is used only when
            // both are off; non-wall selected elements are dropped by OfType.
            if (targetSelect)
            {
                // 处理选中的墙体
                walls = uidoc.Selection.GetElementIds()
                    .Select(GetElement)
                    .OfType<Wall>()
                    .ToList();
            }
            else if (targetActiveViewWall)
            {
                // 处理活动视图中的墙体
                walls = new FilteredElementCollector(doc, uidoc.ActiveView.Id)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .ToList();
            }
            else
            {
                // 处理所有墙体
                walls = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .ToList();
            }

            // 如果是按类型处理，过滤墙体
            if (selectedWallTypes != null && selectedWallTypes.Count > 0)
            {
                // Type filtering is applied after scoping, so with a selection it only narrows the
                // selected walls further.
                walls = walls.Where(w => IsWallTypeSelected(w)).ToList();
            }

            return walls;
        }

        // 获取链接文档
        private Document GetLinkedDoc()
        {
            // Returns null when no link name is set or when it equals Resources2.Messages.ftd(),
            // which leaves only the active document as a source; any exception also returns null.
            try
            {
                // 如果链接模型名称为空或者使用当前文档
                if (string.IsNullOrEmpty(linkModelName) || linkModelName == Resources2.Messages.ftd())
                {
                    return null;
                }

                // Matches the first link instance whose Name equals the stored name exactly; if
                // several instances share it, later ones are ignored.
                var linkInstance = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .FirstOrDefault(ri => ri.Name == linkModelName);

                // GetLinkDocument may return null, in which case the run treats the link as
                // absent.
                return linkInstance?.GetLinkDocument();
            }
            catch
            {
                return null;
            }
        }

        // 获取链接文档的变换（如果是链接文档）
        private Transform GetLinkTransform()
        {
            try
            {
                if (string.IsNullOrEmpty(linkModelName) || linkModelName == Resources2.Messages.ftd())
                {
                    // Uses the same conditions as GetLinkedDoc, so when no link document is found
                    // the transform is identity and host coordinates are left unchanged.
                    return Transform.Identity;
                }

                var linkInstance = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .FirstOrDefault(ri => ri.Name == linkModelName);

                // GetTotalTransform maps link coordinates into the host model, so link element
                // boxes can be compared with host walls.
                return linkInstance?.GetTotalTransform() ?? Transform.Identity;
            }
            catch
            {
                return Transform.Identity;
            }
        }

        // 检查点是否在墙的平面范围内（支持任意方向墙）
        private bool IsPointWithinWallRange(XYZ point, XYZ wallMin, XYZ wallMax, double margin)
        {
            // 计算墙在XY平面上的范围
            double minX = Math.Min(wallMin.X, wallMax.X);
            // Min and Max are recomputed because a transformed box can swap corners; e.g. box
            // (10,4) to (0,0), margin 0.5, point (10.3,2) passes since 10.3 ≤ 10.5.
            double maxX = Math.Max(wallMin.X, wallMax.X);
            double minY = Math.Min(wallMin.Y, wallMax.Y);
            double maxY = Math.Max(wallMin.Y, wallMax.Y);

            // 检查点是否在范围内（加上筛选墙范围外边界）
            return point.X >= minX - margin && point.X <= maxX + margin &&
                   point.Y >= minY - margin && point.Y <= maxY + margin;
        }

        // 获取墙底部下个可能的对象高度
        private double? GetNextPossibleHeight(Wall wall, Document linkedDoc, Transform transform)
        {
            try
            {
                // 获取墙的定位线
                LocationCurve locationCurve = wall.Location as LocationCurve;
                // Walls without a location curve get no target and are counted as failed by the
                // caller.
                if (locationCurve == null)
                    return null;

                // 获取墙的中心点
                XYZ wallCenter = locationCurve.Curve.Evaluate(0.5, true);

                // 获取墙的边界框
                BoundingBoxXYZ wallBoundingBox = wall.get_BoundingBox(null);
                if (wallBoundingBox == null)
                    return null;

                // The search floor is the top (Max.Z) of the wall's bounding box; with Max.Z 3.0
                // and safetyMargin 1.0 candidates must lie strictly between 3.0 and 4.0.
                double wallBottom = wallBoundingBox.Max.Z;
                double searchTop = wallBottom + safetyMargin;

                // 计算墙的半厚度 + 安全边界
                double halfWidth = GetHalfWallWidth(wall);
                // Plan tolerance is half the wall width plus the clamped extra margin, e.g. width
                // 0.6 and safetyData3 0.2 give 0.5.
                double effectiveMargin = Math.Max(0, safetyData3);
                double widthMargin = halfWidth + effectiveMargin;

                // Stays null until some element passes both the height window and the plan test; a
                // null result means no target was found.
                double? minHeight = null;
                // 检查天花板
                if (findLooveLink)
                {
                    // Ceilings are collected only from the active document, even when a link is
                    // chosen.
                    var ceilingsNow = new FilteredElementCollector(doc)
                    .OfClass(typeof(Ceiling))
                    .Cast<Ceiling>()
                    .ToList();
                    foreach (var ceiling in ceilingsNow)
                    {
                        BoundingBoxXYZ ceilingBoundingBox = ceiling.get_BoundingBox(null);
                        if (ceilingBoundingBox != null)
                        {
                            double ceilingHeight = ceilingBoundingBox.Min.Z;
                            // Strict comparisons exclude an element whose underside sits exactly
                            // at the wall top or exactly at the search limit.
                            if (ceilingHeight > wallBottom && ceilingHeight < searchTop)
                            {
                                // Only the wall's location-curve midpoint is tested against the
                                // ceiling's plan box, so a long wall counts when its middle lies
                                // under the ceiling.
                                if (IsPointWithinWallRange(wallCenter, ceilingBoundingBox.Min, ceilingBoundingBox.Max, widthMargin))
                                {
                                    // Keeps the lowest qualifying underside across all categories;
                                    // e.g. a ceiling at 3.2 and a floor at 3.5 leave 3.2.
                                    if (minHeight == null)
                                    {
                                        minHeight = ceilingHeight;

                                    }
                                    else if (ceilingHeight < minHeight)
                                    {
                                        minHeight = ceilingHeight;
                                    }
                                }
                            }
                        }
                    }
                }

                // 检查楼板（当前文档和链接文档）
                if (findFloorsLink)
                {
                    // 收集楼板（包括当前文档和链接文档）
                    List<Floor> floors = new FilteredElementCollector(doc)
                        .OfClass(typeof(Floor))
                        .Cast<Floor>()
                        .ToList();

                    // 如果链接文档存在，也收集链接文档中的楼板
                    if (linkedDoc != null)
                    {
                        // Link floors are appended to the same list, so host and link floors
                        // compete for the lowest height.
                        List<Floor> linkFloors = new FilteredElementCollector(linkedDoc)
                            .OfClass(typeof(Floor))
                            .Cast<Floor>()
                            .ToList();
                        floors.AddRange(linkFloors);
                    }

                    foreach (var floor in floors)
                    {
                        if (floor != null)
                        {
                            BoundingBoxXYZ floorBoundingBox = floor.get_BoundingBox(null);
                            if (floorBoundingBox != null)
                            {
                                // 如果是链接文档的楼板，需要应用变换
                                bool isLinkFloor = linkedDoc != null && floor.Document.Title == linkedDoc.Title;
                                // Link membership is decided by comparing document titles, and
                                // only link elements are moved into host coordinates.
                                XYZ floorMin = isLinkFloor ? transform.OfPoint(floorBoundingBox.Min) : floorBoundingBox.Min;
                                XYZ floorMax = isLinkFloor ? transform.OfPoint(floorBoundingBox.Max) : floorBoundingBox.Max;

                                // The smaller Z is used because the transform may swap which
                                // corner is lower.
                                double floorHeight = Math.Min(floorMin.Z, floorMax.Z);
                                if (floorHeight > wallBottom && floorHeight < searchTop)
                                {
                                // 使用增强的范围检测
                                if (IsPointWithinWallRange(wallCenter, floorMin, floorMax, widthMargin))
                                {
                                    if (minHeight == null)
                                    {
                                        minHeight = floorHeight;

                                    }
                                    else if (floorHeight < minHeight)
                                    {
                                        minHeight = floorHeight;
                                    }
                                }
                            }
                        }
                    }
                    }
                }

                // 检查屋顶
                if (findLooveNow)
                {
                    // Roofs, like ceilings, come only from the active document and need no
                    // transform.
                    var roofsNow = new FilteredElementCollector(doc)
                    .OfClass(typeof(RoofBase))
                    .Cast<RoofBase>()
                    .ToList();
                    foreach (var roof in roofsNow)
                    {
                        BoundingBoxXYZ roofBoundingBox = roof.get_BoundingBox(null);
                        if (roofBoundingBox != null)
                        {
                            // The roof box's lowest point is used, so a sloped roof is matched by
                            // its lowest edge.
                            double roofHeight = roofBoundingBox.Min.Z;
                            if (roofHeight > wallBottom && roofHeight < searchTop)
                            {
                                if (IsPointWithinWallRange(wallCenter, roofBoundingBox.Min, roofBoundingBox.Max, widthMargin))
                                {
                                    if (minHeight == null)
                                    {
                                        minHeight = roofHeight;

                                    }
                                    else if (roofHeight < minHeight)
                                    {
                                        minHeight = roofHeight;
                                    }
                                }
                            }
                        }
                    }
                }

                // 检查梁（当前文档和链接文档）
                if (enableIgnore)
                {
                    // 收集梁（包括当前文档和链接文档）
                    List<FamilyInstance> roofings = new List<FamilyInstance>();

                    // 当前文档的梁
                    List<FamilyInstance> currentRoofings = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilyInstance))
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .Cast<FamilyInstance>()
                        .ToList();
                    // Beams (structural framing instances) from the host are gathered first, and link
                    // ones are added when a link document exists.
                    roofings.AddRange(currentRoofings);

                    // 如果链接文档存在，也收集链接文档中的梁
                    if (linkedDoc != null)
                    {
                        List<FamilyInstance> linkRoofings = new FilteredElementCollector(linkedDoc)
                            .OfClass(typeof(FamilyInstance))
                            .OfCategory(BuiltInCategory.OST_StructuralFraming)
                            .Cast<FamilyInstance>()
                            .ToList();
                        roofings.AddRange(linkRoofings);
                    }

                    foreach (var roofing in roofings)
                    {
                        BoundingBoxXYZ roofingBoundingBox = roofing.get_BoundingBox(null);
                        if (roofingBoundingBox != null)
                        {
                            // 检查是否是链接文档的元素并应用坐标变换
                            bool isLinkElement = linkedDoc != null && roofing.Document.Title == linkedDoc.Title;
                            XYZ roofingMin = isLinkElement ? transform.OfPoint(roofingBoundingBox.Min) : roofingBoundingBox.Min;
                            XYZ roofingMax = isLinkElement ? transform.OfPoint(roofingBoundingBox.Max) : roofingBoundingBox.Max;

                            // Same transform and lower-Z handling as for floors, so link beam
                            // instances are compared in host coordinates.
                            double roofingHeight = Math.Min(roofingMin.Z, roofingMax.Z);
                            if (roofingHeight > wallBottom && roofingHeight < searchTop)
                            {
                                // 使用增强的范围检测
                                if (IsPointWithinWallRange(wallCenter, roofingMin, roofingMax, widthMargin))
                                {
                                    if (minHeight == null)
                                    {
                                        minHeight = roofingHeight;

                                    }
                                    else if (roofingHeight < minHeight)
                                    {
                                        minHeight = roofingHeight;
                                    }
                                }
                            }
                        }
                    }
                }

                // Any exception in the search also returns null, which the caller counts as a
                // failure.
                return minHeight;
            }
            catch
            {
                return null;
            }
        }

        // 判断墙是否需要调整，需要时修改墙的参数
        private bool NeedsAdjustment(Wall wall, double nextHeight)
        {
            try
            {
                // 获取墙的底部高度
                BoundingBoxXYZ wallBoundingBox = wall.get_BoundingBox(null);
                if (wallBoundingBox == null)
                    return false;

                // Unlike the search, the gap is measured from the wall box's bottom (Min.Z).
                double wallBottomZ = wallBoundingBox.Min.Z;

                // 计算高度差
                double heightDifference = nextHeight - wallBottomZ + safetyMargin2;

                // Only positive gaps lead to an edit; e.g. Min.Z 0, target 3.2 and safetyMargin2
                // 0.05 give 3.25.
                if (heightDifference > 0)
                {
                    // 获取墙的顶部约束参数
                    Parameter wallTopConstraintParam = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    // A valid top-constraint level means the wall height is driven by that level
                    // plus the top offset.
                    if (wallTopConstraintParam != null && wallTopConstraintParam.AsElementId() != ElementId.InvalidElementId)
                    {
                        // 如果有顶部约束标高，按该标高设置顶部偏移
                        ElementId levelId = wallTopConstraintParam.AsElementId();
                        Level level = doc.GetElement(levelId) as Level;
                        if (level != null)
                        {
                            double levelElevation = level.ProjectElevation;
                            // Offset is measured from the level, e.g. target 3.2, level 3.0 and
                            // margin 0.05 give 0.25.
                            double newOffset = nextHeight - levelElevation + safetyMargin2;

                            // 设置墙的顶部偏移
                            Parameter topOffsetParam = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                            if (topOffsetParam != null && !topOffsetParam.IsReadOnly)
                            {
                                topOffsetParam.Set(newOffset);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // 如果没有顶部约束标高，使用无连接高度
                        Parameter unconnectedHeightParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                        // Without a top level the unconnected height is set to the whole gap, so
                        // the wall top reaches the target while its base stays in place.
                        if (unconnectedHeightParam != null && !unconnectedHeightParam.IsReadOnly)
                        {
                            unconnectedHeightParam.Set(heightDifference);
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        // 检查墙类型是否匹配
        private bool IsWallTypeSelected(Wall wall)
        {
            // Exact, case-sensitive name match against the filter list.
            return selectedWallTypes.Contains(GetWallTypeName(wall));
        }

        // 根据ID获取元素
        private Element GetElement(ElementId id)
        {
            return doc.GetElement(id);
        }

        // 执行夯实墙体操作
        public string AdjustWallHeights()
        {
            try
            {
                // 获取要处理的墙体
                List<Wall> walls = GetWallsToProcess();

                // The empty result is reported before any transaction opens, so nothing is
                // changed.
                if (walls.Count == 0)
                {
                    return string.Join(Resources2.Messages.fhc(), new string[]{
                        Resources2.Messages.ftz(),
                        Resources2.Messages.fua(),
                        Resources2.Messages.fub(),
                        Resources2.Messages.fuc()
                    });
                }

                // 如果是重置颜色操作
                if (reset)
                {
                    // Reset mode only clears overrides in its own transaction and returns the wall
                    // count; no heights are touched.
                    using (Transaction trans = new Transaction(doc, Resources2.Messages.fud()))
                    {
                        trans.Start();
                        foreach (Wall wall in walls)
                        {
                            ResetColor(wall);
                        }
                        trans.Commit();
                    }
                   return Resources2.Messages.fue() + walls.Count.ToString();
                }

                // 获取链接文档
                Document linkedDoc = GetLinkedDoc();
                // Computed once for the run and reused for every wall.
                Transform linkTransform = GetLinkTransform();
                bool hasLinkedDoc = linkedDoc != null;

                int modifiedCount = 0;
                int failedCount = 0;
                int unadjustedCount = 0;
                List<Wall> modifiedWalls = new List<Wall>();
                List<Wall> unadjustedWalls = new List<Wall>();

                // One transaction covers all parameter writes and colouring, so they commit
                // together and appear as one undoable step.
                using (Transaction trans = new Transaction(doc, Resources2.Messages.fuf()))
                {
                    trans.Start();

                    foreach (Wall wall in walls)
                    {
                        try
                        {
                            // 获取墙底部下个可能的对象高度
                            double? nextPossibleHeight = GetNextPossibleHeight(wall, hasLinkedDoc ? linkedDoc : null, linkTransform);

                            // Walls with no target count as failed but are still put in the red
                            // group.
                            if (nextPossibleHeight == null)
                            {
                                // 没有找到下个可能的上层对象
                                failedCount++;
                                unadjustedWalls.Add(wall);
                                continue;
                            }

                            // 判断墙是否需要修改
                            bool needsAdjustment = NeedsAdjustment(wall, nextPossibleHeight.Value);

                            // A false result covers a non-positive gap, missing or read-only
                            // parameters, and a missing level.
                            if (needsAdjustment)
                            {
                                // 墙需要夯实修改
                                modifiedCount++;
                                modifiedWalls.Add(wall);
                            }
                            else
                            {
                                // 墙已符合要求，无需修改
                                unadjustedCount++;
                                unadjustedWalls.Add(wall);
                            }
                        }
                        catch
                        {
                            // 出现异常，归类为无需修改
                            unadjustedCount++;
                            // Exceptions here land in the unadjusted count and the red group
                            // rather than stopping the run.
                            unadjustedWalls.Add(wall);
                        }
                    }

                    // 对已修改的墙体设置颜色
                    foreach (Wall wall in modifiedWalls)
                    {
                        // Colours are applied after all edits, so every processed wall ends up
                        // either green (modified) or red.
                        SetModifiedColor(wall, 0, 200, 100); // 绿色
                    }

                    // 对未修改的墙体设置不同颜色
                    foreach (Wall unadjustedWall in unadjustedWalls)
                    {
                        SetModifiedColor(unadjustedWall, 255, 0, 0); // 红色
                    }

                    // Parameter sets and overrides take effect only when this commit succeeds.
                    trans.Commit();
                }

                // 构建返回信息
                var resultInfo = new[]
                {
                    Resources2.Messages.fug(),
                    Resources2.Messages.fua(),
                    Resources2.Messages.fuh() + walls.Count.ToString(),
                    Resources2.Messages.fui() + modifiedCount.ToString(),
                    Resources2.Messages.fuj() + failedCount.ToString(),
                    Resources2.Messages.fuk() + unadjustedCount.ToString(),
                    Resources2.Messages.fft(),
                    Resources2.Messages.ful(),
                    Resources2.Messages.fum(),
                    hasLinkedDoc ? Resources2.Messages.fuo() + linkModelName : Resources2.Messages.fun(),
                    safetyData3 > 0? Resources2.Messages.fup() : Resources2.Messages.fft(),
                    safetyMargin2 != 0? Resources2.Messages.fuq() + (safetyMargin2 > 0 ? Resources2.Messages.fur() : Resources2.Messages.fft()) + safetyMargin2.ToString() : Resources2.Messages.fft()
                };

                // The summary lines are joined with the separator string from
                // Resources2.Messages.fhc().
                return string.Join(Resources2.Messages.fhc(), resultInfo);
            }
            catch (Exception ex)
            {
                // Any uncaught error returns a message string instead of throwing, so callers
                // always get text back.
                return Resources2.Messages.ftv() + ex.Message;
            }
        }
    }
}
