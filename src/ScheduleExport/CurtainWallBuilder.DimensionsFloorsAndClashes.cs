/*
 * Three independent Revit operations, each returning its own result object. One adds a thickness
 * dimension across each straight wall in a plan view. One builds floors from room boundary loops,
 * choosing a floor type per room. One finds overlapping element pairs between two categories and
 * can isolate them in a 3D view. The two creation methods wrap their model changes in one
 * transaction each and roll back on an unhandled exception. Floor creation relies on
 * BuildCurveLoop to turn each room boundary into a closed CurveLoop.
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
        /// Returns a failed result rather than throwing for every early exit, and offsetMeters is
        /// how far the dimension line sits from the wall's location line.
        /// </summary>
        public static McpDimensionResult CreateWallDimensions(Document doc, UIDocument uidoc, List<long> elementIds = null, long? viewId = null, double offsetMeters = 0.8)
        {
            var result = new McpDimensionResult();
            if (doc == null) { result.Success = false; result.Message = "启动失败: Revit 当前未打开任何项目。"; return result; }

            // View resolution order: an explicit positive viewId that resolves to a View, then the
            // UI active view, then the document active view.
            View activeView = null;
            if (viewId.HasValue && viewId.Value > 0)
            {
                activeView = doc.GetElement(ToElementId(viewId.Value)) as View;
            }
            if (activeView == null && uidoc != null) activeView = uidoc.ActiveView;
            if (activeView == null) activeView = doc.ActiveView;

            // Only floor, ceiling and engineering plan views are accepted, because the dimension
            // line is built in the XY plane.
            if (activeView == null || (activeView.ViewType != ViewType.FloorPlan && activeView.ViewType != ViewType.CeilingPlan && activeView.ViewType != ViewType.EngineeringPlan))
            {
                result.Success = false; result.Message = "失败: 自动标注封闭轮廓仅支持平面图或剖面视图。"; return result;
            }

            List<Wall> targetWalls = new List<Wall>();
            // Explicit ids are filtered one by one, so ids that are not walls, or walls whose
            // location curve is an arc, are dropped silently.
            if (elementIds != null && elementIds.Count > 0)
            {
                foreach (var id in elementIds)
                {
                    Element e = doc.GetElement(ToElementId(id));
                    if (e is Wall w && (w.Location is LocationCurve lc) && lc.Curve is Line) targetWalls.Add(w);
                }
            }
            else
            {
                // Without explicit ids, the walls visible in the view are collected and capped at
                // the first 20 straight ones.
                targetWalls = new FilteredElementCollector(doc, activeView.Id)
                    .OfClass(typeof(Wall)).Cast<Wall>()
                    .Where(w => w.Location is LocationCurve lc && lc.Curve is Line)
                    .Take(20).ToList();
            }

            if (targetWalls.Count == 0)
            {
                result.Success = false; result.Message = "失败: 视图中没有符合条件的墙体"; return result;
            }

            int count = 0;
            // Revit internal length is feet, so the default 0.8 m becomes about 2.625 ft.
            double offsetFt = offsetMeters / FeetToMeters;

            // A single transaction covers all walls, so one failed dimension does not undo the
            // others.
            using (Transaction trans = new Transaction(doc, "MCP Auto Dimension Wall Lines"))
            {
                trans.Start();
                try
                {
                    foreach (var wall in targetWalls)
                    {
                        LocationCurve lc = wall.Location as LocationCurve;
                        Line line = lc?.Curve as Line;
                        if (line == null) continue;

                        // Exterior and interior side-face references are the two ends of the
                        // thickness dimension, and only the first face of each side is used.
                        IList<Reference> sideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
                        IList<Reference> sideFacesInner = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);

                        // Walls missing either side face, such as some in-place or stacked walls,
                        // are skipped without counting.
                        if (sideFaces != null && sideFaces.Count > 0 && sideFacesInner != null && sideFacesInner.Count > 0)
                        {
                            ReferenceArray refArray = new ReferenceArray();
                            refArray.Append(sideFaces[0]);
                            refArray.Append(sideFacesInner[0]);

                            // 垂直于墙体的偏移方向：(-dy, dx)
                            XYZ dir = line.Direction.Normalize();
                            // Rotating the direction by 90 degrees gives the wall's in-plan
                            // normal, so a wall along (1,0,0) gives perp (0,1,0).
                            XYZ perp = new XYZ(-dir.Y, dir.X, 0).Normalize();

                            // Start point: the wall's midpoint, shifted off the wall by the offset
                            // along the normal.
                            XYZ lineMid = line.Evaluate(0.5, true) + perp * offsetFt;
                            // Runs 50 ft along the normal, which is perpendicular to the wall, so
                            // the dimension measures across the wall's thickness between the two
                            // faces.
                            Line dimLine = Line.CreateBound(lineMid, lineMid + perp * (50.0));

                            // A wall whose references cannot be dimensioned is skipped here so the
                            // loop continues.
                            try
                            {
                                Dimension dim = doc.Create.NewDimension(activeView, dimLine, refArray);
                                if (dim != null)
                                {
                                    result.DimensionIds.Add(ElementIdConverter.ToLong(dim.Id));
                                    count++;
                                }
                            }
                            catch { }
                        }
                    }
                    // Commits and reports success even when no dimension was created, and count
                    // tells the caller how many were made.
                    trans.Commit();
                    result.Success = true;
                    result.DimensionsCreated = count;
                    result.Message = $"成功自动添加了 {count} 条墙体引出尺寸线标注 (视图: {activeView.Name})";
                }
                catch (Exception ex)
                {
                    // Any exception outside the per-wall try undoes every dimension added so far.
                    trans.RollBack();
                    result.Success = false; result.Message = "轴网标注执行异常: " + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Rooms come from explicit ids or a scoped search. Each room's boundary loops become a
        /// floor on the room's level, optionally raised by heightOffsetMeters.
        /// </summary>
        public static McpRoomFloorsResult CreateRoomFloors(Document doc, UIDocument uidoc, List<long> roomIds = null, long? levelId = null, string floorTypeName = null, double heightOffsetMeters = 0)
        {
            var result = new McpRoomFloorsResult();
            if (doc == null) { result.Success = false; result.Message = "启动失败: Revit 当前未打开任何项目。"; return result; }

            List<Room> targetRooms = new List<Room>();
            if (roomIds != null && roomIds.Count > 0)
            {
                foreach (var id in roomIds)
                {
                    Element e = doc.GetElement(ToElementId(id));
                    // The area check drops unplaced or unenclosed rooms; 0.01 is in square feet.
                    if (e is Room r && r.Area > 0.01) targetRooms.Add(r);
                }
            }
            else
            {
                FilteredElementCollector collector;
                // Scope: a positive level id filters the document by level, else the active view,
                // else the whole document.
                if (levelId.HasValue && levelId.Value > 0)
                    collector = new FilteredElementCollector(doc).WherePasses(new ElementLevelFilter(ToElementId(levelId.Value)));
                else if (uidoc?.ActiveView != null)
                    collector = new FilteredElementCollector(doc, uidoc.ActiveView.Id);
                else collector = new FilteredElementCollector(doc);

                targetRooms = collector
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>().Where(r => r.Area > 0.01).ToList();
            }

            if (targetRooms.Count == 0)
            {
                result.Success = false; result.Message = "无可生成的有效房间 (Rooms)。请先对建筑物布置房间!"; return result;
            }

            // Floor types are loaded once and shared by the fallback choice and the per-room
            // matching.
            var floorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().ToList();
            if (floorTypes.Count == 0) { result.Success = false; result.Message = "无可用的楼板模板类型 (FloorType)!"; return result; }

            // The fallback is an exact case-insensitive name match if given, then the first type
            // not named Generic, then simply the first type.
            FloorType fallbackFT = null;
            if (!string.IsNullOrWhiteSpace(floorTypeName))
                fallbackFT = floorTypes.FirstOrDefault(ft => ft.Name.Equals(floorTypeName, StringComparison.OrdinalIgnoreCase));
            if (fallbackFT == null)
                fallbackFT = floorTypes.FirstOrDefault(ft => !ft.Name.Equals("Generic", StringComparison.OrdinalIgnoreCase)) ?? floorTypes.First();

            // Converted once; for example, 0.15 m becomes about 0.492 ft of height offset.
            double offsetFt = heightOffsetMeters / FeetToMeters;

            using (Transaction trans = new Transaction(doc, "MCP Create Floors From Rooms"))
            {
                trans.Start();
                try
                {
                    SpatialElementBoundaryOptions opts = new SpatialElementBoundaryOptions();

                    foreach (var room in targetRooms)
                    {
                        IList<IList<BoundarySegment>> boundarySegments = room.GetBoundarySegments(opts);
                        // Rooms with no boundary produce no floor and are not listed in
                        // ProcessedRooms.
                        if (boundarySegments == null || boundarySegments.Count == 0) continue;

                        List<CurveLoop> curveLoops = new List<CurveLoop>();
                        foreach (var loop in boundarySegments)
                        {
                            CurveLoop cl = BuildCurveLoop(loop);
                            if (cl != null) curveLoops.Add(cl);
                        }
                        // Each loop that fails BuildCurveLoop is dropped, and the room is skipped
                        // only when none survives; surviving loops give the outer edge and
                        // openings.
                        if (curveLoops.Count == 0) continue;

                        // 匹配房间材质，如果房间带有材料参数，自动匹配
                        FloorType ft = fallbackFT;
                        // A "Material" parameter takes precedence over the room's floor finish,
                        // and the finish is read only when that parameter is missing or its value
                        // is null.
                        string matName = room.LookupParameter("Material")?.AsString() ?? room.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR)?.AsString();
                        if (!string.IsNullOrWhiteSpace(matName))
                        {
                            // Substring match against type names: for example, finish "Tile" would
                            // pick the first type whose name contains "tile" in any case, else the
                            // fallback stays.
                            var matched = floorTypes.FirstOrDefault(x => x.Name.IndexOf(matName, StringComparison.OrdinalIgnoreCase) >= 0);
                            if (matched != null) ft = matched;
                        }

                        try
                        {
                            // A failure for one room is swallowed, so that room is left out of
                            // both result lists and the others proceed.
                            Floor floor = Floor.Create(doc, curveLoops, ft.Id, room.LevelId);
                            if (floor != null)
                            {
                                // The offset is only written when it is meaningfully non-zero, so
                                // the default 0 leaves the type's placement untouched.
                                if (Math.Abs(offsetFt) > 0.0001)
                                {
                                    Parameter opLevelOff = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                                    opLevelOff?.Set(offsetFt);
                                }
                                result.CreatedFloorIds.Add(ElementIdConverter.ToLong(floor.Id));
                                result.ProcessedRooms.Add($"{room.Number}室-{room.Name}");
                            }
                        }
                        catch { }
                    }

                    trans.Commit();
                    // Unlike wall dimensions, success here requires at least one floor, though the
                    // transaction is committed either way.
                    result.Success = result.CreatedFloorIds.Count > 0;
                    result.FloorsCreated = result.CreatedFloorIds.Count;
                    result.Message = $"圆满完成! 已成功根据选中房间包围盒线生成了 {result.FloorsCreated} 块建筑楼板。";
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    result.Success = false; result.Message = "楼板生成异常: " + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a closed CurveLoop from one boundary's segments, or returns null if none can be
        /// formed. It first tries the segments in their given order and then tries a greedy
        /// endpoint chain.
        /// </summary>
        private static CurveLoop BuildCurveLoop(IList<BoundarySegment> segments)
        {
            // Segments shorter than 0.001 ft are discarded because they cannot form a valid loop
            // edge.
            if (segments == null || segments.Count == 0) return null;
            var rawCurves = new List<Curve>();
            foreach (var seg in segments)
            {
                Curve c = seg.GetCurve();
                if (c != null && c.Length > 0.001) rawCurves.Add(c);
            }
            // Fewer than three usable curves cannot enclose an area.
            if (rawCurves.Count < 3) return null;

            // Checks that each curve's end meets the next curve's start within 0.005 ft, wrapping
            // from the last curve to the first.
            bool isAlreadyContiguous = true;
            for (int i = 0; i < rawCurves.Count; i++)
            {
                XYZ p1 = rawCurves[i].GetEndPoint(1);
                XYZ p2 = rawCurves[(i + 1) % rawCurves.Count].GetEndPoint(0);
                if (p1.DistanceTo(p2) > 0.005) { isAlreadyContiguous = false; break; }
            }

            if (isAlreadyContiguous)
            {
                try
                {
                    CurveLoop loop = new CurveLoop();
                    foreach (var c in rawCurves) loop.Append(c);
                    // An open loop, or an exception from Append, falls through to the reordering
                    // pass.
                    if (!loop.IsOpen()) return loop;
                }
                catch { }
            }

            // Greedy pass: start with the first curve and repeatedly attach whichever remaining
            // curve has an endpoint nearest the chain's current end.
            var remaining = new List<Curve>(rawCurves);
            var chain = new List<Curve>();
            chain.Add(remaining[0]);
            remaining.RemoveAt(0);

            while (remaining.Count > 0)
            {
                // Only the chain's end is extended, never its start, so the first curve fixes the
                // loop's starting point.
                XYZ currentEnd = chain.Last().GetEndPoint(1);
                int bestIdx = -1;
                bool needReverse = false;
                double minTol = double.MaxValue;

                for (int i = 0; i < remaining.Count; i++)
                {
                    var rc = remaining[i];
                    double d1 = rc.GetEndPoint(0).DistanceTo(currentEnd);
                    double d2 = rc.GetEndPoint(1).DistanceTo(currentEnd);
                    // A remaining curve whose end, not start, is closest is reversed before
                    // attaching, so the chain keeps running head to tail.
                    if (d1 < minTol) { minTol = d1; bestIdx = i; needReverse = false; }
                    if (d2 < minTol) { minTol = d2; bestIdx = i; needReverse = true; }
                }

                // The 0.1 ft gap tolerance is looser than the contiguity check. Once no curve is
                // that close the chain stops, and any curves still remaining are left out.
                if (bestIdx >= 0 && minTol < 0.1)
                {
                    Curve attachC = remaining[bestIdx];
                    remaining.RemoveAt(bestIdx);
                    if (needReverse) attachC = attachC.CreateReversed();
                    chain.Add(attachC);
                }
                else break;
            }

            // The chain is kept only if it closes on itself; otherwise null is returned and the
            // caller drops this loop.
            if (chain.Count >= 3)
            {
                try
                {
                    CurveLoop loop = new CurveLoop();
                    foreach (var c in chain) loop.Append(c);
                    if (!loop.IsOpen()) return loop;
                }
                catch { }
            }
            return null;
        }

        // Finds pairs of elements whose bounding boxes and geometry overlap and optionally isolates them
        public static McpClashDetectionResult DetectClashes(
            Document doc, UIDocument uidoc,
            string categoryNameA, string categoryNameB,
            bool autoIsolateInView = false, int maxClashes = 50)
        {
            var result = new McpClashDetectionResult
            {
                CategoryA = categoryNameA ?? "",
                CategoryB = categoryNameB ?? ""
            };

            if (doc == null) { result.Success = false; result.Message = "启动失败: Revit 当前未打开任何项目。"; return result; }

            // Both names must resolve to a category before any search runs, and the message then
            // echoes the raw inputs.
            var catA = ParseBuiltInCategory(categoryNameA);
            var catB = ParseBuiltInCategory(categoryNameB);

            if (!catA.HasValue || !catB.HasValue)
            {
                result.Success = false;
                result.Message = $"未删减子类别类别: '{categoryNameA}' vs '{categoryNameB}'，请检查名称";
                return result;
            }

            // Every non-type element of category A is tested against category B, so the cost grows
            // with the size of A times the candidates in B.
            var elA = new FilteredElementCollector(doc)
                .OfCategory(catA.Value).WhereElementIsNotElementType().ToElements();

            var clashes = new List<McpClashItem>();
            var clashElements = new List<ElementId>();
            // Keys use the smaller id first, so when both categories are the same, A against B and
            // B against A count once.
            var processedPairs = new HashSet<string>();

            foreach (var elem in elA)
            {
                if (clashes.Count >= maxClashes) break;

                BoundingBoxXYZ bb = elem.get_BoundingBox(null);
                if (bb == null) continue;

                try
                {
                    // The cheap bounding-box filter narrows candidates before the solid-geometry
                    // intersection test runs.
                    var bbFilter = new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max));
                    var intersectFilter = new ElementIntersectsElementFilter(elem);

                    var overlapping = new FilteredElementCollector(doc)
                        .OfCategory(catB.Value)
                        .WhereElementIsNotElementType()
                        .WherePasses(bbFilter)
                        .WherePasses(intersectFilter)
                        .Excluding(new List<ElementId> { elem.Id })
                        .ToElements();

                    foreach (var other in overlapping)
                    {
                        if (clashes.Count >= maxClashes) break;

                        long idA = ElementIdConverter.ToLong(elem.Id);
                        long idB = ElementIdConverter.ToLong(other.Id);
                        // Example: ids 812 and 305 give the key "305-812" whichever element is
                        // visited first.
                        string pairKey = idA < idB ? idA + "-" + idB : idB + "-" + idA;
                        if (!processedPairs.Add(pairKey)) continue;

                        bool areJoined = false;
                        try { areJoined = JoinGeometryUtils.AreElementsJoined(doc, elem, other); } catch { }

                        var otherBb = other.get_BoundingBox(null);
                        // The clash point is the average of the two box centres; for centres at x
                        // = 10 ft and 20 ft it is 15 ft, reported as 4.57 m.
                        var mid = (bb.Min + bb.Max) * 0.5;
                        if (otherBb != null) mid = (mid + (otherBb.Min + otherBb.Max) * 0.5) * 0.5;

                        clashes.Add(new McpClashItem
                        {
                            ElementAId = idA,
                            ElementAName = elem.Name ?? "",
                            ElementACategory = elem.Category?.Name ?? categoryNameA,
                            ElementBId = idB,
                            ElementBName = other.Name ?? "",
                            ElementBCategory = other.Category?.Name ?? categoryNameB,
                            ClashPointX = Math.Round(mid.X * FeetToMeters, 2),
                            ClashPointY = Math.Round(mid.Y * FeetToMeters, 2),
                            ClashPointZ = Math.Round(mid.Z * FeetToMeters, 2),
                            IsJoined = areJoined
                        });

                        // Elements are added once per clash, so repeats are removed before
                        // isolation.
                        clashElements.Add(elem.Id);
                        clashElements.Add(other.Id);
                    }
                }
                catch { }
            }

            // The cap is checked in both loops, so TotalClashes never exceeds maxClashes, and an
            // element that throws is skipped.
            result.TotalClashes = clashes.Count;
            result.Clashes = clashes;
            result.Success = true;
            result.Message = $"共侦测到 {clashes.Count} 处物理碰撞冲突 (类别 {categoryNameA} 与类别 {categoryNameB})";

            // 在 UI 进程里执行 View 隔离
            if (autoIsolateInView && clashElements.Count > 0 && uidoc != null)
            {
                try
                {
                    // When the active view is not 3D, the first non-template 3D view becomes
                    // active before isolating, if one exists.
                    if (uidoc.ActiveView.ViewType != ViewType.ThreeD)
                    {
                        var view3d = new FilteredElementCollector(doc)
                            .OfClass(typeof(View3D)).Cast<View3D>()
                            .FirstOrDefault(v => !v.IsTemplate);
                        if (view3d != null) uidoc.ActiveView = view3d;
                    }

                    // Isolation is temporary, so it lasts until the user resets it, and
                    // ShowElements then frames the isolated elements.
                    var uniqueElems = clashElements.Distinct().ToList();
                    uidoc.ActiveView.IsolateElementsTemporary(uniqueElems);
                    uidoc.ShowElements(uniqueElems);
                }
                catch { }
            }

            return result;
        }
    }
}
