/*
 * Collects model elements by scope, category and type, pairs elements whose bounding boxes come
 * within a small margin of each other, and then previews, joins or unjoins each pair.
 * GetCandidateElements feeds FindJoinCandidatePairs, and AnalyzeJoins, ExecuteJoins and
 * ExecuteUnjoins each run that same two-step pipeline before walking the pairs. Each of them fills
 * a SmartJoinResult with counts, failure texts and elapsed time. Analysis only reads the document,
 * while the two execution methods make all their changes inside one transaction that is committed
 * even when some pairs fail, because per-pair exceptions are caught and counted. Cut order comes
 * from numeric priorities built from the category and type settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.SmartJoin.Models;

namespace Licensing
{
    /// <summary>
    /// Lõi logic chính của chức năng Smart Join
    /// </summary>
    public static class JoinCalculator
    {
        /// <summary>
        /// Struct dùng để so sánh và loại bỏ cặp phần tử bị trùng lặp
        /// </summary>
        private struct ElementIdPair : IEquatable<ElementIdPair>
        {
            public readonly long FirstElementId;
            public readonly long SecondElementId;

            /// <summary>
            /// Stores the smaller id first so the key is unordered: (7, 3) and (3, 7) both become
            /// First 3, Second 7 and compare equal in a HashSet.
            /// </summary>
            public ElementIdPair(long id1, long id2)
            {
                if (id1 <= id2)
                {
                    FirstElementId = id1;
                    SecondElementId = id2;
                }
                else
                {
                    FirstElementId = id2;
                    SecondElementId = id1;
                }
            }

            public bool Equals(ElementIdPair other) => FirstElementId == other.FirstElementId && SecondElementId == other.SecondElementId;
            public override bool Equals(object obj) => obj is ElementIdPair other && Equals(other);
            /// <summary>
            /// The 397 factor weights the first id so the hash is not symmetric in the two ids;
            /// because the constructor already ordered them, equal pairs still hash alike.
            /// </summary>
            public override int GetHashCode() => (FirstElementId.GetHashCode() * 397) ^ SecondElementId.GetHashCode();
        }

        #region Phase 1: Collect Elements

        /// <summary>
        /// Thu thập các phần tử cần xử lý dựa trên cấu hình phạm vi và bộ lọc
        /// </summary>
        public static List<Element> GetCandidateElements(
            Document doc,
            UIDocument uidoc,
            SmartJoinSettings settings)
        {
            var elements = new List<Element>();

            // Kiểm tra xem có danh mục nào được chọn không
            if (settings.EnabledCategories == null || settings.EnabledCategories.Count == 0)
            {
                // An empty category set means nothing can match, so the caller gets an empty list,
                // and AnalyzeJoins, ExecuteJoins and ExecuteUnjoins all stop early on that.
                return elements;
            }

            // Lọc nhanh theo Category sử dụng ElementMulticategoryFilter
            var categoryIds = settings.EnabledCategories.Select(c => new ElementId((long)c)).ToList();
            // Used only by the two collector branches; the selection branch checks categoryIds
            // directly.
            var multicategoryFilter = new ElementMulticategoryFilter(categoryIds);

            switch (settings.Scope)
            {
                case JoinScope.CurrentSelection:
                    // Selection scope keeps a picked element only if its category id is in
                    // categoryIds; an element with no category is tested as InvalidElementId
                    // instead.
                    var selectedIds = uidoc.Selection.GetElementIds();
                    if (selectedIds.Count == 0) return elements;
                    foreach (var id in selectedIds)
                    {
                        var element = doc.GetElement(id);
                        if (element != null && categoryIds.Contains(element.Category?.Id ?? ElementId.InvalidElementId))
                        {
                            elements.Add(element);
                        }
                    }
                    break;

                case JoinScope.ActiveView:
                    // Limits the search to elements in doc.ActiveView, so an active view is
                    // required; element types are excluded so only placed instances remain.
                    var viewCollector = new FilteredElementCollector(doc, doc.ActiveView.Id)
                        .WherePasses(multicategoryFilter)
                        .WhereElementIsNotElementType();
                    elements.AddRange(viewCollector);
                    break;

                case JoinScope.EntireProject:
                    // Whole-project scope runs the same category filter over the entire document.
                    var projectCollector = new FilteredElementCollector(doc)
                        .WherePasses(multicategoryFilter)
                        .WhereElementIsNotElementType();
                    elements.AddRange(projectCollector);
                    break;
            }

            // Lọc thêm theo Type nếu cần
            if (settings.FilterByTypes && settings.EnabledTypeIds != null && settings.EnabledTypeIds.Count > 0)
            {
                // Type filtering applies only when FilterByTypes is on and the type set is
                // non-empty, so an empty set keeps every element. Type ids go through
                // ElementIdConverter.GetIdValue before lookup, so EnabledTypeIds must hold values in that
                // same form.
                return elements.Where(e =>
                    e.GetTypeId() != null &&
                    settings.EnabledTypeIds.Contains(ElementIdConverter.GetIdValue(e.GetTypeId()))).ToList();
            }

            return elements;
        }

        /// <summary>
        /// Thu thập danh mục và loại phần tử để người dùng chọn trên UI
        /// </summary>
        public static void RefreshCategoryTypes(
            Document doc,
            UIDocument uidoc,
            SmartJoinSettings settings,
            IEnumerable<CategoryItemModel> allAvailableCategories)
        {
            // Collects with every available category and no type filter, so the counts and type
            // lists below cover all elements in the scope, not the user's current type choices.
            var elements = GetCandidateElements(doc, uidoc, new SmartJoinSettings
            {
                Scope = settings.Scope,
                EnabledCategories = allAvailableCategories.Select(c => c.Category).ToList(),
                FilterByTypes = false
            });

            foreach (var cat in allAvailableCategories)
            {
                // Clearing first makes each refresh replace the type list instead of appending to
                // it.
                cat.ElementTypes.Clear();
                int catIdInt = (int)cat.Category;

                // Matches elements to this category by comparing ElementIdConverter.GetIntegerValue of the
                // category id with the enum value cast to int.
                var catElements = elements.Where(e => e.Category != null && e.Category.Id != null && ElementIdConverter.GetIntegerValue(e.Category.Id) == catIdInt).ToList();
                cat.ElementCount = catElements.Count;

                // Distinct keeps one entry per type id, elements without a type carry
                // InvalidElementId and are dropped, and ids that do not resolve to an ElementType
                // are removed next.
                var typeIds = catElements.Select(e => e.GetTypeId()).Distinct().Where(id => id != ElementId.InvalidElementId);
                var elementTypes = typeIds.Select(id => doc.GetElement(id) as ElementType)
                                          .Where(t => t != null)
                                          .OrderBy(t => t.Name);

                foreach (var type in elementTypes)
                {
                    // Every type starts selected, so a refresh re-enables all types.
                    cat.ElementTypes.Add(new TypeItemModel
                    {
                        Name = type.Name,
                        TypeId = type.Id,
                        Category = cat.Category,
                        IsSelected = true
                    });
                }
            }
        }

        #endregion

        #region Phase 2: Find Candidate Pairs

        /// <summary>
        /// Tìm các cặp phần tử gần nhau và tiềm năng giao nhau
        /// </summary>
        public static List<Tuple<Element, Element>> FindJoinCandidatePairs(
            Document doc,
            List<Element> elements,
            SmartJoinSettings settings)
        {
            var candidatePairs = new List<Tuple<Element, Element>>();
            // Holds every pair already emitted, keyed order-free, so each pair appears once in the
            // result.
            var processedPairs = new HashSet<ElementIdPair>();

            // Tập ID các phần tử cần xử lý, dùng để kiểm tra nhanh bên trong vòng lặp
            var elementsToJoinIds = new HashSet<long>(elements.Select(e => ElementIdConverter.GetIdValue(e.Id)));

            foreach (var element in elements)
            {
                // 1. Dùng ElementQuickFilter để tối ưu bằng lõi Spatial Index của Revit
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                // An element without a bounding box cannot be placed in the spatial search and is
                // skipped.
                if (box == null) continue;

                // Dùng một sai số nhỏ để nới rộng hộp tìm kiếm
                XYZ offsetVec = new XYZ(0.1, 0.1, 0.1);
                // Grows the box by 0.1 internal units on every side, so elements that touch or sit
                // slightly apart still qualify. For example, a box from (0,0,0) to (1,1,1) is
                // searched as (-0.1,-0.1,-0.1) to (1.1,1.1,1.1).
                Outline expandedOutline = new Outline(box.Min - offsetVec, box.Max + offsetVec);

                var bbFilter = new BoundingBoxIntersectsFilter(expandedOutline);
                var categoryFilter = new ElementMulticategoryFilter(settings.EnabledCategories.Select(c => new ElementId((long)c)).ToList());

                // A neighbour must both touch the expanded box and belong to an enabled category.
                var combinedFilter = new LogicalAndFilter(bbFilter, categoryFilter);

                // Selection scope uses the whole-document collector here and is narrowed
                // afterwards through elementsToJoinIds.
                FilteredElementCollector collector = settings.Scope == JoinScope.ActiveView
                    ? new FilteredElementCollector(doc, doc.ActiveView.Id)
                    : new FilteredElementCollector(doc);

                List<Element> spatialNeighbors = collector
                    .WherePasses(combinedFilter)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .ToList();

                // 2. Xử lý các candidate đã truy xuất được từ Spatial Index
                foreach (var candidate in spatialNeighbors)
                {
                    // The element's own box always meets the expanded box, so the element itself
                    // is dropped here.
                    if (ElementIdConverter.GetIdValue(candidate.Id) == ElementIdConverter.GetIdValue(element.Id)) continue;

                    // Kiểm tra scope có phù hợp hay không
                    if (settings.Scope == JoinScope.CurrentSelection && !elementsToJoinIds.Contains(ElementIdConverter.GetIdValue(candidate.Id)))
                    {
                        continue; // Bỏ qua nếu candidate không nằm trong vùng chọn hiện tại
                    }

                    // Filter theo Type
                    if (settings.FilterByTypes && settings.EnabledTypeIds != null && settings.EnabledTypeIds.Count > 0)
                    {
                        // Applies the same type rule to the neighbour as GetCandidateElements
                        // applies to the element.
                        if (candidate.GetTypeId() == null || !settings.EnabledTypeIds.Contains(ElementIdConverter.GetIdValue(candidate.GetTypeId())))
                            continue;
                    }

                    // Compares categories to honour JoinSameCategories and
                    // JoinDifferentCategories; with both settings off, no pair survives.
                    bool candidateSameCat = ElementIdConverter.GetIntegerValue(element.Category.Id) == ElementIdConverter.GetIntegerValue(candidate.Category.Id);
                    if (candidateSameCat && !settings.JoinSameCategories) continue;
                    if (!candidateSameCat && !settings.JoinDifferentCategories) continue;

                    // Tránh xử lý trùng lặp cặp (A, B) và (B, A)
                    var pairKey = new ElementIdPair(ElementIdConverter.GetIdValue(element.Id), ElementIdConverter.GetIdValue(candidate.Id));
                    if (processedPairs.Contains(pairKey)) continue;

                    processedPairs.Add(pairKey);
                    candidatePairs.Add(new Tuple<Element, Element>(element, candidate));
                }
            }

            return candidatePairs;
        }

        /// <summary>
        /// Kiểm tra nhanh xem có nối đầu - cuối hợp lệ hay không cho Wall
        /// </summary>
        private static bool IsValidEndExtension(
            Document doc,
            Element e1,
            Element e2,
            out bool isEndpointExt,
            out int end1,
            out int end2)
        {
            // These defaults mean "not an end-to-end wall connection" and are what callers receive
            // for merely joined elements or non-wall pairs.
            isEndpointExt = false;
            end1 = -1;
            end2 = -1;

            try
            {
                // An existing geometry join returns true with isEndpointExt still false. Any
                // exception from this check is swallowed and the wall test runs instead.
                if (JoinGeometryUtils.AreElementsJoined(doc, e1, e2))
                {
                    return true; // Đã join nhau trước đó
                }
            }
            catch { }

            // Xử lý riêng cho tường: Dùng Curve để tìm đầu tường gần nhau
            if (e1 is Wall w1 && e2 is Wall w2)
            {
                // For two walls, true needs ends within 0.15 of each other and at least one of
                // those ends allowing wall joins.
                if (TryGetWallConnectionEnds(w1, w2, out end1, out end2))
                {
                    // Kiểm tra xem có cho phép join tại đỉnh ngút chưa
                    bool end1Allowed = WallUtils.IsWallJoinAllowedAtEnd(w1, end1);
                    bool end2Allowed = WallUtils.IsWallJoinAllowedAtEnd(w2, end2);

                    if (end1Allowed || end2Allowed)
                    {
                        isEndpointExt = true;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the four end combinations of the two location curves in a fixed order and returns
        /// the first pair closer than 0.15 internal units; walls without a LocationCurve give false
        /// with both ends -1. For example, if w1's end 1 lies 0.1 from w2's end 0, the result is
        /// end1 = 1 and end2 = 0.
        /// </summary>
        private static bool TryGetWallConnectionEnds(Wall w1, Wall w2, out int end1, out int end2)
        {
            end1 = -1;
            end2 = -1;

            var loc1 = w1.Location as LocationCurve;
            var loc2 = w2.Location as LocationCurve;

            if (loc1 == null || loc2 == null) return false;

            XYZ p10 = loc1.Curve.GetEndPoint(0);
            XYZ p11 = loc1.Curve.GetEndPoint(1);
            XYZ p20 = loc2.Curve.GetEndPoint(0);
            XYZ p21 = loc2.Curve.GetEndPoint(1);

            if (p10.DistanceTo(p20) < 0.15) { end1 = 0; end2 = 0; return true; }
            if (p10.DistanceTo(p21) < 0.15) { end1 = 0; end2 = 1; return true; }
            if (p11.DistanceTo(p20) < 0.15) { end1 = 1; end2 = 0; return true; }
            if (p11.DistanceTo(p21) < 0.15) { end1 = 1; end2 = 1; return true; }

            return false;
        }

        #endregion

        #region Phase 3: Analysis

        /// <summary>
        /// Phân tích kết quả sẽ thực hiện join mà không thay đổi Document
        /// </summary>
        public static SmartJoinResult AnalyzeJoins(
            Document doc,
            UIDocument uidoc,
            SmartJoinSettings settings)
        {
            // Only reads the document. Pairs already joined or meeting at allowed wall ends count
            // as AlreadyJoinedPairs, pairs where either element has no geometry under default
            // Options count as UnsupportedPairs, and the rest count as EstimatedJoinOperations.
            var result = new SmartJoinResult();
            var stopwatch = Stopwatch.StartNew();

            var elements = GetCandidateElements(doc, uidoc, settings);
            result.TotalCandidateElements = elements.Count;
            if (elements.Count == 0)
            {
                // Stopping the watch on the early exit still records the elapsed time for an empty
                // result.
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
                return result;
            }

            var candidatePairs = FindJoinCandidatePairs(doc, elements, settings);
            result.TotalCandidatePairs = candidatePairs.Count;

            foreach (var pair in candidatePairs)
            {
                try
                {
                    if (IsValidEndExtension(doc, pair.Item1, pair.Item2, out _, out _, out _))
                    {
                        result.AlreadyJoinedPairs++;
                        continue;
                    }

                    if (pair.Item1.get_Geometry(new Options()) == null || pair.Item2.get_Geometry(new Options()) == null)
                    {
                        result.UnsupportedPairs++;
                        continue;
                    }

                    result.EstimatedJoinOperations++;
                }
                catch (Exception)
                {
                    // Any exception during the checks marks the pair unsupported instead of
                    // aborting the whole analysis.
                    result.UnsupportedPairs++;
                }
            }

            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
            return result;
        }

        #endregion

        #region Phase 4: Execution

        /// <summary>
        /// Xử lý Join hàng loạt trong 1 Transaction duy nhất
        /// </summary>
        public static SmartJoinResult ExecuteJoins(
            Document doc,
            UIDocument uidoc,
            SmartJoinSettings settings)
        {
            var result = new SmartJoinResult();
            var stopwatch = Stopwatch.StartNew();

            var elements = GetCandidateElements(doc, uidoc, settings);
            result.TotalCandidateElements = elements.Count;

            if (elements.Count == 0)
            {
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
                return result;
            }

            var candidatePairs = FindJoinCandidatePairs(doc, elements, settings);
            result.TotalCandidatePairs = candidatePairs.Count;

            // One transaction covers every pair, so all joins land as a single undoable change;
            // per-pair catches keep one failure from preventing the Commit.
            using (Transaction trans = new Transaction(doc, "RalroLix Smart Join"))
            {
                trans.Start();

                foreach (var pair in candidatePairs)
                {
                    try
                    {
                        Element e1 = pair.Item1;
                        Element e2 = pair.Item2;

                        if (IsValidEndExtension(doc, e1, e2, out _, out var end1, out var end2))
                        {
                            // A pair passing IsValidEndExtension is skipped only when one of these
                            // settings asks for it. Otherwise it goes through the steps below
                            // again, including the order fix.
                            if (settings.KeepExistingValidJoins || settings.SkipAlreadyJoined)
                            {
                                result.AlreadyJoinedPairs++;
                                result.Skipped++;
                                continue;
                            }
                        }

                        // Special handling for wall endpoints so JoinAtEnd works correctly
                        if (e1 is Wall w1)
                        {
                            // For two walls meeting end to end, both meeting ends are allowed to
                            // join before JoinGeometry is tried.
                            if (e2 is Wall w2 && TryGetWallConnectionEnds(w1, w2, out var wEnd1, out var wEnd2))
                            {
                                WallUtils.AllowWallJoinAtEnd(w1, wEnd1);
                                WallUtils.AllowWallJoinAtEnd(w2, wEnd2);
                            }
                        }

                        // Tái tạo join mới
                        // JoinGeometry is called only on unjoined pairs. Any exception it throws
                        // goes to the per-pair handlers below.
                        if (!JoinGeometryUtils.AreElementsJoined(doc, e1, e2))
                        {
                            JoinGeometryUtils.JoinGeometry(doc, e1, e2);
                        }

                        // Xây dựng lại thứ tự cắt (SwitchJoinOrder) theo priority
                        if (settings.AutoFixJoinOrder)
                        {
                            // The order fix runs only on joined pairs, and its exceptions are
                            // ignored so the pair can still count as joined.
                            try
                            {
                                if (JoinGeometryUtils.AreElementsJoined(doc, e1, e2))
                                {
                                    if (ShouldSwitchOrder(doc, e1, e2, settings))
                                    {
                                        JoinGeometryUtils.SwitchJoinOrder(doc, e1, e2);
                                    }
                                }
                            }
                            catch { }
                        }

                        // The final state decides the tally: a joined pair counts as success
                        // whether or not this run made the join, and any other pair is listed as
                        // having no geometry overlap.
                        if (JoinGeometryUtils.AreElementsJoined(doc, e1, e2))
                        {
                            result.JoinedSuccessfully++;
                        }
                        else
                        {
                            result.Failed++;
                            result.FailedDetails.Add($"Ignored (No Geometry Overlap): {ElementIdConverter.GetIdValue(pair.Item1.Id)} and {ElementIdConverter.GetIdValue(pair.Item2.Id)}");
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                        // A Revit argument exception thrown outside the order-fix try block marks the
                        // pair unsupported, and IgnoreUnsupportedPairs decides whether it is a
                        // skip or a listed failure. This catch must stay ahead of the general
                        // Exception catch.
                        if (settings.IgnoreUnsupportedPairs)
                        {
                            result.UnsupportedPairs++;
                            result.Skipped++;
                        }
                        else
                        {
                            result.Failed++;
                            result.FailedDetails.Add($"Unsupported: {ElementIdConverter.GetIdValue(pair.Item1.Id)} and {ElementIdConverter.GetIdValue(pair.Item2.Id)}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is listed with both ids and its message, and the
                        // loop carries on with the next pair.
                        result.Failed++;
                        result.FailedDetails.Add($"Error joining {ElementIdConverter.GetIdValue(pair.Item1.Id)} and {ElementIdConverter.GetIdValue(pair.Item2.Id)}: {ex.Message}");
                    }
                }

                trans.Commit();
            }

            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>
        /// Uses the same collection and pairing as ExecuteJoins, then, in one transaction, removes
        /// geometry joins and disallows joins at both meeting ends of walls that meet end to end. A
        /// pair counts as unjoined if either step ran, as skipped if neither applied, and as failed
        /// with its message if an exception escapes.
        /// </summary>
        public static SmartJoinResult ExecuteUnjoins(
            Document doc,
            UIDocument uidoc,
            SmartJoinSettings settings)
        {
            var result = new SmartJoinResult();
            var stopwatch = Stopwatch.StartNew();

            var elements = GetCandidateElements(doc, uidoc, settings);
            result.TotalCandidateElements = elements.Count;

            if (elements.Count == 0)
            {
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
                return result;
            }

            var candidatePairs = FindJoinCandidatePairs(doc, elements, settings);
            result.TotalCandidatePairs = candidatePairs.Count;

            using (Transaction trans = new Transaction(doc, "RalroLix Smart Unjoin"))
            {
                trans.Start();
                foreach (var pair in candidatePairs)
                {
                    try
                    {
                        var e1 = pair.Item1;
                        var e2 = pair.Item2;
                        bool unjoined = false;

                        bool areJoined = false;
                        // A failing join check is treated as "not joined", so the wall-end step
                        // below still runs.
                        try { areJoined = JoinGeometryUtils.AreElementsJoined(doc, e1, e2); } catch { }

                        if (areJoined)
                        {
                            JoinGeometryUtils.UnjoinGeometry(doc, e1, e2);
                            unjoined = true;
                        }

                        if (e1 is Wall w1 && e2 is Wall w2 && TryGetWallConnectionEnds(w1, w2, out var end1, out var end2))
                        {
                            WallUtils.DisallowWallJoinAtEnd(w1, end1);
                            WallUtils.DisallowWallJoinAtEnd(w2, end2);
                            unjoined = true; // Mark unjoined if any element attribute changed (even if not globally joined per AreElementsJoined, but setting is true)
                        }

                        if (unjoined)
                            result.UnjoinedSuccessfully++;
                        else
                            result.Skipped++;
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.FailedDetails.Add($"Failed unjoin {ElementIdConverter.GetIdValue(pair.Item1.Id)} and {ElementIdConverter.GetIdValue(pair.Item2.Id)}: {ex.Message}");
                    }
                }
                trans.Commit();
            }

            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>
        /// The element with the lower priority number should be the cutter. Returns true only when
        /// the other element is currently cutting it, so SwitchJoinOrder flips a wrong order, while
        /// equal priorities or a failing check leave the order alone.
        /// </summary>
        private static bool ShouldSwitchOrder(Document doc, Element e1, Element e2, SmartJoinSettings settings)
        {
            int prio1 = CalculateElementPriority(e1, settings);
            int prio2 = CalculateElementPriority(e2, settings);

            if (prio1 == prio2) return false;

            Element cutter = (prio1 < prio2) ? e1 : e2;
            Element cut = (prio1 < prio2) ? e2 : e1;

            try
            {
                return JoinGeometryUtils.IsCuttingElementInJoin(doc, cut, cutter);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one number in which the category dominates: catPrio * 1000 + typePrio. With no
        /// overrides, a structural column scores 10 * 1000 + 999 = 10999 and a wall 70999, so the
        /// column cuts; a wall type priority of 5 gives 70005, still above the column. Type
        /// priorities above 999 would cross into the next category band.
        /// </summary>
        private static int CalculateElementPriority(Element element, SmartJoinSettings settings)
        {
            // Elements with no category get 99999, which ranks them after any default score, the
            // largest being 90 * 1000 + 999 = 90999.
            if (element.Category == null) return 99999;
            BuiltInCategory cat = (BuiltInCategory)ElementIdConverter.GetIntegerValue(element.Category.Id);

            int catPrio = 999;
            // A category found in CategoryPriorities overrides the default table.
            if (settings.CategoryPriorities != null && settings.CategoryPriorities.TryGetValue(cat, out int p))
            {
                catPrio = p;
            }
            else
            {
                catPrio = GetDefaultCategoryPriority(cat);
            }

            int typePrio = 999;
            // The type priority is looked up by the ElementIdConverter.GetIdValue value of the type id; a
            // missing entry leaves 999, the last rank within the category.
            if (element.GetTypeId() != null && settings.TypePriorities != null && settings.TypePriorities.TryGetValue(ElementIdConverter.GetIdValue(element.GetTypeId()), out int tp))
            {
                typePrio = tp;
            }

            return (catPrio * 1000) + typePrio;
        }

        /// <summary>
        /// Default category ranks rise in steps of 10, from structural columns at 10 to generic
        /// models at 80, and any unlisted category gets 90.
        /// </summary>
        private static int GetDefaultCategoryPriority(BuiltInCategory cat)
        {
            switch (cat)
            {
                case BuiltInCategory.OST_StructuralColumns: return 10;
                case BuiltInCategory.OST_StructuralFoundation: return 20;
                case BuiltInCategory.OST_StructuralFraming: return 30;
                case BuiltInCategory.OST_Floors: return 40;
                case BuiltInCategory.OST_Roofs: return 50;
                case BuiltInCategory.OST_Ceilings: return 60;
                case BuiltInCategory.OST_Walls: return 70;
                case BuiltInCategory.OST_GenericModel: return 80;
                default: return 90;
            }
        }
        #endregion
    }
}
