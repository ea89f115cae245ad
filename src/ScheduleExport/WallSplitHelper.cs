/*
 * Splits compound walls into one wall per layer group inside a single Revit transaction, and also
 * offers a dry-run count and a separate join pass. Candidate walls come from the selection, the
 * active view or the whole model. Each wall's layers are read and grouped, a wall type is resolved per group, and
 * offset placements are computed and reconciled across all sources before any new wall is created.
 * The new walls may then be joined to each other, and the originals are either deleted, with their
 * doors, windows and rectangular openings rebuilt on the thickest new wall, or hidden in the
 * active view. Every routine reports counts, warnings, errors and elapsed time through a
 * LayerSplitResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    /// <summary>
    /// Holds no state between calls. The two editing methods each start their own Transaction on
    /// the document they are given, so a caller must not already have one open on that document.
    /// </summary>
    public static class WallSplitHelper
    {
        /// <summary>
        /// Returns only walls whose type has a compound structure; types where GetCompoundStructure
        /// returns null are dropped. A null document yields an empty list.
        /// </summary>
        public static List<Wall> CollectCandidateWalls(Document doc, UIDocument uiDoc, LayerSplitSettings settings)
        {
            List<Wall> candidates = new List<Wall>();
            if (doc == null) return candidates;

            // The selection is used only when the scope is ActiveSelection and a UIDocument is
            // given, the active view only when the scope is ActiveView and a view is open. Any
            // other case falls through to the whole-model scan below.
            if (settings.Scope == SourceScope.ActiveSelection && uiDoc != null)
            {
                var selectedIds = uiDoc.Selection.GetElementIds();
                foreach (var id in selectedIds)
                {
                    Element el = doc.GetElement(id);
                    // Selected elements that are not walls, or are walls without layers, are
                    // skipped silently.
                    if (el is Wall w && w.WallType.GetCompoundStructure() != null)
                    {
                        candidates.Add(w);
                    }
                }
            }
            else if (settings.Scope == SourceScope.ActiveView && uiDoc?.ActiveView != null)
            {
                var collector = new FilteredElementCollector(doc, uiDoc.ActiveView.Id)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType();

                foreach (Element el in collector)
                {
                    if (el is Wall w && w.WallType.GetCompoundStructure() != null)
                    {
                        candidates.Add(w);
                    }
                }
            }
            else
            {
                // This collector is not limited to any view, so it returns every wall instance in
                // the document.
                var collector = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType();

                foreach (Element el in collector)
                {
                    if (el is Wall w && w.WallType.GetCompoundStructure() != null)
                    {
                        candidates.Add(w);
                    }
                }
            }

            return candidates;
        }

        /// <summary>
        /// Works as a preview: it reads and groups the layers of every candidate and predicts how
        /// many walls and wall types a real run would produce. It creates nothing and opens no
        /// transaction, so the document is left unchanged.
        /// </summary>
        public static LayerSplitResult SplitCandidateWalls(Document doc, UIDocument uiDoc, LayerSplitSettings settings, List<LayerInfo> layers)
        {
            Stopwatch sw = Stopwatch.StartNew();
            LayerSplitResult result = new LayerSplitResult();

            List<Wall> walls = CollectCandidateWalls(doc, uiDoc, settings);
            result.TotalCandidateWalls = walls.Count;
            // In the preview every candidate is reported as processed, because no per-wall work
            // can fail here.
            result.TotalProcessedWalls = walls.Count;

            // With no candidates, the result holds only the "nothing found" message and the
            // elapsed time.
            if (walls.Count == 0)
            {
                result.LogMessages.Add("Không tìm thấy tường compound structure nào trong phạm vi hiện tại.");
                sw.Stop();
                result.ExecutionTimeMs = sw.ElapsedMilliseconds;
                return result;
            }

            // Group walls by WallType
            var wallGroups = walls.GroupBy(w => w.WallType.Name).ToList();

            // LOGS
            result.LogMessages.Add("=== BÁO CÁO PHÂN TÍCH TƯỜNG MECCANO ===");
            result.LogMessages.Add($"Nguồn quét: {settings.Scope}");
            result.LogMessages.Add($"Tổng số tường tách được (meccano core + tường đơn): {walls.Count}");
            result.LogMessages.Add($"Số nhóm tường duy nhất: {wallGroups.Count} loại.");

            // One log line per wall-type name with its wall count. For example, 12 walls of one
            // type and 3 of another give two lines.
            foreach (var g in wallGroups)
            {
                result.LogMessages.Add($" - Nhóm tường {g.Key}: {g.Count()} bức.");
            }

            result.LogMessages.Add("=========================================");

            result.LogMessages.Add("=== CẤU HÌNH ĐÃ CHỌN ===");
            result.LogMessages.Add($"- Preset Tách lớp: {settings.Preset}");
            result.LogMessages.Add($"- Vị trí trục mới: {settings.Alignment}");
            result.LogMessages.Add($"- Tường gốc: {settings.OriginalWallAction}");

            int totalGeneratedWalls = 0;
            // This is a set, so a name produced by several walls, or by several source types, is
            // counted once in TotalCreatedTypes.
            HashSet<string> plannedNewTypeNames = new HashSet<string>();

            // Phase 2: Dry Run thiết kế, dự báo lịch trình tách tường
            foreach (var sourceWall in walls)
            {
                // Layers are read per wall, not per type, so walls sharing a type each add their
                // groups. For example, 10 walls of a type that yields 3 groups add 30 to the
                // predicted wall count but only 3 planned type names.
                List<LayerInfo> sourceLayers = WallLayerReader.BuildLayerInfos(sourceWall.WallType, doc);
                List<LayerGroup> groups = LayerGrouper.BuildGroups(sourceLayers, settings.Preset);
                // The preview does not drop zero-thickness or membrane-only groups the way the
                // executing path does under SplitEveryLayer, so its counts include them.
                totalGeneratedWalls += groups.Count;

                foreach (var g in groups)
                {
                    string safeBase = g.GroupName.Replace(" ", "_");
                    // Builds the predicted type name as prefix, then group name with spaces turned
                    // into underscores, then the rounded thickness. For example, prefix "X_",
                    // group "Core Brick" and 110.4 mm give "X_Core_Brick_110mm". Math.Round rounds
                    // midpoints to even, so 110.5 also gives 110.
                    string newName = $"{settings.CustomWallTypePrefix}{safeBase}_{Math.Round(g.TotalThicknessMm, 0)}mm";
                    plannedNewTypeNames.Add(newName);
                }
            }

            result.TotalGeneratedWalls = totalGeneratedWalls;
            result.TotalCreatedTypes = plannedNewTypeNames.Count;

            result.LogMessages.Add($"Dự kiến sẽ tạo ra {totalGeneratedWalls}");
            result.LogMessages.Add($"Số lượng Loại Tường (WallType) mới dự kiến tạo: {plannedNewTypeNames.Count}");

            if (plannedNewTypeNames.Count > 0)
            {
                result.LogMessages.Add("Một số Loại Tường mới dự kiến: ");
                foreach (string typeName in plannedNewTypeNames.Take(5))
                {
                    result.LogMessages.Add($"   • {typeName}");
                }
                // Only five names are listed. With 8 planned names, five are printed plus a line
                // saying 3 more exist.
                if (plannedNewTypeNames.Count > 5)
                {
                    result.LogMessages.Add($"   ... và {plannedNewTypeNames.Count - 5} loại tường khác.");
                }
            }

            result.LogMessages.Add("=========================================");
            result.LogMessages.Add("=== PARAMETER HANDLING ===");
            result.LogMessages.Add("Instance Parameters: " + (settings.CopyInstanceParameters ? "Có" : "Không"));
            // Constraints are reported as preserved only when both the base and the top flags are
            // set; one flag alone reads as not fully preserved.
            result.LogMessages.Add("Revit constraints: " + (settings.PreserveBaseConstraint && settings.PreserveTopConstraint ? "Bảo lưu" : "Không bảo lưu đầy đủ Base/Top."));
            result.LogMessages.Add("Room bounding: " + (settings.PreserveRoomBounding ? "Bảo lưu" : "Không"));
            result.LogMessages.Add("Auto join generated walls: " + (settings.JoinGeneratedWalls ? "Có" : "Không"));

            sw.Stop();
            result.ExecutionTimeMs = sw.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Performs the split for real, inside one transaction. Failures on a single wall are
        /// recorded and that wall is skipped. Any exception that escapes the inner handlers rolls
        /// back everything, including types already created.
        /// </summary>
        public static LayerSplitResult SplitWallsInTransaction(Document doc, UIDocument uiDoc, LayerSplitSettings settings, List<LayerInfo> layers)
        {
            Stopwatch sw = Stopwatch.StartNew();
            LayerSplitResult result = new LayerSplitResult();

            using (Transaction trans = new Transaction(doc, "Tách Tường Theo Lớp (Dynamo)"))
            {
                try
                {
                    trans.Start();

                    List<Wall> walls = CollectCandidateWalls(doc, uiDoc, settings);
                    result.TotalCandidateWalls = walls.Count;

                    // Nothing to split, so the transaction is rolled back and only an error is
                    // returned.
                    if (walls.Count == 0)
                    {
                        result.Errors.Add("Không tìm thấy tường lõi meccano hoặc tường đơn hợp lệ trong phạm vi thực thi.");
                        trans.RollBack();
                        return result;
                    }

                    // The Custom preset only creates or finds wall types. It returns before any
                    // wall is split, deleted or hidden.
                    if (settings.Preset == LayerPresetOption.Custom)
                    {
                        int typesCreated = 0;
                        // Each source wall type is handled once, however many candidate walls use
                        // it.
                        HashSet<ElementId> processedSourceTypeIds = new HashSet<ElementId>();

                        foreach (Wall sourceWall in walls)
                        {
                            try
                            {
                                if (processedSourceTypeIds.Contains(sourceWall.WallType.Id))
                                    continue;

                                processedSourceTypeIds.Add(sourceWall.WallType.Id);

                                List<LayerInfo> finalLayers = WallLayerReader.BuildLayerInfos(sourceWall.WallType, doc);
                                if (finalLayers == null || finalLayers.Count == 0) continue;

                                // When the user defined custom groups, the same list is applied to
                                // every source type. Otherwise groups are built from that type's
                                // own layers.
                                List<LayerGroup> groups = settings.CustomGroups.Count > 0 ? settings.CustomGroups : LayerGrouper.BuildGroups(finalLayers, LayerPresetOption.Custom);
                                foreach (var group in groups)
                                {
                                    WallType matchedType = WallTypeResolver.ResolveWallType(doc, sourceWall.WallType, group, settings.ReuseMatchingWallTypes, settings.AutoCreateMissingWallTypes, settings.CustomWallTypePrefix);
                                    // Counts every non-null resolution, whether reused or newly
                                    // made. For example, 2 source types with 3 groups each, all
                                    // resolved, give 6, even if some resolve to the same type.
                                    if (matchedType != null)
                                        typesCreated++;
                                }
                                // In this branch TotalProcessedWalls counts distinct source types,
                                // not walls.
                                result.TotalProcessedWalls++;
                            }
                            catch (Exception ex2)
                            {
                                // A failure on one type is logged, and the loop continues with the
                                // next type.
                                result.Errors.Add("Lỗi khi tạo loại tường cho " + sourceWall.WallType.Name + ": " + ex2.Message);
                            }
                        }

                        trans.Commit();
                        sw.Stop();
                        result.ExecutionTimeMs = sw.ElapsedMilliseconds;
                        result.TotalCreatedTypes = typesCreated;
                        result.TotalGeneratedWalls = 0;
                        result.LogMessages.Add("=== KẾT QUẢ TẠO LOẠI TƯỜNG ===");
                        result.LogMessages.Add("Số lượng Loại Tường mới được tạo/tìm thấy: " + typesCreated);
                        result.LogMessages.Add("Không tách tường thực tế do chế độ 'Chỉ tạo loại tường' được chọn.");
                        return result;
                    }

                    int totalGeneratedWalls = 0;
                    List<ElementId> wallsToDelete = new List<ElementId>();
                    List<ElementId> wallsToIsolate = new List<ElementId>();
                    List<WallSplitPlacement> allRequests = new List<WallSplitPlacement>();

                    // This loop only plans. Types are resolved and placements gathered, but no
                    // wall is created until every source wall has been planned.
                    foreach (Wall sourceWall in walls)
                    {
                        try
                        {
                            List<LayerInfo> finalLayers = WallLayerReader.BuildLayerInfos(sourceWall.WallType, doc);
                            if (finalLayers == null || finalLayers.Count == 0) continue;

                            List<LayerGroup> groups = LayerGrouper.BuildGroups(finalLayers, settings.Preset);
                            if (settings.Preset == LayerPresetOption.Custom && settings.CustomGroups.Count > 0)
                                groups = settings.CustomGroups;

                            List<LayerGroup> validGroups = new List<LayerGroup>();

                            foreach (var group in groups)
                            {
                                // A group counts as empty when it is thinner than 0.0001 ft or
                                // consists of a single membrane layer. Such groups are dropped
                                // only under SplitEveryLayer; other presets keep them.
                                bool isZero = group.TotalThicknessFeet < 0.0001 || (group.Layers.Count == 1 && group.Layers[0].Function == MaterialFunctionAssignment.Membrane);
                                if (settings.Preset == LayerPresetOption.SplitEveryLayer && isZero)
                                {
                                    LayerInfo layerInfo = group.Layers.FirstOrDefault();
                                    string materialName = layerInfo != null && !string.IsNullOrWhiteSpace(layerInfo.MaterialName) ? layerInfo.MaterialName : group.GroupName;
                                    // LayerIndex is zero-based, so index 0 is reported as layer 1.
                                    // Without layer info the group name and layer 1 are used.
                                    int layerIdx = layerInfo != null ? (layerInfo.LayerIndex + 1) : 1;
                                    string warnMsg = $"Bỏ qua lớp {materialName} (Lớp {layerIdx}) — tường tách tách ra có độ dày khung lõi bằng 0!";
                                    // Walls of the same type produce identical warnings, and each
                                    // warning text is stored once.
                                    if (!result.Warnings.Contains(warnMsg)) result.Warnings.Add(warnMsg);
                                    continue;
                                }
                                validGroups.Add(group);
                            }

                            // A wall with no usable groups is left untouched. It is neither
                            // counted as processed nor queued for deletion or hiding.
                            if (validGroups.Count == 0)
                                continue;


                            foreach (var vgroup in validGroups)
                            {
                                // The return value is not kept. The creation loop later reads
                                // request.Group.TargetWallType and skips any request where it is
                                // null.
                                WallTypeResolver.ResolveWallType(doc, sourceWall.WallType, vgroup, settings.ReuseMatchingWallTypes, settings.AutoCreateMissingWallTypes, settings.CustomWallTypePrefix);
                            }

                            // Produces one placement request per valid group, each carrying the
                            // source wall id and an offset location curve that depends on the
                            // chosen alignment.
                            var stackRequests = WallSplitter.BuildLayerOffsets(sourceWall, finalLayers, validGroups, settings.Alignment);
                            allRequests.AddRange(stackRequests);

                            // Originals are only queued here. Deletion and hiding happen after the
                            // new walls exist, so the source wall can still be read while its
                            // replacements are built and its inserts collected.
                            if (settings.OriginalWallAction == OriginalWallOption.DeleteOriginal)
                                wallsToDelete.Add(sourceWall.Id);
                            else if (settings.OriginalWallAction == OriginalWallOption.HideOriginal)
                                wallsToIsolate.Add(sourceWall.Id);

                            result.TotalProcessedWalls++;
                        }
                        catch (Exception ex)
                        {
                            // Because queuing is the last step that can throw, a wall that fails
                            // here is never deleted or hidden.
                            result.FailedWalls++;
                            result.Errors.Add($"Lỗi tách tường #{sourceWall.Id.GetElementIdValue()}: {ex.Message}");
                        }
                    }

                    // Placements are reconciled across all source walls together, so one wall's
                    // offset curves can be adjusted by its neighbours. This must happen before any
                    // wall is created.
                    allRequests = WallSplitter.ResolveOffsetIntersections(allRequests, walls);


                    // Maps each source wall id to the walls created from it. The map drives the
                    // per-source joins and the choice of host for moved inserts.
                    Dictionary<ElementId, List<Wall>> mappedSourceToCreatedWalls = new Dictionary<ElementId, List<Wall>>();
                    List<Wall> allCreatedWalls = new List<Wall>();

                    foreach (var request in allRequests)
                    {
                        if (request.Group.TargetWallType == null) continue;

                        Wall sourceWall = walls.FirstOrDefault(w => w.Id == request.SourceWallId);
                        if (sourceWall == null) continue;

                        // A null return is skipped silently and is not counted in
                        // totalGeneratedWalls.
                        Wall newWall = WallSplitter2.CreateSplitWall(doc, sourceWall, request.OffsetCurve, request.Group.TargetWallType, settings);
                        if (newWall != null)
                        {
                            if (!mappedSourceToCreatedWalls.ContainsKey(sourceWall.Id))
                                mappedSourceToCreatedWalls[sourceWall.Id] = new List<Wall>();
                            mappedSourceToCreatedWalls[sourceWall.Id].Add(newWall);
                            allCreatedWalls.Add(newWall);
                            totalGeneratedWalls++;
                        }
                    }

                    if (settings.JoinGeneratedWalls)
                    {
                        // Regenerates first so the new walls have geometry before joining. A
                        // failed regenerate is ignored.
                        try { doc.Regenerate(); } catch { }

                        foreach (var kvp in mappedSourceToCreatedWalls)
                        {
                            List<Wall> stackParts = kvp.Value;
                            // Parts of the same source wall are joined pairwise when their types
                            // differ. For example, 3 parts give pairs (0,1), (0,2) and (1,2).
                            if (stackParts.Count > 1)
                            {
                                for (int i = 0; i < stackParts.Count; i++)
                                {
                                    for (int j = i + 1; j < stackParts.Count; j++)
                                    {
                                        try
                                        {
                                            Wall w1 = stackParts[i];
                                            Wall w2 = stackParts[j];
                                            if (w1.WallType.Id != w2.WallType.Id && !JoinGeometryUtils.AreElementsJoined(doc, w1, w2))
                                            {
                                                JoinGeometryUtils.JoinGeometry(doc, w1, w2);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }

                        // Nối các tường mới có đầu mút hoặc trục chạm nhau
                        for (int i = 0; i < allCreatedWalls.Count; i++)
                        {
                            for (int j = i + 1; j < allCreatedWalls.Count; j++)
                            {
                                try
                                {
                                    Wall w1 = allCreatedWalls[i];
                                    Wall w2 = allCreatedWalls[j];
                                    if (w1.Id == w2.Id) continue;

                                    LocationCurve lc1 = w1.Location as LocationCurve;
                                    LocationCurve lc2 = w2.Location as LocationCurve;
                                    if (lc1 == null || lc2 == null) continue;

                                    XYZ a0 = lc1.Curve.GetEndPoint(0);
                                    XYZ a1 = lc1.Curve.GetEndPoint(1);
                                    XYZ b0 = lc2.Curve.GetEndPoint(0);
                                    XYZ b1 = lc2.Curve.GetEndPoint(1);

                                    // Uses a tolerance of 0.2 ft in internal units. endsMeet
                                    // catches end-to-end or corner contact; curvesTouch catches
                                    // one wall's end lying on the other wall's line, as in a T
                                    // junction. For example, ends 0.15 ft apart join, and ends
                                    // 0.25 ft apart do not.
                                    bool endsMeet = a0.DistanceTo(b0) < 0.2 || a0.DistanceTo(b1) < 0.2 || a1.DistanceTo(b0) < 0.2 || a1.DistanceTo(b1) < 0.2;
                                    bool curvesTouch = lc2.Curve.Distance(a0) < 0.2 || lc2.Curve.Distance(a1) < 0.2 || lc1.Curve.Distance(b0) < 0.2 || lc1.Curve.Distance(b1) < 0.2;

                                    if ((endsMeet || curvesTouch) && !JoinGeometryUtils.AreElementsJoined(doc, w1, w2))
                                    {
                                        JoinGeometryUtils.JoinGeometry(doc, w1, w2);
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    // Deletion runs after all creation and joining, one source wall at a time. A
                    // failure becomes a warning and does not stop the other deletions.
                    if (wallsToDelete.Count > 0)
                    {
                        foreach (ElementId wallId in wallsToDelete)
                        {
                            try
                            {
                                Element el = doc.GetElement(wallId);
                                if (el is Wall sourceWall)
                                {
                                    // The hosted elements are collected before the delete because
                                    // deleting the host removes them with it. They are recreated
                                    // on the widest child afterwards. For example, children 0.05,
                                    // 0.33 and 0.08 ft wide make the 0.33 ft wall the host.
                                    if (mappedSourceToCreatedWalls.TryGetValue(wallId, out List<Wall> childWalls) && childWalls != null && childWalls.Count > 0)
                                    {
                                        // Chọn tường mới dày nhất làm tường chủ cho các phần tử nhúng
                                        Wall newHost = childWalls.OrderByDescending(w => w.Width).FirstOrDefault();

                                        // Thu thập tất cả các phần tử nhúng lỗ mở (cửa sổ, cửa ra vào, v.v.)
                                        List<InsertInfo> inserts = CollectHostInserts(doc, sourceWall);

                                        // Đổi trạng thái ghim (Pin) để xóa được tường nếu người dùng đang ghim tường gốc
                                        if (el.Pinned)
                                        {
                                            el.Pinned = false;
                                        }

                                        // Xóa tường gốc khỏi dự án
                                        doc.Delete(wallId);

                                        // Chuyển các lỗ mở và phần tử nhúng sang tường mới
                                        if (newHost != null && inserts.Count > 0)
                                        {
                                            // Each insert that cannot be recreated adds a warning
                                            // rather than an error, and the remaining inserts are
                                            // still tried.
                                            RestoreImportedHostInsertsOnWall(doc, inserts, newHost, result);
                                        }
                                    }
                                    else
                                    {
                                        // Không có tường tách được: giữ lại tường gốc cùng các lỗ mở nhúng
                                        result.Warnings.Add($"Giữ lại tường nguồn #{wallId.GetElementIdValue()} vì không tạo được tường tách nào.");
                                    }
                                }
                                else if (el != null)
                                {
                                    // This id no longer resolves to a wall, but the element is
                                    // still unpinned and deleted.
                                    if (el.Pinned)
                                    {
                                        el.Pinned = false;
                                    }
                                    doc.Delete(wallId);
                                }
                            }
                            catch (Exception ex)
                            {
                                result.Warnings.Add($"Không thể xóa tường nguồn #{wallId.GetElementIdValue()}: {ex.Message}");
                            }
                        }
                    }

                    // Ẩn các tường gốc trên màn chiếu hiện tại nếu chọn Hide
                    if (wallsToIsolate.Count > 0)
                    {
                        // Hiding needs an active view. Without a UIDocument the originals stay
                        // visible and no warning is added. HideElements changes only that view,
                        // not the model.
                        if (uiDoc?.ActiveView != null)
                        {
                            try
                            {
                                View view = uiDoc.ActiveView;
                                // Only ids that still resolve to elements are passed to
                                // HideElements.
                                List<ElementId> visibleIds = wallsToIsolate.Where(id => doc.GetElement(id) != null).ToList();
                                if (visibleIds.Count > 0)
                                {
                                    view.HideElements(visibleIds);
                                }
                            }
                            catch (Exception ex)
                            {
                                result.Warnings.Add($"Không thể ẩn tường gốc trên màn chiếu hiện tại: {ex.Message}");
                            }
                        }
                    }

                    trans.Commit();
                    sw.Stop();
                    result.ExecutionTimeMs = sw.ElapsedMilliseconds;
                    result.TotalGeneratedWalls = totalGeneratedWalls;
                    result.LogMessages.Add($"Thực thi tách tường thành công. Xử lý {result.TotalProcessedWalls} tường, tạo mới {totalGeneratedWalls} phân đoạn tường trong {result.ExecutionTimeMs} ms.");
                }
                catch (Exception ex)
                {
                    // Any exception that escapes the inner handlers discards the whole
                    // transaction: new types, new walls, joins and deletions alike.
                    trans.RollBack();
                    sw.Stop();
                    result.ExecutionTimeMs = sw.ElapsedMilliseconds;
                    result.Errors.Add("Lỗi nghiêm trọng khi hoàn tất thao tác: " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Joins walls that touch or nearly touch, in layer-priority order. Unlike the splitter,
        /// this accepts any wall, compound or not; an ActiveView scope collects only the walls
        /// visible in that view.
        /// </summary>
        public static LayerSplitResult JoinIntersectingWalls(Document doc, UIDocument uiDoc, LayerSplitSettings settings)
        {
            LayerSplitResult result = new LayerSplitResult();
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            using (Transaction trans = new Transaction(doc, "Ghép Nối Tường Meccano"))
            {
                // Start is called outside the try, so a failure to start propagates to the caller
                // rather than being logged.
                trans.Start();
                try
                {
                    List<Wall> walls = new List<Wall>();
                    if (settings.Scope == SourceScope.ActiveSelection && uiDoc != null)
                    {
                        var selIds = uiDoc.Selection.GetElementIds();
                        foreach (var id in selIds)
                        {
                            Element el = doc.GetElement(id);
                            if (el is Wall w) walls.Add(w);
                        }
                    }
                    else if (settings.Scope == SourceScope.ActiveView && uiDoc?.ActiveView != null)
                    {
                        var collector = new FilteredElementCollector(doc, uiDoc.ActiveView.Id)
                            .OfClass(typeof(Wall))
                            .WhereElementIsNotElementType();
                        walls.AddRange(collector.Cast<Wall>());
                    }
                    else
                    {
                        var collector = new FilteredElementCollector(doc)
                            .OfClass(typeof(Wall))
                            .WhereElementIsNotElementType();
                        walls.AddRange(collector.Cast<Wall>());
                    }

                    result.TotalCandidateWalls = walls.Count;
                    // Fewer than 2 walls cannot form a pair, so the transaction is rolled back and
                    // only a message is returned.
                    if (walls.Count < 2)
                    {
                        trans.RollBack();
                        sw.Stop();
                        result.LogMessages.Add("Cần ít nhất 2 tường để thực thi ghép nối cơ học.");
                        return result;
                    }

                    // Regenerate the model to update wall geometries and bounding boxes correctly.
                    doc.Regenerate();

                    int joinsCreated = 0;
                    int orderSwapped = 0;

                    // Allow joins at both ends of every wall.
                    foreach (var w in walls)
                    {
                        // Re-enables joining at both ends (indices 0 and 1) of every wall. A wall
                        // that rejects this is skipped quietly.
                        try { WallUtils.AllowWallJoinAtEnd(w, 0); } catch { }
                        try { WallUtils.AllowWallJoinAtEnd(w, 1); } catch { }
                    }

                    // Tests every unordered pair once, so the cost grows with the square of the
                    // count; 100 walls give 4950 pairs.
                    for (int i = 0; i < walls.Count; i++)
                    {
                        for (int j = i + 1; j < walls.Count; j++)
                        {
                            try
                            {
                                Wall wA = walls[i];
                                Wall wB = walls[j];

                                if (wA == null || wB == null || wA.Id == wB.Id) continue;
                                
                                // Ensure both walls are valid, active and not deleted
                                if (!wA.IsValidObject || !wB.IsValidObject) continue;

                                // Quick bounding box filter before computing expensive exact intersections (T or X joins).
                                BoundingBoxXYZ bbA = wA.get_BoundingBox(null);
                                // A null view argument gives the model bounding box. Walls without
                                // one are skipped.
                                BoundingBoxXYZ bbB = wB.get_BoundingBox(null);
                                if (bbA == null || bbB == null) continue;

                                // Grows each box by 2 ft in X and Y and by 1 ft in Z, and takes
                                // Min and Max so the corners are ordered. For example, X from 0 to
                                // 10 becomes -2 to 12, so walls up to 4 ft apart in plan still
                                // pass this filter.
                                Outline outlineA = new Outline(
                                    new XYZ(Math.Min(bbA.Min.X, bbA.Max.X) - 2.0, Math.Min(bbA.Min.Y, bbA.Max.Y) - 2.0, Math.Min(bbA.Min.Z, bbA.Max.Z) - 1.0),
                                    new XYZ(Math.Max(bbA.Min.X, bbA.Max.X) + 2.0, Math.Max(bbA.Min.Y, bbA.Max.Y) + 2.0, Math.Max(bbA.Min.Z, bbA.Max.Z) + 1.0));

                                Outline outlineB = new Outline(
                                    new XYZ(Math.Min(bbB.Min.X, bbB.Max.X) - 2.0, Math.Min(bbB.Min.Y, bbB.Max.Y) - 2.0, Math.Min(bbB.Min.Z, bbB.Max.Z) - 1.0),
                                    new XYZ(Math.Max(bbB.Min.X, bbB.Max.X) + 2.0, Math.Max(bbB.Min.Y, bbB.Max.Y) + 2.0, Math.Max(bbB.Min.Z, bbB.Max.Z) + 1.0));

                                if (!outlineA.Intersects(outlineB, 0.0001)) continue;

                                // A lower rank means the wall type's best-ranked layer has a
                                // smaller layer-function number; see GetLayerFunctionRank.
                                int priorityA = GetLayerFunctionRank(wA);
                                int priorityB = GetLayerFunctionRank(wB);

                                // Step 1: Create join if none exists
                                if (!JoinGeometryUtils.AreElementsJoined(doc, wA, wB))
                                {
                                    try
                                    {
                                        // When ranks are equal, wall A is passed first.
                                        if (priorityA <= priorityB)
                                        {
                                            JoinGeometryUtils.JoinGeometry(doc, wA, wB);
                                        }
                                        else
                                        {
                                            JoinGeometryUtils.JoinGeometry(doc, wB, wA);
                                        }
                                        // Counts only joins whose JoinGeometry call returned
                                        // without throwing.
                                        joinsCreated++;
                                    }
                                    catch { }
                                }

                                // Step 2: Ensure order is correct (lower priority wall cuts higher priority wall)
                                if (JoinGeometryUtils.AreElementsJoined(doc, wA, wB))
                                {
                                    try
                                    {
                                        // True when wA cuts wB. After this step the wall with the
                                        // smaller rank is the cutting one; equal ranks keep
                                        // whatever order exists. Joins made before this method ran
                                        // are reordered too. For example, ranks A = 1 and B = 4
                                        // with B cutting cause a switch.
                                        bool isACutting = JoinGeometryUtils.IsCuttingElementInJoin(doc, wA, wB);
                                        
                                        if (priorityA < priorityB && !isACutting)
                                        {
                                            JoinGeometryUtils.SwitchJoinOrder(doc, wA, wB);
                                            orderSwapped++;
                                        }
                                        else if (priorityB < priorityA && isACutting)
                                        {
                                            JoinGeometryUtils.SwitchJoinOrder(doc, wB, wA);
                                            orderSwapped++;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }

                    trans.Commit();
                    sw.Stop();
                    result.ExecutionTimeMs = sw.ElapsedMilliseconds;
                    result.LogMessages.Add($"Hoàn tất nối tường cơ học!");
                    // Reports the number of walls considered, not the number of pairs tested.
                    result.LogMessages.Add($" - Xét nối chéo {walls.Count}");
                    result.LogMessages.Add($" - Tạo mới {joinsCreated}");
                    result.LogMessages.Add($" - Thiết lập lại {orderSwapped}");
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    sw.Stop();
                    result.ExecutionTimeMs = sw.ElapsedMilliseconds;
                    result.Errors.Add("Lỗi nối tường cơ học: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Records enough about each door, window or rectangular opening hosted by the wall to
        /// rebuild it on another wall after this one is deleted.
        /// </summary>
        private static List<InsertInfo> CollectHostInserts(Document doc, Wall wall)
        {
            var inserts = new List<InsertInfo>();
            try
            {
                // Asks for rectangular openings and shared embedded inserts, but not shadows or
                // embedded walls.
                IList<ElementId> hostedIds = wall.FindInserts(true, false, false, true);
                if (hostedIds == null || hostedIds.Count == 0) return inserts;

                foreach (var hId in hostedIds)
                {
                    Element el = doc.GetElement(hId);
                    if (el == null || !el.IsValidObject) continue;

                    if (el is FamilyInstance fi)
                    {
                        // Only point-located family instances with a symbol are kept. Instances
                        // placed any other way are skipped.
                        if (fi.Location is LocationPoint lp && fi.Symbol != null)
                        {
                            // The level falls back to the host wall's level when the instance's
                            // own LevelId does not resolve to a Level.
                            var insert = new InsertInfo
                            {
                                HostElementId = hId,
                                Symbol = fi.Symbol,
                                Point = lp.Point,
                                Level = doc.GetElement(fi.LevelId) as Level ?? doc.GetElement(wall.LevelId) as Level,
                                StructuralType = fi.StructuralType,
                                HandFlipped = fi.HandFlipped,
                                FacingFlipped = fi.FacingFlipped
                            };
                            try
                            {
                                // The sill height is stored only when the parameter exists and has
                                // a value, so an instance without it keeps a null Offset.
                                Parameter pSill = fi.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                                if (pSill != null && pSill.HasValue)
                                {
                                    insert.Offset = pSill.AsDouble();
                                }
                                insert.FirstTextValue = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                                insert.SecondTextValue = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                            }
                            catch { }
                            inserts.Add(insert);
                        }
                    }
                    else if (el is Opening op && op.IsRectBoundary)
                    {
                        // The first two boundary points are kept as the opposite corners, and
                        // Point is their midpoint. For example, (0,0,0) and (4,0,8) give (2,0,4).
                        IList<XYZ> boundaryRect = op.BoundaryRect;
                        if (boundaryRect != null && boundaryRect.Count >= 2)
                        {
                            inserts.Add(new InsertInfo
                            {
                                HostElementId = hId,
                                IsOpening = true,
                                BoundaryStart = boundaryRect[0],
                                BoundaryEnd = boundaryRect[1],
                                Point = (boundaryRect[0] + boundaryRect[1]) * 0.5
                            });
                        }
                    }
                }
            }
            catch { }
            return inserts;
        }

        /// <summary>
        /// Recreates collected inserts on the given wall. Each insert is handled on its own, and
        /// its failure becomes a warning carrying the old element id.
        /// </summary>
        private static void RestoreImportedHostInsertsOnWall(Document doc, List<InsertInfo> inserts, Wall newWall, LayerSplitResult res)
        {
            if (inserts == null || inserts.Count == 0 || newWall == null || !newWall.IsValidObject) return;

            foreach (var it in inserts)
            {
                try
                {
                    if (it.IsOpening)
                    {
                        // Rebuilds a rectangular wall opening from the two stored corners.
                        doc.Create.NewOpening(newWall, it.BoundaryStart, it.BoundaryEnd);
                    }
                    else if (it.Symbol != null)
                    {
                        // A family symbol must be active before instances of it can be placed.
                        if (!it.Symbol.IsActive) it.Symbol.Activate();

                        // The level falls back to the new wall's level when none was stored.
                        Level lev = it.Level ?? doc.GetElement(newWall.LevelId) as Level;
                        // The instance is placed at the original insertion point, hosted by the
                        // new wall.
                        FamilyInstance fi = doc.Create.NewFamilyInstance(
                            it.Point,
                            it.Symbol,
                            newWall,
                            lev,
                            it.StructuralType);

                        if (fi != null)
                        {
                            // Flips are applied only when the family allows them and the new state
                            // differs from the stored one. A failed flip is ignored.
                            if (fi.CanFlipFacing && fi.FacingFlipped != it.FacingFlipped)
                            {
                                try { fi.flipFacing(); } catch { }
                            }
                            if (fi.CanFlipHand && fi.HandFlipped != it.HandFlipped)
                            {
                                try { fi.flipHand(); } catch { }
                            }
                            // The sill height is reapplied only when it was captured and the
                            // parameter is writable.
                            if (it.Offset.HasValue)
                            {
                                Parameter pSill = fi.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                                if (pSill != null && !pSill.IsReadOnly)
                                {
                                    try { pSill.Set(it.Offset.Value); } catch { }
                                }
                            }
                            // Comments and mark are copied only when non-empty. Each Set failure
                            // is ignored on its own.
                            if (!string.IsNullOrEmpty(it.FirstTextValue))
                            {
                                Parameter pComments = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                                if (pComments != null && !pComments.IsReadOnly)
                                {
                                    try { pComments.Set(it.FirstTextValue); } catch { }
                                }
                            }
                            if (!string.IsNullOrEmpty(it.SecondTextValue))
                            {
                                Parameter pMark = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                if (pMark != null && !pMark.IsReadOnly)
                                {
                                    try { pMark.Set(it.SecondTextValue); } catch { }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    res.Warnings.Add($"Không thể phục hồi phần nhúng #{it.HostElementId.GetElementIdValue()}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns the smallest positive layer-function number among the wall type's layers. A null
        /// wall or a non-compound type gives 5; a compound type with no qualifying layer gives 6.
        /// For example, layers with functions 5, 1 and 4 move best from 6 to 5 to 1, giving 1.
        /// </summary>
        internal static int GetLayerFunctionRank(Wall wall)
        {
            if (wall?.WallType == null) return 5;

            CompoundStructure cs = wall.WallType.GetCompoundStructure();
            if (cs == null) return 5; // Wall is not compound

            int best = 6;
            foreach (CompoundStructureLayer layer in cs.GetLayers())
            {
                int pri = (int)layer.Function;
                // Zero, and any value not below the current best, is ignored. Since best starts at
                // 6, function values above 5 never qualify.
                if (pri > 0 && pri < best)
                {
                    best = pri;
                }
            }
            return best;
        }

        /// <summary>
        /// Snapshot of a hosted element, taken before its host is deleted. Family instances use
        /// Symbol through SecondTextValue; openings use IsOpening and the boundary corners.
        /// </summary>
        private class InsertInfo
        {
            /// <summary>
            /// The id of the old hosted element, used only in warning text.
            /// </summary>
            public ElementId HostElementId;
            public FamilySymbol Symbol;
            public XYZ Point;
            public Level Level;
            public StructuralType StructuralType;
            public bool HandFlipped;
            public bool FacingFlipped;
            /// <summary>
            /// The sill height in internal units; null when it was not read.
            /// </summary>
            public double? Offset;
            /// <summary>
            /// The instance's comments value.
            /// </summary>
            public string FirstTextValue;
            /// <summary>
            /// The instance's mark value.
            /// </summary>
            public string SecondTextValue;

            // Openings
            public bool IsOpening;
            /// <summary>
            /// The opposite corners of a rectangular opening, taken from BoundaryRect.
            /// </summary>
            public XYZ BoundaryStart;
            public XYZ BoundaryEnd;
        }
    }
}
